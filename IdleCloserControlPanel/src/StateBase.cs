using System;
using System.Linq.Expressions;
using IdleCloser.Common;

namespace IdleCloser.ControlPanel
{
    /// <summary>
    /// Shared base for UI state objects that raise property change notifications.
    /// </summary>
    class StateBase : PropertyChangedNotifier
    {
        /// <summary>
        /// Names the property by an expression such as () => IdleTime.
        /// </summary>
        protected bool Update<T>(ref T property, T value, Expression<Func<T>> propertyExpression)
        {
            return Update(ref property, value, ((MemberExpression) propertyExpression.Body).Member.Name);
        }
    }
}
