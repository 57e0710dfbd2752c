using GalaSoft.MvvmLight.Ioc;

namespace CalteVel.ViewModel
{
    /// <summary>
    /// Held in App.xaml's resources; the views reach their view models through it.
    /// </summary>
    public class ViewModelLocator
    {
        public ViewModelLocator()
        {
            // SettingsViewModel first: the MainViewModel constructor asks for it.
            SimpleIoc.Default.Register<SettingsViewModel>();
            SimpleIoc.Default.Register<MainViewModel>();
        }

        public MainViewModel Main
        {
            get { return SimpleIoc.Default.GetInstance<MainViewModel>(); }
        }

        public SettingsViewModel Settings
        {
            get { return SimpleIoc.Default.GetInstance<SettingsViewModel>(); }
        }
    }
}
