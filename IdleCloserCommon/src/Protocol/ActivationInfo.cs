/*
 * Unchanging activation state carried as a message: a status, an expiration date, a key count and,
 * for the broken status, a failure reason. Instances come only from the static factories, and each
 * factory fills the fields its status uses and leaves the rest at their defaults. Equality and
 * hashing cover all four fields, so two separately built values with the same data compare equal.
 * This matters because deserialized copies are new objects.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public enum ActivationFailure
    {
        NoFailure,
        InconsitentSystemTime,
        InformationCorrupted
    }

    [Serializable]
    public enum ActivationStatus
    {
        Trial,
        Activated,
        Expired,
        Broken
    }

    [Serializable]
    public class ActivationInfo : Message
    {
        /// <summary>
        /// These are shared, ready-made broken values; compare them with Equals rather than by
        /// reference, because received copies are distinct objects.
        /// </summary>
        public static readonly ActivationInfo InformationCorrupted = Broken(ActivationFailure.InformationCorrupted);
        public static readonly ActivationInfo InconsitentSystemTime = Broken(ActivationFailure.InconsitentSystemTime);

        /// <summary>
        /// The constructor is private so that each status is built with the fields it uses;
        /// keyCount and failure default to 0 and NoFailure.
        /// </summary>
        private ActivationInfo(ActivationStatus status,
                DateTime expirationDate,
                int keyCount = 0,
                ActivationFailure failure = ActivationFailure.NoFailure)
        {
            ExpirationDate = expirationDate;
            KeyCount = keyCount;
            Status = status;
            Failure = failure;
        }

        public DateTime ExpirationDate { get; private set; }
        public int KeyCount { get; private set; }
        public ActivationStatus Status { get; private set; }
        public ActivationFailure Failure { get; private set; }

        public bool IsBroken
        {
            get
            {
                return Status == ActivationStatus.Broken;
            }
        }

        public bool IsExpired
        {
            get
            {
                return Status == ActivationStatus.Expired;
            }
        }

        /// <summary>
        /// Only Trial and Activated allow usage; Expired and Broken both disallow it.
        /// </summary>
        public bool IsUsageAllowed
        {
            get
            {
                return Status == ActivationStatus.Trial || Status == ActivationStatus.Activated;
            }
        }

        public bool IsUsageDisallowed
        {
            get
            {
                return !IsUsageAllowed;
            }
        }

        public static ActivationInfo Trial(DateTime expirationDate)
        {
            return new ActivationInfo(ActivationStatus.Trial, expirationDate);
        }

        public static ActivationInfo Activated(DateTime expirationDate, int keyCount)
        {
            return new ActivationInfo(ActivationStatus.Activated, expirationDate, keyCount);
        }

        public static ActivationInfo Expired(DateTime expirationDate, int keyCount)
        {
            return new ActivationInfo(ActivationStatus.Expired, expirationDate, keyCount);
        }

        public static ActivationInfo Broken(ActivationFailure failure)
        {
            // A broken value has no meaningful date, so it gets default(DateTime) and a key count
            // of zero.
            return new ActivationInfo(ActivationStatus.Broken, default(DateTime), failure: failure);
        }

        public override bool Equals(object obj)
        {
            var other = obj as ActivationInfo;
            if (other == null)
            {
                return false;
            }

            return ExpirationDate.Equals(other.ExpirationDate) &&
                    KeyCount == other.KeyCount &&
                    Status == other.Status &&
                    Failure == other.Failure;
        }

        public override int GetHashCode()
        {
            // Combines the four field hashes with factor 41. For example, Trial (0) with zero keys
            // and NoFailure (0) gives ((41*41 + 41)*41 + 41)*41 = 2896363, which is added to the
            // date's hash.
            return ExpirationDate.GetHashCode() +
                    (41 + KeyCount.GetHashCode() +
                            (41 + Status.GetHashCode() +
                                    (41 + Failure.GetHashCode())*41)*41)*41;
        }

        public override string ToString()
        {
            switch (Status)
            {
            case ActivationStatus.Trial:
                return string.Format("Trial until {0}", ExpirationDate);
            case ActivationStatus.Activated:
                return string.Format("Activated until {0}, {1} keys registered", ExpirationDate, KeyCount);
            case ActivationStatus.Expired:
                return string.Format("Expired at {0}, {1} keys registered", ExpirationDate, KeyCount);
            case ActivationStatus.Broken:
                return string.Format("Broken: {0}", Failure);
            default:
                // This branch is never reached for the four defined statuses; only a value cast
                // from outside that range gets the empty string.
                return "";
            }
        }
    }
}
