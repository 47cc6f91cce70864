/*
 * Main window after login. Its data context is the server's state, and an edit proxy over the
 * server settings drives the per-client settings editor. Selecting a process points that proxy at
 * the process and enables the editor only while something is selected. The Kill, password change
 * and license activation buttons pass the request on to the RemoteServer. The password-change
 * answer arrives as an event, subscribed in the constructor and removed in OnClosed, and its text
 * replaces the waiting message set on click.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel {
	public partial class MainWindow {
		RemoteServer _server;
		ClientSettingsEditProxy _clientSettings;

		internal MainWindow(RemoteServer server) {
			InitializeComponent();
			_server = server;
			DataContext = server.ServerState;
			_clientSettings = new ClientSettingsEditProxy(server.ServerState.Settings);
			_clientSettingsEditor.DataContext = _clientSettings;
			_server.PasswordChangeConfirmationReceived += _server_PasswordChangeConfirmationReceived;
		}

		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);
			_server.PasswordChangeConfirmationReceived -= _server_PasswordChangeConfirmationReceived;
		}

		/// <summary>
		/// The event arrives off the UI thread, so UI changes are marshalled through the Dispatcher.
		/// </summary>
		void _server_PasswordChangeConfirmationReceived(object sender, ChangeAdminPasswordResult result) {
			Dispatcher.BeginInvoke((Action) (() => { _passwordAnswer.Text = Explanation(result); }));
		}

		void Processes_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
			// With no selection, null goes to the proxy and the editor is disabled.
			_clientSettings.SelectedProcess = (ProcessState) _processes.SelectedItem;
			_clientSettingsEditor.IsEnabled = _processes.SelectedItem != null;
		}

		void Kill_Click(object sender, System.Windows.RoutedEventArgs e) {
			var process = (ProcessState) _processes.SelectedItem;
			// With no selected row, Kill does nothing.
			if (process != null)
				_server.Kill(process);
		}

		void ChangePassword_Click(object sender, System.Windows.RoutedEventArgs e) {
			_passwordAnswer.Text = "Waiting for server answer...";
			_server.ChangePassword(_oldPassword.Password, _newPassword.Password);
		}

		void Activate_Click(object sender, System.Windows.RoutedEventArgs e) {
			// Because ShowDialog is modal and Owner is set, this window is blocked until the
			// activation dialog closes.
			new ActivateLicenseWindow(_server) { Owner = this }.ShowDialog();
		}

		string Explanation(ChangeAdminPasswordResult result) {
			switch (result) {
				case ChangeAdminPasswordResult.Success:
					return "The password is changed.";
				case ChangeAdminPasswordResult.OldPasswordInvalid:
					return "The old password is wrong.";
				case ChangeAdminPasswordResult.NewPasswordBad:
					return "The new password should have at least 8 characters and differ from the old one.";
				default:
					return "";
			}
		}
	}

	/// <summary>
	/// Shows the opposite of a flag, for the second of two exclusive choices bound to it.
	/// </summary>
	public class InverseBooleanConverter : IValueConverter {
		/// <summary>
		/// Both directions negate, so a pair bound to one flag round-trips: true shows as false,
		/// and a false coming back is stored as true. A non-bool or null value throws on the cast.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			return !(bool) value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			return !(bool) value;
		}
	}
}
