/*
 * Drives a license-activation dialog that switches between three panels: serial entry, waiting for
 * the server, and the result. The serial typed into the view model is uppercased and shape-checked
 * to set AllOk. Activating sends the key to the remote server and shows the waiting panel. The
 * server's answer arrives through an event, is stored, and its explanation is shown on the UI
 * thread; OK then closes the window on success or returns to serial entry. The handler is attached
 * in the server-taking constructor and detached on close.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using IdleCloser.Common;
using IdleCloser.Common.Protocol;

namespace IdleCloser.ControlPanel {
	public partial class ActivateLicenseWindow {
		RemoteServer _server;
		Panel[] _panels;

		ActivationResult _lastServerAnswer;

		public ActivateLicenseWindow() {
			InitializeComponent();
			// ShowOneOf toggles only the panels in this array, so any panel passed to
			// SetActivePanel must be listed here.
			_panels = new Panel[] { _serialPanel, _resultPanel, _awaitingAnswerPanel };
			DataContext = new ViewModel();
		}

		class ViewModel : PropertyChangedNotifier {
			string _serialStr;
			bool _allOk;

			public string SerialString {
				get { return _serialStr; }
				set {
					// Storing the uppercased text means the shape check and the SerialKey built
					// from it see the same value; AllOk is recomputed on every assignment.
					Update(ref _serialStr, value.ToUpperInvariant(), "SerialString");
					AllOk = CalculateOkness();
				}
			}

			public SerialKey Serial { get { return new SerialKey(_serialStr); } }
			
			public bool AllOk {
				get { return _allOk; } 
				private set { Update(ref _allOk, value, "AllOk"); }
			}

			bool CalculateOkness() {
				return SerialKey.ShapeValid(_serialStr);
			}
		}

		internal ActivateLicenseWindow(RemoteServer server) : this() {
			_server = server;
			if (_server != null)
				_server.ActivationResultReceived += _server_ActivationResultReceived;
		}

		protected override void OnClosed(EventArgs e) {
			base.OnClosed(e);
			if (_server != null)
				_server.ActivationResultReceived -= _server_ActivationResultReceived;
		}

		void _server_ActivationResultReceived(object sender, ActivationResult result) {
			_lastServerAnswer = result;
			// BeginInvoke queues the control updates onto the window's dispatcher thread, which
			// owns the controls.
			Dispatcher.BeginInvoke((Action) (() => {
				_resultText.Text = Explanation(result);
				SetActivePanel(_resultPanel);
			}));
		}

		void ActivateButton_Click(object sender, System.Windows.RoutedEventArgs e) {
			var vm = (ViewModel) DataContext;
			_server.TryActivate(vm.Serial);
			SetActivePanel(_awaitingAnswerPanel);
		}

		void OK_Click(object sender, System.Windows.RoutedEventArgs e) {
			if (_lastServerAnswer == ActivationResult.Success)
				Close();
			else
				SetActivePanel(_serialPanel);
		}

		void Paste_Click(object sender, System.Windows.RoutedEventArgs e) {
			_serialInput.Text = System.Windows.Clipboard.GetText();
			_serialInput.Focus();
		}

		void Window_KeyDown(object sender, KeyEventArgs e) {
			if (e.Key == System.Windows.Input.Key.Escape)
				Close();
		}

		void SetActivePanel(Panel panel) {
			UIHelpers.ShowOneOf(panel, _panels);
		}

		string Explanation(ActivationResult result)
		{
			switch (result) {
				case ActivationResult.BadSerial:
					return "Entered key is not valid.";
				case ActivationResult.ActivationImpossible:
					return "Activation is impossible at the current moment. Check Licenses tab.";
				case ActivationResult.SerialAlreadyUsed:
					return "Entered key is already registered.";
				case ActivationResult.Success:
					return "License is successfully activated!";
				default:
					return "";
			}
		}
	}
}
