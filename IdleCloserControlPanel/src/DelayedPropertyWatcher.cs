/*
 * Debounces one property of an object that raises PropertyChanged. Each change records the new
 * value and the time it happened. Update, polled from outside, reports the latest value once the
 * property has been left alone for at least Timeout, so intermediate values are dropped and only
 * one report is made per quiet period.
 */
using IdleCloser.Common.Protocol;
using System;
using System.Reflection;

using System.ComponentModel;

namespace IdleCloser.ControlPanel
{
    class DelayedPropertyWatcher<T>: IDelayedPropertyWatcher
        where T: Message
    {
        public TimeSpan Timeout { get; private set; } 
        public INotifyPropertyChanged Target { get; private set; }
        public string TargetProperty { get; private set; }

        public DelayedPropertyWatcher(
            INotifyPropertyChanged target, 
            string targetProperty,
            TimeSpan timeout
        )
        {
            Target = target;
            TargetProperty = targetProperty;
            Timeout = timeout;

            _reflectedProperty = target.GetType().GetProperty(targetProperty);

            // The property's declared type must equal T exactly; a property declared as a base or
            // derived type is rejected.
            if (_reflectedProperty.PropertyType != typeof(T))
                throw new ArgumentException(
                    String.Format("Given target should have property {0} of type {1}", targetProperty, typeof(T)));

            target.PropertyChanged += Target_PropertyChanged;
        }

        public event PropertyChangedHandler PropertyChanged;

        public void Update()
        {
            // Example with a 500 ms timeout: a change at 0.2 s is reported by a poll at 1.0 s, but
            // a change at 0.8 s waits for a poll at 1.3 s or later.
            if (_propertyChanged && ((DateTime.Now - _lastChangeTime) >= Timeout))
            {
                if (PropertyChanged != null)
                    PropertyChanged(TargetProperty, _lastValue);

                _propertyChanged = false;
            }
        }

        public void Initialize(T value)
        {
            _reflectedProperty.SetValue(Target, value, null);
            // The subscription made in the constructor may already have flagged the value set just
            // above, so clearing the flag afterwards keeps an initial value from being reported
            // back as a change.
            _propertyChanged = false;
            _lastValue = value;
        }

        private void Target_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == TargetProperty)
            {
                _lastChangeTime = DateTime.Now;
                _lastValue = (T)_reflectedProperty.GetValue(Target, null);
                _propertyChanged = true;
            }
        }

        private bool _propertyChanged = false;
        private DateTime _lastChangeTime;
        private T _lastValue;
        private PropertyInfo _reflectedProperty;
    }
}
