using IdleCloser.Common;

namespace IdleCloser.ControlPanel
{
    /// <summary>
    /// Shared base for UI state objects that raise property change notifications.
    /// </summary>
    class StateBase : PropertyChangedNotifier
    {

    }
}
