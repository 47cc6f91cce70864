/*
 * Creates the remote server connection at startup and shows either the login window or the main
 * window, depending on whether the server reports a login. Each login-state change is queued to
 * the UI thread and swaps the windows, and the server is disposed on exit.
 */
using System;
using System.Windows;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel {
	public partial class App : Application {
		ILogger _logger;
		RemoteServer _server;
		LoginWindow _loginWindow;
		MainWindow _mainWindow;

		protected override void OnStartup(StartupEventArgs e) {
			base.OnStartup(e);
			_logger = new ConsoleLogger();
			_server = new RemoteServer(ClientInfo.Current, Dispatcher, _logger);
			_server.LoginStateChanged += _server_LoginStateChanged;
			ShowAppropriateWindow();
		}

		protected override void OnExit(ExitEventArgs e) {
			base.OnExit(e);
			_server.Dispose();
		}

		void _server_LoginStateChanged(object sender, EventArgs e) {
			Dispatcher.BeginInvoke((Action)ShowAppropriateWindow);
		}

		LoginWindow CreateLoginWindow() {
			return new LoginWindow(_server);
		}

		MainWindow CreateControlPanelWindow() {
			return new MainWindow(_server);
		}

		/// <summary>
		/// The new window is shown before the other one is closed, so a window is open throughout
		/// the switch.
		/// </summary>
		void ShowAppropriateWindow() {
			if (_server.LoggedIn)
			{
				_mainWindow = CreateControlPanelWindow();
				_mainWindow.Show();
				CloseAndNullify(ref _loginWindow);
			}
			else
			{
				_loginWindow = CreateLoginWindow();
				_loginWindow.Show();
				CloseAndNullify(ref _mainWindow);
			}
		}

		void CloseAndNullify<T>(ref T window) where T : Window {
			if (window != null)
			{
				window.Close();
				window = null;
			}
		}
	}
}
