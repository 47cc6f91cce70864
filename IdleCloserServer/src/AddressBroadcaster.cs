/*
 * Server side of discovery: a background loop receives UDP datagrams on the discovery port. It
 * replies with the server answer to the sender's end point only when the datagram equals the
 * address request byte for byte. Closing the socket in StopListening unblocks the pending Receive.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.Server
{
	/// <summary>
	/// Answers the clients' discovery requests, so that they find the server
	/// </summary>
	internal class AddressBroadcaster : ServingThread
	{
		public AddressBroadcaster(ILogger logger) : base(logger)
		{
			_udp = new UdpClient(new IPEndPoint(IPAddress.Any, Discovery.PORT));
			Start();
		}
		
		protected override void ServeOne()
		{
			var sender = new IPEndPoint(IPAddress.Any, 0);
			// Other datagrams are dropped without a reply.
			if (_udp.Receive(ref sender).SequenceEqual(Discovery.SERVER_ADDRESS_REQUEST)) {
				_udp.Send(Discovery.SERVER_ANSWER, sender);
			}
		}
		
		protected override void StopListening()
		{
			_udp.Close();
		}
		
		UdpClient _udp;
	}
}
