/*
 * Base class for objects that implement INotifyPropertyChanged. Update assigns a backing field and
 * raises PropertyChanged only when object.Equals finds a different value, and it returns whether
 * the value changed.
 */
#region

using System.ComponentModel;

#endregion

namespace IdleCloser.Common
{
    public class PropertyChangedNotifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void NotifyPropertyChanged(string name)
        {
            // Copying the delegate to a local stops a concurrent unsubscribe from nulling it
            // between the null check and the call.
            var handler = PropertyChanged;
            if (handler != null)
            {
                var args = new PropertyChangedEventArgs(name);
                handler(this, args);
            }
        }

        protected bool Update<T>(ref T property, T value, string name)
        {
            if (!object.Equals(property, value))
            {
                property = value;
                NotifyPropertyChanged(name);
                return true;
            }

            return false;
        }
    }
}
