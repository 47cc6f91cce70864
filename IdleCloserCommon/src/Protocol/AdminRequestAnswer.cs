/*
 * Three shared answers exist, one per result, and the private constructor allows no others.
 * Deserialized answers are still new objects, so receivers must compare Result, not references.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public enum AdminRequestResult
    {
        InvalidCredentials,
        AdminAlreadyLoggedIn,
        Granted
    }

    [Serializable]
    public class AdminRequestAnswer : Message
    {
        public static readonly AdminRequestAnswer InvalidCredentials =
                new AdminRequestAnswer(AdminRequestResult.InvalidCredentials);

        public static readonly AdminRequestAnswer AdminAlreadyLoggedIn =
                new AdminRequestAnswer(AdminRequestResult.AdminAlreadyLoggedIn);

        public static readonly AdminRequestAnswer Granted = new AdminRequestAnswer(AdminRequestResult.Granted);

        private AdminRequestAnswer(AdminRequestResult result)
        {
            Result = result;
        }

        public AdminRequestResult Result { get; private set; }
    }
}
