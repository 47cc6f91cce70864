/*
 * Adds an IP address to the ClientInfo identity. Equality requires the same user, machine and
 * address, and hashing mixes the address hash into the base hash.
 */
#region

using System;
using System.Net;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class AdminClientInfo : ClientInfo
    {
        /// <summary>
        /// Copies only the two name fields of the given ClientInfo, so if an AdminClientInfo is
        /// passed, its address is replaced by ipAddress.
        /// </summary>
        public AdminClientInfo(ClientInfo from, IPAddress ipAddress)
                : base(from.UserName, from.MachineName)
        {
            IPAddress = ipAddress;
        }

        public AdminClientInfo(string userName, string machineName, IPAddress ipAddress)
                : base(userName, machineName)
        {
            IPAddress = ipAddress;
        }

        public IPAddress IPAddress { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as AdminClientInfo;
            if (other == null)
            {
                return false;
            }

            return base.Equals(obj) && object.Equals(IPAddress, other.IPAddress);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode() + (41 + IPAddress.GetHashCode())*41;
        }
    }
}
