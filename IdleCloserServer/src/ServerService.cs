using System.ServiceProcess;
using System.Threading;
using IdleCloser.Common;

namespace IdleCloser.Server
{
	/// <summary>
	/// The Windows service: runs the same loop as the console start, logging to the event log
	/// </summary>
	internal class ServerService : ServiceBase
	{
		public ServerService()
		{
			ServiceName = EventLogLogger.Source;
		}
		
		protected override void OnStart(string[] args)
		{
			_thread = new Thread(() => Runnable.RunForever(new EventLogLogger(), x => new Server(x)));
			_thread.Start();
		}
		
		protected override void OnStop()
		{
			// RunForever ends on ThreadAbortException
			_thread.Abort();
			_thread.Join();
		}
		
		Thread _thread;
	}
}
