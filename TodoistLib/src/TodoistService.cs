using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Net;
using System.Threading;
using System.Reflection;
using Newtonsoft.Json;
using System.Windows.Forms;

using TodoistLib.Models;
using System.Collections.Specialized;
using System.Web;

namespace TodoistLib
{
    /// <summary>
    /// One instance serves one user: requests are built fresh from the settings fields, and all
    /// credentials and cached data live in the context.
    /// </summary>
    public class TodoistService
    {
        #region private variables

        /// <summary>
        /// Shared state for every call: Token, RefreshToken, Key, RefreshTokenExpiry, cookies and
        /// the object cache. The Context setter can swap it, after which GetTokenFile names a
        /// different file.
        /// </summary>
        private TodoistContext _context;
        /// <summary>
        /// Directory that GetTokenFile combines with the username to place the token file.
        /// </summary>
        private string _tokenPath;

        /// <summary>
        /// When false, as by default, each request turns off Expect: 100-continue on its service
        /// point, so POST bodies are sent without waiting for an interim reply.
        /// </summary>
        private bool _expect100Continue = false;
        /// <summary>
        /// Handed as is to each HttpWebRequest and to the WebClient used for the token exchange.
        /// </summary>
        private IWebProxy _proxy = null;
        /// <summary>
        /// Asked for an authorization code whenever GetAuthorization finds no token in the context
        /// or the file.
        /// </summary>
        private ITodoistAuthenticator _authenticator;

        #endregion

        #region Constructors


        /// <summary>
        /// The context must already carry its Username, because LoadToken at the end uses it to
        /// find the token file. A context without a cache throws before the context is stored.
        /// </summary>
        public TodoistService(string tokenPath, TodoistContext context, AuthMode authMode = AuthMode.Native)
        {
            Authenticator = authMode == AuthMode.Native ? new NativeServiceCodeReceiver() as ITodoistAuthenticator : new TodoistAuthWindow() as ITodoistAuthenticator;

            // Checked up front because Sync, the getters and every write go through the cache.
            if (context.Cache == null)
                throw new Exception("Context missing cache specification.");

            _context = context;
            TokenPath = tokenPath;
            Context = context;

            // Runs last because it needs both _tokenPath and _context; a token already present in
            // the supplied context is kept and the file is not read.
            this.LoadToken();

        }
        #endregion

        #region properties

        /// <summary>
        /// Write-only, so callers can replace the constructor's choice before calling Authorize but
        /// cannot read it back.
        /// </summary>
        public ITodoistAuthenticator Authenticator { set { _authenticator = value; } }

        public string TokenPath
        {
            get
            {
                return _tokenPath;
            }
            set
            {
                _tokenPath = value;
            }
        }

        /// <summary>
        /// Also names the token file, so two services with the same username share one file.
        /// </summary>
        public string Username
        {
            get
            {
                return _context.Username;
            }
        }

        private bool _keepAlive = true;
        private int _retry = 2;
        private int _timeout = -1;// no timeout

        /// <summary>
        /// The Todoist host; appSettings "TodoistBaseUri" points it elsewhere (e.g. a stand-in).
        /// </summary>
        private static string ServiceRoot = System.Configuration.ConfigurationManager.AppSettings["TodoistBaseUri"] ?? "https://todoist.com/";

        /// <summary>
        /// Every API call appends a path to this prefix, e.g. the sync action posts to ServiceRoot
        /// + "api/v1/sync".
        /// </summary>
        private string _baseUri = ServiceRoot + "api/v1/";

        /// <summary>
        /// Builds the OAuth authorize address from the root, the client id, the URL-encoded scope
        /// and the caller's state; state is inserted as given, without encoding.
        /// </summary>
        internal static string AuthorizeUrl(string state)
        {
            return string.Format("{0}oauth/authorize?client_id={1}&scope={2}&state={3}", ServiceRoot, TodoistAccessKeys.CLIENT_ID, HttpUtility.UrlEncode(TodoistAccessKeys.SCOPE), state);
        }

        public IWebProxy Proxy { get { return _proxy; } set { _proxy = value; } }
        public int Retry { get { return _retry; } set { _retry = value; } }
        public int Timeout { get { return _timeout; } set { _timeout = value; } }
        public bool Expect100Continue { get { return _expect100Continue; } set { _expect100Continue = value; } }
        public bool KeepAlive { get { return _keepAlive; } set { _keepAlive = value; } }
        public TodoistContext Context { get { return _context; } set { _context = value; } }
        #endregion

        #region Authorization

        private string GetTokenFile()
        {
            var filename = "Todoist." + _context.Username + ".dat";

            filename = Path.Combine(this._tokenPath, filename);

            return filename;
        }

        /// <summary>
        /// If a token file for the current user exists, it tries GetAuthorization and returns on
        /// success, or deletes the file when that throws. Otherwise it builds a second service for
        /// the given username and authorizes that one; this instance's context is not changed by
        /// that path.
        /// </summary>
        public void VerifyCredentials(string dataPath, string username, string password, bool useSecure = true)
        {
            var file = this.GetTokenFile();

            // check to see if the file exists already, if it does, try to call the api, if that fails, we will auth again
            if (File.Exists(file))
            {
                // The catch swallows any failure, so a broken file is discarded and the method
                // continues to a fresh authorization.
                try { this.GetAuthorization(); return; } catch { File.Delete(file); };
            }

            var context = new TodoistContext() { Username = username };

            // The object initializer runs after the constructor, so the new service's LoadToken
            // has already read from dataPath before TokenPath is replaced; later saves go to
            // this.TokenPath.
            var service = new TodoistService(dataPath, context) { Proxy = this.Proxy, Timeout = this.Timeout, Expect100Continue = this.Expect100Continue, KeepAlive = this.KeepAlive, TokenPath = this.TokenPath };
            service.GetAuthorization();

        }

        /// <summary>
        /// Reads four lines in the order SaveToken writes them: Token, RefreshToken, Key,
        /// RefreshTokenExpiry. Only runs when the context has no Token, so an explicit token always
        /// wins over the file.
        /// </summary>
        private void LoadToken()
        {
            var file = this.GetTokenFile();

            // a token wasn't supplied, see if we have one stored that we can use
            if (File.Exists(file) && string.IsNullOrEmpty(_context.Token))
            {
                try
                {

                    // Any read or parse failure is swallowed. Fields assigned before the failure
                    // stay set: a file with only three lines loads Token, RefreshToken and Key,
                    // then DateTime.Parse(null) throws.
                    using (StreamReader reader = new StreamReader(file))
                    {
                        _context.Token = reader.ReadLine();
                        _context.RefreshToken = reader.ReadLine();
                        _context.Key = reader.ReadLine();
                        _context.RefreshTokenExpiry = DateTime.Parse(reader.ReadLine());
                    }


                }
                catch (Exception) { /* if we get here, we had a problem reading the file */ }
            }
        }

        /// <summary>
        /// Overwrites the file with one value per line. The expiry is written in the current
        /// culture's default DateTime format, which LoadToken's DateTime.Parse reads back under the
        /// same culture.
        /// </summary>
        private void SaveToken()
        {
            using (StreamWriter writer = new StreamWriter(GetTokenFile()))
            {
                writer.WriteLine(_context.Token);
                writer.WriteLine(_context.RefreshToken);
                writer.WriteLine(_context.Key);
                writer.WriteLine(_context.RefreshTokenExpiry);
            }
        }

        /// <summary>
        /// Deletes the file and clears Token, RefreshToken and Key. RefreshTokenExpiry is left as
        /// is, and IsAuthorized returns false afterwards.
        /// </summary>
        private void ResetToken()
        {
            var file = GetTokenFile();
            if (File.Exists(file))
                File.Delete(file);

            _context.Token = null;
            _context.RefreshToken = null;
            _context.Key = null;
        }

        /// <summary>
        /// Returns at once when a token exists in the context or file; otherwise it asks the
        /// authenticator for a code, exchanges it through GetAccessToken and saves the result.
        /// </summary>
        private void GetAuthorization()
        {
            this.LoadToken();

            // a stored token is reused without prompting again.
            if (_context.Token != null)
                return;

            // Past the early return Token is always null, so the condition below is always true
            // and the code always comes from the authenticator; the refresh token is overwritten.
            var code = _context.RefreshToken;

            // if we have a token, we are good.
            if (_context.Token == null || string.IsNullOrEmpty(code))
                code = _authenticator.GetAuth(); 

            if (string.IsNullOrEmpty(code))
                throw new TodoistException("Authentication failed. Failed to request authorization.", "AuthenticationError");

            // we are authorized, so go get the access token
            if (_context.Token == null)
                this.GetAccessToken(code);
            else
                return;

            // save the token we just received
            this.SaveToken();
        }

        #endregion

        #region api functions

        /// <summary>
        /// Clears cached objects only; the token file and the context's credentials are untouched.
        /// </summary>
        public void ResetLocalCache() {
            //delete all the cached objects
            _context.Cache.ResetCache();
        }

        /// <summary>
        /// Only tests that the token file exists; it neither reads the file nor contacts the
        /// server.
        /// </summary>
        public bool IsAuthorized()
        {
            return File.Exists(this.GetTokenFile());
        }

        /// <summary>
        /// Deletes any old token file first, so a failed exchange leaves no file. The caller,
        /// GetAuthorization, writes the new one through SaveToken.
        /// </summary>
        private void GetAccessToken(string authorizationCode)
        {
            var tokenFile = this.GetTokenFile();

            if (File.Exists(tokenFile))
                File.Delete(tokenFile);

            WebClient webClient = new WebClient();
            webClient.Proxy = this._proxy;
            webClient.Headers["Content-Type"] = "application/x-www-form-urlencoded";
            string url = ServiceRoot + "oauth/access_token";
           // The JSON reply is turned into XML under a "Response" root, so a top-level
           // "access_token" property becomes the child element read below. A WebException from
           // UploadString propagates to the caller.
           var result = JsonConvert.DeserializeXNode(webClient.UploadString(url, "POST", String.Format("client_id={0}&client_secret={1}&code={2}", TodoistLib.TodoistAccessKeys.CLIENT_ID, TodoistLib.TodoistAccessKeys.CLIENT_SECRET, authorizationCode)), "Response");
            // The authorization code is kept as Token; GetAuthorization and LoadToken treat a
            // non-null Token as a completed login, while Key carries the bearer value.
            _context.Token = authorizationCode;
            // Element returns null when the reply has no access_token, and reading Value then
            // throws NullReferenceException.
            _context.Key = result.Document.Root.Element("access_token").Value;
        }

        public void Unauthorize()
        {
            this.ResetToken();
        }

        public void Authorize()
        {
            this.GetAuthorization();
        }

        /// <summary>
        /// Case-insensitive exact match on name over cached projects, using current-culture
        /// comparison; it can yield several projects or none.
        /// </summary>
        public IEnumerable<TodoistProject> FindProject(string name)
        {
            return this.GetProjects().Where(x => string.Compare(x.name, name, true) == 0);
        }

        public IEnumerable<TodoistLabel> FindLabel(string name)
        {
            return this.GetLabels().Where(x => string.Compare(x.name, name, true) == 0);
        }

        public IEnumerable<TodoistItem> FindItem(string projectId, string title, DateTime? dueDate)
        {
            // Also requires DueDate to equal dueDate, so a null dueDate matches only items without
            // a due date. A projectId of null or "-1" searches every project, and recurring items
            // are excluded.
            return this.GetItems(projectId).Where(x => string.Compare(x.content, title, true) == 0 && x.DueDate == dueDate);
        }

        public List<TodoistFilter> GetFilters()
        {
            // Filters as last written to the "#filter" category by Sync.
            return this._context.Cache.GetObjects<TodoistFilter>("#filter");
        }

        public TodoistUser GetUser()
        {
            // Sync stores the user under key "#user" in the "#user" category.
            return this._context.Cache.GetObject<TodoistUser>("#user", "#user");
        }

        #region Items

        /// <summary>
        /// Lazy query over the cached item list: project ids are compared as strings, and recurring
        /// items are dropped unless includeRecurring is true.
        /// </summary>
        public IEnumerable<TodoistItem> GetItems(string projectId, bool includeRecurring = false)
        {
            // Null and "-1" both mean every project.
            if (projectId == null || projectId == "-1")
                return this.GetItems(includeRecurring);

            var objs = _context.Cache.GetObjects<TodoistItem>("#item").Where(x => x.project_id == projectId);
            if (!includeRecurring)
                objs = objs.Where(x => !x.IsRecurring);

            return objs;

        }

        public IEnumerable<TodoistItem> GetItems( bool includeRecurring = false)
        {
            IEnumerable<TodoistItem> objs = _context.Cache.GetObjects<TodoistItem>("#item");
            if (!includeRecurring)
                objs = objs.Where(x => !x.IsRecurring);
            return objs;

        }

        /// <summary>
        /// Sends at least two separate requests: the add or update, an optional move, then one
        /// completion command. Not checked means uncomplete; checked with a recurring due means
        /// update_date_complete; otherwise close. The returned object is the same instance that was
        /// passed in.
        /// </summary>
        public TodoistItem UpsertItem(TodoistItem item)
        {
            TodoistItem resultItem;
            // Only an explicit false clears the completion date, while the test below sends
            // uncomplete for any value other than true.
            if (item._checked == false)
                item.CompletionDate = null;
            // Upsert clears sync_id and fills id for new items, so the move and completion
            // commands that follow refer to the server id.
            resultItem= Upsert<TodoistItem>(item);
            if (item.HasMovedProject)
                this.MoveItem(new TodoistItem[] { item });
            if (item._checked != true)
                UncompleteItem(new TodoistItem[] { resultItem });
            else if (resultItem.due!=null && resultItem.due.is_recurring)
                CompleteRecurringItem(resultItem);
            else
                CompleteItem(new TodoistItem[] { resultItem });

            return resultItem;
        }

        public void DeleteItem(TodoistItem item)
        {
            this.Delete<TodoistItem>(item);
        }
        #endregion

        #region Notes
        /// <summary>
        /// Notes as last written to the "#note" category.
        /// </summary>
        public List<TodoistNote> GetNotes()
        {
            var objs = _context.Cache.GetObjects<TodoistNote>("#note");
            return objs;
        }

        /// <summary>
        /// Looks the item up by id in the "#item" category; no request is made.
        /// </summary>
        public TodoistItem GetItem(string itemId)
        {
            return _context.Cache.GetObject<TodoistItem>(itemId, "#item");
        }

        /// <summary>
        /// Filters all cached notes down to those whose item_id equals itemId.
        /// </summary>
        public IEnumerable<TodoistNote> GetItemNotes(string itemId)
        {
            return this.GetNotes().Where(x => x.item_id == itemId);
        }

        public TodoistNote UpsertNote(TodoistNote note)
        {
            return Upsert<TodoistNote>(note);
        }

        public void DeleteNote(TodoistNote note)
        {
            Delete<TodoistNote>(note);
        }

        #endregion

        #region Reminders
        /// <summary>
        /// Reminders for one item, matched on item_id as a string.
        /// </summary>
        public IEnumerable<TodoistReminder> GetReminders(string itemId)
        {
            return _context.Cache.GetObjects<TodoistReminder>("#reminder").Where(x => x.item_id == itemId);

        }

        public TodoistReminder UpsertReminder (TodoistReminder reminder)
        {
            return Upsert<TodoistReminder>(reminder);
        }

        /// <summary>
        /// Same flow as Delete&lt;T&gt;, but the cache category "#reminder" is fixed here instead
        /// of read from the model's JsonObject attribute.
        /// </summary>
        public void DeleteReminder(TodoistReminder reminder)
        {
            var command = new SyncCommand(typeof(TodoistReminder), SyncAction.delete);
            command.args = new TodoistObject() { id = reminder.id };
            command.temp_id = null;
            var response = this.sendCommands<SyncResponse>(new List<SyncCommand>() { command }, SyncAction.sync);
            // A command counts as successful only when its uuid appears in SyncStatus with success
            // set; a missing uuid is treated as a failure.
            if (!response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
            {
                throw new TodoistException(response.SyncStatus.FirstOrDefault(x => x.Key == command.uuid).Value);
            }
            else
            {
                _context.Cache.RemoveObject<TodoistReminder>(reminder.id, "#reminder");
                return;
            }
        }

        public List<TodoistReminder> GetReminders()
        {
            return _context.Cache.GetObjects<TodoistReminder>("#reminder");
        }

        #endregion



        #region Projects

        public List<TodoistProject> GetProjects()
        {
            var objs = _context.Cache.GetObjects<TodoistProject>("#project");
            return objs;

        }

        /// <summary>
        /// Add when id is null, otherwise update; throws on failure.
        /// </summary>
        public TodoistProject UpsertProject(TodoistProject project)
        {
            return Upsert<TodoistProject>(project);
        }

        public void DeleteProject(TodoistProject project)
        {
            this.Delete<TodoistProject>(project);
        }

        #endregion

        #region Labels
        public List<TodoistLabel> GetLabels()
        {
            var objs = _context.Cache.GetObjects<TodoistLabel>("#label");
            return objs;

        }

        public TodoistLabel UpsertLabel(TodoistLabel label)
        {
            return Upsert<TodoistLabel>(label);
        }

        public void DeleteLabel(TodoistLabel label)
        {
            this.Delete<TodoistLabel>(label);
        }
        #endregion

        #region SyncCalls
        /// <summary>
        /// Continues from the cached sync_token. With no cached state, a new SyncState supplies the
        /// token, and every resource type is requested.
        /// </summary>
        public void Sync()
        {
            var state = this.GetSyncState() ?? new SyncState();
            this.Sync(state.sync_token, null);
        }

        /// <summary>
        /// Posts one sync request and applies the returned changes to the cache. For premium users
        /// it then fetches completed items. Last, it stores the whole response as the new sync
        /// state, including the token for the next incremental call.
        /// </summary>
        private void Sync(string sync_token, List<string> resource_types = null)
        {
            if (resource_types == null)
                resource_types = new List<string>() { "all" };

            try
            {

                // resource_types is sent as a JSON array, e.g. ["all"]; the sync token is inserted
                // without URL encoding.
                var postString = string.Format("sync_token={0}&resource_types={1}", sync_token, JsonConvert.SerializeObject(resource_types));

                // The reply is JSON despite the variable name and is read straight into a Sync
                // object.
                var responseXML = this.GetResponseStringXml(_baseUri + "sync", postString);

                var sync = JsonConvert.DeserializeObject<Sync>(responseXML);

                // The previous state must be read before it is overwritten at the end.
                var state = this._context.Cache.GetObject<SyncState>("#sync", "#sync");

                // When a state was cached, its User replaces the one in the response, so the
                // premium check and the stored "#user" use the cached user.
                if (state != null)
                    sync.User = state.User;

                // parse through each item, adding it to the cache
                foreach (var o in sync.items)
                {
                    // Each category follows the same rule: a deleted flag removes the object by
                    // id, and anything else adds it or replaces it under its id.
                    if (o.is_deleted==true)
                        _context.Cache.RemoveObject<TodoistItem>(o.id.ToString(), "#item");
                    else
                    {
                        // Each incoming item gets a new sync_id, which Upsert, CompleteItem,
                        // UncompleteItem and MoveItem then use as the command's temp_id.
                        o.sync_id = Guid.NewGuid().ToString();
                        _context.Cache.AddObject<TodoistItem>(o.id.ToString(), o, "#item");
                    }
                    
                }

                foreach (var o in sync.notes)
                {
                    if (o.is_deleted==true)
                        _context.Cache.RemoveObject<TodoistItem>(o.id.ToString(), "#note");
                    else
                        _context.Cache.AddObject<TodoistNote>(o.id.ToString(), o, "#note");
                }
                foreach (var o in sync.projects)
                {
                    if (o.is_deleted==true)
                        _context.Cache.RemoveObject<TodoistProject>(o.id.ToString(), "#project");
                    else
                        _context.Cache.AddObject<TodoistProject>(o.id.ToString(), o, "#project");
                }

                foreach (var o in sync.reminders)
                {
                    if (o.is_deleted==true)
                        _context.Cache.RemoveObject<TodoistReminder>(o.id.ToString(), "#reminder");
                    else
                        _context.Cache.AddObject<TodoistReminder>(o.id.ToString(), o, "#reminder");
                }
                
                foreach (var o in sync.filters)
                {
                    if (o.is_deleted==true)
                        _context.Cache.RemoveObject<TodoistFilter>(o.id.ToString(), "#filter");
                    else
                        _context.Cache.AddObject<TodoistFilter>(o.id.ToString(), o, "#filter");
                }
                // Collaborators have no deleted branch; they are only added or replaced.
                foreach (var o in sync.collaborators)
                {
                    _context.Cache.AddObject<TodoistCollaborator>(o.id.ToString(), o, "#collaborator");
                }
                foreach (var o in sync.labels)
                {
                    if (o.is_deleted==true)
                        _context.Cache.RemoveObject<TodoistLabel>(o.id.ToString(), "#label");
                    else
                        _context.Cache.AddObject<TodoistLabel>(o.id.ToString(), o, "#label");
                }
                // Written even when the response carried no user, storing a null under "#user".
                _context.Cache.AddObject<TodoistUser>("#user", sync.User, "#user");
                // if premium, get completions back 3 months, and get them all


                var syncComplete = _context.Cache.GetObject<DateTime?>("#sync-completed", "#sync");
                if (sync.User != null)
                {
                    if (sync.User.is_premium == true)
                    {
                        // The window start is clamped to at most three months back: no previous
                        // pull or one five months ago both start three months ago, while one
                        // yesterday starts yesterday.
                        if (syncComplete == null || syncComplete < DateTime.Now.AddMonths(-3))
                            syncComplete = DateTime.Now.AddMonths(-3);

                        var result = (CompletedItemsResponse)null;
                        var skip = 0;
                        var limit = 50;
                        // Pages of 50: after pages of 50, 50 and 20, offsets run 0, 50, 100, and
                        // the short page ends the loop. An offset of 0 is not sent, which the
                        // server treats as the start.
                        do
                        {
                            result = this.GetCompletedItems(-1, limit, skip, syncComplete, DateTime.Now);
                            skip += result.Items.Count;
                            foreach (var o in result.Items)
                            {
                                // Only items already cached are marked completed; completed items
                                // absent from the cache are skipped.
                                var i = _context.Cache.GetObject<TodoistItem>(o.id, "#item");
                                if (i != null)
                                {
                                    i.id = o.id;
                                    i.sync_id = Guid.NewGuid().ToString();
                                    i._checked = true;
                                    i.is_deleted = false;
                                    _context.Cache.AddObject(i.id, i, "#item");
                                }
                            }
                        } while (result.Items.Count == limit);

                        // Records when this pull ran, so the next Sync asks only for items
                        // completed since then.
                        _context.Cache.AddObject<DateTime?>("#sync-completed", DateTime.UtcNow, "#sync");
                    }            
                }
                // The Sync response itself is stored as the state, replacing the previous one, so
                // GetSyncState and _sendCommands see its token and seq numbers.
                sync.last_run = DateTime.Now;

                this._context.Cache.AddObject<SyncState>("#sync", sync, "#sync");
            }
            catch (WebException wex)
            {
                // No response at all, such as a connection failure, becomes a plain Exception
                // carrying the WebException's message.
                if (wex.Response == null)
                    throw new Exception(wex.Message);

                var res = new StreamReader(wex.Response.GetResponseStream()).ReadToEnd();

                // A body mentioning "bad_request" gets a generic message; any other body is parsed
                // as a SyncStatus and its error text is used.
                if (res.Contains("bad_request"))
                    throw new TodoistException("Problem encountered sending request.", "bad_request");

                throw new TodoistException(JsonConvert.DeserializeObject<SyncStatus>(res).error, "bad_request"); ;
            }
        }

        /// <summary>
        /// Builds each API request with a fresh cookie container seeded from the context, plus
        /// keep-alive, timeout, proxy and the Bearer key. It returns the body text only for 200 OK
        /// and throws for every other status.
        /// </summary>
        private string GetResponseStringXml(string url, string poststring, string method = "POST")
        {
            HttpWebRequest hwrWebRequest = (HttpWebRequest)HttpWebRequest.Create(url);

            // manage the cookies
            hwrWebRequest.CookieContainer = new CookieContainer();
            hwrWebRequest.CookieContainer.Add(_context.Cookies);

            hwrWebRequest.KeepAlive = _keepAlive;
            hwrWebRequest.Timeout = _timeout;
            hwrWebRequest.Proxy = _proxy;
            hwrWebRequest.Headers.Add("Authorization", string.Format("Bearer {0}", _context.Key));
            // ServicePoint settings apply to all requests to the same host, and this line only
            // switches the option off.
            if (!_expect100Continue)
                hwrWebRequest.ServicePoint.Expect100Continue = false;
            hwrWebRequest.Method = method;
            hwrWebRequest.ContentType = "application/x-www-form-urlencoded";

            // A GET sends no body; its parameters are already in the url.
            if (method == "POST")
            {


                byte[] byteArray = Encoding.UTF8.GetBytes(poststring);

                hwrWebRequest.ContentLength = byteArray.Length;

                Stream strmData = hwrWebRequest.GetRequestStream();
                strmData.Write(byteArray, 0, byteArray.Length);

                strmData.Close();

            }
            // Get Response
            HttpWebResponse httpWebResponse = null;
            try
            {
                httpWebResponse = hwrWebRequest.GetResponse() as HttpWebResponse;
            }
            catch (WebException webEx)
            {
                // Error statuses raise WebException, so the response is taken from the exception
                // to read its status and body below.
                httpWebResponse = webEx.Response as HttpWebResponse;
            }

            // No HTTP response at all, e.g. a timeout or DNS failure, ends here with
            // NullReferenceException rather than the original WebException.
            if (httpWebResponse == null)
                throw new NullReferenceException();

            string strResponseValue = null;
            using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream(), Encoding.UTF8))
            {
                strResponseValue = streamReader.ReadToEnd();
            }

            // Process response
            if (httpWebResponse.StatusCode != HttpStatusCode.OK)
            {
                // A refused token is InvalidCredentialsException. For 502, the body is left out of
                // the message. Every other non-OK status includes it.
                if (httpWebResponse.StatusCode == HttpStatusCode.Unauthorized)
                    throw new InvalidCredentialsException(string.Format("[{0}] [{1}]", httpWebResponse.StatusDescription, url));
                else if (httpWebResponse.StatusCode == HttpStatusCode.BadGateway)
                    throw new TodoistException(string.Format("[{0}] [{1}]", httpWebResponse.StatusDescription, url));
                else
                    throw new TodoistException(string.Format("[{0}] [{1}] [{2}]", httpWebResponse.StatusDescription, url, strResponseValue));

            }

            return strResponseValue;
        }

        /// <summary>
        /// Reads the Id of the JsonObject attribute that names a model's cache category: callers
        /// prefix "#", so an Id of "item" gives "#item". A Type argument is inspected as that type;
        /// any other object by its class. Without the attribute the result is null, and callers
        /// then use plain "#".
        /// </summary>
        private string GetObjectId(object o)
        {
            JsonObjectAttribute jsonObject = null;
            if (o is Type)
                jsonObject = ((Type)o).GetCustomAttributes(typeof(JsonObjectAttribute), true).FirstOrDefault() as JsonObjectAttribute;

            if (jsonObject == null)
                jsonObject = o.GetType().GetCustomAttributes(typeof(JsonObjectAttribute), true).FirstOrDefault() as JsonObjectAttribute;

            if (jsonObject == null)
                return null;

            return jsonObject.Id;
        }

        #region Completed Items

        /// <summary>
        /// Only positive numbers are sent; -1 leaves a filter out. Dates are converted to UTC in
        /// the form yyyy-MM-ddTHH:mm:ssZ. current_limit is always "0", and _sendCommands sends all
        /// of it as a GET query.
        /// </summary>
        public CompletedItemsResponse GetCompletedItems(long project_id=-1, long limit=-1, long offset=-1, DateTime? since = null, DateTime? until = null)
        {
            var parameters = new NameValueCollection();
            if (project_id > 0)
                parameters.Add("project_id", project_id.ToString());
            if (limit > 0)
                parameters.Add("limit", limit.ToString());
            if (offset > 0)
                parameters.Add("offset", offset.ToString());
            // HasValue and the null test are the same check for a nullable DateTime.
            if (since.HasValue && since!=null)
                parameters.Add("since", since.Value.ToUniversalTime().ToString("yyyy-MM-dd\\THH\\:mm\\:ssZ"));
            if (until.HasValue && until != null)
                parameters.Add("until", until.Value.ToUniversalTime().ToString("yyyy-MM-dd\\THH\\:mm\\:ssZ"));
            parameters.Add("current_limit", "0");
            return this._sendCommands<CompletedItemsResponse>(null, TodoistLib.Models.SyncAction.get_all_completed_items, parameters);
        }
        #endregion
        #region CommandHandlers

        /// <summary>
        /// Sends update_date_complete carrying only the id and throws on failure. On success it
        /// caches the passed item unchanged; the next due date is not read back here.
        /// </summary>
        public void CompleteRecurringItem(TodoistItem item)
        {
            var obj = (TodoistObject)item;
            var command = new SyncCommand(typeof(TodoistItem), SyncAction.update_date_complete);
            command.args= new TodoistItemRecurringComplete() { id = item.id};
            var response = this.sendCommands<SyncResponse>(new List<SyncCommand>() { command }, SyncAction.sync);

            if (!response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
            {
                throw new TodoistException(response.SyncStatus.FirstOrDefault(x => x.Key == command.uuid).Value);
            }

            _context.Cache.AddObject<TodoistItem>(obj.id.ToString(), item, "#"+GetObjectId(item));
            

        }
        /// <summary>
        /// Sends one close command per item in a single sync call and reports each item's outcome
        /// instead of throwing. _checked is set to true before sending, so items whose close failed
        /// still appear checked in memory, though they are not written to the cache.
        /// </summary>
        public List<SyncResultItem> CompleteItem(TodoistItem[] objs)
        {

            var commands = new List<SyncCommand>();

            foreach (var obj in objs)
            {
                obj._checked = true;
                var o = (TodoistObject)obj;
                // temp_id carries the item's sync_id so that each result can be matched to the
                // caller's item.
                commands.Add(new SyncCommand(typeof(TodoistItemClose), SyncAction.close) { args = obj, temp_id = o.sync_id });
            }
            var response = this.sendCommands<SyncResponse>(commands, TodoistLib.Models.SyncAction.sync);

            var result = new List<SyncResultItem>();
            foreach (var command in commands)
            {
                var obj = command.args as TodoistItem;
                var success = false;
                if (response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
                {
                    _context.Cache.AddObject<TodoistItem>(obj.id.ToString(), obj, "#" + GetObjectId(obj));
                    success = true;
                    
                }
                result.Add(new SyncResultItem() {  sync_id=command.temp_id,success=success,id=obj.id});

            }

            return result;

        }

        /// <summary>
        /// Sends uncomplete for each item and caches those that succeeded. _checked is set to false
        /// locally before sending, whatever the outcome.
        /// </summary>
        public void UncompleteItem(TodoistItem[] objs)
        {
            var commands = new List<SyncCommand>();


            foreach (var obj in objs)
            {
                obj._checked = false;
                var o = (TodoistObject)obj;
                commands.Add(new SyncCommand(typeof(TodoistItem), SyncAction.uncomplete) { args = obj, temp_id = o.sync_id });
            }
            var response = this.sendCommands<SyncResponse>(commands, TodoistLib.Models.SyncAction.sync);
            var result = new List<SyncResultItem>();
            foreach (var command in commands)
            {
                var obj = command.args as TodoistItem;
                var success = false;
                if (response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
                {
                    _context.Cache.AddObject<TodoistItem>(obj.id.ToString(), obj, "#" + GetObjectId(obj));
                    success = true;

                }
                result.Add(new SyncResultItem() { sync_id = command.temp_id, success = success, id = obj.id });

            }

        }
        /// <summary>
        /// Moving a set of taskItems to the inbox (if no project supplied)
        /// </summary>
        /// <param name="taskItems">collection of taskItems to move</param>
        public List<SyncResultItem> MoveItem(TodoistItem[] taskItems)
        {

            // With no flagged items, the empty command list is still sent as one request.
            var commands = new List<SyncCommand>();
            // default to the inbox
            var defaultProjectId = this.GetProjects().FirstOrDefault(x => x.inbox_project == true)?.id;

            foreach (var item in taskItems.Where(x => x.HasMovedProject))
            {
                var o = (TodoistObject)item;
                var m = new TodoistItemMove();
                m.id = item.id;
                // A null project_id falls back to the cached inbox project, and to null if none is
                // cached.
                m.project_id = item.project_id ?? defaultProjectId;
                m.parent_id = null;
                commands.Add(new SyncCommand(typeof(TodoistItem), SyncAction.move) { args = m, temp_id = o.sync_id });

            }
            var response = this.sendCommands<SyncResponse>(commands, TodoistLib.Models.SyncAction.sync);

            var result = new List<SyncResultItem>();
            foreach (var command in commands)
            {
                var moveCommand = command.args as TodoistItemMove;
                var success = false;
                if (response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
                {


                    // First throws if no passed item has the id in the move command.
                    var item = taskItems.First(x => x.id == moveCommand.id);
                    // Matching the original project id to the current one records that the move
                    // has been applied.
                    item._original_project_id = item.project_id;


                    _context.Cache.AddObject<TodoistItem>(moveCommand.id.ToString(), item, "#" + GetObjectId(moveCommand));
                    success = true;

                }
                result.Add(new SyncResultItem() { sync_id = command.temp_id, success = success, id = moveCommand?.id });

            }

            return result;
        }
        #endregion
        public List<SyncResultItem> Upsert<T>(T[] objs)
        {
            

            var commands = new List<SyncCommand>();


            foreach (T obj in objs)
            {

                var o = obj as TodoistObject;
                commands.Add(new SyncCommand(typeof(T), (o.id == null ? SyncAction.add : SyncAction.update)) { args = obj, temp_id = o.sync_id ?? Guid.NewGuid().ToString() });
            }
            var response = this.sendCommands<SyncResponse>(commands, TodoistLib.Models.SyncAction.sync);

            var result = new List<SyncResultItem>();
            foreach (var command in commands)
            {
                var obj = command.args as TodoistObject;
                // New objects take their server id from temp_id_mapping; ids already set are never
                // replaced.
                if (command.temp_id != null && response.temp_id_mapping.ContainsKey(command.temp_id) && obj.id == null)
                    obj.id = response.temp_id_mapping[command.temp_id];
                var success = false;
                // An object still without an id counts as failed even if its status reports
                // success.
                if (obj.id != null && response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
                {
                    _context.Cache.AddObject<T>(obj.id.ToString(), (T)command.args, "#" + GetObjectId(obj));
                    success = true;

                }
                result.Add(new SyncResultItem() { sync_id = command.temp_id, success = success, id = obj?.id });
            }

            return result;

        }
        /// <summary>
        /// Single-object form: throws on failure and returns the same instance with its id filled
        /// in.
        /// </summary>
        private T Upsert<T>(T obj)
        {
            var o = obj as TodoistObject;

            var command = new SyncCommand(typeof(T), (o.id == null ? SyncAction.add : SyncAction.update));
            command.args = obj;
            command.temp_id = o.sync_id ?? Guid.NewGuid().ToString();
            // Cleared before sending, so a later upsert of the same object uses a new GUID as its
            // temp_id.
            o.sync_id = null;
            var response = this.sendCommands<SyncResponse>(new List<SyncCommand>() { command }, SyncAction.sync);

            if (!response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
            {
                throw new TodoistException(response.SyncStatus.FirstOrDefault(x => x.Key == command.uuid).Value);
            }

            // A missing mapping for the temp_id throws KeyNotFoundException after the server has
            // already accepted the add.
            if (o.id == null)
                o.id = response.temp_id_mapping[command.temp_id];

            _context.Cache.AddObject<T>(o.id.ToString(), obj, "#" + GetObjectId(obj));


            return obj;

        }


        /// <summary>
        /// Same flow as Delete&lt;T&gt;, with the archive action; on success the object is removed
        /// from the cache.
        /// </summary>
        private void Archive<T>(TodoistObject obj)
        {
            var command = new SyncCommand(typeof(T), SyncAction.archive);
            command.args = new TodoistObject() { id = obj.id };
            command.temp_id = null;
            var response = this.sendCommands<SyncResponse>(new List<SyncCommand>() { command }, SyncAction.sync);
            if (!response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
            {
                throw new TodoistException(response.SyncStatus.FirstOrDefault(x => x.Key == command.uuid).Value);
            }

            _context.Cache.RemoveObject<T>(obj.id, "#" + GetObjectId(typeof(T)));


        }
        /// <summary>
        /// Sends unarchive for each item. On success it resets in_history to 0, clears _checked and
        /// the completion date locally, and caches the item.
        /// </summary>
        public List<SyncResultItem> UnarchiveItem(TodoistItem[] objs)
        {
            var commands = new List<SyncCommand>();


            foreach (var obj in objs)
            {

                var o = (TodoistObject)obj;
                commands.Add(new SyncCommand(typeof(TodoistItem), SyncAction.unarchive) { args = obj, temp_id = o.sync_id });
            }
            var response = this.sendCommands<SyncResponse>(commands, TodoistLib.Models.SyncAction.sync);

            var result = new List<SyncResultItem>();
            foreach (var command in commands)
            {
                var obj = command.args as TodoistItem;
                var success = false;
                if (obj.id != null && response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
                {
                    obj.in_history = new long?(0);
                    obj._checked = false;
                    obj.CompletionDate = null;
                    _context.Cache.AddObject<TodoistItem>(obj.id.ToString(), obj, "#"+GetObjectId(obj));
                    success= true;

                }
                result.Add(new SyncResultItem() { sync_id = command.temp_id, success = success, id = obj?.id  });
            }

            return result;

        }

        /// <summary>
        /// Deletes by id in one batch. temp_id carries each id, so the id serves as both sync_id
        /// and id in the results and as the cache key to remove.
        /// </summary>
        public List<SyncResultItem> Delete<T>(string[] ids)
        {
            var o =Activator.CreateInstance(typeof(T));
            var commands = new List<SyncCommand>();
            

            foreach (var id in ids)
            {
                
                var command = new SyncCommand(typeof(T), SyncAction.delete) { temp_id = null};
                command.args = new TodoistObject() { id = id};
                command.temp_id = id.ToString();
                commands.Add(command);
            }
            var response = this.sendCommands<SyncResponse>(commands, TodoistLib.Models.SyncAction.sync);

            var result = new List<SyncResultItem>();
                foreach (var command in commands)
                {

                    var success = false;
                    if (response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
                    {
                    _context.Cache.RemoveObject<T>(command.temp_id, "#" + GetObjectId(typeof(T)));
                    success = true;

                    }
                    result.Add(new SyncResultItem() { sync_id = command.temp_id, success = success, id = command.temp_id });
                }

                return result;

        }

        /// <summary>
        /// Single-object delete: only the id is sent, failure throws, and on success the object
        /// leaves its attribute-named cache category.
        /// </summary>
        private void Delete<T>(TodoistObject obj)
        {
            //deletes an item from cache/service

            var command = new SyncCommand(typeof(T), SyncAction.delete);
            command.args = new TodoistObject() { id = obj.id };
            command.temp_id = null;
            var response = this.sendCommands<SyncResponse>(new List<SyncCommand>() { command }, SyncAction.sync);
            if (!response.SyncStatus.Any(x => x.Key == command.uuid && x.Value.success))
            {
                throw new TodoistException(response.SyncStatus.FirstOrDefault(x => x.Key == command.uuid).Value);
            }

            _context.Cache.RemoveObject<T>(obj.id, "#" + GetObjectId(typeof(T)));


        }

        /// <summary>
        /// Splits the commands into pages of 100, one request per page. Examples: 250 commands give
        /// pages of 100, 100 and 50; 200 give 100, 100 and an empty third page; 0 gives one empty
        /// request.
        /// </summary>
        private SyncResponse sendCommands<SyncResults>(List<SyncCommand> commands, SyncAction action = SyncAction.sync, NameValueCollection parameters = null)
        {
            // send the commands in pages
            const int perPage = 100;
            int fullCount = commands.Count();

            // Integer division happens before conversion to double, so pages is the whole number
            // of full pages, and the loop runs one more time than that.
            double pages = fullCount / perPage;
            SyncResponse result = null;
            for (int i = 0; i <= pages; i++)
            {
                // Full pages take 100; the last iteration takes the remainder, which can be 0.
                int returnCount = ((perPage * i) + perPage) < fullCount ? perPage : fullCount - (i * perPage);
                var resultSet = commands.GetRange(perPage * i, returnCount);

                var step = this._sendCommands<SyncResponse>(resultSet, action, parameters);
                if (result == null)
                    result = step;
                else
                {
                    // Statuses from earlier pages are copied into the newest page's response, and
                    // that response becomes the result. Callers can then look up any command's
                    // uuid in one dictionary. Temp id mappings are merged the same way; the other
                    // fields come only from the last page. A uuid that appears on two pages makes Add throw.
                    // An empty last page (an exact multiple of 100) may come back without either.
                    step._SyncStatus = step._SyncStatus ?? new Dictionary<string, Newtonsoft.Json.Linq.JToken>();
                    step.temp_id_mapping = step.temp_id_mapping ?? new Dictionary<string, string>();
                    foreach (var s in result._SyncStatus)
                        step._SyncStatus.Add(s.Key, s.Value);
                    foreach (var m in result.temp_id_mapping)
                        step.temp_id_mapping[m.Key] = m.Value;
                    result = step;
                }
            }

            return result;

        }



        /// <summary>
        /// Reads the sync state before the request so it can be updated afterwards. Commands are
        /// serialized with nulls omitted, URL-encoded and posted as "commands=..."; extra
        /// parameters follow as "&amp;name=value". The action's name becomes the path, e.g. sync
        /// posts to _baseUri + "sync".
        /// </summary>
        private T _sendCommands<T>(List<SyncCommand> commands, SyncAction action = SyncAction.sync, NameValueCollection parameters = null)
        {
            var state = this.GetSyncState();
            var serializerSettings = new JsonSerializerSettings();
            serializerSettings.NullValueHandling = NullValueHandling.Ignore;
            var postString = "";
            if (commands != null && commands.Any())
            {
                var postdata = JsonConvert.SerializeObject(commands, serializerSettings);
                postString = string.Format("commands={1}", _context.Key, HttpUtility.UrlEncode(postdata));
            }
            if (parameters != null)
            {
                foreach (var k in parameters.Keys)
                {
                    // When there are no commands, the string starts with "&"; for completed items
                    // this ends up right after "?" in the query.
                    postString += string.Format("&{0}={1}", k, HttpUtility.UrlEncode(parameters[k.ToString()]));
                }
            }

            string responseXML = null;

            // Completed items are the only GET; every other action is a POST of the form string.
            if (action == SyncAction.get_all_completed_items)
                responseXML = this.GetResponseStringXml(string.Format("{0}tasks/completed/by_completion_date?{1}", _baseUri, postString), null, "GET");
            else
                responseXML = this.GetResponseStringXml(_baseUri + action.ToString(), postString);

            // After a sync call, the seq numbers from the response are written back into the
            // cached state. This happens before the caller sees the result. If no state has been
            // cached yet, nothing is written back.
            if (action == SyncAction.sync && state != null)
            {
                var step2 = JsonConvert.DeserializeObject<SyncResponse>(responseXML);
                state.seq_no = step2.seq_no;
                state.seq_no_global = step2.seq_no_global;

                this.UpdateSyncState(state);
            }

            // The same JSON is parsed again into the caller's requested type.
            return JsonConvert.DeserializeObject<T>(responseXML);

        }



        private SyncState GetSyncState()
        {
            return _context.Cache.GetObject<SyncState>("#sync", "#sync");
        }

        private void UpdateSyncState(SyncState syncState)
        {
            _context.Cache.AddObject<SyncState>("#sync", syncState, "#sync");
        }



        #endregion

        #endregion
    }
}
