/*
 * Progress overlay whose behaviour depends on the text currently shown. "Searching..." gives an
 * indeterminate bar with a cancel button and an animation. Any other text shows the buttons and
 * error list instead. Text starting with "Copying" blocks the close button and hides the bar once
 * it is full.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using GalaSoft.MvvmLight.Ioc;
using CalteVel.ViewModel;

namespace CalteVel.Views
{
	public partial class ProgressOverlay : UserControl
	{
		public ProgressOverlay()
		{
			InitializeComponent();
		}

		private void progressBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (progressText.Text == "Searching...")
			{
				searchCancel.Visibility = Visibility.Visible;
				buttonStack.Visibility = Visibility.Hidden;
				listErrors.Visibility = Visibility.Hidden;
				Storyboard resource = (Storyboard)FindResource("searchAnimation");
				progressBar.IsIndeterminate = true;
				// The animation starts only when the bar becomes Visible and stops only when it
				// becomes Collapsed. A change to Hidden leaves the animation as it was.
				if (progressBar.Visibility == Visibility.Visible) resource.Begin();
				if (progressBar.Visibility == Visibility.Collapsed) resource.Stop();
			}
			else
			{
				searchCancel.Visibility = Visibility.Hidden;
				buttonStack.Visibility = Visibility.Visible;
				listErrors.Visibility = Visibility.Visible;
				progressBar.IsIndeterminate = false;
			}
		}

		private void progressBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			// During copying, a full bar, for example Value 100 with Maximum 100, drops to zero
			// height. Any other state restores the 20-unit height.
			if (progressText.Text.StartsWith("Copying") && progressBar.Value == progressBar.Maximum)
				progressBar.Height = 0.0;
			else
				progressBar.Height = 20.0;
		}

		private void CloseButton_Click(object sender, RoutedEventArgs e)
		{
			// Clicks are ignored while copying, so the overlay cannot be dismissed mid-copy.
			if (!progressText.Text.StartsWith("Copying"))
				RaiseEvent(new RoutedEventArgs(CloseButtonClickEvent));
		}

		public static readonly RoutedEvent CloseButtonClickEvent = EventManager.RegisterRoutedEvent("CloseButtonClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ProgressOverlay));
		public event RoutedEventHandler CloseButtonClick { add { AddHandler(CloseButtonClickEvent, value);} remove { RemoveHandler(CloseButtonClickEvent, value);} }

		public void Close()
		{
			// Closing only clears the main view model's progress flag.
			SimpleIoc.Default.GetInstance<MainViewModel>().ProgressVisibility = false;
		}
	}
}
