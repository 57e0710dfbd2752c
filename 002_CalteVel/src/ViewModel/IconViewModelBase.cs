/*
 * Base view model whose derived views share sign-out handling and a remember-me flag. Property
 * notifications are marshalled onto the UI thread and suppressed at design time. Sign-out resets
 * the signed-in flag, optionally wipes the stored email, password and site, then hands off to the
 * main view model to clean up and show the login screen.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Threading;
using CalteVel.Properties;
using CalteVel.Web;

namespace CalteVel.ViewModel
{
	public class IconViewModelBase : ViewModelBase
	{
		private RelayCommand<bool> signOutCommand;
		private bool rememberChecked = true;
		public IconViewModelBase()
		{
		}

		public void NotifyPropertyChanged([CallerMemberName] string propertyName = "")
		{
			if (!IsInDesignMode)
				DispatcherHelper.CheckBeginInvokeOnUI(() => RaisePropertyChanged(propertyName));
		}

		/// <summary>
		/// When RemoveSettings is true, both the persisted settings and the main view model's
		/// copies are emptied, so the login form starts blank. Otherwise they are kept for the next
		/// login.
		/// </summary>
		public void SignOut(bool RemoveSettings)
		{
			App.IsSignedIn = false;
			MainViewModel instance = SimpleIoc.Default.GetInstance<MainViewModel>();
			if (RemoveSettings)
			{
				Settings.Default.UserEmail = string.Empty;
				Settings.Default.UserPassword = string.Empty;
				Settings.Default.UserSite = string.Empty;
				Settings.Default.Save();
				instance.Site = string.Empty;
				instance.Email = string.Empty;
				instance.Password = string.Empty;
			}
			// The API sign-out runs before the main view model's cleanup, and the login view is
			// shown last.
			ICONAPI.SignOut();
			SimpleIoc.Default.GetInstance<MainViewModel>().SignOutCleanUp();
			instance.LoginVisibility = true;
		}

		public void ShowMessageBox(string message)
		{
			MessageBox.Show(message);
		}

		public RelayCommand<bool> SignOutCommand
		{
			get
			{
				// The command is created on first access and then reused. Its bool parameter is
				// passed straight through as RemoveSettings.
				return signOutCommand ?? (signOutCommand = new RelayCommand<bool>((x) => SignOut(x)));
			}
		}

		public bool RememberChecked
		{
			get
			{
				return rememberChecked;
			}
			set
			{
				// The event is raised only on a real change, so setting the same value twice
				// notifies once.
				if (value != rememberChecked)
				{
					rememberChecked = value;
					NotifyPropertyChanged();
				}
			}
		}
	}
}
