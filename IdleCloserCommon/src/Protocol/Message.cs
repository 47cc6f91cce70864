/*
 * An empty base for every protocol message, plus a marker message that carries no data.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public abstract class Message
    {
    }

    [Serializable]
    public class DontKillMePlease : Message
    {
    }
}
