/*
 * Runs a background thread that finds the server, connects to it over TCP and hands the connection
 * to a subclass as a MessageStream, then starts over when that session ends. The thread starts in
 * the constructor, so the loop begins as soon as a subclass instance is built. ConnectionState
 * moves from Detecting to Connecting to Connected along that path and returns to Detecting after
 * each session; each actual change raises ConnectionStateChanged on the network thread. Socket and
 * message-stream failures are logged and retried after one second; any other exception leaves the
 * loop.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IdleCloser.Common;

namespace IdleCloser.Client
{
    public enum RemoteServerConnectionState
    {
        Detecting = 0,
        Connecting = 1,
        Connected = 2
    }

    public abstract class RemoteServerBase : HavingLog, IDisposable
    {
        public RemoteServerConnectionState ConnectionState
        {
            get { return _connectionState; }
            private set
            {
                // Raises the event only on a real change, so the repeated Detecting assignments in
                // the catch, the finally and DetectServer produce a single notification.
                if (_connectionState != value)
                {
                    _connectionState = value;
                    if (ConnectionStateChanged != null)
                        ConnectionStateChanged(this, EventArgs.Empty);
                }
            }
        }

        public event EventHandler ConnectionStateChanged;

        protected RemoteServerBase(ILogger logger)
            : base(logger)
        {
            // The base constructor runs before the derived constructor body, so the network loop
            // can reach WorkWithMessageStream before that body finishes.
            _thread = new Thread(NetworkProcedure);
            _thread.Start();
        }

        public void Dispose()
        {
            _thread.Abort();
            // Join makes Dispose return only after the network thread has stopped.
            _thread.Join();
        }

        private void NetworkProcedure()
        {
            // There is no exit condition; the loop ends only when an exception escapes the catch
            // below or the thread is aborted.
            while (true)
            {
                try
                {
                    var serverEndPoint = DetectServer();
                    ConnectAndWorkWith(serverEndPoint);
                }
                catch (Exception ex)
                {
                    // Only these two exception types count as recoverable connection failures;
                    // anything else is rethrown and ends the network thread.
                    if (ex is SocketException || ex is MessageStreamException)
                    {
                        Log("Exception occured during operation: {0}", ex.Message);
                        Log("Restarting the server connection procedure after 1 seconds...");
                        ConnectionState = RemoteServerConnectionState.Detecting;
                        Thread.Sleep(1000);
                    }
                    else
                        throw;
                }
                finally
                {
                    // Also runs when WorkWithMessageStream returns normally, so the next pass
                    // always begins from Detecting.
                    ConnectionState = RemoteServerConnectionState.Detecting;
                }
            }
        }

        private IPEndPoint DetectServer()
        {
            ConnectionState = RemoteServerConnectionState.Detecting;
            Log("Trying to determine the server's address...");
            var endPoint = ServerDetector.Detect();
            Log("The server found at {0}", endPoint);
            return endPoint;
        }

        private void ConnectAndWorkWith(IPEndPoint serverEndPoint)
        {
            ConnectionState = RemoteServerConnectionState.Connecting;
            using (var client = new TcpClient())
            {
                Log("Trying to connect to the server at {0}", serverEndPoint);
                // Only the discovered address is used; the port is always the fixed transmission
                // port.
                client.Connect(serverEndPoint.Address, Common.Protocol.Transmission.PORT);
                ConnectionState = RemoteServerConnectionState.Connected;
                Log("Connection to the server is established");

                // Disposes the network stream once the subclass returns, before the TcpClient
                // itself is disposed.
                using (client.GetStream())
                {
                    WorkWithMessageStream(new MessageStream(client));
                }
            }
        }

        protected abstract void WorkWithMessageStream(MessageStream stream);

        private readonly Thread _thread;
        private RemoteServerConnectionState _connectionState;
    }
}
