using System;
using System.Threading;
using IdleCloser.Common;

namespace IdleCloser.Server
{
	/// <summary>
	/// Repeats one blocking step on a thread of its own until it is disposed
	/// </summary>
	internal abstract class ServingThread : HavingLog, IDisposable
	{
		protected ServingThread(ILogger logger) : base(logger)
		{
		}
		
		public virtual void Dispose()
		{
			_disposed = true;
			StopListening();
			_thread.Join();
		}
		
		protected void Start()
		{
			_thread = new Thread(Serve) { IsBackground = true };
			_thread.Start();
		}
		
		protected abstract void ServeOne();
		protected abstract void StopListening();
		
		void Serve()
		{
			while (!_disposed) {
				try {
					ServeOne();
				} catch (Exception ex) {
					// A failed step doesn't stop the next one, e.g. on Windows an answer to a closed port fails the next receive
					if (!_disposed) {
						Log("{0} failed: {1}", GetType().Name, ex.Message);
					}
				}
			}
		}
		
		Thread         _thread;
		volatile bool  _disposed;
	}
}
