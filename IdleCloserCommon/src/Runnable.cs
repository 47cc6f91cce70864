/*
 * Runs a newly built IRunnable in an endless loop. A normal return restarts it at once, and an
 * exception is logged and followed by a five-second pause. Only a thread abort ends the loop.
 */
#region

using System;
using System.Threading;

#endregion

namespace IdleCloser.Common
{
    public interface IRunnable
    {
        void Run();
    }

    public static class Runnable
    {
        public static readonly TimeSpan RestartTimeout = TimeSpan.FromMilliseconds(5000);

        public static void RunForever(ILogger logger, Func<ILogger, IRunnable> makeRunnable)
        {
            for (;;)
            {
                try
                {
                    // The runnable is built inside the try, so a failing factory is also logged
                    // and retried.
                    makeRunnable(logger).Run();
                }
                catch (ThreadAbortException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    logger.Log("Unhandled exception during execution: " + ex);
                    logger.Log("Process will be restarted in {0} seconds", RestartTimeout.TotalSeconds);
                    Thread.Sleep((int) RestartTimeout.TotalMilliseconds);
                }
            }
        }
    }
}
