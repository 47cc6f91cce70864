using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel
{
    delegate void PropertyChangedHandler(string propertyName, Message newValue);

    /// <summary>
    /// Reports a watched property's new value once it has settled; Update is polled from outside.
    /// </summary>
    interface IDelayedPropertyWatcher
    {
        event PropertyChangedHandler PropertyChanged;

        void Update();
    }
}
