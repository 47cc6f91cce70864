/*
 * Holds the fixed port number shared by both ends of the transmission.
 */
namespace IdleCloser.Common.Protocol
{
    public static class Transmission
    {
        public const int PORT = 18752;
    }
}
