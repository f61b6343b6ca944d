/*
 * Wraps the Wunderlist REST API for one user and keeps a local cache whose region names are "#"
 * plus the XmlRoot element name of each entity type. Authorization gets a code from an
 * authenticator and exchanges it for an access key. The code and key are written line by line to a
 * per-user token file, which the constructor reloads. GetObject, GetObjects, Upsert and Delete
 * build request paths from the same XmlRoot name, send the key and client id as headers, and turn
 * failed responses into exceptions. FetchItem and FetchItems either read the cache or fetch from
 * the server and store into it; the typed getters, public operations and RefreshCache's
 * revision-based sync all go through them.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using System.Xml.XPath;
using Newtonsoft.Json;
using System.IO;
using System.Xml.Linq;
using System.Reflection;
using System.Web;

namespace WunderlistLib
{
    /// <summary>
    /// Every method reads or writes the shared WunderlistContext, which holds the username, token
    /// fields, access key and cache.
    /// </summary>
    public class WunderlistService
    {
        /// <summary>
        /// Set by the constructor and replaceable through Context; every token, cache and header
        /// operation goes through whichever context is current.
        /// </summary>
        WunderlistContext _context = null;
        string _tokenPath = null;
        bool _keepAlive = true;
        int _retry = 2;
        int _timeout = -1;
        bool _expect100Continue = false;
        /// <summary>
        /// Assigned to every WebClient created below, so it applies to the token exchange as well
        /// as API calls.
        /// </summary>
        IWebProxy _proxy = null;
        /// <summary>
        /// Consulted only by GetAuthorization, and only when no token is loaded from the file.
        /// </summary>
        IWunderlistAuthenticator _authenticator;

        /// <summary>
        /// Write-only, so a caller can swap in another authenticator after construction but cannot
        /// read it back.
        /// </summary>
        public IWunderlistAuthenticator Authenticator { set { _authenticator = value; } }

        /// <summary>
        /// The context must carry a Cache, otherwise construction fails with a plain Exception; a
        /// null context fails earlier with a NullReferenceException on context.Cache.
        /// </summary>
        public WunderlistService(string tokenPath, WunderlistContext context, AuthMode authMode = AuthMode.Native)
        {
            // The cast gives both branches of the conditional a common type; any mode other than
            // Native selects WunderlistAuthWindow.
            Authenticator = authMode == AuthMode.Native ? (IWunderlistAuthenticator) new NativeServiceCodeReceiver() : new WunderlistAuthWindow();
            if (context.Cache == null)
                throw new Exception("Context missing cache specification.");
            _context = context;
            // The token path has to be set before LoadToken, because GetTokenFile combines it with
            // the context's username.
            TokenPath = tokenPath;
            Context = context;
            // Loads a saved token only if the file exists and the context has no token yet; a
            // missing or unreadable file leaves the context as it was.
            LoadToken();
        }

        //Proxy and Token support methods
        public string TokenPath
        {
            get { return _tokenPath; }
            set { _tokenPath = value; }
        }

        public string Username
        {
            get { return _context.Username; }
        }

        public IWebProxy Proxy
        {
            get { return _proxy; }
            set { _proxy = value; }
        }

        public int Retry
        {
            get { return _retry; }
            set { _retry = value; }
        }

        public int Timeout
        {
            get { return _timeout; }
            set { _timeout = value; }
        }

        public bool Expect100Continue
        {
            get { return _expect100Continue; }
            set { _expect100Continue = value; }
        }

        public bool KeepAlive
        {
            get { return _keepAlive; }
            set { _keepAlive = value; }
        }

        public WunderlistContext Context
        {
            get { return _context; }
            set { _context = value; }
        }

        /// <summary>
        /// Builds the per-user token file path; for example, path "data" and user "ann" give
        /// "data/wunderlist.ann.dat" (with the platform separator). A null username gives
        /// "wunderlist..dat", because concatenation treats null as empty.
        /// </summary>
        private string GetTokenFile()
        {
            var tokenFile = "wunderlist." + _context.Username + ".dat";
            return Path.Combine(_tokenPath, tokenFile);
        }

        /// <summary>
        /// If a token file exists and authorizing from it succeeds, returns at once. Any failure
        /// deletes the file and falls through to a fresh login for the given username through a new
        /// native-mode service.
        /// </summary>
        public void VerifyCredentials(string dataPath, string username, string password, bool useSecure = true)
        {
            var tokenFile = GetTokenFile();
            //Check if file exists first
            if (File.Exists(tokenFile))
            {
                try
                {
                    // With a file present, LoadToken fills Token when it was empty, so
                    // GetAuthorization returns without a network call unless Token ends up null.
                    GetAuthorization();
                    return;
                }
                catch
                {
                    // Deleting the file ensures that the second service below cannot reload the
                    // same token and must request a new authorization code.
                    File.Delete(tokenFile);
                }
            }

            //Initialize user context to validate authentication
            var context = new WunderlistContext();
            context.Username = username;

            // The object initializer runs after the constructor, so the constructor's LoadToken
            // looks in dataPath. TokenPath is then replaced with this instance's path before
            // GetAuthorization loads and saves there.
            WunderlistService svc = new WunderlistService(dataPath, context, AuthMode.Native) { Proxy = Proxy, Timeout = Timeout,
                                                                                    Expect100Continue = Expect100Continue, KeepAlive = KeepAlive, TokenPath = TokenPath };
            svc.GetAuthorization();
        }

        /// <summary>
        /// Reads the four lines in the order SaveToken writes them: token, refresh token, key,
        /// refresh expiry. Any exception is swallowed.
        /// </summary>
        void LoadToken()
        {
            var tokenFile = GetTokenFile();

            // An existing non-empty Token is never overwritten from the file.
            if (File.Exists(tokenFile) && string.IsNullOrEmpty(_context.Token))
            {
                try
                {
                    using (StreamReader r = new StreamReader(tokenFile))
                    {
                        // Fields assigned before a failure keep their values. In a file with only
                        // three lines, for example, the fourth ReadLine returns null and
                        // DateTime.Parse throws after Token, RefreshToken and Key are already set.
                        _context.Token = r.ReadLine();
                        _context.RefreshToken = r.ReadLine();
                        _context.Key = r.ReadLine();
                        // Parses with the current culture, matching how SaveToken's WriteLine
                        // formats the DateTime, so the file only round-trips under the same
                        // culture settings.
                        _context.RefreshTokenExpiry = DateTime.Parse(r.ReadLine());
                    }
                }
                catch (Exception)
                {
                    //fail silent
                }
            }
        }

        /// <summary>
        /// StreamWriter on a path replaces any existing file; null fields are written as empty
        /// lines, which keeps the line positions LoadToken relies on.
        /// </summary>
        void SaveToken()
        {
            using (StreamWriter w = new StreamWriter(GetTokenFile()))
            {
                w.WriteLine(_context.Token);
                w.WriteLine(_context.RefreshToken);
                w.WriteLine(_context.Key);
                w.WriteLine(_context.RefreshTokenExpiry);
            }
        }

        /// <summary>
        /// Clears the file and the three credential strings; RefreshTokenExpiry is left as it was.
        /// </summary>
        void ResetToken()
        {
            var tokenFile = GetTokenFile();

            if (File.Exists(tokenFile))
                File.Delete(tokenFile);

            _context.Token = null;
            _context.RefreshToken = null;
            _context.Key = null;
        }

        /// <summary>
        /// Returns early when a token came from the context or the file. Otherwise it asks the
        /// authenticator for a code, exchanges it for an access key, and saves both to the token
        /// file.
        /// </summary>
        void GetAuthorization()
        {
            // Loading first lets a previously saved token short-circuit the authenticator.
            LoadToken();

            var authorizationCode = _context.Token;
            if (_context.Token == null)
                authorizationCode = _authenticator.GetAuth();

            // A null or empty code from the authenticator, or an empty-string Token (which is not
            // null and so skips the authenticator), raises a WunderlistException with status
            // BadRequest.
            if (string.IsNullOrEmpty(authorizationCode))
                throw new WunderlistException(new WunderlistError() { message = "Authentication failed. Failed to request authorization token. Check that your web brower is up-to-date and clear your browser cookies.", type = "AuthenticationError" }, System.Net.HttpStatusCode.BadRequest);

            // Token is still null only when the code came from the authenticator; a loaded token
            // returns here without re-saving the file.
            if (_context.Token == null)
                GetAccessToken(authorizationCode);
            else
                return;
              
            // Reached only after a successful exchange, so the file always holds the code together
            // with the key derived from it.
            SaveToken();
        }

        public void ResetLocalCache()
        {
            _context.Cache.ResetCache();
        }

        /// <summary>
        /// Checks only that the token file exists; the stored key is not validated against the
        /// server.
        /// </summary>
        public bool IsAuthorized()
        {
            return File.Exists(GetTokenFile());
        }

        /// <summary>
        /// Posts client id, client secret and code as a form-encoded body to the OAuth access_token
        /// endpoint. The JSON reply is converted to XML under a "Response" root so that
        /// access_token can be read as an element.
        /// </summary>
        void GetAccessToken(string authorizationCode)
        {
            var tokenFile = GetTokenFile();
            // Removes any previous token file before the exchange, so a failed exchange leaves no
            // file behind.
            if (File.Exists(tokenFile))
                File.Delete(tokenFile);

            using (WebClient wc = new WebClient())
            {
                wc.Proxy = _proxy;
                wc.Headers["Content-Type"] = "application/x-www-form-urlencoded";

                XDocument json = JsonConvert.DeserializeXNode(wc.UploadString(string.Format("https://www.wunderlist.com/oauth/access_token"), "POST", string.Format("client_id={0}&client_secret={1}&code={2}", WunderlistAccessKeys.CLIENT_ID, WunderlistAccessKeys.CLIENT_SECRET, authorizationCode)), "Response");

                // Token holds the authorization code and Key holds the access token; only Key is
                // sent as X-Access-Token on API calls. Token is assigned before the lookup, so a
                // reply without access_token leaves Token set and throws on Value.
                _context.Token = authorizationCode;
                _context.Key = json.Document.Root.Element("access_token").Value;
            }
        }

        /// <summary>
        /// Deletes the token file and clears the in-memory credentials; the cache is left
        /// untouched.
        /// </summary>
        public void Unauthorize()
        {
            ResetToken();
        }

        /// <summary>
        /// Runs the same load-or-authenticate path as the other callers of GetAuthorization.
        /// </summary>
        public void Authorize()
        {
            GetAuthorization();
        }

        /// <summary>
        /// Reads the ElementName of T's XmlRootAttribute; First throws InvalidOperationException if
        /// T has none.
        /// </summary>
        private String GetObjectName<T>()
        {
            //Step 1: Extract root element name to call
            return typeof (T).GetCustomAttributes().Where(x => x is XmlRootAttribute).Select(x => ((XmlRootAttribute)(x)).ElementName).First();
        }

        /// <summary>
        /// Downloads one object at api/v1/{element}; for example, XmlRoot "user" requests
        /// api/v1/user, with UTF-8 decoding and the key and client id headers.
        /// </summary>
        private T GetObject<T>()
        {
            var element = typeof(T).GetCustomAttributes().Where(x => x is XmlRootAttribute).Select(x => ((XmlRootAttribute)(x)).ElementName).First();

            using (WebClient wc = new WebClient())
            {
                wc.Proxy = _proxy;
                wc.Encoding = Encoding.UTF8;
                wc.Headers["X-Access-Token"] = _context.Key;
                wc.Headers["X-Client-ID"] = WunderlistAccessKeys.CLIENT_ID;

                try
                {
                    var url = string.Format("https://a.wunderlist.com/api/v1/{0}", element);
                    return JsonConvert.DeserializeObject<T>(wc.DownloadString(url));
                }
                catch (System.Net.WebException ex)
                {
                    // A failure with no HTTP response, such as a DNS or connection error, is
                    // rethrown as a plain Exception carrying only the message.
                    if (ex.Response == null)
                        throw new Exception(ex.Message);

                    string errorResult = null;

                    // Reads the error body so the service's own error text can be passed to the
                    // caller.
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        errorResult = reader.ReadToEnd();
                    }

                    // An empty body becomes a "service_error" carrying the HTTP status code and
                    // description.
                    if (string.IsNullOrEmpty(errorResult))
                    {
                        var status = (HttpWebResponse)ex.Response;
                        errorResult = string.Format("Wunderlist Operation Failure: ({0}) {1}", status.StatusCode, status.StatusDescription);
                         throw new WunderlistException(errorResult, "service_error", status.StatusCode);
                    }

                    // A raw substring test for "bad_request" runs before any JSON parsing and
                    // always reports BadRequest, whatever the actual status.
                    if (errorResult == null || errorResult.Contains("bad_request"))
                        throw new WunderlistException("Problem encountered sending request.", "bad_request", HttpStatusCode.BadRequest);
                        
                    // Tries the wrapped error shape first, then the flat shape. A body that is not
                    // JSON makes DeserializeObject throw a Json.NET exception, which leaves this
                    // catch in place of a WunderlistException.
                    WunderlistErrorResponse error = JsonConvert.DeserializeObject<WunderlistErrorResponse>(errorResult);
                    if (error != null && error.error != null)
                        throw new WunderlistException(error.error, ((HttpWebResponse)ex.Response).StatusCode);


                    WunderlistError werror = JsonConvert.DeserializeObject<WunderlistError>(errorResult);
                    if (werror != null)
                        throw new WunderlistException(werror.message, werror.type, ((HttpWebResponse)ex.Response).StatusCode);

                    // Reached only when the flat deserialization also yields null, for example a
                    // body of the JSON literal null.
                    throw new WunderlistException(errorResult, "bad_request", HttpStatusCode.BadRequest);
                }
            }
        }

        /// <summary>
        /// Downloads a collection at api/v1/{element}s with an optional query string. For example,
        /// "task" with list_id=42 requests tasks?list_id=42.
        /// </summary>
        private List<T> GetObjects<T>(NameValueCollection nvc = null)
        {
            var element = typeof(T).GetCustomAttributes().Where(x => x is XmlRootAttribute).Select(x => ((XmlRootAttribute)(x)).ElementName).First();
            using (WebClient wc = new WebClient())
            {
                wc.Proxy = _proxy;
                wc.Encoding = Encoding.UTF8;
                wc.Headers["X-Access-Token"] = _context.Key;
                wc.Headers["X-Client-ID"] = WunderlistAccessKeys.CLIENT_ID;

                var options = "";

                if (nvc != null)
                {
                    // Keys are joined in insertion order and only values are URL-encoded. A
                    // collection with no keys still yields a bare "?".
                    options = "?" + string.Join("&", nvc.AllKeys.Select(a => a + "=" + HttpUtility.UrlEncode(nvc[a])).ToArray());
                }

                try
                {
                    var url = string.Format("https://a.wunderlist.com/api/v1/{0}s{1}", element, options);
                    // The response must be a JSON array, because it is deserialized as List<T>.
                    return JsonConvert.DeserializeObject<List<T>>(wc.DownloadString(url));
                }
                catch (System.Net.WebException ex)
                {
                    if (ex.Response == null)
                        throw new Exception(ex.Message);

                    string errorResult = null;

                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        errorResult = reader.ReadToEnd();
                    }

                    if (string.IsNullOrEmpty(errorResult))
                    {
                        var status = (HttpWebResponse)ex.Response;
                        errorResult = string.Format("Wunderlist Operation Failure: ({0}) {1}", status.StatusCode, status.StatusDescription);
                        throw new WunderlistException(errorResult, "service_error", status.StatusCode);
                    }

                    // As in GetObject, this substring check and the empty-body case above are the
                    // only failures that reach callers as WunderlistException.
                    if (errorResult.Contains("bad_request"))
                        throw new WunderlistException("Problem encountered sending request.", "bad_request", HttpStatusCode.BadRequest);

                    // The catch below also catches the WunderlistExceptions thrown inside this
                    // block. Every parsed error therefore reaches the caller as a plain Exception
                    // whose message includes the raw body.
                    try
                    {
                        WunderlistErrorResponse error = JsonConvert.DeserializeObject<WunderlistErrorResponse>(errorResult);
                        if (error != null && error.error != null)
                            throw new WunderlistException(error.error, ((HttpWebResponse)ex.Response).StatusCode);

                        WunderlistError werror = JsonConvert.DeserializeObject<WunderlistError>(errorResult);
                        if (werror != null)
                            throw new WunderlistException(werror.message, werror.type, ((HttpWebResponse)ex.Response).StatusCode);

                        throw new WunderlistException(errorResult, "bad_request", HttpStatusCode.BadRequest);
                    }
                    catch (Exception serializeException)
                    {
                        throw new Exception(string.Format("Unexpected response: {0}, error: {1}", errorResult, serializeException.Message));
                    }
                }
            }
        }

        /// <summary>
        /// Sends the serialized entity and returns the server's copy deserialized as T, not the
        /// object passed in.
        /// </summary>
        private T Upsert<T>(WunderlistEntity entity)
        {
            var element = typeof(T).GetCustomAttributes().Where(x => x is XmlRootAttribute).Select(x => ((XmlRootAttribute)(x)).ElementName).First();
            using (WebClient wc = new WebClient())
            {
                wc.Proxy = _proxy;
                wc.Encoding = Encoding.UTF8;
                wc.Headers["X-Access-Token"] = _context.Key;
                wc.Headers["X-Client-ID"] = WunderlistAccessKeys.CLIENT_ID;
                // Content-Type is set explicitly because the body is sent as a raw JSON string.
                wc.Headers["Content-Type"] = "application/json";

                try
                {
                    var data  = JsonConvert.SerializeObject(entity,Formatting.Indented);
                    // A positive id means an existing entity: id 15 on "task" sends PATCH to
                    // tasks/15, while id 0 sends POST to tasks.
                    var secondaryId = entity.id;

                    var result = "";

                    if (secondaryId > 0)
                    {
                        var url = string.Format("https://a.wunderlist.com/api/v1/{0}s/{1}", element, secondaryId);
                        result = wc.UploadString(url, "PATCH", data);
                    }
                    else
                    {
                        var url = string.Format("https://a.wunderlist.com/api/v1/{0}s", element);
                        result = wc.UploadString(url, "POST", data);
                    }

                    // Callers cache this returned object, so server-assigned ids and revisions are
                    // the ones stored.
                    return JsonConvert.DeserializeObject<T>(result);
                }
                catch (System.Net.WebException ex)
                {
                    if (ex.Response == null)
                        throw new Exception(ex.Message);

                    string errorResult = null;

                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        errorResult = reader.ReadToEnd();
                    }

                    if (string.IsNullOrEmpty(errorResult))
                    {
                        var status = (HttpWebResponse)ex.Response;
                        errorResult = string.Format("Wunderlist Operation Failure: ({0}) {1}", status.StatusCode, status.StatusDescription);
                        throw new WunderlistException(errorResult, "service_error", status.StatusCode);
                    }

                    // Error handling mirrors GetObject: no response, empty body, "bad_request"
                    // substring, then the two JSON error shapes.
                    if (errorResult.Contains("bad_request"))
                        throw new WunderlistException("Problem encountered sending request.", "bad_request", HttpStatusCode.BadRequest);

                    WunderlistErrorResponse error = JsonConvert.DeserializeObject<WunderlistErrorResponse>(errorResult);
                    if (error != null && error.error != null)
                        throw new WunderlistException(error.error, ((HttpWebResponse)ex.Response).StatusCode);

                    WunderlistError werror = JsonConvert.DeserializeObject<WunderlistError>(errorResult);
                    if (werror != null)
                        throw new WunderlistException(werror.message, werror.type, ((HttpWebResponse)ex.Response).StatusCode);

                    throw new WunderlistException(errorResult, "bad_request", HttpStatusCode.BadRequest);
                }
            }
        }

        /// <summary>
        /// Issues DELETE at {element}s/{id}?revision={revision}; for example, a task with id 7 and
        /// revision 3 targets tasks/7?revision=3. Returns true only for 204 No Content.
        /// </summary>
        private bool Delete<T>(WunderlistEntity entity)
        {
            var element = typeof(T).GetCustomAttributes().Where(x => x is XmlRootAttribute).Select(x => ((XmlRootAttribute)(x)).ElementName).First();
            // Uses WebClientEx, which exposes the response status through StatusCode(); that
            // status is needed to produce the return value.
            using (var wc = new WebClientEx())
            {
                wc.Proxy = _proxy;
                wc.Headers["X-Access-Token"] = _context.Key;
                wc.Headers["X-Client-ID"] = WunderlistAccessKeys.CLIENT_ID;
                wc.Headers["Content-Type"] = "application/json";

                try
                {
                    var url = string.Format("https://a.wunderlist.com/api/v1/{0}s/{1}?revision={2}", element, entity.id, entity.revision);
                    // UploadString is used with method DELETE and an empty body, because WebClient
                    // has no dedicated delete call.
                    wc.UploadString(url, "DELETE", "");
                    return (wc.StatusCode() == HttpStatusCode.NoContent);
                }
                catch (System.Net.WebException ex)
                {
                    if (ex.Response == null)
                        throw new Exception(ex.Message);

                    string errorResult = null;

                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        errorResult = reader.ReadToEnd();
                    }

                    if (string.IsNullOrEmpty(errorResult))
                    {
                        var status = (HttpWebResponse)ex.Response;
                        errorResult = string.Format("Wunderlist Operation Failure: ({0}) {1}", status.StatusCode, status.StatusDescription);
                        throw new WunderlistException(errorResult, "service_error", status.StatusCode);
                    }

                    if (errorResult.Contains("bad_request"))
                        throw new WunderlistException("Problem encountered sending request.", "bad_request", HttpStatusCode.BadRequest);

                    WunderlistErrorResponse error = JsonConvert.DeserializeObject<WunderlistErrorResponse>(errorResult);
                    if (error != null && error.error != null)
                        throw new WunderlistException(error.error, ((HttpWebResponse)ex.Response).StatusCode);

                    WunderlistError werror = JsonConvert.DeserializeObject<WunderlistError>(errorResult);
                    if (werror != null)
                        throw new WunderlistException(werror.message, werror.type, ((HttpWebResponse)ex.Response).StatusCode);

                    throw new WunderlistException(errorResult, "bad_request", HttpStatusCode.BadRequest);
                }
            }
        }

        /// <summary>
        /// Serves a singleton type. With cache false it downloads the object, stores it in region
        /// "#"+element (for example "#user") and returns it as a one-item list. With cache true it
        /// returns whatever that region holds, possibly an empty list, without contacting the
        /// server.
        /// </summary>
        private List<T> FetchItem<T>(bool cache = true)
        {
            var region = "#" + typeof(T).GetCustomAttributes().Where(x => x is XmlRootAttribute).Select(x => ((XmlRootAttribute)(x)).ElementName).First();

            if (cache == false)
            {
                //Fetch the objects from the server and update the local cache even if they exist
                var returnVal = GetObject<T>();
                // AddToCache casts the object to WunderlistEntity for its id, so T must derive
                // from it.
                AddToCache<T>(returnVal, region);

                return new List<T>() { returnVal };
            }
            else
            {
                return _context.Cache.GetObjects<T>(region);
            }
        }

        /// <summary>
        /// Serves a collection type. With cache true the query collection is ignored and the whole
        /// region comes back, which is why the typed getters filter by list_id or task_id
        /// afterwards.
        /// </summary>
        private List<T> FetchItems<T>(bool cache = true, NameValueCollection nvc = null)
        {
            var region = "#" + typeof(T).GetCustomAttributes().Where(x => x is XmlRootAttribute).Select(x => ((XmlRootAttribute)(x)).ElementName).First();

            if (cache == false)
            {
                //Fetch the objects from the server and update the local cache even if they exist
                var returnVal = GetObjects<T>(nvc);
                // Each downloaded item is written to the cache under its id, replacing any earlier
                // copy with that key.
                returnVal.ForEach((x) => AddToCache<T>(x, region));

                return returnVal;
            }
            else
            {
                return _context.Cache.GetObjects<T>(region);
            }
        }

        /// <summary>
        /// Returns null when the cache has no root yet; RefreshCache treats that as the signal for
        /// a full refresh.
        /// </summary>
        private WunderlistRoot _GetRoot(bool cache = true)
        {
            return FetchItem<WunderlistRoot>(cache).FirstOrDefault();
        }

        private WunderlistUser _GetUser(bool cache = true)
        {
            return FetchItem<WunderlistUser>(cache).FirstOrDefault();
        }

        private List<WunderlistListPosition> _GetListPositions(bool cache = true)
        {
            return FetchItems<WunderlistListPosition>(cache);
        }

        private List<WunderlistTaskPosition> _GetTaskPositions(bool cache = true)
        {
            return FetchItems<WunderlistTaskPosition>(cache);
        }

        /// <summary>
        /// Loads every list, from the server when cache is false, and picks the one with the
        /// matching id, or null.
        /// </summary>
        private WunderlistList _GetList(long listId, bool cache = true)
        {
            var col = GetLists(cache);
            return col.FirstOrDefault(x => x.id == listId);
        }

        /// <summary>
        /// Takes the list id first and the task id second; the public overload at GetTask(taskId,
        /// listId) swaps them in its call.
        /// </summary>
        private WunderlistTask _GetTask(long listid, long taskid, bool cache = true)
        {
            return _GetTasks(listid, cache).FirstOrDefault(x => x.id == taskid);
        }

        public List<WunderlistList> GetLists(bool cache = true)
        {
            return FetchItems<WunderlistList>(cache);
        }

        private WunderlistFolder _GetFolder(long folderId, bool cache = true)
        {
            var col = _GetFolders(cache);
            return col.FirstOrDefault(x => x.id == folderId);
        }

        private List<WunderlistFolder> _GetFolders(bool cache = true)
        {
            return FetchItems<WunderlistFolder>(cache);
        }

        private List<WunderlistMembership> _GetMembership(bool cache = true)
        {
            return FetchItem<WunderlistMembership>(cache);
        }

        /// <summary>
        /// Filters by list_id after fetching, because the cached path returns tasks of every list.
        /// </summary>
        private List<WunderlistTask> _GetTasks(long listId, bool cache = true)
        {
            var retVal = new List<WunderlistTask>();
            var nvc = new NameValueCollection();

            nvc.Add("list_id", listId.ToString());
            retVal.AddRange(FetchItems<WunderlistTask>(cache, nvc).Where(x => x.list_id == listId).ToList<WunderlistTask>());

            if (cache == false)
            {
                //If we don't want to cache we want all the tasks for a list. Although the web service does
                //not appear to return the completed tasks when querying by the list only, they do come in
                //if you also list all the completed tasks, strage and inefficently but it does work apparently.
                nvc.Add("completed", "true");
                // The second request reuses the same collection with completed=true appended,
                // giving tasks?list_id=N&completed=true; its results are appended and also stored
                // in the cache by FetchItems.
                retVal.AddRange(FetchItems<WunderlistTask>(cache, nvc).Where(x => x.list_id == listId).ToList<WunderlistTask>());
            }

            return retVal;
        }

        /// <summary>
        /// Fetches files by task_id and filters locally, for the same cached-path reason as the
        /// task getter.
        /// </summary>
        private List<WunderlistFile> _GetFiles(long taskId, bool cache = true)
        {
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("task_id", taskId.ToString());
            return FetchItems<WunderlistFile>(cache, nvc).Where(x => x.task_id == taskId).ToList<WunderlistFile>();
        }

        private List<WunderlistNote> _GetNotes(long taskId, bool cache = true)
        {
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("task_id", taskId.ToString());
            return FetchItems<WunderlistNote>(cache, nvc).Where(x => x.task_id == taskId).ToList<WunderlistNote>();
        }

        /// <summary>
        /// With cache false, replaces the cached reminders of one list with the server's set. With
        /// cache true, returns cached reminders whose list_id matches.
        /// </summary>
        private List<WunderlistReminder> _GetReminders(long listId, bool cache = true)
        {
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("list_id", listId.ToString());
            // On the server path FetchItems has already stored these reminders before the clean-up
            // below runs.
            var reminders = FetchItems<WunderlistReminder>(cache, nvc);

            if (cache == false)
            {
                //If we don't want to cache then delete all the old reminders and recreate the whole damn set
                foreach (var item in _context.Cache.GetObjects<WunderlistReminder>("#reminder").Where(x => x.list_id == listId).ToList())
                {
                    // First removes every cached reminder already tagged with this list, so
                    // reminders deleted on the server disappear locally.
                    _context.Cache.RemoveObject<WunderlistReminder>((item.id).ToString(), "#reminder");
                }
                // Then removes by id each reminder just fetched, which covers the copies
                // FetchItems stored a moment earlier without a list_id stamped.
                foreach (var item in reminders) 
                {
                    //Delete old reminders
                    _context.Cache.RemoveObject<WunderlistReminder>((item.id).ToString(), "#reminder");
                }
                reminders.ForEach((x) => 
                {
                    // Stamps list_id before re-adding, so the cached-path filter on list_id can
                    // find these reminders later.
                    x.list_id = listId;
                    AddToCache<WunderlistReminder>(x, "#reminder");
                });

                return reminders;
            }
            else
            {
                return reminders.Where(x => x.list_id == listId).ToList<WunderlistReminder>();
            }
        }

        /// <summary>
        /// Fetches task comments by task_id and filters locally, for the same cached-path reason.
        /// </summary>
        private List<WunderlistTaskComment> _GetTaskComments(long taskId, bool cache = true)
        {
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("task_id", taskId.ToString());
            return FetchItems<WunderlistTaskComment>(cache, nvc).Where(x => x.task_id == taskId).ToList<WunderlistTaskComment>();
        }

        /// <summary>
        /// Fetches subtasks by task_id and filters locally, for the same cached-path reason.
        /// </summary>
        private List<WunderlistSubtask> _GetSubtasks(long taskId, bool cache = true)
        {
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("task_id", taskId.ToString());
            return FetchItems<WunderlistSubtask>(cache, nvc).Where(x => x.task_id == taskId).ToList<WunderlistSubtask>();
        }

        /// <summary>
        /// Removes the cache entry whose key is the entity's id from the given region.
        /// </summary>
        private void DeleteFromCache<T>(WunderlistEntity entity, string region)
        {
            _context.Cache.RemoveObject<WunderlistList>(entity.id.ToString(), region);
        }

        private void AddToCache<T>(T entity, string region)
        {
            // The double cast through object is needed because T is unconstrained; the key is the
            // id's decimal string, the same key the removal methods use.
            _context.Cache.AddObject<T>(((WunderlistEntity)(object)entity).id.ToString(), entity, region);
        }

        /// <summary>
        /// Removes a list and everything cached under it. Reminders, files, notes, subtasks and
        /// comments go first, then tasks, then the list; the server delete runs only when cacheOnly
        /// is false. All lookups read the cache, so only cached dependents are removed.
        /// </summary>
        private void _DeleteList(WunderlistList list, bool cacheOnly = false)
        {
            //Delete all reminders
            GetReminders(list.id).ForEach((x) =>
            {
                // Reminders are found through the cached list_id filter, so a reminder stored
                // without list_id is not removed here.
                DeleteFromCache<WunderlistReminder>(x, "#reminder");
            });

            //Delete all the files
            GetTasks(list.id).ForEach((t) =>
            {
                // Each pass re-reads the list's cached tasks; tasks are removed only after the
                // four dependent passes, because those passes find files, notes, subtasks and
                // comments through the tasks.
                _GetFiles(t.id).ForEach((x) =>
                    {
                        DeleteFromCache<WunderlistFile>(x, "#file");
                    });
            });

            //Delete all the notes
            GetTasks(list.id).ForEach((t) =>
            {
                _GetNotes(t.id).ForEach((x) =>
                {
                    DeleteFromCache<WunderlistNote>(x, "#note");
                });
            });

            //Delete all the sub-tasks
            GetTasks(list.id).ForEach((t) =>
            {
                _GetSubtasks(t.id).ForEach((x) =>
                {
                    DeleteFromCache<WunderlistSubtask>(x, "#subtask");
                });
            });

            //Delete all the task comments
            GetTasks(list.id).ForEach((t) =>
            {
                _GetTaskComments(t.id).ForEach((x) =>
                {
                    DeleteFromCache<WunderlistTaskComment>(x, "#task_comment");
                });
            });

            //Delete all the tasks
            GetTasks(list.id).ForEach((x) =>
            {
                // Removing tasks comes after every task-based lookup above, since later passes
                // would otherwise find no tasks to iterate.
                DeleteFromCache<WunderlistTask>(x, "#task");
            });

            // The boolean result of Delete is not checked. If Delete throws, the dependents are
            // already gone from the cache but the list entry remains.
            if (!cacheOnly)
                Delete<WunderlistList>(list);

            //Delete the list last
            DeleteFromCache<WunderlistList>(list, "#list");
        }

        //PUBLIC METHODS BELOW
        public List<WunderlistListPosition> GetListPositions()
        {
            // Returns only what is cached; a prior non-cached fetch or RefreshCache is needed for
            // any data.
            return _GetListPositions();
        }

        /// <summary>
        /// Scans cached lists in order and returns the first task with the id, or null if none
        /// matches.
        /// </summary>
        public WunderlistTask GetTask(long taskId)
        {
            var lists = GetLists();

            foreach (var item in lists)
            {
                var task = _GetTask(item.id, taskId);
                if (task != null)
                    return task;
            }

            return null;
        }

        public WunderlistTask GetTask(long taskId, long listId)
        {
            // Passes listId first because _GetTask takes the list id before the task id.
            return _GetTask(listId, taskId, true);
        }

        public List<WunderlistTask> GetTasks(long listId)
        {
            return _GetTasks(listId);
        }

        /// <summary>
        /// Concatenates each cached list's cached tasks, in list order.
        /// </summary>
        public List<WunderlistTask> GetTasks()
        {
            List<WunderlistTask> returnValue = new List<WunderlistTask>();

            foreach (var list in GetLists())
            {
                returnValue.AddRange(GetTasks(list.id));
            }

            return returnValue;
        }

        public List<WunderlistNote> GetTaskNotes(long taskId)
        {
            return _GetNotes(taskId);
        }

        /// <summary>
        /// Walks cached lists and returns the first non-empty set of reminders for the task.
        /// Otherwise it returns the last list's empty result, or an empty list when there are no
        /// lists; the result is never null.
        /// </summary>
        public List<WunderlistReminder> GetTaskReminders(long taskId)
        {
            List<WunderlistReminder> reminders = new List<WunderlistReminder>();

            foreach (var item in GetLists())
            {
                reminders = _GetReminders(item.id).Where(x => x.task_id == taskId).ToList<WunderlistReminder>();
                if (reminders != null && reminders.Any())
                    return reminders;
            }

            return reminders;
        }

        /// <summary>
        /// Looks in one list only, so it avoids the per-list scan of the overload above.
        /// </summary>
        public List<WunderlistReminder> GetTaskReminders(long listId, long taskId)
        {
            return _GetReminders(listId).Where(x => x.task_id == taskId).ToList<WunderlistReminder>();
        }

        public List<WunderlistReminder> GetReminders(long listId)
        {
            return _GetReminders(listId);
        }

        public WunderlistList GetList(long listId)
        {
            return _GetList(listId);
        }

        public List<WunderlistFolder> GetFolders()
        {
            return _GetFolders();
        }

        public IEnumerable<WunderlistList> FindList(string name)
        {
            // Title comparison ignores case. GetLists runs when this method is called, and the
            // filter runs when the result is enumerated.
            return from x in GetLists() where string.Compare(x.title, name, true) == 0 select x;
        }

        public IEnumerable<WunderlistFolder> FindFolder(string name)
        {
            return from x in _GetFolders() where string.Compare(x.title, name, true) == 0 select x;
        }

        /// <summary>
        /// A null dueDate matches only tasks without a due date; otherwise the values must be
        /// exactly equal, including the time part.
        /// </summary>
        public IEnumerable<WunderlistTask> FindTask(long listId, string title, DateTime? dueDate)
        {
            return from x in GetTasks(listId) where (string.Compare(x.title, title, true) == 0 && x.due_date == dueDate) select x;
        }

        /// <summary>
        /// Resolves each id in the cached folder's list_ids to a cached list. Ids not in the cache
        /// add null entries, and an unknown folder id throws NullReferenceException on
        /// folder.list_ids.
        /// </summary>
        public IEnumerable<WunderlistList> GetFolderLists(long folderId)
        {
            var folder = _GetFolder(folderId);

            List<WunderlistList> returnVal = new List<WunderlistList>();
            foreach (var item in folder.list_ids)
            {
                returnVal.Add(_GetList(item));
            }

            return returnVal;
        }

        /// <summary>
        /// Upsert POSTs when the list's id is zero or less; the server's returned list, with its
        /// assigned id, is what gets cached and returned.
        /// </summary>
        public WunderlistList InsertList(string title, bool pub = false)
        {
            WunderlistList tlist = new WunderlistList();
            tlist.title = title;
            tlist._public = pub;
            var r = Upsert<WunderlistList>(tlist);

            _context.Cache.AddObject<WunderlistList>(r.id.ToString(), r, "#list");
            return r;
        }

        public void DeleteList(WunderlistList list)
        {
            if (list == null) throw new Exception("Undefined list specified.");
            // Replaces the argument with the cached copy of the same id, so the revision sent in
            // the DELETE is the cached one. An uncached id makes _DeleteList throw on the null
            // list.
            list = _GetList(list.id);

            _DeleteList(list);
        }

        public void DeleteTask(WunderlistTask task)
        {
            // Looks the task up in the cache by the caller's list_id and id; a task not found
            // there fails before any request is sent.
            task = _GetTask(task.list_id, task.id);

            if (task == null) throw new Exception("Task to be deleted not found.");

            try { Delete<WunderlistTask>(task);  }
            catch (WunderlistException ex)
            {
                // A 404 from the server counts as already deleted and the cache entry is still
                // removed; any other status rethrows, and the cache is left unchanged.
                if (ex.HttpStatusCode != HttpStatusCode.NotFound)
                    throw;
            }
            _context.Cache.RemoveObject<WunderlistTask>(task.id.ToString(), "#task");
        }

        public void DeleteReminder(WunderlistReminder reminder)
        {
            if (reminder == null) throw new Exception("Undefined reminder specified.");
            // The server delete runs first; if it throws, the cached reminder stays.
            Delete<WunderlistReminder>(reminder);
            _context.Cache.RemoveObject<WunderlistReminder>(reminder.id.ToString(), "#reminder");
        }

        public void DeleteNote(WunderlistNote note)
        {
            if (note == null) throw new Exception("Undefined note specified.");
            // The server delete runs first, so a failure leaves the cached note in place.
            Delete<WunderlistNote>(note);

            _context.Cache.RemoveObject<WunderlistReminder>(note.id.ToString(), "#note");
        }

        /// <summary>
        /// Saves the task, then brings notes and reminders in line with the ones it carries. An
        /// empty or null collection deletes every existing note or reminder on the server and in
        /// the cache, while a non-empty one is upserted item by item.
        /// </summary>
        public WunderlistTask UpsertTask(WunderlistTask task)
        {
            var savedTask = Upsert<WunderlistTask>(task);
            // The cached task is the server's copy, with server-assigned id and revision.
            _context.Cache.AddObject<WunderlistTask>(savedTask.id.ToString(), savedTask, "#task");

            //Now handle special actions for notes and reminders
            if (task.Notes == null || !task.Notes.Any())
                _GetNotes(task.id).ForEach(DeleteNote);

            // Existing notes and reminders are looked up by the incoming task.id, not
            // savedTask.id; for a new task that id is the caller's value, which may match nothing.
            if (task.Reminders == null || !task.Reminders.Any())
                GetTaskReminders(task.id).ForEach((x) =>
                {
                    // Reminders reached through GetTaskReminders get the task's list_id before
                    // deletion, so DeleteReminder sends and caches a reminder with a list set.
                    x.list_id = task.list_id;
                    DeleteReminder(x);
                });

            if (task.Reminders != null && task.Reminders.Any())
            {
                var updatedReminders = new List<WunderlistReminder>();

                // Each reminder takes task_id and list_id from the saved task, so reminders
                // attached to a new task point at its server-assigned id.
                task.Reminders.ForEach((x) =>
                {
                    x.task_id = savedTask.id;
                    x.list_id = savedTask.list_id;
                    updatedReminders.Add(UpsertReminder(x));
                });

                savedTask.Reminders = updatedReminders;
            }

            if (task.Notes != null && task.Notes.Any())
            {
                var updatedNotes = new List<WunderlistNote>();

                task.Notes.ForEach((x) =>
                {
                    x.task_id = savedTask.id;
                    updatedNotes.Add(UpsertNote(x));
                    // The returned task's revision goes up once per note saved; for example,
                    // revision 5 with two notes comes back as 7.
                    savedTask.revision++;
                });

                savedTask.Notes = updatedNotes;
            }

            return savedTask;
        }

        /// <summary>
        /// Carries list_id over from the caller's reminder onto the server copy, so the cached
        /// entry can be found by the list_id filter in _GetReminders.
        /// </summary>
        public WunderlistReminder UpsertReminder(WunderlistReminder reminder)
        {
            var savedReminder = Upsert<WunderlistReminder>(reminder);
            savedReminder.list_id = reminder.list_id;

            _context.Cache.AddObject<WunderlistReminder>(savedReminder.id.ToString(), savedReminder, "#reminder");
            return savedReminder;
        }

        public WunderlistNote UpsertNote(WunderlistNote note)
        {
            var savedNote = Upsert<WunderlistNote>(note);
            _context.Cache.AddObject<WunderlistNote>(savedNote.id.ToString(), savedNote, "#note");
            return savedNote;
        }

        /// <summary>
        /// Syncs the cache with the server. A missing cached root means a full refresh. Otherwise,
        /// a cached root revision equal to the server's means nothing changed, and the method
        /// returns at once.
        /// </summary>
        public void RefreshCache(System.Action<int> progress)
        {
            var rootRemote = _GetRoot(true);

            var hasFullRefresh = rootRemote == null;
            // On a full refresh the short-circuit skips the server root request here.
            if (!hasFullRefresh && rootRemote.revision == GetObject<WunderlistRoot>().revision)
                return;

            // The cached lists are captured before the server lists overwrite them, so their old
            // revisions can be compared below.
            var cachedLists = GetLists();

            // FetchItems already caches the server lists; the loop below writes them again under
            // region "#list".
            var currentList = GetLists(false);
            currentList.ForEach((x) =>
            {
                _context.Cache.AddObject<WunderlistList>(x.id.ToString(), x, "#list");
            });

            var progressCounter = 0;
            foreach (var list in currentList)
            {
                // A list is resynced if this is a full refresh, or if no cached list has the same
                // id and revision. A list whose revision matches keeps its cached tasks untouched.
                if (hasFullRefresh || !cachedLists.Any(x => x.id == list.id && x.revision == list.revision))
                {
                    //If the revisions don't match that means you need to set refresh the cache for the tasks
                    var cachedTasks = _GetTasks(list.id);
                    // The cached tasks are read first, before the server fetch replaces them in
                    // the cache, so the tasks deleted on the server can be found afterwards.
                    var currentTasks = _GetTasks(list.id, false);

                    //Now run incremental sync if not a full refresh
                    foreach (var task in currentTasks)
                    {
                        // The counter starts at 0 and counts only tasks in resynced lists, so the
                        // total varies from call to call. A null callback throws as soon as the
                        // first such task is reached.
                        progress(progressCounter++);
                        // Tasks whose id and revision match a cached copy are skipped; changed or
                        // new tasks have their comments and notes refreshed from the server.
                        if (!hasFullRefresh && cachedTasks.Any(x => x.id == task.id && x.revision == task.revision))
                        {
                            //do nothing (that is we do not need to update the cache since the task is same as current
                        }
                        else
                        {
                            //Update the comments for the task
                            _GetTaskComments(task.id, false);

                            //Updates notes
                            _GetNotes(task.id, false);
                        }
                    }

                    //Now run incremental sync if not a full refresh
                    cachedTasks.Where(z => currentTasks.All(y => y.id != z.id)).ToList().ForEach((a) =>
                    {
                        //If it is a incremental refresh we want to delete the lists and items that don't exist on the server anymore
                        _GetNotes(a.id).ForEach((x) =>
                        {
                            DeleteFromCache<WunderlistNote>(x, "#note");
                        });

                        //Delete the comments for the task
                        _GetTaskComments(a.id).ForEach((x) =>
                        {
                            DeleteFromCache<WunderlistTaskComment>(x, "#task_comment");
                        });
                        
                        // Cached tasks missing from the server lose their notes and comments from
                        // the cache, then the task entry itself; cached lists missing from the
                        // server are then removed cache-only through _DeleteList.
                        DeleteFromCache<WunderlistTask>(a, "#task");
                    });
                }
            }

            //Now run incremental sync if not a full refresh
            cachedLists.Where(z => currentList.All(y => y.id != z.id)).ToList().ForEach((a) =>
            {
                //If it is a incremental refresh we want to delete the lists and items that don't exist on the server anymore
                _DeleteList(a, true);
            });

            //Ensure that all local lists each have reminders
            foreach (var item in GetLists()) _GetReminders(item.id, false);
            
            // Before this, every cached list's reminders are refreshed from the server. The new
            // root is stored last, so a refresh that throws earlier keeps the old root revision,
            // and the next call runs the sync again.
            _GetRoot(false); //Update the root revision
        }

        /// <summary>
        /// Prints the id of every cached folder, list, reminder, task, subtask, file, note and task
        /// comment to the console, one region after another.
        /// </summary>
        public void Dump()
        {
            foreach (var folder in _context.Cache.GetObjects<WunderlistFolder>("#folder"))
            {
                Console.WriteLine("folder - {0}", folder.id);
            }
            foreach (var list in _context.Cache.GetObjects<WunderlistList>("#list"))
            {
                Console.WriteLine("list - {0}", list.id);
            }
            foreach (var reminder in _context.Cache.GetObjects<WunderlistReminder>("#reminder"))
            {
                Console.WriteLine("reminder - {0}", reminder.id);
            }
            foreach (var task in _context.Cache.GetObjects<WunderlistTask>("#task"))
            {
                Console.WriteLine("task - {0}", task.id);
            }
            foreach (var subtask in _context.Cache.GetObjects<WunderlistSubtask>("#subtask"))
            {
                Console.WriteLine("subtask - {0}", subtask.id);
            }
            foreach (var file in _context.Cache.GetObjects<WunderlistFile>("#file"))
            {
                Console.WriteLine("file - {0}", file.id);
            }
            foreach (var note in _context.Cache.GetObjects<WunderlistNote>("#note"))
            {
                Console.WriteLine("note - {0}", note.id);
            }
            foreach (var comment in _context.Cache.GetObjects<WunderlistTaskComment>("#taskcomment"))
            {
                Console.WriteLine("taskcomment - {0}", comment.id);
            }
        }
    }
}
