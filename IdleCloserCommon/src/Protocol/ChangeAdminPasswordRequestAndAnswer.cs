/*
 * A request that carries the old and new passwords, and an answer that reports success, a rejected
 * old password or an unacceptable new one. The answer type has only three shared instances behind
 * a private constructor. Received answers are deserialized copies, so check Result rather than
 * reference identity.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public class ChangeAdminPasswordRequest : Message
    {
        /// <summary>
        /// Neither password is checked here; deciding on NewPasswordBad is left to the receiver.
        /// </summary>
        public ChangeAdminPasswordRequest(string oldPassword, string newPassword)
        {
            OldPassword = oldPassword;
            NewPassword = newPassword;
        }

        public string OldPassword { get; private set; }
        public string NewPassword { get; private set; }
    }

    [Serializable]
    public enum ChangeAdminPasswordResult
    {
        Success,
        OldPasswordInvalid,
        NewPasswordBad
    }

    [Serializable]
    public class ChangeAdminPasswordAnswer : Message
    {
        public static readonly ChangeAdminPasswordAnswer Success =
                new ChangeAdminPasswordAnswer(ChangeAdminPasswordResult.Success);

        public static readonly ChangeAdminPasswordAnswer OldPasswordInvalid =
                new ChangeAdminPasswordAnswer(ChangeAdminPasswordResult.OldPasswordInvalid);

        public static readonly ChangeAdminPasswordAnswer NewPasswordBad =
                new ChangeAdminPasswordAnswer(ChangeAdminPasswordResult.NewPasswordBad);

        private ChangeAdminPasswordAnswer(ChangeAdminPasswordResult result)
        {
            Result = result;
        }

        public ChangeAdminPasswordResult Result { get; private set; }
    }
}
