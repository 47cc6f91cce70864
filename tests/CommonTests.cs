/*
 * Unit tests for the shared protocol types. A MessageStream pair over a loopback TCP connection
 * must deliver messages intact and in order, and must refuse a serialized type outside its allowed
 * set and mark itself broken. A MessageProcessorTable uses the first rule that matches a message,
 * and a handler returning false ends ProcessAll. Title search is case-sensitive while path search
 * is not, and the CPU threshold check picks its usage figure by mode. OverLoopback builds the
 * connected socket pair, and ReadMessages polls a stream until it has enough messages or ten
 * seconds pass.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;
using Xunit;

namespace IdleCloser.Tests
{
    public class CommonTests
    {
        [Fact]
        public void MessageStreamCarriesMessagesIntactAndInOrder()
        {
            OverLoopback((client, server) =>
            {
                var writer = new MessageStream(client);
                var reader = new MessageStream(server);

                var word = new IdleState(10, "winword") { MainWindowTitle = "Report.docx", IdleTime = TimeSpan.FromMinutes(3) };
                var excel = new IdleState(11, "excel") { CpuUsage = new Usage(0.25f), SingleCoreUsage = Usage.NotAvailable };
                writer.Write(new ClientInfo("PC\\ann", "PC"));
                writer.Write(new IdleStates(new[] { word, excel }));
                writer.Write(new KillRequest(11));

                var received = ReadMessages(reader, 3);

                Assert.Equal(new ClientInfo("PC\\ann", "PC"), received[0]);
                // Sorted by ProcessId, so the asserts do not depend on the order inside
                // IdleStates.
                var states = ((IdleStates) received[1]).OrderBy(s => s.ProcessId).ToList();
                Assert.Equal(2, states.Count);
                Assert.Equal("winword", states[0].ProcessName);
                Assert.Equal("Report.docx", states[0].MainWindowTitle);
                Assert.Equal(TimeSpan.FromMinutes(3), states[0].IdleTime);
                // A Usage built from 0.25 reports a Percent of 25.
                Assert.Equal(25, states[1].CpuUsage.Percent);
                Assert.False(states[1].SingleCoreUsage.Available);
                Assert.Equal(11, ((KillRequest) received[2]).ProcessId);
            });
        }

        [Fact]
        public void MessageStreamRefusesTypeOutsideAllowedSet()
        {
            OverLoopback((client, server) =>
            {
                // Builds a frame by hand: a 4-byte length, reversed from BitConverter's
                // little-endian output on a little-endian host, then a BinaryFormatter body
                // holding a Uri, which is not a Message type.
                var body = new MemoryStream();
                new BinaryFormatter().Serialize(body, new Uri("http://localhost/"));
                var length = BitConverter.GetBytes((int) body.Length);
                Array.Reverse(length);
                client.GetStream().Write(length, 0, 4);
                body.WriteTo(client.GetStream());

                var reader = new MessageStream(server);
                // Waits up to 5 seconds until the body and its 4 length bytes have all arrived, so
                // TryRead sees the complete frame.
                SpinWait.SpinUntil(() => server.Available >= body.Length + 4, 5000);
                Assert.Throws<MessageStreamException>(() => reader.TryRead());
                Assert.True(reader.Broken);
            });
        }

        [Fact]
        public void MessageProcessorTableAppliesFirstMatchingRule()
        {
            var applied = new List<string>();
            var table = new MessageProcessorTable<int>();
            table.AddAction<KillRequest>((n, m) => applied.Add("kill " + m.ProcessId));
            table.AddFunc<ClientInfo>((n, m) => { applied.Add("first " + n); return false; });
            table.AddAction<ClientInfo>((n, m) => applied.Add("second"));

            // A message that no rule matches still counts as handled and returns true.
            Assert.True(table.Process(new DontKillMePlease(), 1));
            // The first ClientInfo rule returns false, which ends ProcessAll; the second
            // ClientInfo rule and the last KillRequest never run, as the expected list shows.
            Assert.False(table.ProcessAll(new Message[] { new KillRequest(5), new ClientInfo("u", "m"), new KillRequest(6) }, 7));

            Assert.Equal(new[] { "kill 5", "first 7" }, applied);
        }

        [Fact]
        public void ProcessSearchCriteriaMatch()
        {
            Assert.True(ProcessSearchCriteria.SearchByTitlePart("Report").Match("Monthly Report - Word"));
            // Title parts match case-sensitively, so the lower-case part misses.
            Assert.False(ProcessSearchCriteria.SearchByTitlePart("report").Match("Monthly Report - Word"));
            Assert.True(ProcessSearchCriteria.SearchByPathPart("office").Match(@"C:\Program Files\Microsoft Office\WINWORD.EXE"));
            // A blank search part matches nothing.
            Assert.False(ProcessSearchCriteria.SearchByPathPart(" ").Match("anything at all"));
            Assert.False(ProcessSearchCriteria.SearchNothing.Match("anything at all"));
        }

        [Fact]
        public void IdleStateAboveThreshold()
        {
            // 5% of the whole CPU but 30% of one core: against a threshold of 20, single-core mode
            // is above it and entire-CPU mode is not.
            var state = new IdleState(1, "p") { CpuUsage = new Usage(0.05f), SingleCoreUsage = new Usage(0.30f) };
            Assert.True(state.AboveThreshold(new CpuCloseSettings(true, 20, CpuThresholdMode.RelativeSingleCore)));
            Assert.False(state.AboveThreshold(new CpuCloseSettings(true, 20, CpuThresholdMode.RelativeEntireCpu)));

            // Unknown usage counts as above the threshold in both modes.
            var unknown = new IdleState(2, "q") { CpuUsage = Usage.NotAvailable, SingleCoreUsage = Usage.NotAvailable };
            Assert.True(unknown.AboveThreshold(new CpuCloseSettings(true, 20, CpuThresholdMode.RelativeSingleCore)));
            Assert.True(unknown.AboveThreshold(new CpuCloseSettings(true, 20, CpuThresholdMode.RelativeEntireCpu)));
        }

        static void OverLoopback(Action<TcpClient, TcpClient> test)
        {
            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            using (var client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, ((IPEndPoint) listener.LocalEndpoint).Port);
                using (var server = listener.AcceptTcpClient())
                {
                    // The listener stops after its one accept; both connected clients stay open
                    // until the using blocks end.
                    listener.Stop();
                    test(client, server);
                }
            }
        }

        internal static List<Message> ReadMessages(MessageStream stream, int count)
        {
            var result = new List<Message>();
            // The loop gives up after ten seconds without failing; the caller's asserts catch a
            // shortfall. It polls every 10 ms.
            var deadline = DateTime.Now.AddSeconds(10);
            while (result.Count < count && DateTime.Now < deadline)
            {
                result.AddRange(stream.ReadAll());
                Thread.Sleep(10);
            }
            return result;
        }
    }
}
