/*
 * Keeps a set of delayed watchers, one per pair of target object and property name, and forwards
 * every value they report through a single PropertyChanged event. Adds and removes happen on one
 * thread while Update is polled on another, so every access to the dictionary takes its lock. As a
 * result, PropertyChanged is raised on the thread that calls Update while the lock is held.
 */
using IdleCloser.Common.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;

using System.ComponentModel;

namespace IdleCloser.ControlPanel
{
    class DelayedMultiPropertyWatcher: IDelayedPropertyWatcher
    {
        public event PropertyChangedHandler PropertyChanged;

        public void Add<T>(
            INotifyPropertyChanged target, 
            string targetProperty,
            TimeSpan timeout,
            T initialValue = default(T)
        ) where T: Message
        {
            var targetPair = 
                Tuple.Create<INotifyPropertyChanged, string>(
                    target, targetProperty
                );

            lock (_watchers)
            {
                // A second watcher for the same target and property is refused, not replaced.
                if (_watchers.ContainsKey(targetPair))
                    throw new InvalidOperationException("Watcher for such a method already initialized");

                var watcher = new DelayedPropertyWatcher<T>(target, targetProperty, timeout);

                // T is a reference type because of its Message constraint, so the default argument
                // is null and means the property is left untouched.
                if (initialValue != null)
                    watcher.Initialize(initialValue);

                watcher.PropertyChanged += NotifyPropertyChanged;
                _watchers.Add(targetPair, watcher);
            }
        }

        public void Remove(INotifyPropertyChanged target, string targetProperty)
        {
            var targetPair =
                Tuple.Create<INotifyPropertyChanged, string>(
                    target, targetProperty
                );

            lock (_watchers)
            {
                // The dictionary indexer throws KeyNotFoundException when no watcher exists for
                // the pair.
                _watchers[targetPair].PropertyChanged -= NotifyPropertyChanged;
                _watchers.Remove(targetPair);
            }
        }

        public void RemoveMatches(Func<INotifyPropertyChanged, string, bool> predicate)
        {
            // ToList takes a snapshot of the matches first, because removing from a Dictionary
            // while enumerating it throws.
            lock (_watchers)
                foreach (var kv in _watchers.Where(kv => predicate(kv.Key.Item1, kv.Key.Item2)).ToList())
                {
                    kv.Value.PropertyChanged -= NotifyPropertyChanged;
                    _watchers.Remove(kv.Key);
                }
        }

        public void RemoveAll()
        {
            lock (_watchers)
            {
                foreach (var watcher in _watchers.Values)
                    watcher.PropertyChanged -= NotifyPropertyChanged;

                _watchers.Clear();
            }
        }

        public void Update()
        {
            // Adds and removes come from the dispatcher thread while the connection thread updates.
            lock (_watchers)
                foreach (var kv in _watchers)
                    kv.Value.Update();
        }

        private void NotifyPropertyChanged(string propertyName, Message newValue)
        {
            if (PropertyChanged != null)
                PropertyChanged(propertyName, newValue);
        }

        private Dictionary<Tuple<INotifyPropertyChanged, string>, IDelayedPropertyWatcher> _watchers =
            new Dictionary<Tuple<INotifyPropertyChanged, string>, IDelayedPropertyWatcher>();
    }
}
