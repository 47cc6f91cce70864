/*
 * Tests for the control-panel view models. ServerSettings must refuse edits to a field until its
 * whole settings message is set, rebuild that message on each edit, and leave it unchanged when
 * validation throws. The search-mode and CPU-mode flags must map to and from the criteria and the
 * threshold mode, and raise change notifications. Other tests cover the per-client edit proxy
 * adding and removing overrides, the activation texts, the in-place merge of the process list, and
 * the delayed watcher's debounce. They also check the watcher's use from two threads at once and
 * the short user names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using IdleCloser.Common.Protocol;
using IdleCloser.ControlPanel;
using Xunit;

namespace IdleCloser.Tests
{
    public class ControlPanelTests
    {
        static ProcessState Process(string user, int processId)
        {
            // Every process is on loopback, on machine PC, with the user name PC\ plus the given
            // name; calls differ only by user and id.
            return new ProcessState(IPAddress.Loopback, "PC", "PC\\" + user, processId);
        }

        [Fact]
        public void SettingsSettersRebuildTheirMessages()
        {
            var settings = new ServerSettings();
            // Before the message that holds a field is set, setting that field throws
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => settings.CloseAutomatically = true);
            Assert.Throws<InvalidOperationException>(() => settings.SearchString = "Report");
            Assert.Throws<InvalidOperationException>(() => settings.CpuUsageThreshold = 5);

            settings.CloseSettings = new AutoCloseSettings(false, TimeSpan.FromMinutes(30));
            settings.CloseAutomatically = true;
            // Each field setter replaces the message with a new one that carries the change, as
            // read back through CloseSettings.
            settings.IdleTimeout = TimeSpan.FromMinutes(10);
            Assert.True(settings.CloseSettings.CloseAutomatically);
            Assert.Equal(TimeSpan.FromMinutes(10), settings.CloseSettings.IdleTimeout);

            var before = settings.CloseSettings;
            // A 4-second timeout is rejected with ArgumentException; CloseSettings stays the same
            // instance and IdleTimeout still reads 10 minutes.
            Assert.Throws<ArgumentException>(() => settings.IdleTimeout = TimeSpan.FromSeconds(4));
            Assert.Same(before, settings.CloseSettings);
            Assert.Equal(TimeSpan.FromMinutes(10), settings.IdleTimeout);

            settings.CpuCloseSettings = CpuCloseSettings.Default;
            settings.CpuUsageThreshold = 25;
            settings.DelayCloseOfCpuActiveProcesses = false;
            Assert.False(settings.CpuCloseSettings.DelayCloseOfCpuActiveProcesses);
            Assert.Equal(25, settings.CpuCloseSettings.CpuUsageThreshold);
        }

        [Fact]
        public void SearchModeChoicesHonourTheirValue()
        {
            var settings = new ServerSettings { SearchCriteria = ProcessSearchCriteria.SearchByTitlePart("Report") };

            // Clearing the title flag switches the criteria to a path search and keeps the search
            // string.
            settings.SearchByWindowTitlePart = false;
            Assert.Equal(ProcessSearchCriteria.SearchByPathPart("Report"), settings.SearchCriteria);
            // Clearing the path flag switches back to title search: a false value on either flag
            // chooses the other mode.
            settings.SearchByExecutablePathPart = false;
            Assert.Equal(ProcessSearchCriteria.SearchByTitlePart("Report"), settings.SearchCriteria);
            settings.SearchByExecutablePathPart = true;
            // In path mode, a new search string keeps the mode, and the title flag reads false.
            settings.SearchString = "winword";
            Assert.Equal(ProcessSearchCriteria.SearchByPathPart("winword"), settings.SearchCriteria);
            Assert.False(settings.SearchByWindowTitlePart);
        }

        [Fact]
        public void CpuModeFollowsServerAndView()
        {
            var settings = new ServerSettings();
            var notified = new List<string>();
            // Records the name of every PropertyChanged event raised.
            settings.PropertyChanged += (_, e) => notified.Add(e.PropertyName);

            settings.CpuCloseSettings = new CpuCloseSettings(true, 10, CpuThresholdMode.RelativeSingleCore);
            // Setting a whole CpuCloseSettings also raises the derived flag's notification, so the
            // view follows values that come from the server.
            Assert.Contains("CpuThresholdSingleCore", notified);
            Assert.True(settings.CpuThresholdSingleCore);

            // Clearing the flag rebuilds the message in entire-CPU mode and keeps the threshold of
            // 10.
            settings.CpuThresholdSingleCore = false;
            Assert.Equal(CpuThresholdMode.RelativeEntireCpu, settings.CpuCloseSettings.CpuThresholdMode);
            Assert.Equal(10, settings.CpuCloseSettings.CpuUsageThreshold);
        }

        [Fact]
        public void ClientSettingsEditProxyOverridesSelectedProcessClient()
        {
            var settings = new ServerSettings();
            var proxy = new ClientSettingsEditProxy(settings) { SelectedProcess = Process("ann", 7) };
            // Before the selected process's client has an override, editing a close field throws.
            Assert.Throws<InvalidOperationException>(() => proxy.CloseAutomatically = true);

            // Turning the override on adds exactly one ClientSettings for that client, with the
            // default close settings.
            proxy.OverrideCloseSettings = true;
            var added = settings.ClientSettings.Single();
            Assert.Equal(new ClientInfo("PC\\ann", "PC"), added.Client);
            Assert.Equal(AutoCloseSettings.Default, added.CloseSettings);
            Assert.True(proxy.OverrideCloseSettings);

            // A different process of the same user and machine maps to the same client, so the
            // edits reach the entry added above.
            proxy.SelectedProcess = Process("ann", 8);
            proxy.IdleTimeout = TimeSpan.FromMinutes(10);
            Assert.True(added.ClientCloseSettings.Override);
            Assert.Equal(TimeSpan.FromMinutes(10), added.ClientCloseSettings.IdleTimeout);

            // Turning the override off removes the entry, after which field edits throw again.
            proxy.OverrideCloseSettings = false;
            Assert.Empty(settings.ClientSettings);
            Assert.Throws<InvalidOperationException>(() => proxy.IdleTimeout = TimeSpan.FromMinutes(5));
        }

        [Fact]
        public void ActivationStateTexts()
        {
            // A trial ending ten days from now shows the days left at the end of the expiration
            // text and has no details.
            var state = new ActivationState { ActivationInfo = ActivationInfo.Trial(DateTime.UtcNow.AddDays(10)) };
            Assert.Equal("Trial period", state.Status);
            Assert.Equal("", state.Details);
            Assert.Equal("/Resources/Trial.png", state.IconPath);
            Assert.EndsWith("(10 days left)", state.ExpirationDate);

            state.ActivationInfo = ActivationInfo.Expired(DateTime.UtcNow.AddDays(-1), 0);
            Assert.Equal("License expired", state.Status);
            Assert.StartsWith("License period is over.", state.Details);
            Assert.False(state.IsUsageAllowed);

            // Both broken states share one status and differ only in their details; the expiration
            // date reads "-".
            state.ActivationInfo = ActivationInfo.InconsitentSystemTime;
            Assert.Equal("Activation is broken", state.Status);
            Assert.Contains("system time", state.Details);
            Assert.Equal("-", state.ExpirationDate);
            state.ActivationInfo = ActivationInfo.InformationCorrupted;
            Assert.Equal("Activation is broken", state.Status);
            Assert.Contains("corrupted", state.Details);
        }

        [Fact]
        public void ServerStateMergeKeepsExistingAndDropsGone()
        {
            var state = new ServerState();
            // Two users each have a process with id 1, so the id alone does not identify a
            // process.
            state.UpdateProcesses(new[] { Process("ann", 1), Process("bob", 1) });
            var ann = state.Processes[0];

            // The new list repeats the first user's process 1 with a changed idle time and adds
            // process 2; the second user's process is gone.
            state.UpdateProcesses(new[] { new ProcessState(IPAddress.Loopback, "PC", "PC\\ann", 1) { IdleTime = TimeSpan.FromMinutes(2) },
                    Process("ann", 2) });

            // The existing object is kept and updated in place; entries that are gone are dropped
            // and new ones follow it.
            Assert.Same(ann, state.Processes[0]);
            Assert.Equal(TimeSpan.FromMinutes(2), ann.IdleTime);
            Assert.Equal(new[] { 1, 2 }, state.Processes.Select(p => p.ProcessId));
            Assert.All(state.Processes, p => Assert.Equal("PC\\ann", p.UserName));
            Assert.Equal(2, state.InstanceCount);
        }

        [Fact]
        public void DelayedMultiPropertyWatcherReportsOnceAfterTimeout()
        {
            var settings = new ServerSettings();
            var watcher = new DelayedMultiPropertyWatcher();
            var reported = new List<Message>();
            watcher.PropertyChanged += (name, value) => reported.Add(value);
            // Watches CloseSettings with a 300 ms delay; the given value is the baseline the
            // watcher compares against.
            watcher.Add(settings, "CloseSettings", TimeSpan.FromMilliseconds(300), new AutoCloseSettings(false, TimeSpan.FromMinutes(30)));
            watcher.Update();
            Assert.Empty(reported);

            settings.CloseAutomatically = true;
            settings.IdleTimeout = TimeSpan.FromMinutes(10);
            // Both edits fall within the delay, so nothing is reported yet.
            watcher.Update();
            Assert.Empty(reported);

            Thread.Sleep(350);
            // 350 ms after the last edit, one report carries both edits; the second Update adds
            // nothing, which Single checks.
            watcher.Update();
            watcher.Update();
            var sent = (AutoCloseSettings) reported.Single();
            Assert.True(sent.CloseAutomatically);
            Assert.Equal(TimeSpan.FromMinutes(10), sent.IdleTimeout);
        }

        [Fact]
        public void DelayedMultiPropertyWatcherTakesAddsAndRemovesWhileUpdating()
        {
            var watcher = new DelayedMultiPropertyWatcher();
            // 100 watched entries make each Update walk a list while the other thread adds and
            // removes entries.
            for (int i = 0; i < 100; i++)
                watcher.Add<ClientAutoCloseSettings>(new ClientSettings(new ClientInfo("PC\\u" + i, "PC")), "ClientCloseSettings", TimeSpan.FromSeconds(1));
            var editor = new Thread(() =>
            {
                for (int i = 0; i < 2000; i++)
                {
                    var settings = new ClientSettings(new ClientInfo("PC\\ann", "PC"));
                    watcher.Add<ClientAutoCloseSettings>(settings, "ClientCloseSettings", TimeSpan.FromSeconds(1));
                    watcher.RemoveMatches((x, _) => ReferenceEquals(x, settings));
                }
            });
            editor.Start();
            // Update runs on this thread for as long as the editor thread runs; the test passes if
            // no exception escapes.
            while (editor.IsAlive)
                watcher.Update();
        }

        [Fact]
        public void ClientStateShortUserName()
        {
            // A domain part equal to the machine name is shown as "."; any other domain is kept.
            Assert.Equal(".\\PCadmin", new ClientState(IPAddress.Loopback, "PC", "PC\\PCadmin").UserShortName);
            Assert.Equal("OFFICE\\ann", new ClientState(IPAddress.Loopback, "PC", "OFFICE\\ann").UserShortName);
        }
    }
}
