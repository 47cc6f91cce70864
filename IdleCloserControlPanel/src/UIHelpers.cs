/*
 * Shows the given element and hides every other one in the list; Hidden elements still keep their
 * layout space.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace IdleCloser.ControlPanel {
	static class UIHelpers {
		public static void ShowOneOf(FrameworkElement element, IEnumerable<FrameworkElement> elements) {
			foreach (var e in elements)
				e.Visibility = (e == element) ? Visibility.Visible : Visibility.Hidden;
		}
	}
}
