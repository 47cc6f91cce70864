/*
 * A message that names one process by its numeric id; nothing checks the id.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class KillRequest : Message
    {
        public KillRequest(int processId)
        {
            ProcessId = processId;
        }

        public int ProcessId { get; private set; }
    }
}
