/*
 * Finds the server by broadcasting a discovery request over UDP and waiting for a reply whose
 * bytes match the expected answer, then returns the replying address with the transmission port.
 * Detect blocks until such a reply arrives. TryReceive turns a receive timeout into null so the
 * loop can resend, while other socket errors reach the caller.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IdleCloser.Common;

namespace IdleCloser.Client
{
    internal static class ServerDetector
    {
        public static IPEndPoint Detect()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Any, 0)))
            {
                // Each Receive waits at most SEND_REQUEST_INTERVAL milliseconds before timing out.
                udp.Client.ReceiveTimeout = SEND_REQUEST_INTERVAL;

                IPEndPoint sender;
                while (true)
                {
                    Helpers.Send(udp, Common.Protocol.Discovery.SERVER_ADDRESS_REQUEST, BROADCAST_END_POINT);
                    var data = TryReceive(udp, out sender);
                    if (data == null)
                    {
                        // After a timeout the loop sleeps one more interval, so with no reply
                        // requests go out about every 10 seconds.
                        Thread.Sleep(SEND_REQUEST_INTERVAL);
                        continue;
                    }

                    // A reply with other content is ignored, and the request is resent at once.
                    if (data.SequenceEqual(Common.Protocol.Discovery.SERVER_ANSWER))
                        break;
                }

                // The reply's UDP source port is replaced with the TCP transmission port.
                sender.Port = Common.Protocol.Transmission.PORT;

                return sender;
            }
        }

        private static byte[] TryReceive(UdpClient udp, out IPEndPoint endPoint)
        {
            endPoint = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                return udp.Receive(ref endPoint);
            }
            catch (SocketException ex)
            {
                if (ex.SocketErrorCode == SocketError.TimedOut)
                {
                    return null;
                }
                throw;
            }
        }

        // IDLECLOSER_DISCOVERY_ADDRESS, when set, replaces the broadcast address (e.g. 127.0.0.1).
        private static readonly IPEndPoint BROADCAST_END_POINT = new IPEndPoint(
            IPAddress.Parse(Environment.GetEnvironmentVariable("IDLECLOSER_DISCOVERY_ADDRESS") ?? "255.255.255.255"), Common.Protocol.Discovery.PORT);
        /// <summary>
        /// Used in milliseconds, both as the receive timeout and as the pause between unanswered
        /// requests.
        /// </summary>
        private const int SEND_REQUEST_INTERVAL = 5000;
    }
}
