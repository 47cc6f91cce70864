/*
 * Integration tests that start a server through RunningServer, connect client agents as Peer
 * objects and an administrator through server.Admin(), then exchange protocol messages and check
 * the replies. Expect waits for one message of a type, optionally matching a predicate, and
 * Collect gathers every message of a type over a wait. Each test disposes its server and peers
 * through using blocks, so state built in one test ends with it. The last test checks the
 * licensing rules directly through ActivationData and Activator.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using IdleCloser.Client;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;
using IdleCloser.Server;
using Xunit;

namespace IdleCloser.Tests
{
    public class ServerTests
    {
        /// <summary>
        /// Fixed client identities; the assertions below match clients by UserName.
        /// </summary>
        static readonly ClientInfo Ann = new ClientInfo("PC1\\ann", "PC1");
        static readonly ClientInfo Bob = new ClientInfo("PC2\\bob", "PC2");

        /// <summary>
        /// Remote server that finds the running server by itself, with null passed to the base, and
        /// reports the stream it is handed.
        /// </summary>
        class DetectingServer : RemoteServerBase
        {
            public readonly ManualResetEventSlim StreamHanded = new ManualResetEventSlim();

            public DetectingServer() : base(null)
            {
            }

            protected override void WorkWithMessageStream(MessageStream stream)
            {
                // Identifies itself as Ann, then signals the test that the stream arrived.
                stream.Write(Ann);
                StreamHanded.Set();
                // Blocks the handler thread for good, so the connection stays open while the test
                // checks ConnectionState; only Dispose ends it.
                Thread.Sleep(Timeout.Infinite);
            }
        }

        /// <summary>
        /// Builds an idle report; for example Idler(2, 40, 0.5f) gives process 2 named "app2", idle
        /// for 40 minutes, with single-core usage 0.5.
        /// </summary>
        static IdleState Idler(int processId, double idleMinutes, float singleCoreUsage = 0)
        {
            return new IdleState(processId, "app" + processId)
            {
                IdleTime = TimeSpan.FromMinutes(idleMinutes),
                SingleCoreUsage = new Usage(singleCoreUsage)
            };
        }

        [Fact]
        public void ClientLibraryFindsServerAndGetsConnectedStream()
        {
            using (var server = new RunningServer())
            using (var admin = server.Admin())
            {
                var remote = new DetectingServer();
                try
                {
                    // ConnectionState is only checked after the stream was handed, within a 15
                    // second wait.
                    Assert.True(remote.StreamHanded.Wait(TimeSpan.FromSeconds(15)));
                    Assert.Equal(RemoteServerConnectionState.Connected, remote.ConnectionState);
                    Assert.NotNull(admin.Expect<ClientsStateDump>(d => d.Clients.Any(c => c.Client.UserName == Ann.UserName)));
                }
                finally
                {
                    remote.Dispose();
                }
            }
        }

        [Fact]
        public void ClientShowsUpInDumpAndIsDroppedWhenSilent()
        {
            using (var server = new RunningServer())
            using (var admin = server.Admin())
            using (var agent = new Peer(Ann))
            {
                // A newly connected agent first receives a criteria that searches nothing; it must
                // be read before the agent reports idle states.
                Assert.Equal(ProcessSearchCriteria.SearchNothing, agent.Expect<ProcessSearchCriteria>());
                agent.Send(new IdleStates(new[] { Idler(42, 3) }));

                // The predicate requires idlers, so earlier dumps that list Ann without idle
                // processes are skipped.
                var dump = admin.Expect<ClientsStateDump>(d => d.Clients.Any(c => c.Client.UserName == Ann.UserName && c.Idlers.Any()));
                Assert.NotNull(dump);
                Assert.Equal(1, dump.ClientCount);
                var record = dump.Clients.Single();
                Assert.Equal(IPAddress.Loopback, record.Client.IPAddress);
                Assert.Equal(42, record.Idlers.Single().ProcessId);

                // The agent sends nothing more, so the server drops it: a later dump shows no
                // clients and the agent's connection closes.
                Assert.NotNull(admin.Expect<ClientsStateDump>(d => d.ClientCount == 0, 10));
                Assert.True(agent.ClosedWithin(2));
            }
        }

        [Fact]
        public void AdministratorLogin()
        {
            using (var server = new RunningServer())
            using (var first = new Peer(Ann))
            using (var second = new Peer(Bob))
            using (var intruder = new Peer(new ClientInfo("PC3\\eve", "PC3")))
            {
                // A wrong password is refused without closing the connection, which lets the same
                // peer try again.
                first.Send(new AdminLoginRequest("wrong password"));
                Assert.Equal(AdminRequestResult.InvalidCredentials, first.Expect<AdminRequestAnswer>().Result);

                first.Send(new AdminLoginRequest(RunningServer.InitialPassword));
                Assert.Equal(AdminRequestResult.Granted, first.Expect<AdminRequestAnswer>().Result);
                // After a grant the test reads auto-close settings, CPU settings and activation
                // info, in that order.
                Assert.False(first.Expect<AutoCloseSettings>().CloseAutomatically);
                Assert.Equal(CpuCloseSettings.Default.CpuUsageThreshold, first.Expect<CpuCloseSettings>().CpuUsageThreshold);
                Assert.Equal(ActivationStatus.Trial, first.Expect<ActivationInfo>().Status);

                // Only one administrator may be logged in at a time.
                second.Send(new AdminLoginRequest(RunningServer.InitialPassword));
                Assert.Equal(AdminRequestResult.AdminAlreadyLoggedIn, second.Expect<AdminRequestAnswer>().Result);

                // A client that never logged in sends admin settings; it is disconnected and the
                // global auto-close setting stays off.
                intruder.Send(new AutoCloseSettings(true, TimeSpan.FromMinutes(1)));
                Assert.True(intruder.ClosedWithin(3));
                Assert.False(Settings.AutoCloseSettings.CloseAutomatically);
            }
        }

        [Fact]
        public void AutoCloseSendsOneKillRequestRespectingCpuAndOverride()
        {
            using (var server = new RunningServer())
            using (var admin = server.Admin())
            using (var ann = new Peer(Ann))
            using (var bob = new Peer(Bob))
            {
                // Global rule: close after 30 idle minutes, with a CPU threshold of 20 in
                // single-core relative mode; Bob then gets a 5 minute override.
                admin.Send(new AutoCloseSettings(true, TimeSpan.FromMinutes(30)));
                admin.Send(new CpuCloseSettings(true, 20, CpuThresholdMode.RelativeSingleCore));
                Assert.NotNull(admin.Expect<ClientsStateDump>(d => d.ClientCount == 2));
                admin.Send(ClientAutoCloseSettings.OverrideFor(Bob, true, TimeSpan.FromMinutes(5)));
                // Drains admin messages for a while, which gives the server time to apply the
                // settings before idle states arrive.
                admin.Collect<Message>(1.5);

                // Process 1 is idle 40 minutes with low usage and is killed; process 2 is idle as
                // long but spared by its CPU usage; process 3 at 10 minutes is under Ann's 30
                // minute limit. Bob's process 4 at 10 minutes exceeds his 5 minute override.
                ann.Send(new IdleStates(new[] { Idler(1, 40, 0.01f), Idler(2, 40, 0.5f), Idler(3, 10) }));
                bob.Send(new IdleStates(new[] { Idler(4, 10) }));

                // Exactly one request per process over the whole wait, even though the server may
                // evaluate the idle states more than once.
                Assert.Equal(new[] { 1 }, ann.Collect<KillRequest>(3).Select(k => k.ProcessId));
                Assert.Equal(new[] { 4 }, bob.Collect<KillRequest>(1).Select(k => k.ProcessId));
            }
        }

        [Fact]
        public void AdministratorRequestsReachClients()
        {
            using (var server = new RunningServer())
            using (var ann = new Peer(Ann))
            {
                using (var admin = server.Admin())
                {
                    // The kill request below targets Ann, so the test waits until she is listed.
                    Assert.NotNull(admin.Expect<ClientsStateDump>(d => d.ClientCount == 1));

                    admin.Send(new AdminKillRequest(Ann.UserName, Ann.MachineName, 77));
                    Assert.Equal(77, ann.Expect<KillRequest>().ProcessId);

                    admin.Send(ProcessSearchCriteria.SearchByPathPart("winword"));
                    Assert.NotNull(ann.Expect<ProcessSearchCriteria>(c => c.IsSearchByExecutablePathPart && c.SearchString == "winword"));

                    // An unknown serial is rejected and the trial status stays unchanged.
                    admin.Send(new ActivationRequest(new SerialKey("ABCD-EFGH-IJKL-MNOP-QRST-UVWX")));
                    var activation = admin.Expect<ActivationAnswer>();
                    Assert.Equal(ActivationResult.BadSerial, activation.Result);
                    Assert.Equal(ActivationStatus.Trial, activation.ActivationInfo.Status);

                    // Checks run in order: wrong old password, then a new password that is too
                    // short, then a valid change.
                    admin.Send(new ChangeAdminPasswordRequest("wrong password", "new password"));
                    Assert.Equal(ChangeAdminPasswordResult.OldPasswordInvalid, admin.Expect<ChangeAdminPasswordAnswer>().Result);
                    admin.Send(new ChangeAdminPasswordRequest(RunningServer.InitialPassword, "short"));
                    Assert.Equal(ChangeAdminPasswordResult.NewPasswordBad, admin.Expect<ChangeAdminPasswordAnswer>().Result);
                    admin.Send(new ChangeAdminPasswordRequest(RunningServer.InitialPassword, "new password"));
                    Assert.Equal(ChangeAdminPasswordResult.Success, admin.Expect<ChangeAdminPasswordAnswer>().Result);
                }

                // The first admin session is closed by now, so logging in with the new password is
                // not blocked by the one-administrator rule and confirms the change held.
                server.Admin("new password").Dispose();
            }
        }

        [Fact]
        public void ExpiredLicenseNeitherKillsNorClosesAutomatically()
        {
            var now = DateTime.UtcNow;
            // Dates 15 days and 1 day in the past with no serial keys give an expired license.
            using (var server = new RunningServer(new ActivationData(now.AddDays(-15), now.AddDays(-1), new SerialKey[0])))
            using (var admin = server.Admin())
            using (var ann = new Peer(Ann))
            {
                Assert.Equal(ActivationStatus.Expired, admin.Expect<ActivationInfo>().Status);
                admin.Send(new AutoCloseSettings(true, TimeSpan.FromMinutes(30)));
                ann.Send(new IdleStates(new[] { Idler(1, 40) }));
                Assert.NotNull(admin.Expect<ClientsStateDump>(d => d.ClientCount == 1));
                admin.Send(new AdminKillRequest(Ann.UserName, Ann.MachineName, 1));

                // Neither auto-close (40 minutes against 30) nor an explicit admin kill reaches
                // the client while the license is expired.
                Assert.Empty(ann.Collect<KillRequest>(3));
            }
        }

        [Fact]
        public void LicenseRules()
        {
            var now = DateTime.UtcNow;
            // Equal dates at the current time start a trial that expires 14 days later.
            var trial = new ActivationData(now, now, new SerialKey[0]).Initialize();
            Assert.Equal(ActivationStatus.Trial, trial.Status);
            Assert.Equal(now.AddDays(14), trial.ExpirationDate);

            // A first date 15 days back lies outside the 14 day trial, so the status is Expired.
            Assert.Equal(ActivationStatus.Expired,
                    new ActivationData(now.AddDays(-15), now.AddDays(-1), new SerialKey[0]).Initialize().Status);
            // A first date in the future, or a second date earlier than the first, gives the
            // inconsistent time result.
            Assert.Equal(ActivationInfo.InconsitentSystemTime,
                    new ActivationData(now.AddDays(1), now.AddDays(1), new SerialKey[0]).Initialize());
            Assert.Equal(ActivationInfo.InconsitentSystemTime,
                    new ActivationData(now.AddDays(-1), now.AddDays(-2), new SerialKey[0]).Initialize());

            // Activator reads the stored data, so its result follows what BeginTrial or
            // DeleteRegistryData left there.
            RunningServer.BeginTrial();
            using (var activator = new Server.Activator())
                Assert.Equal(ActivationStatus.Trial, activator.ActivationInfo.Status);

            RunningServer.DeleteRegistryData();
            using (var activator = new Server.Activator())
                Assert.Equal(ActivationInfo.InformationCorrupted, activator.ActivationInfo);
        }
    }
}
