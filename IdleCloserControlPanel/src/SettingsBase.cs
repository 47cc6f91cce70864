/*
 * Base for objects that expose auto-close settings both as one AutoCloseSettings value and as two
 * separately bindable fields. Setting either field builds a new AutoCloseSettings from it and the
 * other field's current value, then assigns that to CloseSettings. The CloseSettings setter copies
 * the parts back into the fields, and assigning null resets the fields to the defaults.
 */
using System;
using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel {
	class SettingsBase : StateBase {
		bool _closeAutomatically;
		TimeSpan _idleTimeout;

		AutoCloseSettings _closeSettings;

		public bool CloseAutomatically {
			get { return _closeAutomatically; }
			set {
				// Editing a field before any CloseSettings has been assigned throws
				// InvalidOperationException.
				EnsureCloseSettingsAvailable();
				CloseSettings = new AutoCloseSettings(value, _idleTimeout);
			}
		}

		public TimeSpan IdleTimeout {
			get { return _idleTimeout; }
			set {
				EnsureCloseSettingsAvailable();
				// A timeout under five seconds is rejected before anything changes.
				if (value < TimeSpan.FromSeconds(5))
					throw new ArgumentException("IdleTimeout should be at least 5 seconds");
				CloseSettings = new AutoCloseSettings(_closeAutomatically, value);
			}
		}

		public AutoCloseSettings CloseSettings {
			get { return _closeSettings; }
			set {
				Update(ref _closeSettings, value, "CloseSettings");
				if (value != null) {
					Update(ref _closeAutomatically, value.CloseAutomatically, "CloseAutomatically");
					Update(ref _idleTimeout, value.IdleTimeout, "IdleTimeout");
				}
				else {
					Update(ref _closeAutomatically, AutoCloseSettings.Default.CloseAutomatically, "CloseAutomatically");
					Update(ref _idleTimeout, AutoCloseSettings.Default.IdleTimeout, "IdleTimeout");
				}
			}
		}

		public bool CloseSettingsAvailable {
			get { return _closeSettings != null; }
		}

		void EnsureCloseSettingsAvailable() {
			if (!CloseSettingsAvailable)
				throw new InvalidOperationException();
		}
	}
}
