/*
 * Drives the main window: it signs the user in to a chosen site, loads the catalogue of search
 * options, builds a query URL from the selected filters, shows the returned items, and copies a
 * shortlist of them into a local library folder and a search-results folder. LoadSettings reads
 * credentials, folder paths and the image mode from the application Settings when the object is
 * built, and SignIn and ToggleResultsImage write them back. The order of use is: sign in, which
 * fills FullSearch and resets the criteria, then search, then shortlist, then copy. Parent
 * dropdowns rebuild their child lists whenever they change, and every list keeps a placeholder
 * entry at index 0 that stands for "nothing chosen". Search, copy and the cancel commands share
 * one CancellationTokenSource through the CTS property.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using CalteVel.Common;
using CalteVel.Constants;
using CalteVel.Model;
using CalteVel.Properties;
using CalteVel.Web;
using GalaSoft.MvvmLight.Command;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using DialogResult = System.Windows.Forms.DialogResult;
using MessageBox = System.Windows.MessageBox;
using Settings = CalteVel.Properties.Settings;

namespace CalteVel.ViewModel
{
    /// <summary>
    /// View model bound to the main window. Most state lives in the fields below and is exposed
    /// through properties that raise change notifications, and each command property creates its
    /// RelayCommand on first use.
    /// </summary>
    public class MainViewModel : IconViewModelBase
    {
        #region Private Properties

        /// <summary>
        /// Token source shared by DoSearch and CopyResults and cancelled by the three cancel
        /// commands. It is always replaced through the CTS property so that the previous operation
        /// is cancelled first.
        /// </summary>
        private CancellationTokenSource cts;
        private bool loginVisibility = true;
        private bool progressVisibility;
        private bool indeterminateProgressVisibility;
        private bool overlayMessageVisibility;
        /// <summary>
        /// True while SignIn is running. DoSignIn also clears it early on a credential or 403
        /// failure so the form becomes usable before the minimum one-second wait ends.
        /// </summary>
        private bool isLoggingIn;
        private bool isUnauthorised;
        private bool itemImageVisibility = true;
        private bool cadBlockImageVisibility;
        private bool expanderExpanded;
        private bool advancedFilterStatus;
        private string email = string.Empty;
        private string password = string.Empty;
        private string site = string.Empty;
        private bool rememberIsChecked = true;
        private string signInStatusText = string.Empty;
        private string feedbackFormUrl = string.Empty;
        /// <summary>
        /// DoSearch sets this to "Results: " when items came back and back to "Results" when none
        /// did.
        /// </summary>
        private string resultsHeader = "Results";
        private string progressText = string.Empty;
        private string messageOverlayText = string.Empty;
        /// <summary>
        /// Display names of shortlist items whose download failed in the last CopyResults run. It
        /// is replaced with a new list at the start of each run rather than cleared.
        /// </summary>
        private List<string> errorList = new List<string>();
        /// <summary>
        /// Becomes "Close" once CopyResults finishes, so the same button first cancels and then
        /// dismisses the progress overlay.
        /// </summary>
        private string cancelCloseButtonText = "Cancel";
        /// <summary>
        /// Placeholder text for an empty results pane. ResetCriteria restores this value, while
        /// CheckFileStatus and the Results setter swap it for "No results found" or an empty
        /// string.
        /// </summary>
        private string resultsDefaultText = "Select some criteria to begin searching";
        private string shortlistDefaultText = "Build your shortlist from the search results window";

        private RelayCommand signInCommand;
        private RelayCommand searchCommand;
        private RelayCommand<Item> removeItem;
        private RelayCommand copyCommand;
        private RelayCommand clearShortlistCommand;
        private RelayCommand resetCriteriaCommand;
        private RelayCommand<FileType> selectAllCommand;
        private RelayCommand showLocalFolderCommand;
        private RelayCommand selectAllResultsCommand;
        private RelayCommand toggleResultsImageCommand;
        private RelayCommand cancelSearchCommand;
        private RelayCommand cancelCopyCommand;
        private RelayCommand cancelSpecImportCommand;
        private RelayCommand toggleExpanderCommand;

        private int progressValue;
        private int progressMaxValue;

        /// <summary>
        /// Catalogue of every dropdown's options, returned by the server after sign-in. It stays
        /// null until then, and ResetCriteria and RefreshAdvancedFilterStatus do nothing meaningful
        /// while it is null.
        /// </summary>
        private FullSearch fullSearch;

        private ClassificationPrimary selectedPrimaryClass;
        private ClassificationSecondary selectedSecondaryClass;
        private ClassificationTertiary selectedTertiaryClass;
        private DepartmentCode selectedDepartmentCode;
        private Department selectedDepartment;
        private RoomDatasheet selectedRoomDatasheet;
        private DisciplineType selectedDisciplineType;
        private Discipline selectedDiscipline;
        private Package selectedPackage;
        private Series selectedSeries;

        private string keyword;
        private Supplier selectedSupplier;
        private Format selectedFormat;
        private Item selectedResult;

        /// <summary>
        /// Child lists for the cascading dropdowns. The Set* methods either replace them with a new
        /// collection or clear and refill them in place, and in both cases index 0 holds a
        /// placeholder.
        /// </summary>
        private ObservableCollection<ClassificationSecondary> secondaryClasses = new ObservableCollection<ClassificationSecondary>();
        private ObservableCollection<ClassificationTertiary> tertiaryClasses = new ObservableCollection<ClassificationTertiary>();
        private ObservableCollection<RoomDatasheet> roomDatasheets = new ObservableCollection<RoomDatasheet>();
        private ObservableCollection<Department> departments = new ObservableCollection<Department>();
        private ObservableCollection<Discipline> disciplines = new ObservableCollection<Discipline>();
        private ObservableCollection<Series> series = new ObservableCollection<Series>();

        private DateTime selectedDate = DateTime.Now;

        /// <summary>
        /// Current search results. DoSearch replaces the whole object through the Results setter,
        /// so it can become null when a search returns nothing usable.
        /// </summary>
        private Items results = new Items();
        /// <summary>
        /// The shortlist starts with a non-null ItemsList so that items can be added from the
        /// results before any search or copy has run.
        /// </summary>
        private Items shortlist = new Items { ItemsList = new ObservableCollection<Item>() };

        #endregion

        #region Public Properties

        /// <summary>
        /// Loading settings here means the credential fields and image mode are filled before the
        /// window first binds.
        /// </summary>
        public MainViewModel()
        {
            LoadSettings();
        }

        /// <summary>
        /// Time the current sign-in attempt started. DoSignIn uses it to make every attempt take at
        /// least one second.
        /// </summary>
        private DateTime SignInStart = DateTime.MinValue;

        /// <summary>
        /// Reads user settings into the view model and makes sure the library folders exist. It
        /// returns true only when a stored password decrypted to something other than blank, which
        /// lets a caller decide whether an automatic sign-in is worth trying.
        /// </summary>
        public bool LoadSettings()
        {
            var settings = Settings.Default;
            // Both flags are derived from one string, so an ImageSource value that is neither
            // "Item" nor "CADBlock" leaves both image modes off.
            ItemImageVisibility = Settings.Default.ImageSource == "Item";
            CADBlockImageVisibility = Settings.Default.ImageSource == "CADBlock";

            // Settings.Upgrade copies values saved by an earlier install into the current settings
            // store. The flag is cleared and saved straight away so the copy happens only once.
            if (settings.UpgradeRequired)
            {
                settings.Upgrade();
                settings.UpgradeRequired = false;
                settings.Save();
            }

            Email = settings.UserEmail;
            // The password is stored encrypted, and SignIn encrypts it with the same key, so the
            // two calls must stay in step.
            Password = Encryption.DecryptStringAES(settings.UserPassword, "<ENCRYPTION_KEY>");
            Site = settings.UserSite;


            // When either folder path is still blank, the settings panel is shown instead of
            // creating folders, because Directory.CreateDirectory would throw on an empty path.
            if (string.IsNullOrWhiteSpace(settings.LocalLibrary) || string.IsNullOrWhiteSpace(settings.SearchResults))
            {
                FirstRun();
            }
            else
            {
                try
                {
                    // Directory.CreateDirectory does nothing when the folder already exists, so
                    // this only creates folders that are missing. A failure here is reported to
                    // the user and does not stop loading.
                    Directory.CreateDirectory(settings.LocalLibrary);
                    Directory.CreateDirectory(settings.SearchResults);
                }
                catch (Exception ex)
                {
                    ShowMessageBox("Error accessing library folders:" + Environment.NewLine + ex.Message);
                }
            }
            return !string.IsNullOrWhiteSpace(Password);
        }

        /// <summary>
        /// Opens the settings panel through the shared SettingsViewModel instance held by the IoC
        /// container, so the user can choose the library folders on first launch.
        /// </summary>
        private void FirstRun()
        {
            var settingsViewModel = SimpleIoc.Default.GetInstance<SettingsViewModel>();
            settingsViewModel.SettingsVisibility = true;
        }

        /// <summary>
        /// Handles the sign-in command. It tries the site through DoSignIn, then on success saves
        /// or clears the remembered credentials, creates the image folder, downloads the search
        /// catalogue and resets every filter to its placeholder.
        /// </summary>
        private async Task SignIn()
        {
            IsLoggingIn = true;

            // A blank site field falls back to a built-in default address. Only the local variable
            // changes here; Site is set to the address that actually worked inside DoSignIn.
            var loginSite = string.IsNullOrWhiteSpace(Site) ? "http://library.example/" : Site;

            if (await DoSignIn(Email, Password, loginSite))
            {
                // When the remember box is ticked, the password is saved encrypted with the same
                // key LoadSettings uses to decrypt it.
                if (RememberChecked)
                {
                    Settings.Default.UserEmail = Email;
                    Settings.Default.UserPassword = Encryption.EncryptStringAES(Password, "<ENCRYPTION_KEY>");
                    Settings.Default.UserSite = Site;
                }
                else // unticked box should clear settings
                {
                    Settings.Default.UserEmail = string.Empty;
                    Settings.Default.UserPassword = string.Empty;
                    Settings.Default.UserSite = string.Empty;
                }

                // Saved in both branches, so that unticking the box also clears credentials
                // remembered earlier.
                Settings.Default.Save();
                // This must run after DoSignIn because the images folder name comes from Site,
                // which DoSignIn has just set to the address that worked.
                CreateImagesDirectory();

                // AddDefaults must run before ResetCriteria, because ResetCriteria selects index 0
                // of every list and expects that entry to be the placeholder.
                FullSearch = AddDefaults(await ICONAPI.GetFullSearch());

                ResetCriteria();

                IsLoggingIn = false;
                LoginVisibility = false;
                SignInStatusText = string.Empty;
                // The settings panel is reopened after sign-in when no search-results folder has
                // been chosen, since CopyResults needs that folder.
                if (string.IsNullOrWhiteSpace(Settings.Default.SearchResults))
                {
                    var settingsViewModel = SimpleIoc.Default.GetInstance<SettingsViewModel>();
                    settingsViewModel.SettingsVisibility = true;
                }
            }
            else
            {
                IsLoggingIn = false;
            }
        }
        /// <summary>
        /// Tries each address variant of the site in turn until one answers. The first address that
        /// answers decides the result: a true reply signs in, and a false reply is a credential
        /// failure with no further addresses tried. Network and format errors move on to the next
        /// variant, and a 403 reply shows the access-denied state. On success App.IsSignedIn is set
        /// and Site is updated to the address that worked.
        /// </summary>
        private async Task<bool> DoSignIn(string username, string passwordToUse, string siteToUse)
        {
            IsUnauthorised = false;
            SignInStart = DateTime.Now;
            var signedIn = false;
            SignInStatusText = "Signing in...";

            var urisToTry = getDomainsList(siteToUse);

            // Candidates that are not well-formed relative or absolute URIs are skipped without a
            // request being made.
            foreach (
                var uri in
                    urisToTry.Where(u => Uri.IsWellFormedUriString(u, UriKind.RelativeOrAbsolute)))
            {
                try
                {
                    // Queries builds every endpoint from the current base address, so it must be
                    // pointed at this candidate before the sign-in request is sent.
                    Queries.SetUris(uri);
                    signedIn = await ICONAPI.SignIn(username, passwordToUse);
                    // A false result means the server answered and refused the credentials, so the
                    // remaining candidate addresses are not tried.
                    if (!signedIn)
                    {
                        IsLoggingIn = false;
                        SignInStatusText =
                            "Sign in failed. Please check your Username and Password and try again."; // because we won't try and reconnect to another URL
                        break;
                    }
                    else
                    {
                        // Storing the working address in Site means it is what gets remembered and
                        // what names the images folder.
                        Site = uri;
                        break;
                    }
                }
                catch (HttpRequestException) { } // either SSL error, wrong address, URI wrong format
                catch (FormatException) { }
                catch (HttpException exception)
                {
                    // Only an HttpException whose message is exactly "403" is treated as access
                    // denied. It builds a feedback link from the current site, and the loop then
                    // moves on to the next candidate.
                    if (exception.Message == "403")
                    {
                        IsUnauthorised = true;
                        SignInStatusText = "Sign in failed.";
                        FeedbackFormUrl = Queries.CurrentSite?.ToString() + "feedback.asp?URL=AccessForRevit";
                        IsLoggingIn = false;
                    }
                }
                catch { }
            }
            // Makes a quick failure or success still show the "Signing in..." state for about a
            // second.
            if ((DateTime.Now - SignInStart).TotalSeconds < 1)
            {
                await Task.Delay(1000);
            }
            if (!signedIn)
            {
                LoginVisibility = true;
                // A specific message set during the loop, such as the credential or 403 text, is
                // kept. Only the generic in-progress or blank text is replaced with the
                // connectivity hint.
                if (SignInStatusText == string.Empty || SignInStatusText == "Signing in...")
                {
                    SignInStatusText = "Sign in failed. Please check the Site and ensure you have an active internet connection.";
                }
                return false;
            }
            App.IsSignedIn = true;
            return true;
        }

        /// <summary>
        /// The folder is created only once a search-results folder is configured, because the
        /// images folder sits inside it.
        /// </summary>
        private void CreateImagesDirectory()
        {
            if (!string.IsNullOrWhiteSpace(Settings.Default.SearchResults))
                Directory.CreateDirectory(GetImagesDirectory());
        }
        private string GetImagesDirectory()
        {
            return Path.Combine(Settings.Default.SearchResults, "images", string.Join("_", site.Split(Path.GetInvalidFileNameChars())));
        }

        private static List<string> getDomainsList(string userString)
        {
            var returnList = new List<string>();
            var trimmedString = userString.Trim();
            if (!trimmedString.EndsWith("/"))
            {
                trimmedString += "/";
            }
            // The bare form is added before the variable itself is stripped, so it is tried first
            // even when the user typed a full scheme.
            returnList.Add(TrimProtocol(trimmedString));
            trimmedString = TrimProtocol(trimmedString);

            returnList.Add("https://www." + trimmedString);
            returnList.Add("https://" + trimmedString);
            returnList.Add("www." + trimmedString);

            returnList.Add("http://" + trimmedString);
            returnList.Add("http://www." + trimmedString);

            return returnList;
        }

        private static string TrimProtocol(string trimmed)
        {
            if (trimmed.StartsWith("http://"))
            {
                trimmed = trimmed.Substring(7);
            }
            if (trimmed.StartsWith("https://"))
            {
                trimmed = trimmed.Substring(8);
            }
            if (trimmed.StartsWith("www."))
            {
                trimmed = trimmed.Substring(4);
            }

            return trimmed;
        }

        /// <summary>
        /// Puts a placeholder entry at index 0 of every option list in the catalogue, and of the
        /// view model's own child lists. A null catalogue is returned unchanged and adds nothing.
        /// The child lists are cleared by SignOutCleanUp, so after a fresh sign-in each of them
        /// holds just this placeholder, which ResetCriteria then selects.
        /// </summary>
        private FullSearch AddDefaults(FullSearch result)
        {
            if (result != null)
            {
                result.SupplierSection.suppliers.Insert(0, new Supplier { name = Resources.DefaultDropdownText });
                result.DepartmentSection.departmentcode.Insert(0, new DepartmentCode { name = Resources.DefaultDropdownText });
                result.DisciplineSection.disciplinetypes.Insert(0, new DisciplineType { name = Resources.DefaultDropdownText });
                result.Classifications.primary.Insert(0, new ClassificationPrimary { name = Resources.DefaultDropdownText });
                result.PackageSection.packages.Insert(0, new Package { name = Resources.DefaultDropdownText });
                result.FormatsSection.formats.Insert(0, new Format { name = Resources.DefaultDropdownText });
                result.FileTypeSection.Insert(0, new FileType { name = Resources.DefaultDropdownText });

                Departments.Insert(0, new Department { name = Resources.DefaultDropdownText });
                Series.Insert(0, new Series { name = Resources.DefaultDropdownText });
                Disciplines.Insert(0, new Discipline { name = Resources.DefaultDropdownText });
                SecondaryClasses.Insert(0, new ClassificationSecondary { name = Resources.DefaultDropdownText });
                TertiaryClasses.Insert(0, new ClassificationTertiary { name = Resources.DefaultDropdownText });
            }

            return result;
        }

        /// <summary>
        /// The forced sign-out when the session is lost; the remembered site and e-mail stay, and
        /// callers show their own message after it.
        /// </summary>
        public new SignOutResult SignOut(bool silently)
        {
            base.SignOut(false);
            return new SignOutResult();
        }

        /// <summary>
        /// Empties the current results and the child dropdown lists after sign-out, so the next
        /// AddDefaults starts them again from a single placeholder.
        /// </summary>
        public void SignOutCleanUp()
        {
            if (Results != null)
            {
                Results.ItemsList.Clear();
            }
            Departments.Clear();
            Series.Clear();
            Disciplines.Clear();
            SecondaryClasses.Clear();
            TertiaryClasses.Clear();
        }

        /// <summary>
        /// Builds the search URL from the keyword and each filter that is not on its placeholder,
        /// then runs the query under a new cancellation token. It drops results that have no
        /// display name, marks each remaining item's local file status and publishes them through
        /// Results.
        /// </summary>
        private async Task DoSearch()
        {
            ProgressText = "Searching...";
            ProgressVisibility = true;
            var url = Queries.FullSearch;

            // A keyword made only of whitespace is left out of the query.
            if (!string.IsNullOrWhiteSpace(Keyword))
            {
                url = url.AddQuery("Keyword", Keyword);
            }

            // Each filter is skipped when it is null or still on its placeholder entry. The
            // placeholder is recognised by its name matching the default dropdown text.
            if (SelectedSupplier != null && SelectedSupplier.name != Resources.DefaultDropdownText)
            {
                url = url.AddQuery("SupplierID", SelectedSupplier.id);
            }

            // With a department code chosen, the department is added below.
            if (SelectedDepartment != null && SelectedDepartment.id != null
                && (SelectedDepartmentCode == null || SelectedDepartmentCode.name == Resources.DefaultDropdownText))
            {
                // The placeholder Department has a null id, so this adds DepartmentID only for a
                // real department that was chosen while no department code was selected.
                url = url.AddQuery("DepartmentID", SelectedDepartment.id);
            }

            // The room datasheet is sent by its itemid rather than by its id.
            if (SelectedRoomDatasheet != null && SelectedRoomDatasheet.name != Resources.DefaultDropdownText)
            {
                url = url.AddQuery("RoomdDatasheetId", SelectedRoomDatasheet.itemid);
            }

            // Within a chosen department code, the more specific department wins. For example,
            // code C with department D sends DepartmentID=D, and code C alone sends
            // DepartmentCodeID=C.
            if (SelectedDepartmentCode != null && SelectedDepartmentCode.name != Resources.DefaultDropdownText)
            {
                if (SelectedDepartment != null && SelectedDepartment.name != Resources.DefaultDropdownText)
                {
                    url = url.AddQuery("DepartmentID", SelectedDepartment.id);
                }
                else
                {
                    url = url.AddQuery("DepartmentCodeID", SelectedDepartmentCode.id);
                }
            }
            // The same rule holds for disciplines: a chosen discipline sends SubjectID, otherwise
            // the discipline type is sent as DisciplineID.
            if (SelectedDisciplineType != null && SelectedDisciplineType.name != Resources.DefaultDropdownText)
            {
                if (SelectedDiscipline != null && SelectedDiscipline.name != Resources.DefaultDropdownText)
                {
                    url = url.AddQuery("SubjectID", SelectedDiscipline.id);
                }
                else
                {
                    url = url.AddQuery("DisciplineID", SelectedDisciplineType.id);
                }
            }

            // Classification levels are nested, so a secondary is sent only under a chosen
            // primary, and a tertiary only under a chosen secondary.
            if (SelectedPrimaryClass != null && SelectedPrimaryClass.name != Resources.DefaultDropdownText)
            {
                url = url.AddQuery("PrimaryCat", SelectedPrimaryClass.id);
                if (SelectedSecondaryClass != null && SelectedSecondaryClass.name != Resources.DefaultDropdownText)
                {
                    url = url.AddQuery("SecondaryCat", SelectedSecondaryClass.id);
                    if (SelectedTertiaryClass != null && SelectedTertiaryClass.name != Resources.DefaultDropdownText)
                    {
                        url = url.AddQuery("TertiaryCat", SelectedTertiaryClass.id);
                    }
                }
            }
            // A chosen series replaces its package in the query, in the same way as department and
            // discipline.
            if (SelectedPackage != null && SelectedPackage.name != Resources.DefaultDropdownText)
            {
                if (SelectedSeries != null && SelectedSeries.name != Resources.DefaultDropdownText)
                {
                    url = url.AddQuery("SeriesID", SelectedSeries.id);
                }
                else
                {
                    url = url.AddQuery("PackageID", SelectedPackage.id);
                }
            }
            if (SelectedFormat != null && SelectedFormat.name != Resources.DefaultDropdownText)
            {
                url = url.AddQuery("FormatID", SelectedFormat.id);
            }

            // The query always carries today's date as day/month/year, not SelectedDate, together
            // with the client version id.
            url = url.AddQuery("Date", DateTime.Now.ToString("dd/MM/yyyy"));
            url = url.AddQuery("ClientAppVersionId", ApplicationVersionId.GetApplicationVersionId().ToString());

            // Assigning through CTS cancels any search or copy still running on the previous
            // token.
            CTS = new CancellationTokenSource();
            var results = await ICONAPI.GetAndHandleErrorsAsync<Items>(url, CTS.Token);

            if (results != null)
            {
                // cheap fix to clear bad responses
                results.ItemsList = new ObservableCollection<Item>((results.ItemsList ?? new ObservableCollection<Item>()).Where(x => !string.IsNullOrWhiteSpace(x.displayname)));
            }

            // ItemsList is never null here when results is non-null, because of the filtering step
            // above, but the check guards the null-results case.
            if ((results != null) && (results.ItemsList != null) && (results.ItemsList.Any()))
            {
                ResultsHeader = "Results: ";
            }
            else
            {
                ResultsHeader = "Results";
            }

            // Thumbnails for CAD blocks are fetched only in CAD-block image mode, and they are
            // filled in on a background thread after the results appear.
            if (cadBlockImageVisibility)
            {
                LoadCadImages(results);
            }

            // CheckFileStatus returns its argument, so a null response sets Results to null, and
            // the setter then shows "No results found".
            Results = CheckFileStatus(results);

            ProgressVisibility = false;
        }

        /// <summary>
        /// Downloads any missing CAD-block thumbnails into the per-site images folder on a new
        /// thread, then sets each item's cadBlockThumbnail on the calling context. Images already
        /// on disk are reused without a download.
        /// </summary>
        private void LoadCadImages(Items searchResults)
        {
            if (searchResults == null || searchResults.ItemsList == null)
            {
                return;
            }

            // Captures the UI context while still on the calling thread. When there is none, a
            // plain SynchronizationContext is used, whose Send runs the callback directly on the
            // worker thread.
            var sc = SynchronizationContext.Current ?? new SynchronizationContext();

            var imageDirectory = GetImagesDirectory();

            Directory.CreateDirectory(imageDirectory);
            var thread = new Thread(() =>
            {
            // Iterating over a copy means a new search that replaces the list does not break the
            // loop.
            foreach (var item in searchResults.ItemsList.ToList())
            {
                var imageLocation = item.cadblockimage;
                // The cached file name includes the block id and the family version, so for
                // example block 42 at version 3 is stored as "42(3).jpg", and a new version gets
                // its own file.
                var fileName = item.cadblockid + "(" + item.familyversion + ").jpg";

                // The mode flag is re-read for every item, so switching back to item images stops
                // further downloads part way through.
                if (!string.IsNullOrWhiteSpace(item.cadblockimage) && cadBlockImageVisibility)
                {
                    if (!File.Exists(Path.Combine(imageDirectory, fileName)))
                        FileHandler.DownloadImage(imageLocation, imageDirectory, fileName, CancellationToken.None);

                    // Send blocks until the UI thread has set the thumbnail path, so the property
                    // changes on the thread that owns the binding.
                    sc.Send(o => item.cadBlockThumbnail = o as string, Path.Combine(imageDirectory, fileName));
                }
            }
        });
        thread.Start();
        }

        /// <summary>
        /// Removes an item from the shortlist and clears the shortlist flag on the matching search
        /// result. The match is by fullfilename, because the result row may be a different object
        /// from the shortlist entry. Items not in the shortlist are ignored.
        /// </summary>
        private void RemoveFromShortlist(Item item)
        {
            if (Shortlist.ItemsList.Contains(item))
            {
                Shortlist.ItemsList.Remove(item);
                var itemInSearch = Results?.ItemsList
                    .Where(x => x.isinshortlist && (x.fullfilename == item.fullfilename))
                    .FirstOrDefault();
                if (itemInSearch != null)
                {
                    itemInSearch.isinshortlist = false;
                    // Removing and reinserting the row at the same index raises a collection
                    // change, so the list redraws the row's new state.
                    var index = Results.ItemsList.IndexOf(itemInSearch);
                    Results.ItemsList.RemoveAt(index);
                    Results.ItemsList.Insert(index, itemInSearch);
                }
            }
        }

        /// <summary>
        /// Empties the shortlist and clears the shortlist flag on every result. Each row is
        /// reinserted at its own index so the display refreshes, and the count does not change so
        /// the index loop stays aligned.
        /// </summary>
        public void ClearShortlist()
        {
            Shortlist.ItemsList.Clear();
            if (Results != null)
            {
                for (var i = 0; i < Results.ItemsList.Count; i++)
                {
                    var item = Results.ItemsList[i];
                    if (item.isinshortlist)
                    {
                        item.isinshortlist = false;
                    }
                    Results.ItemsList.RemoveAt(i);
                    Results.ItemsList.Insert(i, item);
                }
            }
        }

        /// <summary>
        /// Puts every filter back on its placeholder and empties the results. The parent selections
        /// are set first, and their setters rebuild the child lists, so the child lists read below
        /// already hold their fresh placeholder at index 0.
        /// </summary>
        public void ResetCriteria()
        {
            if (FullSearch == null)
            {
                return;
            }

            Keyword = string.Empty;
            // Index 0 of each catalogue list is the placeholder inserted by AddDefaults.
            SelectedSupplier = FullSearch.SupplierSection.suppliers[0];
            SelectedDepartmentCode = FullSearch.DepartmentSection.departmentcode[0];
            SelectedDisciplineType = FullSearch.DisciplineSection.disciplinetypes[0];
            SelectedPrimaryClass = FullSearch.Classifications.primary[0];
            SelectedPackage = FullSearch.PackageSection.packages[0];
            SelectedFormat = FullSearch.FormatsSection.formats[0];
            // The department code setter above has just rebuilt Departments, so index 0 is its new
            // placeholder.
            SelectedDepartment = Departments[0];
            SelectedSeries = Series[0];
            SelectedDiscipline = Disciplines[0];
            SelectedSecondaryClass = SecondaryClasses[0];
            SelectedTertiaryClass = TertiaryClasses[0];
            SelectedDate = DateTime.Now;

            // The results object is kept and only its list is emptied, and the pane goes back to
            // its starting prompt text.
            if (Results != null)
            {
                Results.ItemsList.Clear();
                ResultsDefaultText = "Select some criteria to begin searching";
            }
        }

        /// <summary>
        /// Marks each result as Current when its file is already in the local library under its
        /// classification subfolder. Otherwise it is NeedsUpdate when some file anywhere in the
        /// library starts with its trimmed name, and NewFile when none does. For example, with a
        /// library at L, an item classed K named A.rfa is Current when L\K\A.rfa exists. An empty
        /// list sets the "No results found" prompt.
        /// </summary>
        private Items CheckFileStatus(Items files)
        {
            if (files == null)
            {
                return files;
            }

            // ItemsList is non-null here when the call comes from DoSearch, which always builds a
            // list for non-null results.
            if (!files.ItemsList.Any())
            {
                ResultsDefaultText = "No results found";
                return files;
            }

            ResultsDefaultText = string.Empty;
            var localLibrary = Settings.Default.LocalLibrary;
            var searchResults = Settings.Default.SearchResults;

            foreach (var file in files.ItemsList)
            {
                var fullName = file.fullfilename;
                // A match must be the exact full file name in the item's own classification
                // folder. Copies in other folders do not count as Current.
                if (File.Exists(Path.Combine(Path.Combine(localLibrary, file.classification), fullName)))
                {
                    file.status = FileStatus.Current;
                }
                else
                {
                    if (FileOutOfDate(file.filenametrim))
                    {
                        file.status = FileStatus.NeedsUpdate;
                    }
                    else
                    {
                        file.status = FileStatus.NewFile;
                    }
                }
            }

            return files;
        }

        /// <summary>
        /// Returns true when any file under the local library, at any depth, has a name beginning
        /// with the given text. The whole tree is enumerated for each item. Any error while
        /// enumerating, such as a missing folder, also returns true.
        /// </summary>
        private bool FileOutOfDate(string localFileName)
        {
            var localLibrary = Properties.Settings.Default.LocalLibrary;

            try
            {
                foreach (var fileName in Directory.EnumerateFiles(localLibrary, "*", SearchOption.AllDirectories).Select(Path.GetFileName))
                {
                    if (fileName.StartsWith(localFileName))
                    {
                        return true;
                    }
                }
            }
            catch
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Copies every shortlisted item into the search-results folder. First the top-level files
        /// already in that folder are deleted. Items that are NewFile or NeedsUpdate are downloaded
        /// into the local library first and marked Current, with the matching result row updated
        /// too. A failed download is listed in ErrorList and that item is skipped, and cancelling
        /// stops the loop. A final summary goes into ProgressText.
        /// </summary>
        private async Task CopyResults()
        {
            if (Shortlist.ItemsList.Count() > 0)
            {
                var copiedString = new StringBuilder("Copying ");
                if (Shortlist.ItemsList.Count() == 1)
                {
                    copiedString.Append("1 file...");
                }
                else
                {
                    copiedString.Append(Shortlist.ItemsList.Count());
                    copiedString.Append(" files...");
                }

                // The bar runs from 0 to the shortlist count and advances once per item, whether
                // it succeeded or failed.
                ProgressValue = 0;
                ProgressMaxValue = Shortlist.ItemsList.Count();
                ProgressText = copiedString.ToString();
                ProgressVisibility = true;
                IndeterminateProgressVisibility = true;
                ErrorList = new List<string>();
                CancelCloseButtonText = "Cancel";

                var localLibrary = Settings.Default.LocalLibrary;
                var searchResults = Settings.Default.SearchResults;

                // Only files directly inside the folder are deleted, so subfolders and their
                // contents are kept.
                Directory.CreateDirectory(searchResults);
                foreach (var fi in new DirectoryInfo(searchResults).GetFiles())
                {
                    fi.Delete();
                }

                var fileDownloadErrors = new List<string>();

                var copyError = false;
                var filesCopied = 0;

                // A fresh token for this copy run. Assigning it also cancels any search that is
                // still running.
                CTS = new CancellationTokenSource();
                for (int i = 0; i < Shortlist.ItemsList.Count; i++)
                {
                    if (CTS.IsCancellationRequested)
                    {
                        break;
                    }

                    var item = Shortlist.ItemsList[i];
                    string fullFileName = item.fullfilename;
                    string subPath = Path.Combine(localLibrary, item.classification);
                    // Items already Current skip the download and are copied straight from the
                    // local library.
                    if (item.status == FileStatus.NewFile || item.status == FileStatus.NeedsUpdate)
                    {
                        Directory.CreateDirectory(subPath);
                        try
                        {
                            // The download gets the token read from the field, which is the same
                            // object as CTS here.
                            await FileHandler.DownloadFile(item.filelocation, subPath, fullFileName, cts.Token);
                            item.status = FileStatus.Current;
                            // Reinserting the item refreshes its row in the shortlist display, and
                            // the list count stays the same so the index loop is unaffected.
                            Shortlist.ItemsList.RemoveAt(i);
                            Shortlist.ItemsList.Insert(i, item);
                            // Contains compares by reference, so only a result row that is the
                            // same object as the shortlist entry is updated here.
                            if (Results != null && Results.ItemsList.Contains(item))
                            {
                                var resultIndex = Results.ItemsList.IndexOf(item);
                                var result = Results.ItemsList[resultIndex];
                                result.status = FileStatus.Current;
                                Results.ItemsList.RemoveAt(resultIndex);
                                Results.ItemsList.Insert(resultIndex, result);
                            }
                        }
                        catch (Exception)
                        {
                            // A cancelled download is not listed as a failure.
                            if (CTS.IsCancellationRequested)
                            {
                                break;
                            }
                            // On failure the item still counts toward progress, and the file copy
                            // is skipped.
                            fileDownloadErrors.Add(item.displayname);
                            ProgressValue++;
                            continue;
                        }
                    }

                    Directory.CreateDirectory(searchResults);

                    // The source uses the library file name, and the copy in the search-results
                    // folder uses the item's filename, so the two names can differ. An existing
                    // file at the destination is overwritten.
                    var src = Path.Combine(subPath, fullFileName);
                    var dst = Path.Combine(searchResults, item.filename);

                    try
                    {
                        File.Copy(src, dst, true);
                        filesCopied++;
                    }
                    catch (Exception)
                    {
                        // A copy failure is recorded only as a flag. It replaces the success text
                        // in the summary but does not name the file.
                        copyError = true;
                    }

                    ProgressValue++;
                }

                // The bar is filled even when the run was cancelled part way.
                ProgressValue = ProgressMaxValue;
                IndeterminateProgressVisibility = false;
                CancelCloseButtonText = "Close";

                var progressStringBuilder = new StringBuilder("Successfully copied ");
                if (filesCopied == 1)
                {
                    progressStringBuilder.Append("1 file");
                }
                else
                {
                    progressStringBuilder.Append(filesCopied);
                    progressStringBuilder.Append(" files");
                }

                progressStringBuilder.Append(Environment.NewLine);

                // With download failures, the summary is either the success count or the
                // copy-failure message, followed by "Failed to download N file(s):". The names
                // themselves are shown from ErrorList.
                if (fileDownloadErrors.Any())
                {
                    if (copyError)
                    {
                        ProgressText = "Failed to copy files. Please ensure your Search Results folder exists and has write permissions.";
                    }
                    else
                    {
                        ProgressText = progressStringBuilder.ToString();
                    }

                    var failedToDownloadStringBuilder = new StringBuilder("Failed to download ");
                    failedToDownloadStringBuilder.Append(fileDownloadErrors.Count);
                    if (fileDownloadErrors.Count == 1)
                    {
                        failedToDownloadStringBuilder.Append(" file:");
                    }
                    else
                    {
                        failedToDownloadStringBuilder.Append(" files:");
                    }

                    ErrorList = fileDownloadErrors;

                    // The success text ends with a newline, so the download-failure line appears
                    // below it. For example: "Successfully copied 3 files", then "Failed to
                    // download 1 file:".
                    ProgressText += failedToDownloadStringBuilder;
                }
                else
                {
                    if (copyError)
                    {
                        ProgressText = "Failed to copy files. Please ensure your Search Results folder exists and has write permissions.";
                    }
                    else
                    {
                        ProgressText = progressStringBuilder.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Opens the search-results folder in the Windows file explorer.
        /// </summary>
        private void ShowLocalFolder()
        {
            Process.Start("explorer.exe", Settings.Default.SearchResults);
        }

        /// <summary>
        /// Only the placeholder "all" entry acts as select-all. Its checked state is copied to
        /// every file type, itself included, and ticking any other entry does nothing here.
        /// </summary>
        private void SelectAllFileTypes(FileType type)
        {
            if (type.name == Resources.DefaultDropdownText)
            {
                foreach (var result in FullSearch.FileTypeSection)
                {
                    result.ischecked = type.ischecked;
                }
            }
        }

        /// <summary>
        /// Adds every result not yet shortlisted to the shortlist and marks it. Each row is
        /// reinserted at its own index so the display refreshes. Results already shortlisted are
        /// not added twice.
        /// </summary>
        private void SelectAllResults()
        {
            if (Results != null)
            {
                if (Results.ItemsList.Any())
                {
                    ShortlistDefaultText = string.Empty;
                    for (var i = 0; i < Results.ItemsList.Count(); i++)
                    {
                        var item = Results.ItemsList[i];
                        if (!item.isinshortlist)
                        {
                            Shortlist.ItemsList.Add(Results.ItemsList[i]);
                            item.isinshortlist = true;
                        }
                        Results.ItemsList.RemoveAt(i);
                        Results.ItemsList.Insert(i, item);
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the secondary list from the chosen primary class, with a placeholder first.
        /// Selecting that placeholder makes SetTertiaries run and reset the tertiary list as well.
        /// A primary with no secondaries, such as the placeholder itself, leaves only a
        /// placeholder.
        /// </summary>
        private void SetSecondaries()
        {
            if ((SelectedPrimaryClass != null) && (SelectedPrimaryClass.secondary != null))
            {
                var newSecondaries = new ObservableCollection<ClassificationSecondary>();
                foreach (var secondary in SelectedPrimaryClass.secondary)
                {
                    newSecondaries.Add(secondary);
                }
                newSecondaries.Insert(0, new ClassificationSecondary { name = Resources.DefaultDropdownText });
                // The new placeholder is selected before the list is swapped in, so the tertiary
                // cascade has already run by the time the new list is published.
                SelectedSecondaryClass = newSecondaries[0];
                SecondaryClasses = newSecondaries;
            }
            else
            {
                // The existing collection is emptied in place rather than replaced, so the same
                // instance stays bound.
                SecondaryClasses.Clear();
                SecondaryClasses.Add(new ClassificationSecondary { name = Resources.DefaultDropdownText });
                SelectedSecondaryClass = SecondaryClasses[0];
            }
        }

        /// <summary>
        /// Rebuilds the tertiary list from the chosen secondary class, with a placeholder first. A
        /// secondary without tertiaries leaves only the placeholder.
        /// </summary>
        private void SetTertiaries()
        {
            if ((SelectedSecondaryClass != null) && (SelectedSecondaryClass.tertiary != null))
            {
                var newTertiaries = new ObservableCollection<ClassificationTertiary>();
                foreach (var tertiary in SelectedSecondaryClass.tertiary)
                {
                    newTertiaries.Add(tertiary);
                }
                newTertiaries.Insert(0, new ClassificationTertiary { name = Resources.DefaultDropdownText });
                SelectedTertiaryClass = newTertiaries[0];
                TertiaryClasses = newTertiaries;
            }
            else
            {
                TertiaryClasses.Clear();
                TertiaryClasses.Add(new ClassificationTertiary { name = Resources.DefaultDropdownText });
                SelectedTertiaryClass = TertiaryClasses[0];
            }
        }

        /// <summary>
        /// Rebuilds the department list from the chosen department code. Selecting its placeholder
        /// then triggers SetRoomDatasheets through the SelectedDepartment setter.
        /// </summary>
        private void SetDepartments()
        {
            if ((SelectedDepartmentCode != null) && SelectedDepartmentCode.departments != null)
            {
                var newDepartments = new ObservableCollection<Department>();
                foreach (var department in SelectedDepartmentCode.departments)
                {
                    newDepartments.Add(department);
                }
                newDepartments.Insert(0, new Department { name = Resources.DefaultDropdownText });
                SelectedDepartment = newDepartments[0];
                Departments = newDepartments;
            }
            else
            {
                Departments.Clear();
                Departments.Add(new Department { name = Resources.DefaultDropdownText });
                SelectedDepartment = Departments[0];
            }
        }

        /// <summary>
        /// Filters the catalogue's room datasheets to those belonging to the selected department,
        /// with a placeholder first. This returns without changes before sign-in, and also when the
        /// selected department is a placeholder, whose id is null. In that case the datasheet list
        /// and selection stay as they were.
        /// </summary>
        private void SetRoomDatasheets()
        {
            if (FullSearch == null)
            {
                return;
            }
            else if ((SelectedDepartment != null) && FullSearch.DepartmentSection.roomdatasheets != null)
            {
                if (SelectedDepartment.id == null)
                {
                    return;
                }
                var newDatasheets = new ObservableCollection<RoomDatasheet>();
                foreach (
                    var sheet in
                        FullSearch.DepartmentSection.roomdatasheets.Where(
                            r => r.departmentid == SelectedDepartment.id))
                {
                    newDatasheets.Add(sheet);
                }
                newDatasheets.Insert(0, new RoomDatasheet { name = Resources.DefaultDropdownText });
                SelectedRoomDatasheet = newDatasheets[0];
                RoomDatasheets = newDatasheets;
            }
            else
            {
                RoomDatasheets.Clear();
                RoomDatasheets.Add(new RoomDatasheet { name = Resources.DefaultDropdownText });
                SelectedRoomDatasheet = RoomDatasheets[0];
            }
        }

        /// <summary>
        /// Rebuilds the discipline list from the chosen discipline type, with a placeholder first
        /// and selected.
        /// </summary>
        private void SetDisciplines()
        {
            if ((SelectedDisciplineType != null) && (SelectedDisciplineType.disciplines != null))
            {
                var newDisciplines = new ObservableCollection<Discipline>();
                foreach (var discipline in SelectedDisciplineType.disciplines)
                {
                    newDisciplines.Add(discipline);
                }
                newDisciplines.Insert(0, new Discipline { name = Resources.DefaultDropdownText });
                SelectedDiscipline = newDisciplines[0];
                Disciplines = newDisciplines;
            }
            else
            {
                Disciplines.Clear();
                Disciplines.Add(new Discipline { name = Resources.DefaultDropdownText });
                SelectedDiscipline = Disciplines[0];
            }
        }

        /// <summary>
        /// Rebuilds the series list from the chosen package, with a placeholder first and selected.
        /// </summary>
        private void SetSeries()
        {
            if ((SelectedPackage != null) && SelectedPackage.series != null)
            {
                var newSeries = new ObservableCollection<Series>();
                foreach (var series in SelectedPackage.series)
                {
                    newSeries.Add(series);
                }
                newSeries.Insert(0, new Series { name = Resources.DefaultDropdownText });
                SelectedSeries = newSeries[0];
                Series = newSeries;
            }
            else
            {
                Series.Clear();
                Series.Add(new Series { name = Resources.DefaultDropdownText });
                SelectedSeries = Series[0];
            }
        }

        /// <summary>
        /// Cancels the running search and hides the progress overlay at once, without waiting for
        /// the request to finish.
        /// </summary>
        private void CancelSearch()
        {
            CTS.Cancel();
            ProgressVisibility = false;
        }

        private void CancelCopy()
        {
            CTS.Cancel();
        }

        private void CancelSpecImport()
        {
            CTS.Cancel();
        }

        /// <summary>
        /// Flips between item images and CAD-block images and saves the choice, so LoadSettings
        /// restores it next time. Switching to CAD blocks starts thumbnail loading for the results
        /// already shown.
        /// </summary>
        private void ToggleResultsImage()
        {
            CADBlockImageVisibility = !cadBlockImageVisibility;
            ItemImageVisibility = !itemImageVisibility;

            Settings.Default.ImageSource = cadBlockImageVisibility ? "CADBlock" : "Item";
            Settings.Default.Save();

            if (cadBlockImageVisibility) // if the radio button has been selected then load the images
            {
                // Reads the field directly. LoadCadImages returns at once when there are no
                // results.
                LoadCadImages(results);
            }
        }

        private void ToggleExpander()
        {
            ExpanderExpanded = !expanderExpanded;
        }

        /// <summary>
        /// Sets AdvancedFilterStatus to true when any of supplier, discipline type, primary class,
        /// package, format or department code differs from its catalogue placeholder. Reference
        /// equality is used, so only the exact index-0 object counts as unset. Department and
        /// series are not checked, even though their setters call this method. For example,
        /// choosing any supplier gives true, and ResetCriteria brings it back to false.
        /// </summary>
        private void RefreshAdvancedFilterStatus()
        {
            if (FullSearch == null)
            {
                AdvancedFilterStatus = false;
                return;
            }

            if (!ReferenceEquals(SelectedSupplier, FullSearch.SupplierSection.suppliers[0]))
            {
                AdvancedFilterStatus = true;
                return;
            }
            else if (!ReferenceEquals(SelectedDisciplineType, FullSearch.DisciplineSection.disciplinetypes[0]))
            {
                AdvancedFilterStatus = true;
                return;
            }
            else if (!ReferenceEquals(SelectedPrimaryClass, FullSearch.Classifications.primary[0]))
            {
                AdvancedFilterStatus = true;
                return;
            }
            else if (!ReferenceEquals(SelectedPackage, FullSearch.PackageSection.packages[0]))
            {
                AdvancedFilterStatus = true;
                return;
            }
            else if (!ReferenceEquals(SelectedFormat, FullSearch.FormatsSection.formats[0]))
            {
                AdvancedFilterStatus = true;
                return;
            }
            else if (!ReferenceEquals(SelectedDepartmentCode, FullSearch.DepartmentSection.departmentcode[0]))
            {
                AdvancedFilterStatus = true;
                return;
            }
            else
            {
                AdvancedFilterStatus = false;
            }
        }
        #endregion

        #region Public Data Members
        /// <summary>
        /// The setter cancels the old token source before replacing it, so starting a new search or
        /// copy always stops the previous one. The old source is not disposed here.
        /// </summary>
        public CancellationTokenSource CTS
        {
            get { return cts; }
            set
            {
                if (cts != null) { cts.Cancel(); }
                cts = value;
            }

        }
        /// <summary>
        /// Most setters below raise a change event only when the value really changes, while a few
        /// raise one on every assignment.
        /// </summary>
        public bool LoginVisibility
        {
            get { return loginVisibility; }
            set
            {
                if (value != loginVisibility)
                {
                    loginVisibility = value;
                    NotifyPropertyChanged("LoginVisibility");
                }
            }
        }

        /// <summary>
        /// This setter notifies on every assignment, even when the value is the same.
        /// </summary>
        public bool ProgressVisibility
        {
            get { return progressVisibility; }
            set
            {
                progressVisibility = value;
                NotifyPropertyChanged("ProgressVisibility");
            }
        }

        public bool IndeterminateProgressVisibility
        {
            get { return indeterminateProgressVisibility; }
            set
            {
                if (value != indeterminateProgressVisibility)
                {
                    indeterminateProgressVisibility = value;
                    NotifyPropertyChanged("IndeterminateProgressVisibility");
                }
            }
        }

        public bool OverlayMessageVisibility
        {
            get { return overlayMessageVisibility; }
            set
            {
                if (value != overlayMessageVisibility)
                {
                    overlayMessageVisibility = value;
                    NotifyPropertyChanged("OverlayMessageVisibility");
                }
            }
        }

        public bool IsLoggingIn
        {
            get { return isLoggingIn; }
            set
            {
                if (value != isLoggingIn)
                {
                    isLoggingIn = value;
                    NotifyPropertyChanged("IsLoggingIn");
                }
            }
        }

        public bool IsUnauthorised
        {
            get { return isUnauthorised; }
            set
            {
                if (value != isUnauthorised)
                {
                    isUnauthorised = value;
                    NotifyPropertyChanged("IsUnauthorised");
                }
            }
        }
        public bool ItemImageVisibility
        {
            get { return itemImageVisibility; }
            set
            {
                if (value != itemImageVisibility)
                {
                    itemImageVisibility = value;
                    NotifyPropertyChanged("ItemImageVisibility");
                }
            }
        }

        /// <summary>
        /// This setter notifies on every assignment. ToggleResultsImage and LoadSettings keep it
        /// the opposite of ItemImageVisibility.
        /// </summary>
        public bool CADBlockImageVisibility
        {
            get { return cadBlockImageVisibility; }
            set
            {
                cadBlockImageVisibility = value;
                NotifyPropertyChanged("CADBlockImageVisibility");
            }
        }

        public bool ExpanderExpanded
        {
            get { return expanderExpanded; }
            set
            {
                expanderExpanded = value;
                NotifyPropertyChanged("ExpanderExpanded");
            }
        }

        /// <summary>
        /// Driven by RefreshAdvancedFilterStatus, so the UI can show that filters beyond the
        /// keyword are active.
        /// </summary>
        public bool AdvancedFilterStatus
        {
            get { return advancedFilterStatus; }
            set
            {
                advancedFilterStatus = value;
                NotifyPropertyChanged("AdvancedFilterStatus");
            }
        }

        public string Email
        {
            get { return email; }
            set
            {
                if (value != email)
                {
                    email = value;
                    NotifyPropertyChanged("Email");
                }
            }
        }

        /// <summary>
        /// Held in plain text while the app runs. It is encrypted only when written to Settings.
        /// </summary>
        public string Password
        {
            get { return password; }
            set
            {
                if (value != password)
                {
                    password = value;
                    NotifyPropertyChanged("Password");
                }
            }
        }

        /// <summary>
        /// DoSignIn overwrites this with the candidate address that worked, so it can differ from
        /// what the user typed.
        /// </summary>
        public string Site
        {
            get { return site; }
            set
            {
                if (value != site)
                {
                    site = value;
                    NotifyPropertyChanged("Site");
                }
            }
        }
        public bool RememberIsChecked
        {
            get { return rememberIsChecked; }
            set
            {
                if (value != rememberIsChecked)
                {
                    rememberIsChecked = value;
                    NotifyPropertyChanged("RememberIsChecked");
                }
            }
        }

        public string SignInStatusText
        {
            get { return signInStatusText; }
            set
            {
                if (value != signInStatusText)
                {
                    signInStatusText = value;
                    NotifyPropertyChanged("SignInStatusText");
                }
            }
        }

        public string FeedbackFormUrl
        {
            get { return feedbackFormUrl; }
            set
            {
                if (value != feedbackFormUrl)
                {
                    feedbackFormUrl = value;
                    NotifyPropertyChanged("FeedbackFormUrl");
                }
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each command is created on first read and cached. The async commands wrap their task in
        /// an async lambda, so their exceptions are not observed by the command itself.
        /// </summary>
        public RelayCommand SignInCommand
        {
            get
            {
                return signInCommand ??
                       (signInCommand = new RelayCommand(async () => await SignIn()));
            }
        }

        public RelayCommand SearchCommand
        {
            get
            {
                return searchCommand ?? (searchCommand = new RelayCommand(async () => await DoSearch()));
            }
        }

        public RelayCommand<Item> RemoveItem
        {
            get
            {
                return removeItem ?? (removeItem = new RelayCommand<Item>(x => RemoveFromShortlist(x)));
            }
        }

        public RelayCommand CopyCommand
        {
            get
            {
                return copyCommand ?? (copyCommand = new RelayCommand(async () => await CopyResults()));
            }
        }

        public RelayCommand ClearShortlistCommand
        {
            get
            {
                return clearShortlistCommand ?? (clearShortlistCommand = new RelayCommand(() => ClearShortlist()));
            }
        }

        public RelayCommand ResetCriteriaCommand
        {
            get
            {
                return resetCriteriaCommand ?? (resetCriteriaCommand = new RelayCommand(() => ResetCriteria()));
            }
        }

        public RelayCommand<FileType> SelectAllCommand
        {
            get
            {
                return selectAllCommand ?? (selectAllCommand = new RelayCommand<FileType>(x => SelectAllFileTypes(x)));
            }
        }

        public RelayCommand ShowLocalFolderCommand
        {
            get
            {
                return showLocalFolderCommand ?? (showLocalFolderCommand = new RelayCommand(() => ShowLocalFolder()));
            }
        }

        public RelayCommand SelectAllResultsCommand
        {
            get
            {
                return selectAllResultsCommand ?? (selectAllResultsCommand = new RelayCommand(() => SelectAllResults()));
            }
        }

        public RelayCommand ToggleResultsImageCommand
        {
            get
            {
                return toggleResultsImageCommand ??
                       (toggleResultsImageCommand = new RelayCommand(() => ToggleResultsImage()));
            }
        }

        public RelayCommand CancelSearchCommand
        {
            get
            {
                return cancelSearchCommand ?? (cancelSearchCommand = new RelayCommand(() => CancelSearch()));
            }
        }

        public RelayCommand CancelCopyCommand
        {
            get
            {
                return cancelCopyCommand ?? (cancelCopyCommand = new RelayCommand(() => CancelCopy()));
            }
        }


        public RelayCommand CancelSpecImportCommand
        {
            get
            {
                return cancelSpecImportCommand ?? (cancelSpecImportCommand = new RelayCommand(() => CancelSpecImport()));
            }
        }

        public RelayCommand ToggleExpanderCommand
        {
            get
            {
                return toggleExpanderCommand ?? (toggleExpanderCommand = new RelayCommand(
                    () => ToggleExpander()));
            }
        }

        #endregion

        public string ResultsHeader
        {
            get { return resultsHeader; }
            set
            {
                if (value != resultsHeader)
                {
                    resultsHeader = value;
                    NotifyPropertyChanged("ResultsHeader");
                }
            }
        }
        public string ProgressText
        {
            get { return progressText; }
            set
            {
                if (value != progressText)
                {
                    progressText = value;
                    NotifyPropertyChanged("ProgressText");
                }
            }
        }

        public string MessageOverlayText
        {
            get { return messageOverlayText; }
            set
            {
                if (value != messageOverlayText)
                {
                    messageOverlayText = value;
                    NotifyPropertyChanged("MessageOverlayText");
                }
            }
        }

        /// <summary>
        /// ProgressValue and ProgressMaxValue together drive the copy progress bar. Both are reset
        /// at the start of each copy run.
        /// </summary>
        public int ProgressValue
        {
            get { return progressValue; }
            set
            {
                if (value != progressValue)
                {
                    progressValue = value;
                    NotifyPropertyChanged("ProgressValue");
                }
            }
        }

        public int ProgressMaxValue
        {
            get { return progressMaxValue; }
            set
            {
                if (value != progressMaxValue)
                {
                    progressMaxValue = value;
                    NotifyPropertyChanged("ProgressMaxValue");
                }
            }
        }

        /// <summary>
        /// Notifies on every assignment, so replacing the list with a new instance refreshes the
        /// bound error display.
        /// </summary>
        public List<string> ErrorList
        {
            get { return errorList; }
            set
            {
                errorList = value;
                NotifyPropertyChanged("ErrorList");
            }
        }

        public string CancelCloseButtonText
        {
            get { return cancelCloseButtonText; }
            set
            {
                cancelCloseButtonText = value;
                NotifyPropertyChanged("CancelCloseButtonText");
            }
        }

        public string ResultsDefaultText
        {
            get { return resultsDefaultText; }
            set
            {
                resultsDefaultText = value;
                NotifyPropertyChanged("ResultsDefaultText");
            }
        }

        public string ShortlistDefaultText
        {
            get { return shortlistDefaultText; }
            set
            {
                shortlistDefaultText = value;
                NotifyPropertyChanged("ShortlistDefaultText");
            }
        }

        public FullSearch FullSearch
        {
            get { return fullSearch; }
            set
            {
                if (value != fullSearch)
                {
                    fullSearch = value;
                    NotifyPropertyChanged("FullSearch");
                }
            }
        }
        /// <summary>
        /// Changing the primary class refreshes the advanced-filter flag and then rebuilds the
        /// secondary and tertiary lists through SetSecondaries.
        /// </summary>
        public ClassificationPrimary SelectedPrimaryClass
        {
            get { return selectedPrimaryClass; }
            set
            {
                if (value != selectedPrimaryClass)
                {
                    selectedPrimaryClass = value;
                    RefreshAdvancedFilterStatus();
                    NotifyPropertyChanged("SelectedPrimaryClass");
                    SetSecondaries();
                }
            }
        }
        /// <summary>
        /// Changing the secondary class rebuilds the tertiary list. It is not part of the
        /// advanced-filter check.
        /// </summary>
        public ClassificationSecondary SelectedSecondaryClass
        {
            get { return selectedSecondaryClass; }
            set
            {
                if (value != selectedSecondaryClass)
                {
                    selectedSecondaryClass = value;
                    NotifyPropertyChanged("SelectedSecondaryClass");
                    SetTertiaries();
                }
            }
        }
        public ObservableCollection<ClassificationSecondary> SecondaryClasses
        {
            get { return secondaryClasses; }
            set
            {
                if (value != secondaryClasses)
                {
                    secondaryClasses = value;
                    NotifyPropertyChanged("SecondaryClasses");
                }
            }
        }
        public ClassificationTertiary SelectedTertiaryClass
        {
            get { return selectedTertiaryClass; }
            set
            {
                if (value != selectedTertiaryClass)
                {
                    selectedTertiaryClass = value;
                    NotifyPropertyChanged("SelectedTertiaryClass");
                }
            }
        }
        public ObservableCollection<ClassificationTertiary> TertiaryClasses
        {
            get { return tertiaryClasses; }
            set
            {
                if (value != tertiaryClasses)
                {
                    tertiaryClasses = value;
                    NotifyPropertyChanged("TertiaryClasses");
                }
            }
        }
        /// <summary>
        /// Changing the department code rebuilds the departments, and through them the room
        /// datasheets. The advanced-filter flag is refreshed by the department setter that this
        /// cascade triggers, not here.
        /// </summary>
        public DepartmentCode SelectedDepartmentCode
        {
            get { return selectedDepartmentCode; }
            set
            {
                if (value != selectedDepartmentCode)
                {
                    selectedDepartmentCode = value;
                    NotifyPropertyChanged("SelectedDepartmentCode");
                    SetDepartments();
                }
            }
        }
        /// <summary>
        /// A real department filters the room datasheets. The placeholder, whose id is null, leaves
        /// them unchanged.
        /// </summary>
        public Department SelectedDepartment
        {
            get { return selectedDepartment; }
            set
            {
                if (value != selectedDepartment)
                {
                    selectedDepartment = value;
                    RefreshAdvancedFilterStatus();
                    NotifyPropertyChanged("SelectedDepartment");
                    SetRoomDatasheets();
                }
            }
        }
        public RoomDatasheet SelectedRoomDatasheet
        {
            get { return selectedRoomDatasheet; }
            set
            {
                if (value != selectedRoomDatasheet)
                {
                    selectedRoomDatasheet = value;
                    NotifyPropertyChanged("SelectedRoomDatasheet");
                }
            }
        }
        public ObservableCollection<RoomDatasheet> RoomDatasheets
        {
            get { return roomDatasheets; }
            set
            {
                if (value != roomDatasheets)
                {
                    roomDatasheets = value;
                    NotifyPropertyChanged("RoomDatasheets");
                }
            }
        }
        public ObservableCollection<Department> Departments
        {
            get { return departments; }
            set
            {
                if (value != departments)
                {
                    departments = value;
                    NotifyPropertyChanged("Departments");
                }
            }
        }
        /// <summary>
        /// Changing the discipline type rebuilds the discipline list.
        /// </summary>
        public DisciplineType SelectedDisciplineType
        {
            get { return selectedDisciplineType; }
            set
            {
                if (value != selectedDisciplineType)
                {
                    selectedDisciplineType = value;
                    NotifyPropertyChanged("SelectedDisciplineType");
                    SetDisciplines();
                }
            }
        }
        public Discipline SelectedDiscipline
        {
            get { return selectedDiscipline; }
            set
            {
                if (value != selectedDiscipline)
                {
                    selectedDiscipline = value;
                    NotifyPropertyChanged("SelectedDiscipline");
                }
            }
        }
        public ObservableCollection<Discipline> Disciplines
        {
            get { return disciplines; }
            set
            {
                if (value != disciplines)
                {
                    disciplines = value;
                    NotifyPropertyChanged("Disciplines");
                }
            }
        }
        /// <summary>
        /// Changing the package refreshes the advanced-filter flag and then rebuilds the series
        /// list.
        /// </summary>
        public Package SelectedPackage
        {
            get { return selectedPackage; }
            set
            {
                if (value != selectedPackage)
                {
                    selectedPackage = value;
                    RefreshAdvancedFilterStatus();
                    NotifyPropertyChanged("SelectedPackage");
                    SetSeries();
                }
            }
        }
        public Series SelectedSeries
        {
            get { return selectedSeries; }
            set
            {
                if (value != selectedSeries)
                {
                    selectedSeries = value;
                    RefreshAdvancedFilterStatus();
                    NotifyPropertyChanged("SelectedSeries");
                }
            }
        }
        public ObservableCollection<Series> Series
        {
            get { return series; }
            set
            {
                if (value != series)
                {
                    series = value;
                    NotifyPropertyChanged("Series");
                }
            }
        }
        public string Keyword
        {
            get { return keyword; }
            set
            {
                if (value != keyword)
                {
                    keyword = value;
                    NotifyPropertyChanged("Keyword");
                }
            }
        }
        public Supplier SelectedSupplier
        {
            get { return selectedSupplier; }
            set
            {
                if (value != selectedSupplier)
                {
                    selectedSupplier = value;
                    RefreshAdvancedFilterStatus();
                    NotifyPropertyChanged("SelectedSupplier");
                }
            }
        }
        public Format SelectedFormat
        {
            get { return selectedFormat; }
            set
            {
                if (value != selectedFormat)
                {
                    selectedFormat = value;
                    RefreshAdvancedFilterStatus();
                    NotifyPropertyChanged("SelectedFormat");
                }
            }
        }
        /// <summary>
        /// Reset by ResetCriteria. DoSearch always sends today's date instead of this value.
        /// </summary>
        public DateTime SelectedDate
        {
            get { return selectedDate; }
            set
            {
                if (value != selectedDate)
                {
                    selectedDate = value;
                    NotifyPropertyChanged("SelectedDate");
                }
            }
        }

        /// <summary>
        /// Publishes a new results set. Items without a thumbnail get a placeholder image path, and
        /// the empty-pane prompt is set to "No results found" for null or empty results and cleared
        /// otherwise. Replacing the value with the same reference does nothing.
        /// </summary>
        public Items Results
        {
            get { return results; }
            set
            {
                if (value != results)
                {
                    results = value;
                    if ((results == null) || !results.ItemsList.Any())
                    {
                        ResultsDefaultText = "No results found";
                    }
                    else
                    {
                        ResultsDefaultText = string.Empty;
                    }
                    if (results != null)
                    {
                        foreach (var result in results.ItemsList)
                        {
                            // The placeholder path is relative to the view, so only items with a
                            // null thumbnail are changed. An empty-string thumbnail is kept.
                            if (result.thumbnail == null)
                            {
                                result.thumbnail = "../Assets/Placeholder.png";
                            }
                        }
                    }
                    NotifyPropertyChanged("Results");
                }
            }
        }

        /// <summary>
        /// Selecting a result adds it to the shortlist and marks it, unless it is already there.
        /// The selection is then set back to null, so the same row can be clicked again and list
        /// selection never stays highlighted. That inner null assignment re-enters this setter,
        /// skips the body and only raises a notification.
        /// </summary>
        public Item SelectedResult
        {
            get { return selectedResult; }
            set
            {
                if (value != selectedResult)
                {
                    selectedResult = value;
                    if (selectedResult != null)
                    {
                        if (!selectedResult.isinshortlist)
                        {

                            ShortlistDefaultText = string.Empty;
                            var index = Results.ItemsList.IndexOf(selectedResult); // to let user
                            var item = Results.ItemsList[index];
                            item.isinshortlist = true;
                            Results.ItemsList[index] = item; // otherwise user won't notice selection
                            Results.ItemsList.RemoveAt(index); // horrible hack
                            Results.ItemsList.Insert(index, item);

                            // The shortlist gets the same object as the result row, which is what
                            // lets CopyResults find it again by reference.
                            Shortlist.ItemsList.Add(selectedResult);

                            NotifyPropertyChanged("Shortlist");
                            NotifyPropertyChanged("Results");
                        }
                        SelectedResult = null;
                    }
                    NotifyPropertyChanged("SelectedResult");
                }
            }
        }

        /// <summary>
        /// Replacing the shortlist clears the empty-shortlist prompt when the new list has items. A
        /// null value or a null ItemsList is not checked here.
        /// </summary>
        public Items Shortlist
        {
            get { return shortlist; }
            set
            {
                if (value != shortlist)
                {
                    shortlist = value;
                    if (shortlist.ItemsList.Any())
                    {
                        ShortlistDefaultText = string.Empty;
                    }
                    NotifyPropertyChanged("Shortlist");
                }
            }
        }
    }
}
