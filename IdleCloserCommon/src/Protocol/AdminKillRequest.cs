/*
 * A message that names a target user and machine and wraps a KillRequest for the process id;
 * ProcessId reads the id through that inner request.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class AdminKillRequest : Message
    {
        public AdminKillRequest(string userName, string machineName, int processId)
        {
            UserName = userName;
            MachineName = machineName;
            KillRequest = new KillRequest(processId);
        }

        public string UserName { get; private set; }
        public string MachineName { get; private set; }

        public int ProcessId
        {
            get
            {
                return KillRequest.ProcessId;
            }
        }

        public KillRequest KillRequest { get; private set; }

        public bool IsTarget(ClientInfo client)
        {
            // Compares both names exactly and case-sensitively; the IP address of an
            // AdminClientInfo argument is not considered.
            return client.UserName == UserName && client.MachineName == MachineName;
        }

        public override string ToString()
        {
            return string.Format("Kill {0}:{1}:{2}", UserName, MachineName, ProcessId);
        }
    }
}
