/*
 * Lets the user enter the administrator password and shows how far the connection to the server
 * has come. The constructor subscribes to the server's connection-state and login-failure events,
 * and OnClosed removes both handlers, so the server stops referencing the window once it closes.
 * Both handlers pass their work to the Dispatcher. The Log In button is enabled only while the
 * state is Connected, and a click clears the previous failure text before sending the password
 * held in the view model.
 */
using System;
using IdleCloser.Client;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel {
	public partial class LoginWindow {
		RemoteServer _server;

		class ViewModel : PropertyChangedNotifier {
			string _password = "";

			public string Password {
				get { return _password; }
				set { Update(ref _password, value, "Password"); }
			}
		}

		internal LoginWindow(RemoteServer server) {
			InitializeComponent();
			DataContext = new ViewModel();
			_server = server;
			_server.ConnectionStateChanged += _server_ConnectionStateChanged;
			_server.LoginFailed += _server_LoginFailed;
			// Fills the texts once at construction, because the handlers run only when the server
			// raises an event.
			ShowConnectionState();
		}

		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);
			_server.ConnectionStateChanged -= _server_ConnectionStateChanged;
			_server.LoginFailed -= _server_LoginFailed;
		}

		/// <summary>
		/// Both events arrive off the UI thread, so UI changes are marshalled through the Dispatcher.
		/// </summary>
		void _server_ConnectionStateChanged(object sender, EventArgs e) {
			Dispatcher.BeginInvoke((Action) ShowConnectionState);
		}

		void _server_LoginFailed(object sender, AdminRequestResult result) {
			Dispatcher.BeginInvoke((Action) (() => { _failureText.Text = Explanation(result); }));
		}

		void LogInButton_Click(object sender, System.Windows.RoutedEventArgs e) {
			_failureText.Text = "";
			// The password comes from the bound view model, not from a control.
			_server.LogIn(((ViewModel) DataContext).Password);
		}

		void ShowConnectionState() {
			var state = _server.ConnectionState;
			_logInButton.IsEnabled = state == RemoteServerConnectionState.Connected;
			switch (state) {
				case RemoteServerConnectionState.Detecting:
					_connectionStateText.Text = "Looking for the server...";
					break;
				case RemoteServerConnectionState.Connecting:
					_connectionStateText.Text = "Connecting to the server...";
					break;
				// Every state other than Detecting and Connecting, Connected included, reads as
				// connected.
				default:
					_connectionStateText.Text = "Connected to the server.";
					break;
			}
		}

		string Explanation(AdminRequestResult result) {
			switch (result) {
				case AdminRequestResult.InvalidCredentials:
					return "Wrong password.";
				case AdminRequestResult.AdminAlreadyLoggedIn:
					return "Another administrator is already logged in.";
				// Results with no text of their own, such as Granted, leave the failure text
				// empty.
				default:
					return "";
			}
		}
	}
}
