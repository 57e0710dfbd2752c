/*
 * Revit dockable pane that hosts the add-in's main view, docked left and tabbed behind the Project
 * Browser. On load and on every resize it recomputes scrollbars and sizes the layout root to the
 * viewport. List items start a Revit drag-and-drop of their bound item. Toolbar handlers show or
 * hide the settings overlay and close the progress overlay.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using CalteVel.Common;
using CalteVel.Model;
using CalteVel.ViewModel;
using Autodesk.Revit.UI;

namespace CalteVel.Views
{
	public partial class ICONBIM : UserControl, IDockablePaneProvider
	{
		public ICONBIM()
		{
			InitializeComponent();
			Loaded += MainWindow_Loaded;
		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			UpdateScrollLayout();
		}

		private void ShowSettings(object sender, RoutedEventArgs e)
		{
			SettingsOverlay.Show();
		}

		private void HideSettings(object sender, RoutedEventArgs e)
		{
			SettingsOverlay.Hide();
		}

		private void CloseProgress(object sender, RoutedEventArgs e)
		{
			ProgressOverlay.Close();
		}

		private void listResults_MouseUp(object sender, MouseButtonEventArgs e)
		{
			// Clearing the selection after each click keeps no item highlighted in the results
			// list.
			if (sender is ListBox) (sender as ListBox).SelectedValue = null;
		}

		private void scrollViewer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// The relayout is queued on the dispatcher rather than run inside the size-change
			// notification.
			DispatcherHelper.CheckBeginInvokeOnUI(() => UpdateScrollLayout());
		}

		/// <summary>
		/// Scrollbars appear only when the viewport is smaller than the layout root's minimum size,
		/// for example a viewport height of 300 against a MinHeight of 400. The first UpdateLayout
		/// measures the current viewport. The second picks up viewport changes caused by toggling
		/// scrollbar visibility. Returns true only when the root had to be resized.
		/// </summary>
		private bool UpdateScrollLayout()
		{
			UpdateLayout();
			if (scrollViewer.ViewportHeight < layoutRoot.MinHeight)
				scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Visible;
			else
				scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
			if (scrollViewer.ViewportWidth < layoutRoot.MinWidth)
				scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
			else
				scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
			UpdateLayout();
			if ((layoutRoot.Height != scrollViewer.ViewportHeight) || (layoutRoot.Width != scrollViewer.ViewportWidth))
			{
				layoutRoot.Height = scrollViewer.ViewportHeight;
				layoutRoot.Width = scrollViewer.ViewportWidth;
				return true;
			}
			return false;
		}

		private void listResults_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (sender is ListBoxItem)
			{
				var item = (sender as ListBoxItem).Content as Item;
				if (item != null)
				{
					// The dragged item is stored globally before the drag starts.
					Global.dragFamily = item;
					UIApplication.DoDragDrop(item, new DropHandler());
				}
			}
		}

		public void SetupDockablePane(DockablePaneProviderData data)
		{
			data.FrameworkElement = this;
			data.InitialState = new DockablePaneState();
			data.InitialState.DockPosition = DockPosition.Left;
			data.InitialState.TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser;
		}

		private void Hyperlink_OnRequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			// The link's absolute URI is opened through the system's default handler, and the
			// event is marked handled so the control does not navigate itself.
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}
	}
}
