/*
 * Settings overlay that toggles its own visibility. Its cancel button raises a bubbling routed
 * event that parent elements can handle.
 */
using System.Windows;
using System.Windows.Controls;

namespace CalteVel.Views
{
	public partial class SettingsOverlay : UserControl
	{
		public SettingsOverlay()
		{
			InitializeComponent();
		}

		private void CancelButton_Click(object sender, RoutedEventArgs e)
		{
			// The event bubbles, so any ancestor can handle the cancel, for example by calling
			// Hide.
			RaiseEvent(new RoutedEventArgs(CancelButtonClickEvent));
		}

		public static readonly RoutedEvent CancelButtonClickEvent = EventManager.RegisterRoutedEvent("CancelButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(SettingsOverlay));
		public event RoutedEventHandler CancelButtonClick { add { AddHandler(CancelButtonClickEvent, value);} remove { RemoveHandler(CancelButtonClickEvent, value);} }
		public void Show() 
		{
			Visibility = Visibility.Visible;
		}

		public void Hide()
		{
			// Collapsed, unlike Hidden, also frees the overlay's layout space.
			Visibility = Visibility.Collapsed;
		}
	}
}
