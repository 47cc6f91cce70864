/*
 * A message that carries a SerialKey, whose shape the SerialKey constructor has already checked.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class ActivationRequest : Message
    {
        public ActivationRequest(SerialKey serial)
        {
            Serial = serial;
        }

        public SerialKey Serial { get; private set; }
    }
}
