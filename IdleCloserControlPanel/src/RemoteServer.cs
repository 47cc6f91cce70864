/*
 * Runs the control panel's side of a connection to the server. WorkWithMessageStream loops once
 * per tick on the connection thread. It dispatches incoming messages to the handlers registered in
 * the constructor, polls the delayed watchers, and writes every queued message, or a keep-alive
 * when the queue is empty. Incoming state is applied to a ServerState through the UI dispatcher.
 * Local edits to that state are caught by collection and property watchers and queued as messages
 * after a short quiet period. The public request methods only enqueue, and the loop writes on its
 * next tick.
 */
using System;
using System.Net.Sockets;
using System.Threading;

using System.Linq;

using System.Collections.Generic;
using System.Collections.Concurrent;

using IdleCloser.Common;
using IdleCloser.Client;
using IdleCloser.Common.Protocol;

using System.Windows.Threading;

using System.Collections.Specialized;

namespace IdleCloser.ControlPanel
{
    class RemoteServer : RemoteServerBase
    {
        public delegate void LoginFailedHandler(object sender, AdminRequestResult result);
        public delegate void PasswordChangedHandler(object sender, ChangeAdminPasswordResult result);
        public delegate void ActivationResultHandler(object sender, ActivationResult result);

        public RemoteServer(ClientInfo clientInfo, Dispatcher dispatcher, ILogger logger)
            : base(logger)            
        {
            _clientInfo = clientInfo;
            _dispatcher = dispatcher;
            
            ResetState();

            // Each debounced value is queued unchanged as a message, so it is written later in the
            // same tick in which the watcher reports it.
            _propertyWatcher.PropertyChanged += (_, newValue) => { _outgoing.Enqueue(newValue); };

            _messageProcessor.AddAction<AdminRequestAnswer>(ProcessAdminRequestAnswer);
            _messageProcessor.AddAction<ClientsStateDump>(ProcessClientsStateDump);
            
            // A value sent by the server becomes the initial value of the matching property on
            // _state.Settings and starts a watcher on it, so later local edits to that property
            // are sent back.
            _messageProcessor.AddAction<ProcessSearchCriteria>(
                (_, criteria) =>
                {
                    InitAndWatch("SearchCriteria", criteria);
                }
            );

            _messageProcessor.AddAction<ClientAutoCloseSettings>(ProcessClientCloseSettings);
            
            _messageProcessor.AddAction<AutoCloseSettings>(
                (_, settings) =>
                {
                    InitAndWatch("CloseSettings", settings);
                }
            );

            _messageProcessor.AddAction<CpuCloseSettings>(
                (_, settings) =>
                {
                    InitAndWatch("CpuCloseSettings", settings);
                }
            );

            _messageProcessor.AddAction<ChangeAdminPasswordAnswer>(ProcessChangeAdminPasswordAnswer);

            _messageProcessor.AddAction<ActivationInfo>(ProcessActivationInfo);
            _messageProcessor.AddAction<ActivationAnswer>(ProcessActivationAnswer);
        }

        public bool LoggedIn
        {
            get { return _loggedIn; }
            private set
            {
                if (_loggedIn != value)
                {
                    _loggedIn = value;

                    if (LoginStateChanged != null)
                        LoginStateChanged(this, EventArgs.Empty);
                }
            }
        }

        public ServerState ServerState {
            get { return _state; }
        }

        public event EventHandler LoginStateChanged;

        public event LoginFailedHandler LoginFailed;

        public event PasswordChangedHandler PasswordChangeConfirmationReceived;

        public event ActivationResultHandler ActivationResultReceived;

        public void LogIn(string password)
        {
            _outgoing.Enqueue(new AdminLoginRequest(password));
        }

        public void ChangePassword(string oldPassword, string newPassword)
        {
            _outgoing.Enqueue(new ChangeAdminPasswordRequest(oldPassword, newPassword));
        }

        public void TryActivate(SerialKey serial)
        {
            _outgoing.Enqueue(new ActivationRequest(serial));
        }
        
        public void Kill(ProcessState process)
        {
            // The process is marked before the request is queued; the request itself is written on
            // the connection thread, up to TickInterval later.
            process.NotifyAwaitingKill();

            _outgoing.Enqueue(new AdminKillRequest(
                process.UserName,
                process.MachineName,
                process.ProcessId)
            );
        }

        protected override void WorkWithMessageStream(MessageStream stream)
        {
            var dontKillCounter = 0;
            // The client's identity is the first message written on each new stream.
            stream.Write(_clientInfo);

            try
            {
                while (true)
                {
                    // Handlers run here on the connection thread. Those raising events, including
                    // LoginStateChanged through LoggedIn, raise them on this thread, while those
                    // touching ServerState hand the work to the dispatcher.
                    _messageProcessor.ProcessAll(stream.ReadAll(), 0);
                    // Polling after processing lets a local edit that has been quiet for
                    // ChangeTimeout be queued and written below in the same tick.
                    _propertyWatcher.Update();

                    if (_outgoing.Count > 0)
                    {
                        Message nextMessage;
                        while (_outgoing.TryDequeue(out nextMessage))
                            stream.Write(nextMessage);
                    }
                    else if (--dontKillCounter <= 0)
                    {
                        // The counter drops only on ticks with nothing to send and is not reset by
                        // other traffic. It starts at 0, so the first idle tick sends at once and
                        // sets it to 3; later idle ticks take it to 2, 1 and 0, giving a
                        // keep-alive on every third idle tick.
                        stream.Write(new DontKillMePlease());
                        dontKillCounter = DontKillMeEveryNTicks;
                    }
                    
                    Thread.Sleep(TickInterval);
                }
            }
            finally
            {
                // Runs however the loop ends, including on an exception from the stream. A fresh
                // ServerState replaces the old one, so code holding the previous ServerState
                // object must read the property again.
                LoggedIn = false;
                ResetState();
            }
        }

        private IEnumerable<ProcessState> ProcessListFromDump(ClientsStateDump dump)
        {
            // The projection is lazy: no ProcessState is built here, only when the result is
            // enumerated.
            return dump.Clients.SelectMany(
                r =>
                    r.Idlers.Select(
                        proc =>
                            new ProcessState(r.Client, proc.ProcessId)
                            {
                                ProcessName = proc.ProcessName,
                                IdleTime = proc.IdleTime,
                                MainWindowTitle = proc.MainWindowTitle,
                                CpuUsage = proc.CpuUsage.PercentString,
                                SingleCoreUsage = proc.SingleCoreUsage.PercentString
                            }
                    )
            );
        }

        private IEnumerable<ClientState> ClientListFromDump(ClientsStateDump dump)
        {
            return dump.Clients.Select(r => new ClientState(r.Client) { OnlineTime = r.OnlineTime });
        }

        #region Process messages

        private void ProcessAdminRequestAnswer(int _, AdminRequestAnswer answer)
        {
            if (answer.Result == AdminRequestResult.Granted)
            {
                LoggedIn = true;
            }
            else
            {
                if (LoginFailed != null)
                    LoginFailed(this, answer.Result);
            }
        }

        private void ProcessClientsStateDump(int _, ClientsStateDump dump)
        {
            var newProcessList = ProcessListFromDump(dump);
            var newClientList = ClientListFromDump(dump);

            _dispatcher.BeginInvoke(() =>
                {
                    _state.UpdateProcesses(newProcessList);
                    _state.UpdateClients(newClientList);
                }
            );
        }
        
        private void ProcessActivationInfo(int _, ActivationInfo info)
        {
            _dispatcher.BeginInvoke(() =>
            {
                _state.Activation.ActivationInfo = info;
            }
            );
        }

        private void ProcessClientCloseSettings(int _, ClientAutoCloseSettings settings)
        {
            bool shouldBeOverriden = settings.Override;

            _dispatcher.BeginInvoke(() =>
            {
                // The collection is read and changed on the dispatcher, where the UI changes it too.
                var existingSettings = _state.Settings.ClientSettings.FirstOrDefault(e => e.Client == settings.Client);
                bool existingOverride = (existingSettings != null);

                // There are four cases. A server override with no local entry adds one. No
                // override with a local entry removes it. Both present copies the values below.
                // Neither present does nothing.
                if (existingOverride != shouldBeOverriden)
                {
                    try
                    {
                        // ObservableCollection raises CollectionChanged inside Add and Remove, so
                        // this flag stops ClientSettings_CollectionChanged from sending the
                        // server's own change back. The finally clears it even if a handler
                        // throws.
                        _isUpdateFromServer = true;

                        if (shouldBeOverriden)
                            _state.Settings.ClientSettings.Add(
                                new ClientSettings(settings.Client) { CloseSettings = settings }
                            );
                        else
                            _state.Settings.ClientSettings.Remove(existingSettings);
                    }
                    finally
                    {
                        _isUpdateFromServer = false;
                    }
                }
                else if (existingOverride)
                {
                    // Both sides have an override, so only its values are taken.
                    existingSettings.CloseAutomatically = settings.CloseAutomatically;
                    existingSettings.IdleTimeout = settings.IdleTimeout;
                }
            });
        }

        private void ProcessChangeAdminPasswordAnswer(int _, ChangeAdminPasswordAnswer answer)
        {
            if (PasswordChangeConfirmationReceived != null)
                PasswordChangeConfirmationReceived(this, answer.Result);
        }

        private void ProcessActivationAnswer(int _, ActivationAnswer answer)
        {
            // This event is raised on the connection thread before the dispatcher stores the new
            // ActivationInfo, so handlers may still see the previous value in ServerState.
            if (ActivationResultReceived != null)
               ActivationResultReceived(this, answer.Result);

            _dispatcher.BeginInvoke(() =>
            {
                _state.Activation.ActivationInfo = answer.ActivationInfo;
            }
            );
        }

        #endregion

        private void ClientSettings_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    
                    foreach (var s in e.NewItems.Cast<ClientSettings>())
                    {
                        // Every added entry gets a watcher, including entries added from the
                        // server, so later local edits to that entry are sent after ChangeTimeout.
                        _propertyWatcher.Add<ClientAutoCloseSettings>(s, "ClientCloseSettings", ChangeTimeout);
                        if (!_isUpdateFromServer)
                            _outgoing.Enqueue(s.ClientCloseSettings);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:

                    foreach (var s in e.OldItems.Cast<ClientSettings>())
                    {
                        // A local removal tells the server to stop overriding that client.
                        // Watchers are then dropped by the reference of their target entry.
                        if (!_isUpdateFromServer)
                            _outgoing.Enqueue(ClientAutoCloseSettings.DontOverrideFor(s.Client));

                        _propertyWatcher.RemoveMatches((x, _) => object.ReferenceEquals(x, s));
                    }
                    break;
            }
        }

        #region State

        private void ResetState()
        {
            // On the first call there is nothing to detach. Later calls unhook the old collection
            // and drop every watcher, all of which target the old state, before a new state is
            // created.
            if (_state != null)
            {
                _state.Settings.ClientSettings.CollectionChanged -= ClientSettings_CollectionChanged;
                _state = null;

                _propertyWatcher.RemoveAll();
            }

            _state = new ServerState();
            _state.Settings.ClientSettings.CollectionChanged += ClientSettings_CollectionChanged;
        }

        private void InitAndWatch<T>(string propertyName, T initialValue) where T: Message
        {
            _propertyWatcher.Add(_state.Settings, propertyName, ChangeTimeout, initialValue);
        }

        #endregion

        #region Constants

        static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(1000);
        /// <summary>
        /// Edits are debounced for 500 ms but polled only once per 1000 ms tick, so a local edit
        /// goes out roughly 0.5 to 1.5 seconds after it stops changing.
        /// </summary>
        private static readonly TimeSpan ChangeTimeout = TimeSpan.FromMilliseconds(500);

        const int DontKillMeEveryNTicks = 3;
        #endregion

        private ClientInfo _clientInfo;
        private Dispatcher _dispatcher;

        private bool _loggedIn = false;
        private ServerState _state;

        /// <summary>
        /// This is true only while the dispatcher applies a server-sent add or remove to
        /// ClientSettings.
        /// </summary>
        private bool _isUpdateFromServer = false;

        /// <summary>
        /// Filled from the UI thread and the watcher callback; the connection loop is the only
        /// place that dequeues.
        /// </summary>
        private ConcurrentQueue<Message> _outgoing = new ConcurrentQueue<Message>();

        private MessageProcessorTable<int> _messageProcessor = new MessageProcessorTable<int>();
        private DelayedMultiPropertyWatcher _propertyWatcher = new DelayedMultiPropertyWatcher();
    }
}
