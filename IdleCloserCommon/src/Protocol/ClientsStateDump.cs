/*
 * A message that captures each client's address, online time and idle processes. The constructor
 * copies the given records into its own list, so later changes to the source do not affect it.
 */
#region

using System;
using System.Collections.Generic;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class ClientsStateDump : Message
    {
        private List<ClientRecord> _clients;

        public ClientsStateDump(IEnumerable<ClientRecord> clients)
        {
            _clients = new List<ClientRecord>(clients);
        }

        public IEnumerable<ClientRecord> Clients
        {
            get
            {
                return _clients;
            }
        }

        public int ClientCount
        {
            get
            {
                return _clients.Count;
            }
        }

        [Serializable]
        public struct ClientRecord
        {
            public AdminClientInfo Client;
            public TimeSpan OnlineTime;
            public IdleStates Idlers;
        }
    }
}
