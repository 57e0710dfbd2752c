using GalaSoft.MvvmLight.Command;
using CalteVel.Properties;

namespace CalteVel.ViewModel
{
    /// <summary>
    /// The settings overlay: the local library folder and the search results folder.
    /// </summary>
    public class SettingsViewModel : IconViewModelBase
    {
        private bool settingsVisibility;
        private string localLibrary = Settings.Default.LocalLibrary;
        private string searchResults = Settings.Default.SearchResults;
        private RelayCommand saveCommand;

        public bool SettingsVisibility
        {
            get { return settingsVisibility; }
            set
            {
                if (value != settingsVisibility)
                {
                    settingsVisibility = value;
                    NotifyPropertyChanged("SettingsVisibility");
                }
            }
        }

        public string LocalLibrary
        {
            get { return localLibrary; }
            set
            {
                if (value != localLibrary)
                {
                    localLibrary = value;
                    NotifyPropertyChanged("LocalLibrary");
                }
            }
        }

        public string SearchResults
        {
            get { return searchResults; }
            set
            {
                if (value != searchResults)
                {
                    searchResults = value;
                    NotifyPropertyChanged("SearchResults");
                }
            }
        }

        public RelayCommand SaveCommand
        {
            get
            {
                return saveCommand ?? (saveCommand = new RelayCommand(() => Save()));
            }
        }

        private void Save()
        {
            Settings.Default.LocalLibrary = LocalLibrary;
            Settings.Default.SearchResults = SearchResults;
            Settings.Default.Save();
            SettingsVisibility = false;
        }
    }
}
