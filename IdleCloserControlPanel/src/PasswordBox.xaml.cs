/*
 * Mirrors a PasswordBox's Password into an attached BoundPassword property and back again. A
 * change to the attached value is written into the box, and the box's PasswordChanged event writes
 * the typed text into the attached value. A static flag and the temporary removal of the handler
 * stop each direction from feeding back into the other.
 */
using System.Windows;
using System.Windows.Controls;

namespace IdleCloser.ControlPanel {
	public class BoundPasswordBox {
		static bool _updating = false;

		public static string GetBoundPassword(DependencyObject obj) =>
			(string)obj.GetValue(BoundPasswordProperty);

		public static void SetBoundPassword(DependencyObject obj, string value) =>
			obj.SetValue(BoundPasswordProperty, value);

		public static readonly DependencyProperty BoundPasswordProperty =
			DependencyProperty.RegisterAttached("BoundPassword", typeof(string), 
				typeof(BoundPasswordBox), new FrameworkPropertyMetadata(null, BoundPassword_Changed));

		static void BoundPassword_Changed(DependencyObject obj, DependencyPropertyChangedEventArgs e) {
			var passwordBox = obj as PasswordBox;
			if (passwordBox == null)
				return;
			// Removing the handler while Password is written stops PasswordChanged from
			// re-entering; finally re-adds it even if the write throws.
			passwordBox.PasswordChanged -= PasswordChanged;
			try {
				if (e.NewValue != null)
				{
					if (!_updating)
						passwordBox.Password = e.NewValue.ToString();
				}
				else
					passwordBox.Password = string.Empty;
			}
			finally {
				passwordBox.PasswordChanged += PasswordChanged;
			}
		}

		static void PasswordChanged(object sender, RoutedEventArgs e) {
			var passwordBox = sender as PasswordBox;
			_updating = true;
			try {
				SetBoundPassword(passwordBox, passwordBox.Password);
			}
			finally {
				_updating = false;
			}
		}
	}
}
