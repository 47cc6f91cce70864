/*
 * Keeps the editing state behind the auto-close editor for whichever process is selected. The
 * process determines a client, that client's entry is looked up in the shared
 * ServerSettings.ClientSettings collection, and the proxy subscribes to the entry's changes. Every
 * change ends in RefreshSettings: a new selection, an add or remove in the collection, or an edit
 * to the entry itself. RefreshSettings copies the entry's values into the backing fields the
 * getters read, or the defaults when there is no entry. Setters never write those fields; they
 * change the collection or the entry and let the notifications come back.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using IdleCloser.Common.Protocol;

using CloseSettings = IdleCloser.Common.Protocol.AutoCloseSettings;

namespace IdleCloser.ControlPanel
{
    /// <summary>
    /// Логика взаимодействия для AutoCloseEditor.xaml
    /// </summary>
    public partial class AutoCloseEditor : UserControl
    {

        public AutoCloseEditor()
        {
            InitializeComponent();
        }
    }

    /// <summary>
    /// Having an entry in ClientSettings for the selected client is what makes
    /// OverrideCloseSettings true. Without an entry, the client is shown with
    /// CloseSettings.Default.
    /// </summary>
    class ClientSettingsEditProxy : StateBase
    {

        public ClientSettingsEditProxy(ServerSettings serverSettings)
        {
            ServerSettings = serverSettings;

            // Any add or remove in the shared collection, from this proxy or from elsewhere,
            // re-runs the lookup, so the override flag follows whether the selected client
            // currently has an entry.
            ClientSettings.CollectionChanged += (_, __) => UpdateSelectedSettings();
        }

        public ServerSettings ServerSettings { get; private set; }

        public ProcessState SelectedProcess
        {
            get { return _selectedProcess; }
            set
            {
                if (!ReferenceEquals(_selectedProcess, value))
                {
                    _selectedProcess = value;

                    // A null process clears the client, so later lookups normally find nothing and
                    // OverrideCloseSettings refuses to be set.
                    _selectedClient = (_selectedProcess == null) ? null: _selectedProcess.Client;

                    UpdateSelectedSettings();
                }
            }
        }

        private void SelectedClientSettingsChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            RefreshSettings();
        }

        public bool OverrideCloseSettings
        {
            get { return _overrideCloseSettings; }
            set {
                // This check runs before the equality test, so setting even the current value
                // throws when no process is selected.
                EnsureClientSelected();

                if (_overrideCloseSettings != value)
                {
                    if (value)
                    {
                        // The field is not set here. The Add raises CollectionChanged,
                        // UpdateSelectedSettings finds the new entry, and RefreshSettings switches
                        // the flag to true and loads the default values.
                        ClientSettings.Add(
                            new ClientSettings(_selectedClient) { 
                                CloseSettings = CloseSettings.Default
                            }
                        );
                    }
                    else
                    {
                        // Only the first entry for the client is removed; the break is needed
                        // because RemoveAt shifts the remaining indices. The removal again reaches
                        // RefreshSettings through CollectionChanged, which puts the flag and
                        // values back to the defaults.
                        for (int n = 0; n <  ClientSettings.Count; ++n)
                            if (ClientSettings[n].Client == _selectedClient)
                            {
                                ClientSettings.RemoveAt(n);
                                break;
                            }
                    }
                }
            }
        }

        public bool CloseAutomatically
        {
            get { return _closeAutomatically; }
            set
            {
                // The write goes straight to the selected entry. The getter's field changes only
                // when the entry reports the change back through SelectedClientSettingsChanged,
                // and any reported property refreshes all three values.
                EnsureSettingsOverriden();
                _selectedClientSettings.CloseAutomatically = value;
            }
        }
        
        public TimeSpan IdleTimeout
        {
            get { return _idleTimeout; }
            set
            {
                EnsureSettingsOverriden();
                _selectedClientSettings.IdleTimeout = value;
            }
        }

        private ObservableCollection<ClientSettings> ClientSettings { get { return ServerSettings.ClientSettings; } }

        private void UpdateSelectedSettings()
        {
            ClientSettings newSelectedSettings = 
                this.ClientSettings.FirstOrDefault(c => c.Client == _selectedClient);

            // Handlers are moved only when a different entry object is found. This keeps one
            // subscription on the current entry, and a replaced entry stops refreshing this proxy.
            if (!ReferenceEquals(_selectedClientSettings, newSelectedSettings))
            {
                if (_selectedClientSettings != null)
                    _selectedClientSettings.PropertyChanged -= SelectedClientSettingsChanged;

                _selectedClientSettings = newSelectedSettings;

                if (_selectedClientSettings != null)
                    _selectedClientSettings.PropertyChanged += SelectedClientSettingsChanged;

                RefreshSettings();
            }
        }
        
        private void RefreshSettings()
        {
            
            if (_selectedClientSettings != null)
            {
                Update(ref _overrideCloseSettings, true, "OverrideCloseSettings");
                Update(ref _closeAutomatically, _selectedClientSettings.CloseAutomatically, "CloseAutomatically");
                Update(ref _idleTimeout, _selectedClientSettings.IdleTimeout, "IdleTimeout");
            }
            else
            {
                // Выдача настроек по умолчанию.
                Update(ref _overrideCloseSettings, false, "OverrideCloseSettings");
                Update(ref _closeAutomatically, CloseSettings.Default.CloseAutomatically, "CloseAutomatically");
                Update(ref _idleTimeout, CloseSettings.Default.IdleTimeout, "IdleTimeout");
            }
        }

        private void EnsureClientSelected()
        {
            if (_selectedClient == null)
                throw new InvalidOperationException();
        }

        private void EnsureSettingsOverriden()
        {
            if (!_overrideCloseSettings)
                throw new InvalidOperationException();
        }

        /// <summary>
        /// Until the first refresh these hold their field defaults: false, false and TimeSpan.Zero.
        /// </summary>
        private ProcessState _selectedProcess;
        private ClientInfo _selectedClient;
        private ClientSettings _selectedClientSettings;
        private bool _overrideCloseSettings;
        private bool _closeAutomatically;
        private TimeSpan _idleTimeout;
    }
}
