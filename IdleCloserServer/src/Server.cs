/*
 * Runs the server's main loop on one-second ticks. Each tick refreshes the license status every 20
 * ticks, accepts new clients, and lets each client collect its messages, which are dispatched
 * through a table of handlers keyed by message type. Clients that are dead, silent or sent a
 * rejected message are dropped, and automatic idle closing runs while usage is allowed. One
 * connected client at a time may log in as admin; any other client that sends an admin-only
 * message is disconnected. Settings changes go to the shared Settings store, and the Activator
 * owns license persistence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.Server
{
	internal class Server : HavingLog, IRunnable
	{
		/// <summary>
		/// A handler returning false makes ProcessClient drop the sender. Admin-only handlers go
		/// through ProcessAdminAction.
		/// </summary>
		public Server(ILogger logger) : base(logger)
		{
			_autoCloser = new AutoIdleCloser(logger);
			
			_messageProcessor.AddFunc<AdminLoginRequest>              (ProcessAdminLoginRequest);
			_messageProcessor.AddFunc<AdminKillRequest>               (ProcessKillRequest);
			_messageProcessor.AddFunc<ProcessSearchCriteria>          (ProcessSearchCriteriaUpdate);
			_messageProcessor.AddFunc<ClientAutoCloseSettings>        (ProcessClientCloseSettings);
			_messageProcessor.AddFunc<AutoCloseSettings>              (ProcessAutoCloseSettings);
			_messageProcessor.AddFunc<CpuCloseSettings>               (ProcessCpuCloseSettings);
			_messageProcessor.AddFunc<ChangeAdminPasswordRequest>     (ProcessChangeAdminPasswordRequest);
			_messageProcessor.AddFunc<ActivationRequest>              (ProcessActivationRequest);
		}

		/// <summary>
		/// The loop has no normal exit. When an exception leaves it, the using blocks first dispose
		/// the activator (which saves), the acceptor and the broadcaster. The finally block then
		/// drops every remaining client, starting from the end of the list.
		/// </summary>
		public void Run()
		{
			try {
				using (new AddressBroadcaster(Logger))
				using (var clientAcceptor = new RemoteClientAcceptor(Logger))
				using (var activator = _activator = new Activator())
				{
					while (true) {
						// _activationTicks starts at 0, so the very first tick computes
						// _activationInfo before IsUsageAllowed reads it. After that it runs every
						// 20 ticks.
						if (--_activationTicks <= 0) {
							UpdateActivationInfo(_activator, ref _activationInfo);
							_activationTicks = UpdateActivationEveryNTicks;
						}
						
						foreach (RemoteClient client in clientAcceptor.TakeIncomingClients())
						{
							AddClient(client);
						}
						
						for (int i = 0; i < _clients.Count; i++) {
							if (!ProcessClient(i)) {
								// The i-- keeps the index on the client that shifts into the
								// removed slot, so no client is skipped.
								DropClient(i--);
							}
						}
						
						if (IsUsageAllowed) {
							_autoCloser.Update(_clients);
						}
						
						Thread.Sleep(TickDuration);
					}
				}
			} finally {
				while (_clients.Count > 0) {
					DropClient(_clients.Count-1);
				}
			}
		}
		
		bool IsUsageAllowed { get { return _activationInfo.IsUsageAllowed; } }
		
		void UpdateActivationInfo(Activator activator, ref ActivationInfo lastActivationInfo)
		{
			ActivationInfo currentActivationInfo = activator.Update();
			// object.Equals also copes with the first call, when the previous value is null. The
			// log and the admin hear only about changes. When usage stops being allowed, the
			// closer forgets the requests it sent, so they can go out again after reactivation.
			if (!object.Equals(currentActivationInfo, lastActivationInfo)) {
				Log("Server activation status is {0}", currentActivationInfo);
				if (_admin != null) {
					_admin.Send(currentActivationInfo);
				}
				lastActivationInfo = currentActivationInfo;
				
				if (!IsUsageAllowed) {
					_autoCloser.ForgetAll();
				}
			}
		}
		
		void AddClient(RemoteClient client)
		{
			Log("New client connected: {0}", client);
			// Each new client is handed the current search criteria when it connects.
			client.SearchCriteria = Settings.SearchCriteria;
			_clients.Add(client);
		}
		
		void DropClient(int index)
		{
			var client = _clients[index];
			
			if (IsAdmin(client)) {
				Log("Admin isn't logged in any more");
				// Clearing _admin lets another client log in as admin.
				_admin = null;
			}

			Log("Client {0} is dropped", client);
			client.Dispose();
			_clients.RemoveAt(index);
		}
		
		bool ProcessClient(int index)
		{
			RemoteClient client = _clients[index];
			var messages = new List<Message>();
			client.Update(messages);
			
			// The client's Update runs first and fills the message list. A client that is not
			// alive, or has sent nothing for 5 seconds, is dropped before its messages are
			// handled.
			if (!client.Alive || client.DidNotReceivedAnyMessagesFor(MaxClientIdleTime)) {
				return false;
			}

			if (!_messageProcessor.ProcessAll(messages, client)) {
				return false;
			}
			
			// Currently there is no sense in this, because it is only for admin
			if (IsAdmin(client)) {
				// The admin receives the full client dump on every tick in which it is processed.
				SendClientsDumpTo(client);
			}
			return true;
		}
		
		bool AdminIsLoggedIn()
		{
			return _admin != null;
		}
		
		bool IsAdmin(RemoteClient client)
		{
			return _admin == client;
		}
		
		/// <summary>
		/// Only one admin is allowed at a time. A wrong password is answered, and the connection
		/// stays open. Granted is sent before the initial settings and activation info.
		/// </summary>
		bool ProcessAdminLoginRequest(RemoteClient client, AdminLoginRequest request)
		{
			if (AdminIsLoggedIn()) {
				Log("Client {0} tried to login as admin, but there is already an admin", client);
				client.Send(AdminRequestAnswer.AdminAlreadyLoggedIn);
				return true;
			}
			
			if (!Settings.CheckAdminPassword(request.Password)) {
				Log("Client {0} tried to login as admin, but sent invalid credentials", client);
				client.Send(AdminRequestAnswer.InvalidCredentials);
			} else {
				Log("Client {0} logged in as admin", client);
				client.Send(AdminRequestAnswer.Granted);
				
				_admin = client;
				SendAdminInitialData(_admin);
			}
			
			return true; // Successfully processed, even if login failed
		}
		
		/// <summary>
		/// Sends the kill request to the first client whose info matches. When usage is not
		/// allowed, the request is only logged, and the admin stays connected.
		/// </summary>
		bool ProcessKillRequest(RemoteClient client, AdminKillRequest request)
		{
			return ProcessAdminAction(client, request.ToString(), () => {
				if (IsUsageAllowed) {
					var target = _clients.FirstOrDefault(c => request.IsTarget(c.Info));
					if(target != null) {
						Log("Admin {0} requested to {1}. Performing", client, request);
						target.Send(request.KillRequest);
					} else {
						Log("Admin {0} tried to {1}, but there is no such client", client, request);
					}
				} else {
					Log("Admin {0} requested to {1}, but license is expired. Action isn't performed", client, request);
				}
			});
		}
		
		bool ProcessSearchCriteriaUpdate(RemoteClient client, ProcessSearchCriteria newCriteria)
		{
			// Stores the criteria globally and pushes them to every client except the admin that
			// sent them.
			return ProcessAdminAction(client, "update process search criteria", () => {
				Log("Client {0} updated search criteria: {1}", client, newCriteria);
				Settings.SearchCriteria = newCriteria;
				
				foreach (RemoteClient other in _clients) {
					if (other != client) {
						other.SearchCriteria = newCriteria;
					}
				}
			});
		}
		
		bool ProcessAutoCloseSettings(RemoteClient client, AutoCloseSettings newSettings)
		{
			return ProcessAdminAction(client, "update general close settings", () => {
				Log("Client {0} updated general close settings: {1}", client, newSettings);
				Settings.AutoCloseSettings = newSettings;
			});
		}
		
		bool ProcessCpuCloseSettings(RemoteClient client, CpuCloseSettings newSettings)
		{
			return ProcessAdminAction(client, "update cpu-related close settings", () => {
				Log("Client {0} updated cpu-related close settings: {1}", client, newSettings);
				Settings.CpuCloseSettings = newSettings;
			});
		}

		bool ProcessClientCloseSettings(RemoteClient client, ClientAutoCloseSettings newSettings)
		{
			return ProcessAdminAction(client, string.Format("update close settings for {0}", newSettings.Client), () => {
				var target = _clients.FirstOrDefault(c => newSettings.Client == c.Info);
				if(target != null) {
					Log("Client {0} updated close settings for {1}: {2}", client, newSettings.Client, newSettings);
					// When Override is false, null is passed. A null result from CloseSettingsFor
					// makes the auto closer fall back to the general settings.
					Settings.SetCloseSettingsFor(target.Info, newSettings.Override ? newSettings : null);
				} else {
					Log("Admin {0} tried to update close settings for {1}, but there is no such client", client, newSettings.Client);
				}
			});
		}
		
		bool ProcessChangeAdminPasswordRequest(RemoteClient client, ChangeAdminPasswordRequest request)
		{
			return ProcessAdminAction(client, "change administrator password", () => {
				if(!Settings.CheckAdminPassword(request.OldPassword)) {
					Log("Client {0} tried to change administrator password, but it sent invalid old password", client);
					client.Send(ChangeAdminPasswordAnswer.OldPasswordInvalid);
					
				} else if(!ValidatePassword(request.NewPassword) || Settings.CheckAdminPassword(request.NewPassword)) {
					Log("Client {0} tried to change administrator password, but it sent bad new password", client);
					client.Send(ChangeAdminPasswordAnswer.NewPasswordBad);
					
				} else {
					Log("Client {0} changed administrator password", client);
					Settings.SetAdminPassword(request.NewPassword);
					client.Send(ChangeAdminPasswordAnswer.Success);
				}
			});
		}

		bool ProcessActivationRequest(RemoteClient client, ActivationRequest request)
		{
			return ProcessAdminAction(client, "enter activation code", () => {
				var result = _activator.TryActivate(request.Serial);
				if (result == ActivationResult.Success) {
					Log("Client {0} activated license key {1}", client, request.Serial);
				} else {
					Log("Client {0} tried to activate license key {1}, but it fails because {2}", client, request.Serial, result);
				}
				
				// The reply carries the result and the activator's current info. _activationInfo
				// itself is only refreshed on the next periodic update.
				client.Send(new ActivationAnswer(result, _activator.ActivationInfo));
			});
		}
		
		/// <summary>
		/// A non-admin gets false, which makes ProcessClient disconnect it.
		/// </summary>
		bool ProcessAdminAction(RemoteClient client, string actionName, Func<bool> action)
		{
			if (IsAdmin(client)) {
				return action();
			} else {
				Log("Client {0} tried to {1}, but he have no admin privelegies. Disconnecting it", client, actionName);
				return false;
			}
		}
		
		bool ProcessAdminAction(RemoteClient client, string actionName, Action action)
		{
			return ProcessAdminAction(client, actionName, () => { action(); return true; });
		}
		
		void SendClientsDumpTo(RemoteClient client)
		{
			// The dump leaves out the admin and any client whose info is null or still unknown.
			client.Send(new ClientsStateDump(_clients
			                                 .Where(c => c.Info != null &&
			                                        c.Info != ClientInfo.Unknown &&
			                                        c != _admin)
			                                 .Select(c => new ClientsStateDump.ClientRecord() {
			                                 	Client   = new AdminClientInfo(c.Info, c.RemoteEndPoint.Address),
			                                 	OnlineTime = c.LiveTime,
			                                 	Idlers   = c.IdleStates
			                                 })));
		}

		/// <summary>
		/// Sends the global settings, the override of each connected client that has one, and the
		/// last computed activation status.
		/// </summary>
		void SendAdminInitialData(RemoteClient client)
		{
			client.Send(Settings.AutoCloseSettings);
			client.Send(Settings.CpuCloseSettings);
			
			foreach (RemoteClient c in _clients) {
				var settings = Settings.CloseSettingsFor(c.Info);
				if(settings != null) {
					client.Send(ClientAutoCloseSettings.OverrideFor(c.Info, settings));
				}
			}
			
			client.Send(_activationInfo);
		}
		
		bool ValidatePassword(string password)
		{
			// Accepts any string of at least 8 characters: "abcdefgh" passes, and "abcdefg" fails.
			return !string.IsNullOrEmpty(password) && password.Length >= 8;
		}
		
		/// <summary>
		/// A connected client must send something at least every 5 seconds, or it is dropped.
		/// </summary>
		static readonly TimeSpan MaxClientIdleTime = TimeSpan.FromSeconds(5);
		static readonly TimeSpan TickDuration      = TimeSpan.FromMilliseconds(1000);
		/// <summary>
		/// With 1000 ms ticks, the license is rechecked roughly every 20 seconds, plus the time
		/// each tick's own work takes.
		/// </summary>
		const int UpdateActivationEveryNTicks = 20;
		
		Activator                                        _activator;
		List<RemoteClient>                               _clients               = new List<RemoteClient>();
		RemoteClient                                     _admin;
		MessageProcessorTable<RemoteClient>              _messageProcessor = new MessageProcessorTable<RemoteClient>();
		AutoIdleCloser                                   _autoCloser;
		/// <summary>
		/// Null until the first periodic update in Run; IsUsageAllowed reads it.
		/// </summary>
		ActivationInfo                                   _activationInfo;
		int                                              _activationTicks;
	}
}
