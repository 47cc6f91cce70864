/*
 * Shared constants for server discovery: a fixed port number and the ASCII byte strings for the
 * request and its answer.
 */
#region

using System.Text;

#endregion

namespace IdleCloser.Common.Protocol
{
    public static class Discovery
    {
        public const int PORT = 18751;
        public static readonly byte[] SERVER_ADDRESS_REQUEST =
                Encoding.ASCII.GetBytes("Where is IdleCloser server?");
        public static readonly byte[] SERVER_ANSWER = Encoding.ASCII.GetBytes("IdleCloser server is here!");
    }
}
