/*
 * A per-process idle record with name, id, window title, two CPU usage readings and accumulated
 * idle time. Usage holds a fraction of capacity, where NaN means no reading, and AboveThreshold
 * compares those readings with CpuCloseSettings.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public struct Usage
    {
        /// <summary>
        /// NaN marks a missing reading. default(Usage) is 0 and counts as available, so a new
        /// IdleState reports 0% rather than no reading.
        /// </summary>
        public static readonly Usage NotAvailable = new Usage(Single.NaN);

        public Usage(float value)
                : this()
        {
            Value = value;
        }

        public float Value { get; set; }

        public bool Available
        {
            get
            {
                return !Single.IsNaN(Value);
            }
        }

        public int Percent
        {
            get
            {
                // Truncates toward zero; for example, 0.257 gives 25.
                return (int) (Value*100);
            }
        }

        public string PercentString
        {
            get
            {
                if (!Available)
                {
                    return "-";
                }

                return Percent.ToString();
            }
        }
    }

    [Serializable]
    public class IdleState
    {
        public IdleState(int processId, string processName)
        {
            ProcessId = processId;
            ProcessName = processName;
            MainWindowTitle = "";
            IdleTime = TimeSpan.Zero;
        }

        public int ProcessId { get; private set; }
        public string ProcessName { get; private set; }
        public string MainWindowTitle { get; set; }
        public Usage CpuUsage { get; set; }
        public Usage SingleCoreUsage { get; set; }
        public TimeSpan IdleTime { get; set; }

        public bool Idle
        {
            get
            {
                // Any nonzero accumulated time counts as idle; IdleFor adds to that time and
                // SetNotIdle clears it.
                return IdleTime != TimeSpan.Zero;
            }
        }

        public void IdleFor(TimeSpan duration)
        {
            IdleTime += duration;
        }

        public void SetNotIdle()
        {
            IdleTime = TimeSpan.Zero;
        }

        public bool AboveThreshold(CpuCloseSettings settings)
        {
            switch (settings.CpuThresholdMode)
            {
                case CpuThresholdMode.RelativeSingleCore:
                    if (!SingleCoreUsage.Available)
                    {
                        // A missing reading counts as above the threshold.
                        return true;
                    }
                    // For example, a reading of 0.05 gives 5, which is below a threshold of 10,
                    // while 0.25 gives 25, which is at or above it.
                    return SingleCoreUsage.Percent >= settings.CpuUsageThreshold;

                case CpuThresholdMode.RelativeEntireCpu:
                    if (!CpuUsage.Available)
                    {
                        return true;
                    }
                    return CpuUsage.Percent >= settings.CpuUsageThreshold;
            }

            // A mode outside the two defined values reports not above the threshold.
            return false;
        }

        public override string ToString()
        {
            return string.Format("{0} ({1})", ProcessName, ProcessId);
        }
    }
}
