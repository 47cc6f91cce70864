/*
 * On each server tick, walks every client's reported idle processes and sends a kill request for
 * each one whose idle time has passed the timeout that applies to it, unless the CPU settings hold
 * it back. Requests already sent are remembered as (client, process id) pairs, so each request
 * goes out only once. A pair is forgotten when its process no longer qualifies, or when the
 * process or the client disappears. The server calls ForgetAll when usage stops being allowed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.Server
{
	/// <summary>
	/// Sends kill requests to idlers when their idle time is over the limit
	/// </summary>
	internal class AutoIdleCloser : HavingLog
	{
		public AutoIdleCloser(ILogger logger) : base(logger)
		{
		}
		
		public void Update(IEnumerable<RemoteClient> clients)
		{
			foreach (var client in clients) {
				foreach (var state in client.IdleStates) {
					var request = Tuple.Create(client, state.ProcessId);
					
					// Uses the client's own override if one exists, otherwise the general
					// settings. The CPU settings are always the global ones.
					var closeSettings = CloseSettingsFor(client);
					bool idleCloseAllowed   = ShouldBeKilled(state, closeSettings, Settings.CpuCloseSettings);
					bool requestWasSent     = _sentKillRequests.Contains(request);
					
					if (idleCloseAllowed && !requestWasSent) {
						Log("Process {0} on client {1} exceeds idle timeout. Sending kill request", state, client);
						client.Send(new KillRequest(state.ProcessId));
						_sentKillRequests.Add(request);
						
					} else if (!idleCloseAllowed && requestWasSent) {
						// Clearing the record lets a new request go out if the process qualifies
						// again later.
						_sentKillRequests.Remove(request);
					}
				}
			}
			
			// Removes pairs whose client has left the list or no longer reports that process id,
			// so stale pairs do not pile up.
			_sentKillRequests.RemoveWhere(x => !clients.Any(c => x.Item1 == c && c.IdleStates.Any(s => s.ProcessId == x.Item2)));
		}
		
		public void ForgetAll()
		{
			_sentKillRequests.Clear();
		}
		
		AutoCloseSettings CloseSettingsFor(RemoteClient client)
		{
			return Settings.CloseSettingsFor(client.Info) ?? Settings.AutoCloseSettings;
		}
		
		/// <summary>
		/// Example: automatic closing is on, the timeout is 10 minutes, and a process has been idle
		/// for 12 minutes, so closing is allowed. If delaying CPU-active processes is on and the
		/// process is above the threshold, it is spared on this tick.
		/// </summary>
		bool ShouldBeKilled(IdleState process, AutoCloseSettings autoCloseSettings, CpuCloseSettings cpuCloseSettings)
		{
			bool idleCloseAllowed = autoCloseSettings.CloseAutomatically && process.IdleTime >= autoCloseSettings.IdleTimeout;
			bool noCpuPurge       = cpuCloseSettings.DelayCloseOfCpuActiveProcesses && process.AboveThreshold(cpuCloseSettings);
			return idleCloseAllowed && !noCpuPurge;
		}
		
		// Having a list of requests of kill prevents spamming the client until it actually performs the action
		HashSet<Tuple<RemoteClient, int>> _sentKillRequests = new HashSet<Tuple<RemoteClient, int>>();
	}
}
