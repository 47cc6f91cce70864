/*
 * Harness for end-to-end server tests. RunningServer points the registry at a folder beside the
 * test binaries and sets a discovery address, both through environment variables. It resets the
 * registry data to a fresh trial and stores known settings, then starts the server loop on a
 * thread and waits until discovery is answered; Dispose aborts that thread. Peer is a raw protocol
 * client: it connects with retries, sends a ClientInfo first, buffers received messages in a
 * queue, and sends keep-alives while it waits. Test parallelization is off for the assembly,
 * because every server uses the same ports and registry key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;
using IdleCloser.Server;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IdleCloser.Tests
{
    /// <summary>
    /// A Server on a thread, started as ServerMain starts it, with the registry kept apart.
    /// </summary>
    sealed class RunningServer : IDisposable
    {
        public const string InitialPassword = "administrator";

        static RunningServer()
        {
            // Set in the static constructor, so both variables are in place before any server
            // starts or registry access happens in the process; Mono reads MONO_REGISTRY_PATH for
            // where its registry is stored.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
            Environment.SetEnvironmentVariable("IDLECLOSER_DISCOVERY_ADDRESS", "127.0.0.1");
        }

        readonly Thread _thread;

        /// <summary>
        /// Begins the trial as the install step /R does; activation, when given, replaces its data.
        /// </summary>
        public RunningServer(ActivationData activation = null)
        {
            // BeginTrial deletes the key, so the settings are written after it. Setting them
            // through the properties also refreshes the static caches in Settings, which would
            // otherwise keep values from an earlier test.
            BeginTrial();
            if (activation != null)
                Assert.True(ActivationDataStorage.Save(activation));
            Settings.SetAdminPassword(InitialPassword);
            Settings.SearchCriteria = ProcessSearchCriteria.SearchNothing;
            Settings.AutoCloseSettings = AutoCloseSettings.Default;
            Settings.CpuCloseSettings = CpuCloseSettings.Default;

            // Starts the server the same way the service does; it runs until Dispose aborts the
            // thread.
            _thread = new Thread(() => Runnable.RunForever(new ConsoleLogger(), x => new Server.Server(x)));
            _thread.Start();
            Assert.True(AnswersDiscovery(), "the server does not answer discovery");
        }

        public static void BeginTrial()
        {
            DeleteRegistryData();
            Assert.True(ActivationDataStorage.WriteFirstUsage());
        }

        public static void DeleteRegistryData()
        {
            // Passing false means a missing key raises no error.
            Registry.LocalMachine.DeleteSubKeyTree(ActivationDataStorage.RegistryKeyName, false);
        }

        public Peer Admin(string password = InitialPassword)
        {
            // Tries to log in for up to 10 seconds, each attempt on a new connection, disposing a
            // refused connection and waiting 500 ms before the next.
            var deadline = DateTime.Now.AddSeconds(10);
            while (DateTime.Now < deadline)
            {
                var admin = new Peer(new ClientInfo("PC\\admin", "PC"));
                admin.Send(new AdminLoginRequest(password));
                // Expect returns null when no answer arrives within its 5 seconds.
                var answer = admin.Expect<AdminRequestAnswer>();
                if (answer != null && answer.Result == AdminRequestResult.Granted)
                    return admin;
                admin.Dispose();
                Thread.Sleep(500);
            }
            throw new TimeoutException("Administrator's login is not granted");
        }

        static bool AnswersDiscovery()
        {
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // A 200 ms receive timeout over 50 tries gives about ten seconds in all; a timeout
                // throws SocketException, which is caught so the loop tries again.
                udp.Client.ReceiveTimeout = 200;
                for (int i = 0; i < 50; i++)
                {
                    try
                    {
                        udp.Send(Discovery.SERVER_ADDRESS_REQUEST, new IPEndPoint(IPAddress.Loopback, Discovery.PORT));
                        var sender = new IPEndPoint(IPAddress.Any, 0);
                        if (udp.Receive(ref sender).SequenceEqual(Discovery.SERVER_ANSWER))
                            return true;
                    }
                    catch (SocketException)
                    {
                    }
                }
            }
            return false;
        }

        public void Dispose()
        {
            _thread.Abort();
            _thread.Join();
        }
    }

    /// <summary>
    /// The agent's or the control panel's end of a connection, on the wire.
    /// </summary>
    sealed class Peer : IDisposable
    {
        readonly TcpClient _tcp;
        readonly MessageStream _stream;
        readonly Queue<Message> _unread = new Queue<Message>();
        /// <summary>
        /// Collect sends a keep-alive once more than a second has passed since this time.
        /// </summary>
        DateTime _lastSent = DateTime.Now;

        public Peer(ClientInfo info)
        {
            // The server answers discovery a moment before it accepts connections
            for (int attempt = 0; _tcp == null; attempt++)
            {
                try
                {
                    _tcp = new TcpClient();
                    _tcp.Connect(IPAddress.Loopback, Transmission.PORT);
                }
                catch (SocketException) when (attempt < 20)
                {
                    // The failed TcpClient is closed and set to null, which keeps the loop going.
                    _tcp.Close();
                    _tcp = null;
                    Thread.Sleep(100);
                }
            }
            _stream = new MessageStream(_tcp);
            Send(info);
        }

        public void Send(Message message)
        {
            _stream.Write(message);
            _lastSent = DateTime.Now;
        }

        /// <summary>
        /// Every T that matches within the time, keeping the connection alive meanwhile; what
        /// follows the first match stays unread when stopAtFirst.
        /// </summary>
        public List<T> Collect<T>(double seconds, Func<T, bool> match = null, bool stopAtFirst = false) where T : Message
        {
            var result = new List<T>();
            var deadline = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < deadline)
            {
                // Buffered messages are checked before any new read. Messages that do not match
                // are discarded, while those after a stopAtFirst match stay queued.
                while (_unread.Count > 0)
                {
                    var message = _unread.Dequeue() as T;
                    if (message != null && (match == null || match(message)))
                    {
                        result.Add(message);
                        if (stopAtFirst)
                            return result;
                    }
                }
                foreach (var message in _stream.ReadAll())
                    _unread.Enqueue(message);
                // Sends DontKillMePlease after more than a second without sending, so that the
                // server's check for silent clients does not drop this peer.
                if (DateTime.Now - _lastSent > TimeSpan.FromSeconds(1))
                    Send(new DontKillMePlease());
                Thread.Sleep(20);
            }
            return result;
        }

        public T Expect<T>(Func<T, bool> match = null, double seconds = 5) where T : Message
        {
            return Collect(seconds, match, true).FirstOrDefault();
        }

        /// <summary>
        /// Whether the server closed the connection within the time.
        /// </summary>
        public bool ClosedWithin(double seconds)
        {
            return SpinWait.SpinUntil(() =>
            {
                foreach (var message in _stream.ReadAll())
                    _unread.Enqueue(message);
                // A socket that is ready to read but has nothing available has reached end of
                // stream, meaning the server closed it; messages read meanwhile stay queued.
                return _tcp.Client.Poll(0, SelectMode.SelectRead) && _tcp.Available == 0;
            }, TimeSpan.FromSeconds(seconds));
        }

        public void Dispose()
        {
            _tcp.Close();
        }
    }
}
