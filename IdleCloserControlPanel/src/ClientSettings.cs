/*
 * Per-client settings that keep a client-specific override in step with the shared close settings:
 * whenever CloseSettings reports a change, ClientCloseSettings is rebuilt for this client and
 * raises its own notification.
 */
using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel {
	class ClientSettings : SettingsBase {
		ClientAutoCloseSettings _clientCloseSettings;

		public ClientSettings(ClientInfo client) {
			Client = client;
			PropertyChanged += (_, e) => {
				if (e.PropertyName == "CloseSettings")
					ClientCloseSettings = ClientAutoCloseSettings.OverrideFor(Client, CloseSettings);
			};
		}

		public ClientInfo Client { get; private set; }

		public ClientAutoCloseSettings ClientCloseSettings { get { return _clientCloseSettings; }
			private set { Update(ref _clientCloseSettings, value, "ClientCloseSettings"); }
		}
	}
}
