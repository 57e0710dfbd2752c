// The small working stand-in for the family-library site (which can't be had); it listens on 127.0.0.1 only.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LibraryServer
{
    public class Server : IDisposable
    {
        // Search parameter -> the item field it is matched against (a string or a list of strings).
        static readonly Dictionary<string, string> Filters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "SupplierID", "supplierid" }, { "DepartmentID", "departmentid" }, { "DepartmentCodeID", "departmentcodeid" },
            { "RoomdDatasheetId", "roomdatasheetid" }, { "DisciplineID", "disciplineid" }, { "SubjectID", "subjectid" },
            { "PrimaryCat", "primarycat" }, { "SecondaryCat", "secondarycat" }, { "TertiaryCat", "tertiarycat" },
            { "PackageID", "packageid" }, { "SeriesID", "seriesid" }, { "FormatID", "formatid" },
        };

        const string NotFoundPage = "<html><head><title>The page cannot be found</title></head><body><h1>The page cannot be found</h1><p>The file you are looking for has been removed or is not available.</p></body></html>";

        readonly string root;
        readonly JArray users, items, specs;
        readonly JObject fullSearch;
        readonly HashSet<string> servedFolders = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> thumbnails = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly object sync = new object();
        readonly Dictionary<string, string> liveTokens = new Dictionary<string, string>(); // token -> email
        readonly Dictionary<string, string> tokenOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // email -> token
        readonly HashSet<string> oldTokens = new HashSet<string>();
        HttpListener listener;
        Thread loop;

        /// <summary>Loads users.json, catalogue.json and specs.json from the data folder.</summary>
        public Server(string dataFolder)
        {
            root = Path.GetFullPath(dataFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            users = (JArray)Load("users.json");
            var catalogue = (JObject)Load("catalogue.json");
            fullSearch = (JObject)catalogue["FullSearch"];
            items = (JArray)catalogue["Items"];
            specs = (JArray)Load("specs.json");
            // Only the top folders that catalogue files live in are served, so the JSON files never are.
            foreach (var item in items)
                foreach (var f in new[] { "filelocation", "cadblockimage", "thumbnail" })
                {
                    var p = (string)item[f];
                    if (!string.IsNullOrEmpty(p) && p.Contains("/")) servedFolders.Add(p.Substring(0, p.IndexOf('/')));
                    if (f == "thumbnail" && !string.IsNullOrEmpty(p)) thumbnails.Add(p);
                }
        }

        // The add-in shows an item's thumbnail as sent, so it goes out as an address on this site's own host and port.
        static JToken WithSiteThumbnail(JToken item, Uri requested)
        {
            var copy = item.DeepClone();
            var thumbnail = (string)copy["thumbnail"];
            if (!string.IsNullOrEmpty(thumbnail)) copy["thumbnail"] = new Uri(new Uri(requested.GetLeftPart(UriPartial.Authority) + "/"), thumbnail).ToString();
            return copy;
        }

        JToken Load(string name)
        {
            using (var r = new JsonTextReader(new StreamReader(Path.Combine(root, name), Encoding.UTF8)) { DateParseHandling = DateParseHandling.None })
                return JToken.ReadFrom(r);
        }

        /// <summary>The data folder beside the assembly (copied to the output by the build).</summary>
        public static string DefaultDataFolder()
        {
            var dirs = new[] { AppDomain.CurrentDomain.BaseDirectory, Path.GetDirectoryName(typeof(Server).Assembly.Location) };
            foreach (var d in dirs.Where(d => !string.IsNullOrEmpty(d)))
                foreach (var rel in new[] { "data", Path.Combine("..", "..", "..", "data") })
                    if (File.Exists(Path.Combine(d, rel, "catalogue.json"))) return Path.GetFullPath(Path.Combine(d, rel));
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
        }

        /// <summary>Starts listening on http://127.0.0.1:port/ and serves requests on background threads.</summary>
        public void Start(int port)
        {
            if (listener != null) throw new InvalidOperationException("Already started.");
            listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            var l = listener;
            loop = new Thread(() =>
            {
                while (l.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = l.GetContext(); } catch { break; }
                    ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
                }
            }) { IsBackground = true, Name = "LibraryServer" };
            loop.Start();
        }

        public void Stop()
        {
            var l = listener;
            listener = null;
            if (l == null) return;
            try { l.Stop(); l.Close(); } catch { }
            loop?.Join(2000);
        }

        public void Dispose() { Stop(); }

        void Handle(HttpListenerContext ctx)
        {
            var res = ctx.Response;
            try { Route(ctx.Request, res); }
            catch (Exception e) { try { Send(res, 500, "text/plain", e.Message); } catch { } }
            finally { try { res.Close(); } catch { } }
        }

        void Route(HttpListenerRequest req, HttpListenerResponse res)
        {
            var raw = req.RawUrl ?? "/";
            if (!raw.StartsWith("/")) raw = req.Url.PathAndQuery;
            int q = raw.IndexOf('?');
            var path = Uri.UnescapeDataString(q < 0 ? raw : raw.Substring(0, q)).TrimStart('/');
            var query = HttpUtility.ParseQueryString(q < 0 ? "" : raw.Substring(q + 1));
            var function = query["function"];
            bool get = req.HttpMethod == "GET";

            if (path.Equals("api/authenticate.asp", StringComparison.OrdinalIgnoreCase) && get)
            {
                if ("getSalt".Equals(function, StringComparison.OrdinalIgnoreCase)) { GetSalt(req, res); return; }
                if ("CADAuth".Equals(function, StringComparison.OrdinalIgnoreCase)) { Authenticate(req, res); return; }
                Send(res, 404, "text/plain", "Not found"); return;
            }

            // Item thumbnails are loaded by the pane's Image, which sends no token.
            if (get && thumbnails.Contains(path)) { ServeFile(path, res); return; }

            var token = req.Headers["Cookie-ICON-Auth"];
            lock (sync)
            {
                if (token == null || !liveTokens.ContainsKey(token))
                {
                    bool old = token != null && oldTokens.Contains(token);
                    Send(res, old ? 410 : 401, "text/plain", old ? "Signed in elsewhere" : "Not signed in");
                    return;
                }
            }

            if (path.Equals("revit/api.asp", StringComparison.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(function) && get)
                {
                    if (query["RevitVersion"] != null) SendJson(res, fullSearch);
                    else SendJson(res, new JObject { ["ItemsList"] = new JArray(items.Where(i => Matches(i, query)).Select(i => WithSiteThumbnail(i, req.Url))) });
                    return;
                }
                if ("GetItemSpec".Equals(function, StringComparison.OrdinalIgnoreCase) && req.HttpMethod == "POST") { ItemSpecs(req, res); return; }
            }
            else if (get && path.Contains("/") && servedFolders.Contains(path.Substring(0, path.IndexOf('/'))))
            {
                ServeFile(path, res); return;
            }
            Send(res, 404, "text/plain", "Not found");
        }

        JToken FindUser(string email)
        {
            return string.IsNullOrEmpty(email) ? null
                : users.FirstOrDefault(u => string.Equals((string)u["email"], email.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        void GetSalt(HttpListenerRequest req, HttpListenerResponse res)
        {
            var user = FindUser(req.Headers["Email"]);
            if (user != null) res.Headers["UserSalt"] = Convert.ToBase64String(Encoding.UTF8.GetBytes((string)user["salt"]));
            Send(res, 200, "text/plain", "");
        }

        void Authenticate(HttpListenerRequest req, HttpListenerResponse res)
        {
            string email = null, hash = null;
            var auth = req.Headers["Authorization"] ?? "";
            if (auth.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    var pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth.Substring(6).Trim()));
                    int c = pair.LastIndexOf(':');
                    if (c > 0) { email = pair.Substring(0, c); hash = pair.Substring(c + 1); }
                }
                catch (FormatException) { }
            }
            var user = FindUser(email);
            if (user != null && !(bool)user["revitAccess"]) { Send(res, 403, "text/plain", "No access to the Revit client"); return; }
            if (user != null && string.Equals(hash, Sha256((string)user["password"] + (string)user["salt"]), StringComparison.OrdinalIgnoreCase))
            {
                var key = ((string)user["email"]).ToLowerInvariant();
                var bytes = new byte[24];
                using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
                var token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
                lock (sync)
                {
                    string previous;
                    if (tokenOf.TryGetValue(key, out previous)) { liveTokens.Remove(previous); oldTokens.Add(previous); }
                    tokenOf[key] = token;
                    liveTokens[token] = key;
                }
                res.Headers["ICONAuthToken"] = token;
            }
            Send(res, 200, "text/plain", "");
        }

        static string Sha256(string text)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        static bool Matches(JToken item, System.Collections.Specialized.NameValueCollection query)
        {
            var keyword = query["Keyword"];
            if (!string.IsNullOrWhiteSpace(keyword)
                && ((string)item["displayname"] ?? "").IndexOf(keyword.Trim(), StringComparison.OrdinalIgnoreCase) < 0) return false;
            foreach (var f in Filters)
            {
                var wanted = query[f.Key];
                if (string.IsNullOrEmpty(wanted)) continue;
                var have = item[f.Value];
                var values = have is JArray ? have.Select(v => (string)v) : new[] { (string)have };
                if (!values.Contains(wanted)) return false;
            }
            DateTime until, dated;
            if (DateTime.TryParseExact(query["Date"] ?? "", "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out until)
                && DateTime.TryParseExact((string)item["date"] ?? "", "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dated)
                && dated > until) return false;
            return true;
        }

        void ItemSpecs(HttpListenerRequest req, HttpListenerResponse res)
        {
            string body;
            using (var r = new StreamReader(req.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
            JToken wanted;
            try { wanted = JToken.Parse(body); }
            catch (JsonException) { Send(res, 400, "text/plain", "The body must be a JSON list of {Classification, ICONFamilyVersion}"); return; }
            if (wanted is JObject) wanted = new JArray(wanted);
            var classes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var w in wanted.OfType<JObject>())
            {
                var c = (string)w["Classification"];
                if (!string.IsNullOrWhiteSpace(c)) classes.Add(c.Trim());
            }
            var found = specs.Where(s =>
            {
                var id = (string)s["ICONClassificationIDVersion"] ?? "";
                return classes.Any(c => id.Equals(c, StringComparison.OrdinalIgnoreCase) || id.StartsWith(c + "-", StringComparison.OrdinalIgnoreCase));
            });
            SendJson(res, new JObject { ["ItemSpecs"] = new JArray(found) });
        }

        void ServeFile(string path, HttpListenerResponse res)
        {
            // Only files inside the served folder (itself inside the data folder) are ever read.
            var folder = root + path.Substring(0, path.IndexOf('/')) + Path.DirectorySeparatorChar;
            string full;
            try { full = Path.GetFullPath(Path.Combine(root, path.Replace('/', Path.DirectorySeparatorChar))); }
            catch (Exception) { full = null; }
            if (full == null || !full.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(full))
            {
                Send(res, 200, "text/html", NotFoundPage); // the real site answers a missing file like this
                return;
            }
            var ext = Path.GetExtension(full).ToLowerInvariant();
            var type = ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".png" ? "image/png" : "application/octet-stream";
            Send(res, 200, type, File.ReadAllBytes(full));
        }

        static void SendJson(HttpListenerResponse res, JToken body)
        {
            Send(res, 200, "application/json", body.ToString(Formatting.None));
        }

        static void Send(HttpListenerResponse res, int status, string type, string body)
        {
            Send(res, status, type + "; charset=utf-8", Encoding.UTF8.GetBytes(body));
        }

        static void Send(HttpListenerResponse res, int status, string type, byte[] body)
        {
            res.StatusCode = status;
            res.ContentType = type;
            res.ContentLength64 = body.Length;
            res.OutputStream.Write(body, 0, body.Length);
        }
    }
}
