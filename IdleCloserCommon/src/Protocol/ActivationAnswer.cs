/*
 * A message that pairs an activation outcome with an ActivationInfo; the constructor accepts any
 * combination, including a null info.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    /// <summary>
    ///     Describes possible results of registration process.
    /// </summary>
    [Serializable]
    public enum ActivationResult
    {
        Success,
        ActivationImpossible,
        SerialAlreadyUsed,
        BadSerial
    }

    [Serializable]
    public class ActivationAnswer : Message
    {
        public ActivationAnswer(ActivationResult result, ActivationInfo info)
        {
            Result = result;
            ActivationInfo = info;
        }

        public ActivationResult Result { get; private set; }
        public ActivationInfo ActivationInfo { get; private set; }
    }
}
