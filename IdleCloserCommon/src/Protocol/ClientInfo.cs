/*
 * Identifies a user on a machine by two names, with value equality behind Equals, == and !=.
 */
#region

using System;
using System.Security.Principal;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class ClientInfo : Message
    {
        public static readonly ClientInfo Unknown = new ClientInfo("<Unknown>", "<Unknown>");
        /// <summary>
        /// Computed once when the type is initialized, from the current Windows account name and
        /// the machine name.
        /// </summary>
        public static readonly ClientInfo Current = new ClientInfo(WindowsIdentity.GetCurrent().Name, Environment.MachineName);

        public ClientInfo(string userName, string machineName)
        {
            UserName = userName;
            MachineName = machineName;
        }

        public string UserName { get; private set; }
        public string MachineName { get; private set; }

        public override string ToString()
        {
            return string.Format("{0}@{1}", UserName, MachineName);
        }

        public static bool operator ==(ClientInfo lhs, ClientInfo rhs)
        {
            // The static object.Equals handles the same-reference and null cases before it calls
            // the override, so Equals can use == null without recursing.
            return Equals(lhs, rhs);
        }

        public static bool operator !=(ClientInfo lhs, ClientInfo rhs)
        {
            return !(lhs == rhs);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ClientInfo;
            if (other == null)
            {
                return false;
            }

            // Both names are compared ordinally and case-sensitively.
            return UserName == other.UserName && MachineName == other.MachineName;
        }

        public override int GetHashCode()
        {
            return UserName.GetHashCode()*(41 + MachineName.GetHashCode())*41;
        }
    }
}
