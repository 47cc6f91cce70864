/*
 * A message that holds a set of IdleState records and can be enumerated directly. IdleState does
 * not override Equals, so the set removes only repeated references, and the enumeration order is
 * unspecified.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class IdleStates : Message, IEnumerable<IdleState>
    {
        private HashSet<IdleState> _states;

        public IdleStates()
        {
            _states = new HashSet<IdleState>();
        }

        public IdleStates(IEnumerable<IdleState> states)
        {
            _states = new HashSet<IdleState>(states);
        }

        public IEnumerator<IdleState> GetEnumerator()
        {
            return _states.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
