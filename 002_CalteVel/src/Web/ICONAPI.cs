/*
 * Wraps WebServices with the sign-in and error handling shared across the add-in. A single static
 * WebServices instance holds the HTTP client, whose default headers carry the auth token after
 * SignIn, and SignOut replaces that instance to drop the token. The request helpers return a
 * default value while App.IsSignedIn is false. On a connection failure or a not-authenticated
 * response they sign the user out through the MainViewModel from SimpleIoc and show a message; any
 * other error gives default(T) or null without notice. Queries holds the endpoint Uris, which
 * SetUris builds from the user's base address, along with the query and header names.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Newtonsoft.Json;
using CalteVel.Model;
using CalteVel.Common;
using System.Net.Http;
using GalaSoft.MvvmLight.Ioc;
using System.Net;
using System.Threading;
using CalteVel.ViewModel;
using System.Web;
using System.Windows;

namespace CalteVel.Web
{
    public static class ICONAPI
    {
        #region Variables
        /// <summary>
        /// Every request goes through this one instance, so the headers added in SignIn apply to
        /// all later calls until SignOut replaces it.
        /// </summary>
        static WebServices ws = null;
        static string userSalt = string.Empty;
        #endregion

        static ICONAPI() {
            ws = new WebServices();
        }



        /// <summary>
        /// Signs in with two round trips: the first reads the user's salt from a response header,
        /// and the second sends Basic credentials and stores the returned token as a default
        /// header. It returns false when no salt comes back or on an unexpected error, and rethrows
        /// connection failures and a 403 from the auth step. It leaves App.IsSignedIn unchanged, so
        /// the helpers below keep returning default until that flag is set.
        /// </summary>
        public static async Task<bool> SignIn(string email, string password)
        {
            try
            {

                #region Salt

                var api = Queries.Authenticate;
                api = api.AddQuery(Queries.pFunction, "getSalt");

                string salt = await ws.GetSalt(api, email);
            

                if (String.IsNullOrWhiteSpace(salt))
                {
                    return false;
                }

                // The server sends the salt Base64-encoded; the decoded text is appended to the
                // password before hashing.
                salt = Encryption.Base64Decode(salt);

                #endregion

                #region Authentication

                password = Encryption.Sha256Encrypt(password + salt);
                // Builds the email:hash pair that the Basic scheme expects, Base64-encoded;
                // GetAuthToken places it in the Authorization header.
                var encoded = Encryption.Base64Encode(email + ":" + password);

                api = Queries.Authenticate;
                api = api.AddQuery(Queries.pFunction, "CADAuth");

                string authToken = await ws.GetAuthToken(api, encoded);

                ws.SetAuthHeader(authToken, encoded);

                #endregion

                return true;

            }
            catch (HttpRequestException)
            {
                //This is bad, hopefully not recovrable.
                throw;
            }
            catch (HttpException httpEx)
            {
                throw httpEx;
            }
            catch (Exception)
            {
                //An unknown issue occured.
                return false;
            }
        }

        public static void SignOut()
        {
            userSalt = string.Empty;
            // A fresh WebServices has a new client and cookie container, which discards the auth
            // header and any cookies from the earlier session.
            ws = new WebServices();
        }


        /// <summary>
        /// Returns null instead of throwing on any failure, including the
        /// FileMaybeNotFoundException raised for an HTML response, so callers must check for null.
        /// Only connection and authentication failures sign the user out and show a message. Unlike
        /// the helpers below, it does not check App.IsSignedIn.
        /// </summary>
        public static async Task<Stream> GetDownload(Uri uri, CancellationToken ct)
        {
            try
            {
                return await ws.getDownloadStream(uri, ct);
            }
            catch (HttpRequestException)
            {
                SimpleIoc.Default.GetInstance<MainViewModel>().SignOut(silently: false);

                SimpleIoc.Default.GetInstance<MainViewModel>().ShowMessageBox("Could not contact the server, please check your internet connection and try again.");

                return null;
            }
            catch (WebServices.NotAuthenticatedException)
            {
                SimpleIoc.Default.GetInstance<MainViewModel>().SignOut(silently: false);

                SimpleIoc.Default.GetInstance<MainViewModel>().ShowMessageBox("You signed in on another device and have been signed out of this one." + Environment.NewLine + "Please sign in again if you wish to use ICON CAD File Library on this device.");

                return null;
            }
            catch (Exception)
            {
                //Fail silently
                return null;
            }
        }

        /// <summary>
        /// Sends VersionNumber and VersionBuild joined by a space. Global.controlledApplication
        /// must already be set by AppStart.OnStartup, and the result is null when the user is not
        /// signed in or the request fails.
        /// </summary>
        public static async Task<FullSearch> GetFullSearch()
        {
			//Get the full search with the Revit version as parameter
			return await ICONAPI.GetAndHandleErrorsAsync<FullSearch>(
                Queries.FullSearch
				.AddQuery(Queries.pRevitVersion, Global.controlledApplication.VersionNumber+" "+Global.controlledApplication.VersionBuild),
                CancellationToken.None);

        }

        /// <summary>
        /// Returns default(T), which is null for reference types, without sending a request while
        /// the user is not signed in. VersionNotSupportedException and other server errors fall
        /// into the last catch and are ignored.
        /// </summary>
        public static async Task<T> GetAndHandleErrorsAsync<T>(Uri uri, CancellationToken ct)
        {
            if(App.IsSignedIn == false)
            {
                    
                return default(T);
            }
            try
            {
                return await ws.getFromUrl<T>(uri, ct);

            }
            catch (HttpRequestException)
            {
                SimpleIoc.Default.GetInstance<MainViewModel>().SignOut(silently: false);

                SimpleIoc.Default.GetInstance<MainViewModel>().ShowMessageBox("Could not contact the server, please check your internet connection and try again.");

                return default(T);
            }
            catch (WebServices.NotAuthenticatedException)
            {
                SimpleIoc.Default.GetInstance<MainViewModel>().SignOut(silently: false);

                SimpleIoc.Default.GetInstance<MainViewModel>().ShowMessageBox("You have signed in on another device and are now being returned to the login screen." + Environment.NewLine + "Please sign in again if you wish to use ICON CAD File Library on this device.");
                    
                return default(T);
            }
            catch (Exception)
            {
                //Fail silenty
                return default(T);
            }


            
        }

        /// <summary>
        /// Synchronous variant that blocks on the request; errors are handled as in
        /// GetAndHandleErrorsAsync.
        /// </summary>
        public static T GetAndHandleErrors<T>(Uri uri)
        {
            // The view model is fetched before the sign-in check, so SimpleIoc must already have a
            // MainViewModel registered even when no request is sent.
            MainViewModel viewModel = SimpleIoc.Default.GetInstance<MainViewModel>();

            if (App.IsSignedIn == false)
            {

                return default(T);
            }

            try
            {
                // Blocks the calling thread until the whole response has been read and
                // deserialized.
                return ws.getFromUrlNonAsync<T>(uri);

            }
            catch (HttpRequestException)
            {
                viewModel.SignOut(silently: false);

                viewModel.ShowMessageBox("Could not contact the server, please check your internet connection and try again.");
                return default(T);
            }
            catch (WebServices.NotAuthenticatedException)
            {
                viewModel.SignOut(silently: false);

                viewModel.ShowMessageBox("You have signed in on another device and are now being returned to the login screen." + Environment.NewLine + "Please sign in again if you wish to use ICON CAD File Library on this device.");

                return default(T);
            }
            catch (Exception)
            {
                //Fail silenty
                return default(T);
            }

        }

        /// <summary>
        /// Synchronous form post with the same blocking and error handling as
        /// GetAndHandleErrors.
        /// </summary>
        public static T PostAndHandleErrors<T>(Uri uri, HttpContent content)
        {
            if (App.IsSignedIn == false)
            {

                return default(T);
            }

            try
            {
                // The content is posted as given, so the caller sets its type and encoding.
                return ws.formPostToUrl<T>(uri, content);

            }
            catch (HttpRequestException)
            {
                SimpleIoc.Default.GetInstance<MainViewModel>().SignOut(silently: false);

                SimpleIoc.Default.GetInstance<MainViewModel>().ShowMessageBox("Could not contact the server, please check your internet connection and try again.");
                    
                return default(T);
            }
            catch (WebServices.NotAuthenticatedException)
            {
                SimpleIoc.Default.GetInstance<MainViewModel>().SignOut(silently: false);

                SimpleIoc.Default.GetInstance<MainViewModel>().ShowMessageBox("You have signed in on another device and are now being returned to the login screen." + Environment.NewLine + "Please sign in again if you wish to use ICON CAD File Library on this device.");

                return default(T);
            }
            catch (Exception)
            {
                //Fail silenty
                return default(T);
            }



        }
    }


    /// <summary>
    /// The endpoint fields stay null until SetUris runs at login.
    /// </summary>
    public static class Queries
    {




        #region Static Endpoints

        public const string DemoBase = "http://demo.familylibrary.example/";

        public static Uri ItemSpec;
        public static Uri Authenticate;
        public static Uri FullSearch;
        public static Uri ICONCADBlockData;

        public static Uri VLXVersion;
        public static Uri CurrentSite;
        public static Uri ErrorLogLegacy;
        public static Uri PrivacyPolicy = new Uri("http://www.familylibrary.example/legal");
        #endregion

        #region Query Parameters

        public const string pPrimaryCat = "PrimaryCat";
        public const string pSecondaryCat = "SecondaryCat";
        public const string pTertiaryCat = "TertiaryCat";
        public const string pKeyword = "Keyword";
        public const string pDepartmentCode = "DepartmentCodeID";
        public const string pDepartment = "DepartmentID";
        public const string pSupplierId = "SupplierID";
        public const string pPackageId = "PackageID";
        public const string pSeriesId = "SeriesID";
        public const string pFormatId = "FormatID";
        public const string pDisciplineId = "DisciplineID";
        public const string pSubjectId = "SubjectID";
        public const string pFileType = "FileType";
        public const string pDate = "Date";
        public const string pFunction = "function";
        public const string pStatus = "Status";
        public const string pItem = "Item";
        public const string pRoomDatasheet = "RoomdDatasheetId";
        public const string pFilename = "Filename";
        public const string pRevitVersion = "RevitVersion";
		public const string pClientAppVersion = "ClientAppVersionId";
		#endregion
		//This is set at login, and is the main address of the api as entered by the user.
		public static void SetUris (string baseUri)
        {
            // baseUri is joined as plain text, so it must end with a slash; without one, the last
            // segment of the base would run straight into the revit path.
            ItemSpec = new Uri(baseUri + "revit/api.asp?function=GetItemSpec");
            Authenticate = new Uri(baseUri + "api/authenticate.asp");

            FullSearch = new Uri(baseUri + "revit/api.asp"); //Looks basically identical to function = GetItemSpec but not sure what differs.
            ICONCADBlockData = new Uri(baseUri + "revit/api.asp?function=GetDataByFilename");
            ErrorLogLegacy = new Uri(baseUri + "revit/errorlog.asp?token=ERROR_LOG_TOKEN");

            CurrentSite = new Uri(baseUri);
        }

        #region Custom Header Parameters

        /// <summary>
        /// hEmail is sent with the salt request, hUserSalt and hAuthToken are read from responses,
        /// and hAuthCookie carries the token on later requests.
        /// </summary>
        public const String hEmail = "Email";
        public const String hUserSalt = "UserSalt";
        public const String hAuthToken = "ICONAuthToken";
        public const String hAuthCookie = "Cookie-ICON-Auth";

        #endregion
    }
}
