/*
 * Holds the control panel's view of the server: settings, activation state, and observable lists
 * of processes and clients. The list counts are copied into change-notifying properties. New lists
 * from the server are merged in place instead of replacing the collections, so existing items keep
 * their identity and bound views update item by item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IdleCloser.Common;
using System.Collections.ObjectModel;

namespace IdleCloser.ControlPanel {
	class ServerState : StateBase {
		int _clientsCount;
		int _instanceCount;
		
		public ServerSettings Settings { get; private set; }
		public ActivationState Activation { get; private set; }
		
		public ObservableCollection<ProcessState> Processes { get; private set; }
		public ObservableCollection<ClientState> Clients { get; private set; }

		public ServerState() {
			Settings = new ServerSettings();
			Activation = new ActivationState();
			Processes = new ObservableCollection<ProcessState>();
			Processes.CollectionChanged += (_, __) => { InstanceCount = Processes.Count; };
			Clients = new ObservableCollection<ClientState>();
			Clients.CollectionChanged += (_, __) => { ClientCount = Clients.Count; };
		}

		public int ClientCount { get { return _clientsCount; } set { Update(ref _clientsCount, value, "ClientCount"); } }
		public int InstanceCount { get { return _instanceCount; } private set { Update(ref _instanceCount, value, "InstanceCount"); } }

		public void UpdateProcesses(IEnumerable<ProcessState> newProcesses) {
			Update(Processes, newProcesses, (dest, src) => dest.Update(src));
		}

		public void UpdateClients(IEnumerable<ClientState> newClients) {
			Update(Clients, newClients, (dest, src) => dest.Update(src));
		}
		
		/// <summary>
		/// Items matched through TheSameAs are updated from their counterpart, unmatched ones are
		/// removed, and new ones are appended. For example, dest [A,B] with src [B',C] updates B
		/// from B', removes A, then adds C, giving [B,C].
		/// </summary>
		static void Update<T>(IList<T> dest, IEnumerable<T> src, Action<T, T> update) where T : class, ITheSameAs<T> {
			for (int i = 0; i < dest.Count; i++) {
				T item = dest[i];
				T sameOne = src.FirstOrDefault(x => x.TheSameAs(item));
				if (sameOne != null)
					update(item, sameOne);
				else
					dest.RemoveAt(i--);
			}
			foreach (T candidate in src)
				if (!dest.Any(x => x.TheSameAs(candidate)))
					dest.Add(candidate);
		}
	}
}
