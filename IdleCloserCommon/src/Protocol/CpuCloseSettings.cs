/*
 * Settings that delay the closing of CPU-busy processes, using a percentage threshold measured
 * against one core or against the whole CPU.
 */
#region

using System;

#endregion

namespace IdleCloser.Common.Protocol
{
    [Serializable]
    public enum CpuThresholdMode
    {
        RelativeSingleCore,
        RelativeEntireCpu
    }

    [Serializable]
    public class CpuCloseSettings : Message
    {
        /// <summary>
        /// By default, delaying is on at 10% of a single core.
        /// </summary>
        public static readonly CpuCloseSettings Default = 
            new CpuCloseSettings(true, 10, CpuThresholdMode.RelativeSingleCore);

        /// <summary>
        /// The first argument sets DelayCloseOfCpuActiveProcesses.
        /// </summary>
        public CpuCloseSettings(bool dontClose, int threshold, CpuThresholdMode thresholdMode)
        {
            DelayCloseOfCpuActiveProcesses = dontClose;
            CpuUsageThreshold = threshold;
            CpuThresholdMode = thresholdMode;
        }

        public bool DelayCloseOfCpuActiveProcesses { get; private set; }
        /// <summary>
        /// A whole percent, which AboveThreshold compares with IdleState's truncated usage
        /// percentages.
        /// </summary>
        public int CpuUsageThreshold { get; private set; }
        public CpuThresholdMode CpuThresholdMode { get; private set; }

        public override string ToString()
        {
            if (DelayCloseOfCpuActiveProcesses)
            {
                // For example, enabled with 10 and RelativeEntireCpu reads "higher than 10% of
                // entire CPU".
                return string.Format("Delay close of processes having load higher than {0}% of {1}",
                        CpuUsageThreshold, ToString(CpuThresholdMode));
            }
            else
            {
                return "Don't delay close of any processes";
            }
        }

        private string ToString(CpuThresholdMode mode)
        {
            switch (mode)
            {
                case CpuThresholdMode.RelativeSingleCore:
                    return "single core";
                case CpuThresholdMode.RelativeEntireCpu:
                    return "entire CPU";
                default:
                    return "";
            }
        }
    }
}
