/*
 * Code-behind for the login overlay. Each input shows its watermark element while the field is
 * empty or whitespace and hides it otherwise. The password box also copies every change into the
 * MainViewModel from SimpleIoc, because PasswordBox.Password cannot be data-bound. The overlay
 * also runs a progress animation while the progress bar is visible, sends Tab from the checkbox
 * back to the site field, and opens hyperlinks through the system's default handler.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using GalaSoft.MvvmLight.Threading;
using CalteVel.ViewModel;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace CalteVel.Views
{
    /// <summary>
    /// Interaction logic for LoginOverlay.xaml
    /// </summary>
    public partial class LoginOverlay : UserControl
    {
        public LoginOverlay()
        {
            InitializeComponent();
        }

        private void txtSite_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtSite.Text))
            {
                txtSiteWater.Visibility = Visibility.Visible;
                return;
            }

            txtSiteWater.Visibility = Visibility.Hidden;
        }

        private void txtEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtEmail.Text))
            {
                txtEmailWater.Visibility = Visibility.Visible;
                return;
            }

            txtEmailWater.Visibility = Visibility.Hidden;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            SimpleIoc.Default.GetInstance<MainViewModel>().Password = PasswordBox.Password;
            if (string.IsNullOrWhiteSpace(PasswordBox.Password))
            {
                PasswordBoxWater.Visibility = Visibility.Visible;
                return;
            }

            PasswordBoxWater.Visibility = Visibility.Hidden;
        }
        private void progressBar_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // FindResource throws if no resource with this key can be found from this control.
            Storyboard storyboard = (Storyboard)FindResource("progressAnimation");

            // Visible starts the storyboard and Collapsed stops it; Hidden matches neither branch,
            // so the animation keeps whatever state it was in.
            if (progressBar.Visibility == Visibility.Visible)
            {
                storyboard.Begin();
            }
            else if (progressBar.Visibility == Visibility.Collapsed)
            {
                storyboard.Stop();
            }
        }
        private void CheckBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key.Equals(Key.Tab))
            {
                txtSite.Focus(); //Set Focus to site
                // Marking the key as handled stops WPF's default tab navigation, so focus goes to
                // the site field instead of the next control in tab order.
                e.Handled = true;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Passing the URL string to Process.Start lets the shell pick the program that opens
            // it.
            Process.Start(e.Uri.ToString());
        }
    }

}
