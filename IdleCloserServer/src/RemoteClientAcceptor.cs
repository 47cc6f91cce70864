/*
 * Accepts TCP connections on the transmission port in a background loop, wraps each one in a
 * RemoteClient and queues it. The server drains the queue through TakeIncomingClients. Stopping
 * the listener unblocks AcceptTcpClient.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.Server
{
	/// <summary>
	/// Accepts client connections and hands them over to the server
	/// </summary>
	internal class RemoteClientAcceptor : ServingThread
	{
		public RemoteClientAcceptor(ILogger logger) : base(logger)
		{
			_listener = new TcpListener(IPAddress.Any, Transmission.PORT);
			_listener.Start();
			Start();
		}
		
		public IEnumerable<RemoteClient> TakeIncomingClients()
		{
			return _incomingClients.TakeAll();
		}
		
		public override void Dispose()
		{
			base.Dispose();
			// The base Dispose runs first and joins the accept thread, so no client can be queued
			// after this drain; clients accepted but never taken are closed here.
			foreach (var client in _incomingClients.TakeAll()) {
				client.Dispose();
			}
		}
		
		protected override void ServeOne()
		{
			_incomingClients.Enqueue(new RemoteClient(_listener.AcceptTcpClient()));
		}
		
		protected override void StopListening()
		{
			_listener.Stop();
		}
		
		TcpListener                     _listener;
		ConcurrentQueue<RemoteClient>   _incomingClients = new ConcurrentQueue<RemoteClient>();
	}
}
