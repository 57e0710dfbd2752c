/*
 * Carries out the HTTP traffic for ICONAPI through one HttpClient per instance. That client has a
 * cookie container, automatic decompression, and a User-Agent built from the assembly version, the
 * OS and the culture. The sign-in methods read the salt and the auth token from response headers,
 * and SetAuthHeader then adds the token to every later request. GET and POST results pass through
 * WebResponseToType, which deserializes JSON on 200 and maps 406, 401 or 410, and any other status
 * to the nested exception types. getDownloadStream uses the same mapping but returns the raw body
 * stream.
 */
using System;
using System.Net;
using System.Text;
using System.Net.Http;
using System.Threading.Tasks;
using System.IO;
using Newtonsoft.Json;
using System.Net.Http.Headers;
using System.Linq;
using System.Threading;
using System.Reflection;
using System.Globalization;

namespace CalteVel.Web
{
    //http://stackoverflow.com/questions/10679214/how-do-you-set-the-content-type-header-for-an-httpclient-request

    public class WebServices
    {
        /// <summary>
        /// Each of these exception types derives from WebException, so a catch of WebException also
        /// catches all of them.
        /// </summary>
        public class VersionNotSupportedException : WebException
        {
            public VersionNotSupportedException() { }
            public VersionNotSupportedException(string message) : base(message) { }
            public VersionNotSupportedException(string message, Exception inner) : base(message, inner) { }
        }

        public class FileMaybeNotFoundException : WebException
        {
            public FileMaybeNotFoundException() { }
            public FileMaybeNotFoundException(string message) : base(message) { }
            public FileMaybeNotFoundException(string message, Exception inner) : base(message, inner) { }
        }

        public class NotAuthenticatedException : WebException
        {
            public NotAuthenticatedException() { }
            public NotAuthenticatedException(string message) : base(message) { }
            public NotAuthenticatedException(string message, Exception inner) : base(message, inner) { }
        }

        public class HttpException : WebException
        {
            public HttpException() { }
            public HttpException(string message) : base(message) { }
            public HttpException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// The field is static, so setUserAgent rewrites the same shared value each time a new
        /// instance is built.
        /// </summary>
        static string UserAgent = "";

        HttpClient httpClient;
        const String MediaType = "application/vnd.ixreza";
        CookieContainer cookieContainer = new CookieContainer();
        /// <summary>
        /// The handler owns the cookie container, so server cookies persist for this instance until
        /// SignOut replaces it.
        /// </summary>
        HttpClientHandler httpHandler = new HttpClientHandler();

        public WebServices()
        {
            
            httpHandler.CookieContainer = cookieContainer;

            if (httpHandler.SupportsAutomaticDecompression)
                httpHandler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

            httpClient = new HttpClient(httpHandler); // Potentially extract the HttpClient here to avoid multiple initialisations.

            setUserAgent();

            httpClient.DefaultRequestHeaders.Add("User-Agent", UserAgent);
            httpClient.DefaultRequestHeaders.Add("Accept-Charset", "UTF-8"); // I don't think this will accomplish anything

        }

        public async Task<String> GetSalt(Uri uri, string email)
        {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.Add(Queries.hEmail, email);

                HttpResponseMessage response = await httpClient.SendAsync(request);
                // GetValues throws InvalidOperationException when the header is missing, and
                // ICONAPI.SignIn turns that into a false result.
                return response.Headers.GetValues(Queries.hUserSalt).FirstOrDefault();
        }

        public async Task<String> GetAuthToken(Uri uri, string credentials)
        {
            
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Basic", credentials);

                HttpResponseMessage authResponse = await httpClient.SendAsync(request);

                // Only 403 is checked here; for any other status, GetValues below throws if the
                // token header is absent.
                if (authResponse.StatusCode == HttpStatusCode.Forbidden)
                    throw new System.Web.HttpException("403");

                return authResponse.Headers.GetValues(Queries.hAuthToken).FirstOrDefault();
            
        }

        public void SetAuthHeader(string authToken, string credentials)
        {
            // Default headers go on every later request from this client, including downloads.
            httpClient.DefaultRequestHeaders.Add(Queries.hAuthCookie, authToken);
        }



        public async Task<T> postToUrl<T>(Uri uri, string jsonToPost)
        {
                // Posts the JSON body under the custom media type rather than application/json.
                HttpContent content = new StringContent(jsonToPost, Encoding.UTF8, MediaType);

                HttpResponseMessage response = await httpClient.PostAsync(uri, content);
                return await WebResponseToType<T>(response);
            
        }

        private void setUserAgent()
        {

            //https://stackoverflow.com/questions/51821634/retrieve-version-number-of-a-dll-in-c-sharp
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            String versionString = version.Major.ToString() + "." + version.Minor.ToString() + "." + version.Revision.ToString();

            String targetOS = Environment.OSVersion.VersionString;

            String language = CultureInfo.CurrentCulture.Name;
            //Currently looks like there's no way to tell which verison of Revit the user is running.

            UserAgent = String.Format("IconBIMRevit/{0} ({1}; {2};)", versionString, targetOS, language);

        }

        public async Task<T> getFromUrl<T>(Uri uri, CancellationToken ct)
        {
                HttpResponseMessage response = await httpClient.GetAsync(uri, ct);
                return await WebResponseToType<T>(response);
            
        }

        public T getFromUrlNonAsync<T>(Uri uri)
        {
                HttpResponseMessage response = httpClient.GetAsync(uri).GetAwaiter().GetResult();
            // GetAwaiter().GetResult() rethrows the original exception rather than an
            // AggregateException, so ICONAPI's catch blocks still match it.
            return WebResponseToType<T>(response).GetAwaiter().GetResult();

        }

        public T formPostToUrl<T>(Uri uri, HttpContent content)
        {
            HttpResponseMessage response = httpClient.PostAsync(uri, content).GetAwaiter().GetResult();

            return WebResponseToType<T>(response).GetAwaiter().GetResult();

        }

        public async Task<T> WebResponseToType<T>(HttpResponseMessage response)
        {
            int intStatusCode = (int)response.StatusCode;
            // The body is read before the status check so that it can serve as the message of the
            // thrown exception.
            string strContent = await response.Content.ReadAsStringAsync();
            if (intStatusCode == 200)
            {
                // The settings stop the parser from failing on values that are set to NULL
                // or on members that the target type does not have.
                JsonSerializerSettings settings = new JsonSerializerSettings();

                settings.NullValueHandling = NullValueHandling.Ignore;
                settings.MissingMemberHandling = MissingMemberHandling.Ignore;

                // An empty body deserializes to null.
                return JsonConvert.DeserializeObject<T>(strContent, settings);
                
            }
            else if (intStatusCode == 406)
            {
                throw new VersionNotSupportedException(strContent);
            }
            else if (intStatusCode == 410 || intStatusCode == 401)
            {
                // Both 401 and 410 mean the session is no longer valid, and ICONAPI signs the user
                // out when it catches this.
                throw new NotAuthenticatedException(strContent);
            }
            else
            {
                // This is the nested WebServices.HttpException, not System.Web.HttpException, so
                // the general catch in ICONAPI's helpers absorbs it.
                throw new HttpException(strContent);
            }
        }

        public async Task<Stream> getDownloadStream(Uri uri, CancellationToken ct)
        {
                HttpResponseMessage response = await httpClient.GetAsync(uri, ct);

                int intStatusCode = (int)response.StatusCode;

                if (intStatusCode == 200)
                {
                    // The server answers a missing file with an HTML page and status 200, so HTML
                    // content is treated as not found; GetDownload then returns null.
                    if (response.Content.Headers.ContentType.MediaType == "text/html")
                    {
                        //returns a text/html page for images (particularly images) if they can't be found.
                        //Need to throw an error and end the operation.
                        throw new FileMaybeNotFoundException("404");
                    }
                    // The response content object creates a stream for us; the caller will read
                    // the data.
                    return await response.Content.ReadAsStreamAsync();
                }
                else if (intStatusCode == 406)
                {
                    throw new VersionNotSupportedException("Server response code: " + intStatusCode);
                }
                else if (intStatusCode == 410 || intStatusCode == 401)
                {
                    throw new NotAuthenticatedException("Server response code: " + intStatusCode);
                }
                else
                {
                    throw new HttpException("Server response code: " + intStatusCode);
                }
            }
        }
}
