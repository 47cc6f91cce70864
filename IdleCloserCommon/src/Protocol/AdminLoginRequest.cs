/*
 * A message that carries a password string exactly as given; the constructor also accepts null or
 * empty values.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class AdminLoginRequest : Message
    {
        public AdminLoginRequest(string password)
        {
            Password = password;
        }

        public string Password { get; private set; }
    }
}
