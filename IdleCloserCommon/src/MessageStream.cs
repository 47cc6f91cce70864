/*
 * Sends and receives Message objects over a connected TcpClient, framing each one as a 4-byte
 * big-endian length followed by a BinaryFormatter body. TryRead returns null instead of waiting
 * when too few bytes are buffered. It keeps a header it has already parsed in
 * _expectedMessageLength across calls until the whole body has arrived. Any I/O or deserialization
 * failure marks the stream broken, and after that every read or write throws
 * MessageStreamException. Deserialization binds only the types that MessageTypeBinder accepts.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using IdleCloser.Common.Protocol;

#endregion

namespace IdleCloser.Common
{
    public class MessageStreamException : Exception
    {
        public MessageStreamException(string message, Exception inner = null)
                : base(message, inner)
        {
        }
    }

    public class MessageStream
    {
        private BinaryFormatter _formatter = new BinaryFormatter { Binder = new MessageTypeBinder() };
        private MemoryStream _serializationStream = new MemoryStream();
        private TcpClient _tcp;
        private NetworkStream _tcpStream;
        /// <summary>
        /// Holds the length from a header that was already consumed while its body is still
        /// incomplete; zero means the next read starts with a new header.
        /// </summary>
        private int _expectedMessageLength;
        private byte[] _bufferForLength = new byte[4];
        private bool _broken;

        public MessageStream(TcpClient tcp)
        {
            if (tcp == null)
            {
                throw new ArgumentNullException("tcp");
            }

            if (!tcp.Connected)
            {
                throw new ArgumentException("Given TcpClient should be connected", "tcp");
            }

            _tcp = tcp;
            _tcpStream = tcp.GetStream();
        }

        public bool Broken
        {
            get
            {
                return _broken;
            }
        }

        public bool Alive
        {
            get
            {
                if (_broken)
                {
                    return false;
                }

                if (!_tcp.Connected)
                {
                    return false;
                }

                // A failed probe makes Alive false but does not mark the stream broken, unlike a
                // failed read or write.
                if (!ProbeAliveness())
                {
                    return false;
                }

                return true;
            }
        }

        public IList<Message> ReadAll()
        {
            var result = new List<Message>();
            Message message;

            while ((message = TryRead()) != null)
            {
                result.Add(message);
            }

            return result;
        }

        public Message TryRead()
        {
            EnsureNotBroken();

            // A new header is read only when none is pending, so a header consumed on an earlier
            // call is not read again.
            if (_expectedMessageLength == 0 && !TryReadLength(ref _expectedMessageLength))
            {
                return null;
            }

            // A header that carries length zero leaves the field at zero, so that header is
            // consumed and the call returns null.
            if (_expectedMessageLength != 0)
            {
                var message = TryReadBody(_expectedMessageLength);
                if (message != null)
                {
                    _expectedMessageLength = 0;
                    return message;
                }
            }

            return null;
        }

        public void Write(Message message)
        {
            EnsureNotBroken();

            SetTo(_serializationStream, message);
            var messageLength = BitConverter.GetBytes((int) _serializationStream.Length);
            // Reversing the bytes on little-endian machines puts the length in big-endian order,
            // which matches TryReadLength; for example, 300 is sent as the bytes 00 00 01 2C.
            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(messageLength);
            }

            try
            {
                _tcpStream.Write(messageLength, 0, messageLength.Length);
                _serializationStream.WriteTo(_tcpStream);    
            }
            catch (Exception ex)
            {
                BreakAndThrow(ex);
                throw;
            }
        }

        private bool TryReadLength(ref int length)
        {
            // Fewer than four buffered bytes means the header is incomplete, and returning false
            // here avoids blocking on Read.
            if (_tcp.Available < 4)
            {
                return false;
            }

            try
            {
                _tcpStream.Read(_bufferForLength, 0, _bufferForLength.Length);
            }
            catch (Exception ex)
            {
                BreakAndThrow(ex);
                throw;
            }

            if (BitConverter.IsLittleEndian)
            {
                Array.Reverse(_bufferForLength);
            }

            length = BitConverter.ToInt32(_bufferForLength, 0);
            return true;
        }

        private Message TryReadBody(int length)
        {
            // Waits until the announced number of bytes is buffered; the formatter then reads
            // straight from the network stream rather than from a buffer limited to that length.
            if (_tcp.Available < length)
            {
                return null;
            }

            try
            {
                return (Message) _formatter.Deserialize(_tcpStream);
            }
            catch (Exception ex)
            {
                BreakAndThrow(ex);
                throw;
            }
        }

        private void SetTo(MemoryStream stream, Message message)
        {
            stream.Seek(0, SeekOrigin.Begin);
            _formatter.Serialize(stream, message);
            // The buffer is reused across writes, and Length and WriteTo both cover the whole
            // buffer, so truncating here removes bytes left over from a longer earlier message.
            stream.SetLength(stream.Position);
            stream.Seek(0, SeekOrigin.Begin);
        }

        private bool ProbeAliveness()
        {
            var blocking = _tcp.Client.Blocking;
            try
            {
                var message = new byte[0];
                // A zero-byte send in non-blocking mode tests the socket without sending data or
                // stalling, and the finally block restores the previous blocking mode.
                _tcp.Client.Blocking = false;
                _tcp.Client.Send(message, 0, SocketFlags.None);
            }
                // error - would block - everything is OK, socket if functional, but send buffer gets full
            catch (SocketException ex)
            {
                // Any socket error other than WouldBlock makes Alive false.
                return ex.SocketErrorCode == SocketError.WouldBlock;
            }
            finally
            {
                _tcp.Client.Blocking = blocking;
            }

            return _tcp.Client.Connected;
        }

        private bool IsKnownException(Exception ex)
        {
            return ex is SocketException || ex is IOException || ex is SerializationException;
        }

        private void BreakAndThrow(Exception ex)
        {
            SetBroken();
            // Socket, IO and serialization errors are wrapped in MessageStreamException; any other
            // exception returns here, so the caller rethrows it unchanged.
            if (IsKnownException(ex))
            {
                throw new MessageStreamException("MessageStreamException: " + ex.Message, ex);
            }
        }

        private void SetBroken()
        {
            _broken = true;
        }

        private void EnsureNotBroken()
        {
            if (_broken)
            {
                throw new MessageStreamException("MessageStream is broken");
            }
        }

        /// <summary>
        /// Limits the types that BinaryFormatter may create while deserializing; an unlisted type
        /// raises SerializationException, which BreakAndThrow turns into MessageStreamException.
        /// </summary>
        private sealed class MessageTypeBinder : SerializationBinder
        {
            private static readonly Type[] AllowedGenericDefinitions =
            {
                typeof(List<>),
                typeof(HashSet<>),
                EqualityComparer<object>.Default.GetType().GetGenericTypeDefinition()
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                // Passing false for throwOnError turns a name that cannot be resolved into null,
                // which is then rejected with the same exception as a disallowed type.
                var type = Type.GetType(typeName + ", " + assemblyName, false);
                if (type == null || !IsAllowed(type))
                {
                    throw new SerializationException("Unexpected type in message: " + typeName);
                }

                return type;
            }

            private static bool IsAllowed(Type type)
            {
                // An array is judged by its element type, recursively, so int[][] is allowed and
                // an array of a disallowed type is not.
                if (type.IsArray)
                {
                    return IsAllowed(type.GetElementType());
                }

                if (type.Assembly == typeof(Message).Assembly)
                {
                    return true;
                }

                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(DateTime) ||
                        type == typeof(TimeSpan) || type == typeof(IPAddress))
                {
                    return true;
                }

                // A generic type passes only if its definition is listed and every type argument
                // passes; for example, HashSet<IdleState> is accepted while Dictionary<string,
                // int> is not.
                if (type.IsGenericType &&
                        Array.IndexOf(AllowedGenericDefinitions, type.GetGenericTypeDefinition()) >= 0)
                {
                    foreach (var argument in type.GetGenericArguments())
                    {
                        if (!IsAllowed(argument))
                        {
                            return false;
                        }
                    }

                    return true;
                }

                return false;
            }
        }
    }
}
