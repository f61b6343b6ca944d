/*
 * Talks to the Toodledo v3 API with form-encoded POSTs and JSON replies, keeping an OAuth2 token
 * in a per-user file and list data in the context's cache. Send is the single request path: it
 * gets a token through GetAuthorization when none is loaded, retries transport failures, and turns
 * error replies into exceptions. GetList parses array replies into entities. GetCached and
 * SaveCached add a cache region named after each type's XmlRoot element, while tasks and notes are
 * fetched fresh each time. RefreshCache compares the account's last-edit times with the stored
 * copy and drops the stale regions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ToodledoLib
{
    /// <summary>
    /// All requests to the Toodledo API (v3, JSON). Folders, contexts, goals and locations are kept
    /// in the context's cache, one region each; tasks and notes are read from the server.
    /// The base address is the appSetting "ToodledoBaseUri" when the program's .config has one.
    /// </summary>
    public class ToodleDoClient
    {
        private const string ClientId = "YOUR_CLIENT_ID";
        private const string ClientSecret = "YOUR_CLIENT_SECRET";
        private const string TaskFields = "folder,context,goal,location,priority,status,star,duration,remind,starttime,duetime,duedatemod,repeat,tag,duedate,startdate,note,parent,meta,added,length,timer";

        /// <summary>
        /// The Unix epoch in UTC; both timestamp conversions measure from it.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private readonly string _tokenPath;
        private readonly ToodleDoContext _context;
        /// <summary>
        /// Each call's path is appended directly to this value, so a configured base address needs
        /// its trailing slash.
        /// </summary>
        private readonly string _baseUrl = ConfigurationManager.AppSettings["ToodledoBaseUri"] ?? "https://api.toodledo.com/3/";

        public IToodledoAuthenticator Authenticator { get; set; }
        public IWebProxy Proxy { get; set; }
        /// <summary>
        /// Number of extra attempts after a transport failure: 2 means up to three sends. Replies
        /// that carry an HTTP error status are never retried.
        /// </summary>
        public int Retry { get; set; } = 2;
        /// <summary>
        /// A value of -1 or 0 keeps HttpWebRequest's default timeout; only a positive number of
        /// milliseconds is applied.
        /// </summary>
        public int Timeout { get; set; } = -1;
        public bool Expect100Continue { get; set; }
        public bool KeepAlive { get; set; } = true;

        public ToodleDoClient(string tokenPath, ToodleDoContext context)
        {
            _tokenPath = tokenPath;
            _context = context;
        }

        /// <summary>
        /// Toodledo dates are seconds since the Unix epoch, in UTC.
        /// </summary>
        public static DateTime ConvertFromUnixTimestamp(long timestamp)
        {
            // Example: 86400 gives one day after the epoch, with Kind set to Utc.
            return Epoch.AddSeconds(timestamp);
        }

        public static double ConvertToUnixTimestamp(DateTime date)
        {
            // Local times are converted to UTC first. Floor drops the fraction, so 90.7 seconds
            // after the epoch gives 90, and -0.5 gives -1.
            return Math.Floor((date.ToUniversalTime() - Epoch).TotalSeconds);
        }

        #region token

        /// <summary>
        /// One token file per user, "toodledo.&lt;user&gt;.dat" under the token path: access token,
        /// its expiry, refresh token.
        /// </summary>
        private string GetTokenFile()
        {
            return Path.Combine(_tokenPath, "toodledo." + _context.Username + ".dat");
        }

        public bool IsAuthorized()
        {
            var tokenFile = GetTokenFile();
            // A file that exists but is empty counts as not authorized.
            return File.Exists(tokenFile) && new FileInfo(tokenFile).Length > 0;
        }

        private void LoadToken()
        {
            if (!IsAuthorized()) return;
            var lines = File.ReadAllLines(GetTokenFile());
            // Line order must match SaveToken: access token, then expiry in round-trip format,
            // then refresh token.
            _context.Key = lines[0];
            // A missing expiry line gives MinValue, so the key counts as expired and
            // GetAuthorization renews it.
            _context.RefreshTokenExpiry = lines.Length > 1 ? DateTime.Parse(lines[1]) : DateTime.MinValue;
            // SaveToken writes an absent refresh token as an empty line, and GetAuthorization
            // treats "" the same as null.
            _context.RefreshToken = lines.Length > 2 ? lines[2] : null;
        }

        private void SaveToken()
        {
            // The "o" round-trip format is what lets DateTime.Parse in LoadToken read the value
            // back.
            File.WriteAllLines(GetTokenFile(), new[] { _context.Key, _context.RefreshTokenExpiry.ToString("o"), _context.RefreshToken ?? "" });
        }

        public void ResetToken()
        {
            // RefreshTokenExpiry is left as it is, but with Key null, GetAuthorization will not
            // reuse a token.
            if (File.Exists(GetTokenFile())) File.Delete(GetTokenFile());
            _context.Key = null;
            _context.Token = null;
            _context.RefreshToken = null;
        }

        /// <summary>
        /// A kept access token that has not expired is used as it is; an expired one is renewed
        /// with the refresh token; otherwise the authenticator asks the user for a code.
        /// </summary>
        public void GetAuthorization()
        {
            LoadToken();
            // Reuse needs both a key and an expiry still in the future; the expiry is compared
            // with local time, which is how it is written below.
            if (_context.Key != null && _context.RefreshTokenExpiry > DateTime.Now) return;

            // Form fields shared by both grant types; the client itself is identified by the Basic
            // header that Send adds when withToken is false.
            var values = new NameValueCollection { { "vers", "3" }, { "device", Environment.MachineName } };
            if (!string.IsNullOrEmpty(_context.RefreshToken))
            {
                values["grant_type"] = "refresh_token";
                values["refresh_token"] = _context.RefreshToken;
            }
            else
            {
                // With no authenticator, or an empty code, the method throws
                // InvalidCredentialsException before any request is sent.
                var code = Authenticator == null ? null : Authenticator.GetAuth();
                if (string.IsNullOrEmpty(code))
                    throw new InvalidCredentialsException("Authorization failed: no authorization code was received.");
                _context.Token = code;
                values["grant_type"] = "authorization_code";
                values["code"] = code;
            }

            // withToken is false because the token call must not itself require a token; otherwise
            // Send would call GetAuthorization again.
            var reply = JObject.Parse(Send("account/token.php", values, false));
            _context.Key = (string)reply["access_token"];
            // A reply without a new refresh token keeps the old one.
            _context.RefreshToken = (string)reply["refresh_token"] ?? _context.RefreshToken;
            // A missing expires_in defaults to 7200 seconds, which is two hours from now.
            _context.RefreshTokenExpiry = DateTime.Now.AddSeconds((int?)reply["expires_in"] ?? 7200);
            SaveToken();
        }

        #endregion

        #region requests

        /// <summary>
        /// One POST to the API. An error reply ({"errorCode","errorDesc"}) throws: codes 1 and 2 (no
        /// or bad token) as InvalidCredentialsException, others as ToodleDoException.
        /// </summary>
        private string Send(string path, NameValueCollection values, bool withToken = true)
        {
            // A null Key runs the full authorization first. values is changed in place, so the
            // caller's collection gains access_token.
            if (withToken)
            {
                if (_context.Key == null) GetAuthorization();
                values["access_token"] = _context.Key;
            }
            // Values are URL-encoded but keys are not: a value of "a b&c" for key name gives
            // name=a+b%26c.
            var body = string.Join("&", values.AllKeys.Select(k => k + "=" + HttpUtility.UrlEncode(values[k])));

            // The loop ends only by return or throw; attempt counts transport failures only.
            for (int attempt = 0; ; attempt++)
            {
                // A new request is built for each attempt, because an HttpWebRequest can be sent
                // only once.
                var request = (HttpWebRequest)WebRequest.Create(_baseUrl + path);
                request.Method = "POST";
                request.Proxy = Proxy;
                request.KeepAlive = KeepAlive;
                // ServicePoint is shared by all requests to the same host, so this setting reaches
                // other requests to that host as well.
                request.ServicePoint.Expect100Continue = Expect100Continue;
                if (Timeout > 0) request.Timeout = Timeout;
                request.ContentType = "application/x-www-form-urlencoded";
                // Only the token call identifies the client with a Basic id:secret header; every
                // other call carries access_token in the body.
                if (!withToken)
                    request.Headers[HttpRequestHeader.Authorization] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(ClientId + ":" + ClientSecret));
                string result;
                try
                {
                    var bytes = Encoding.UTF8.GetBytes(body);
                    using (var stream = request.GetRequestStream())
                        stream.Write(bytes, 0, bytes.Length);
                    using (var response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        result = reader.ReadToEnd();
                }
                catch (WebException ex) when (ex.Response != null)
                {
                    // An error status with a JSON body is read like a normal reply, so the
                    // errorCode check below picks the exception. A non-JSON error body throws
                    // ToodleDoException with the HTTP status number as its code.
                    using (var reader = new StreamReader(ex.Response.GetResponseStream(), Encoding.UTF8))
                        result = reader.ReadToEnd();
                    if (!result.TrimStart().StartsWith("{")) throw new ToodleDoException(ex.Message, ((int)((HttpWebResponse)ex.Response).StatusCode).ToString());
                }
                catch (WebException)
                {
                    // A WebException without a response (name resolution, connection or timeout
                    // failure) is retried until attempt reaches Retry, then rethrown.
                    if (attempt >= Retry) throw;
                    continue;
                }

                var trimmed = result.TrimStart();
                // Only a JSON object that names errorCode counts as an error, so an array reply
                // never does. For example, {"errorCode":2,…} throws InvalidCredentialsException.
                if (trimmed.StartsWith("{") && trimmed.Contains("\"errorCode\""))
                {
                    var error = JObject.Parse(result);
                    var code = (string)error["errorCode"];
                    if (code == "1" || code == "2")
                        throw new InvalidCredentialsException((string)error["errorDesc"]);
                    throw new ToodleDoException((string)error["errorDesc"], code);
                }
                return result;
            }
        }

        /// <summary>
        /// Items of a get call; tasks and notes lead with a {"num","total"} summary, which is skipped.
        /// </summary>
        private List<T> GetList<T>(string path, NameValueCollection values)
        {
            // Non-object elements and objects without an id are dropped. For tasks and notes this
            // removes the leading summary: [{"num":2,"total":2},{"id":"5"},{"id":"6"}] yields two
            // items.
            return JArray.Parse(Send(path, values)).OfType<JObject>().Where(x => x["id"] != null).Select(x => x.ToObject<T>()).ToList();
        }

        private static string Region<T>()
        {
            // The region is "#" plus the type's XmlRoot element name, so a root named folder gives
            // "#folder". The type must carry an XmlRoot attribute.
            return "#" + ((XmlRootAttribute)Attribute.GetCustomAttribute(typeof(T), typeof(XmlRootAttribute))).ElementName;
        }

        /// <summary>
        /// Folders, contexts, goals and locations: from the cache when useCache and it holds them,
        /// else from the server, and then cached.
        /// </summary>
        private List<T> GetCached<T>(bool useCache) where T : ToodleDoEntity
        {
            var region = Region<T>();
            if (useCache)
            {
                var cached = _context.Cache.GetObjects<T>(region);
                // An empty cached list counts as a miss, so an account with no items of this kind
                // queries the server every time.
                if (cached != null && cached.Count > 0) return cached;
            }
            // The region name without "#", plus "s", forms the API path: "#folder" calls
            // folders/get.php.
            var items = GetList<T>(region.Substring(1) + "s/get.php", new NameValueCollection());
            // The whole region is replaced, so items deleted on the server also leave the cache.
            _context.Cache.RemoveAllObjects<T>(region);
            items.ForEach(x => _context.Cache.AddObject(x.id, x, region));
            return items;
        }

        /// <summary>
        /// add.php / edit.php for folders, contexts, goals and locations, whose fields go as form
        /// values; the cache keeps the item the server returns.
        /// </summary>
        private T SaveCached<T>(string call, T item) where T : ToodleDoEntity
        {
            var values = new NameValueCollection();
            // Serializes the item through its JSON mapping and sends each non-null field as a form
            // value; a property named Private is sent as lower-case private.
            foreach (var field in JObject.FromObject(item).Properties().Where(p => p.Value.Type != JTokenType.Null))
                values[field.Name == "Private" ? "private" : field.Name] = (string)field.Value;
            // The reply is an array. Its first item is taken as the saved one, or null when the
            // array holds none, in which case the cache is left unchanged.
            var saved = GetList<T>(Region<T>().Substring(1) + "s/" + call + ".php", values).FirstOrDefault();
            if (saved != null) _context.Cache.AddObject(saved.id, saved, Region<T>());
            return saved;
        }

        private List<T> SendItems<T>(string path, string name, IEnumerable<object> items)
        {
            // Nulls are left out so that only set fields are sent; the whole array goes as a
            // single JSON form value.
            return GetList<T>(path, new NameValueCollection { { name, JsonConvert.SerializeObject(items, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }) } });
        }

        /// <summary>
        /// delete.php for tasks and notes: the ids the server reports deleted.
        /// </summary>
        private List<string> DeleteItems(string path, string name, string[] ids)
        {
            // Object elements give their id, and plain values are converted to a string; elements
            // that yield null are dropped.
            return JArray.Parse(Send(path, new NameValueCollection { { name, JsonConvert.SerializeObject(ids) } }))
                .Select(x => x.Type == JTokenType.Object ? (string)x["id"] : (string)x).Where(x => x != null).ToList();
        }

        #endregion

        #region tasks and notes

        /// <summary>
        /// Notes of a folder; -1 for every folder.
        /// </summary>
        public List<ToodleDoNote> GetNotes(int folderId)
        {
            // Only the first page of up to 1000 notes is requested; the folder filter compares
            // folder id strings locally.
            var notes = GetList<ToodleDoNote>("notes/get.php", new NameValueCollection { { "start", "0" }, { "num", "1000" } });
            return folderId == -1 ? notes : notes.Where(x => x.folder == folderId.ToString()).ToList();
        }

        public ToodleDoNote GetNoteById(int noteId, int folderId)
        {
            return GetNotes(folderId).FirstOrDefault(x => x.id == noteId.ToString());
        }

        /// <summary>
        /// Tasks of a folder, done or not; -1 for every folder.
        /// </summary>
        public List<ToodleDoTask> GetTasks(int folderId)
        {
            // Only one page of up to 1000 tasks, carrying the optional fields listed in
            // TaskFields, is requested; folder filtering happens locally.
            var tasks = GetList<ToodleDoTask>("tasks/get.php", new NameValueCollection { { "comp", "-1" }, { "fields", TaskFields }, { "start", "0" }, { "num", "1000" } });
            return folderId == -1 ? tasks : tasks.Where(x => x.folder == folderId.ToString()).ToList();
        }

        public ToodleDoTask GetTaskById(int taskId, int folderId)
        {
            // Fetches the whole list on every call; folderId narrows it before the id is matched.
            return GetTasks(folderId).FirstOrDefault(x => x.id == taskId.ToString());
        }

        public List<ToodleDoTask> InsertTask(ToodleDoTask[] tasks)
        {
            return SendItems<ToodleDoTask>("tasks/add.php", "tasks", tasks);
        }

        public List<ToodleDoNote> InsertNote(ToodleDoNote[] notes)
        {
            return SendItems<ToodleDoNote>("notes/add.php", "notes", notes);
        }

        public ToodleDoTask UpdateTask(ToodleDoTask task)
        {
            return UpdateTask(new[] { task }).FirstOrDefault();
        }

        public List<ToodleDoTask> UpdateTask(ToodleDoTask[] tasks)
        {
            var updated = SendItems<ToodleDoTask>("tasks/edit.php", "tasks", tasks);
            // The reply must hold exactly one item per task sent. A count mismatch throws rather
            // than returning a partial list, which the single-task overload relies on.
            if (updated.Count != tasks.Length) throw new IOException("The server's reply to the task edit is malformed.");
            return updated;
        }

        public List<ToodleDoNote> UpdateNote(ToodleDoNote[] notes)
        {
            var updated = SendItems<ToodleDoNote>("notes/edit.php", "notes", notes);
            if (updated.Count != notes.Length) throw new IOException("The server's reply to the note edit is malformed.");
            return updated;
        }

        public List<string> DeleteTask(string[] taskIds)
        {
            return DeleteItems("tasks/delete.php", "tasks", taskIds);
        }

        public bool DeleteTask(ToodleDoTask task)
        {
            // True only when the server lists this id among the deleted ones.
            return DeleteTask(new[] { task.id }).Contains(task.id);
        }

        public List<string> DeleteNote(string[] noteIds)
        {
            return DeleteItems("notes/delete.php", "notes", noteIds);
        }

        public bool DeleteNote(ToodleDoNote note)
        {
            return DeleteNote(new[] { note.id }).Contains(note.id);
        }

        #endregion

        #region folders, contexts, goals, locations

        public List<ToodleDoFolder> GetFolders(bool useCache) { return GetCached<ToodleDoFolder>(useCache); }
        public List<ToodleDoTaskContext> GetContexts(bool useCache) { return GetCached<ToodleDoTaskContext>(useCache); }
        public List<ToodleDoTaskGoal> GetGoals(bool useCache) { return GetCached<ToodleDoTaskGoal>(useCache); }
        public List<ToodleDoTaskLocation> GetLocations(bool useCache) { return GetCached<ToodleDoTaskLocation>(useCache); }

        /// <summary>
        /// Lookups read from the cache when it holds the type. Ids compare as strings, so 42
        /// matches "42".
        /// </summary>
        public ToodleDoFolder GetFolderById(int id) { return GetFolders(true).FirstOrDefault(x => x.id == id.ToString()); }
        public ToodleDoTaskContext GetContextById(int id) { return GetContexts(true).FirstOrDefault(x => x.id == id.ToString()); }
        public ToodleDoTaskGoal GetGoalById(int id) { return GetGoals(true).FirstOrDefault(x => x.id == id.ToString()); }
        public ToodleDoTaskLocation GetLocationById(int id) { return GetLocations(true).FirstOrDefault(x => x.id == id.ToString()); }

        /// <summary>
        /// Name lookups ignore case and return the first match when names repeat.
        /// </summary>
        public ToodleDoFolder GetFolderByName(string name) { return GetFolders(true).FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)); }
        public ToodleDoTaskContext GetContextByName(string name) { return GetContexts(true).FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)); }
        public ToodleDoTaskGoal GetGoalByName(string name) { return GetGoals(true).FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)); }
        public ToodleDoTaskLocation GetLocationByName(string name) { return GetLocations(true).FirstOrDefault(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase)); }

        public ToodleDoFolder InsertFolder(ToodleDoFolder folder) { return SaveCached("add", folder); }
        public ToodleDoTaskContext InsertContext(ToodleDoTaskContext context) { return SaveCached("add", context); }
        public ToodleDoTaskGoal InsertGoal(ToodleDoTaskGoal goal) { return SaveCached("add", goal); }
        public ToodleDoTaskLocation InsertLocation(ToodleDoTaskLocation location) { return SaveCached("add", location); }

        /// <summary>
        /// The edited folder as the server returns it, in a list; null when the edit failed.
        /// </summary>
        public List<ToodleDoFolder> UpdateFolder(ToodleDoFolder folder)
        {
            var saved = SaveCached("edit", folder);
            return saved == null ? null : new List<ToodleDoFolder> { saved };
        }

        public bool DeleteFolder(ToodleDoFolder folder)
        {
            var reply = JObject.Parse(Send("folders/delete.php", new NameValueCollection { { "id", folder.id } }));
            // The cache entry is removed whatever the reply says, even when the delete did not
            // succeed.
            _context.Cache.RemoveObject<ToodleDoFolder>(folder.id, Region<ToodleDoFolder>());
            // True only when the reply's deleted value equals this folder's id.
            return (string)reply["deleted"] == folder.id;
        }

        #endregion

        #region cache

        /// <summary>
        /// Reads the account's last-edit times and drops each cached list whose time changed since
        /// the last refresh.
        /// </summary>
        public void RefreshCache()
        {
            var account = JObject.Parse(Send("account/get.php", new NameValueCollection())).ToObject<ToodleDoAccountInfo>();
            // The previous account snapshot is kept under the key "account" in its own region;
            // when none is stored, every list region is dropped.
            var last = _context.Cache.GetObject<ToodleDoAccountInfo>("account", "#account");
            if (last == null || last.lastedit_folder != account.lastedit_folder) _context.Cache.RemoveAllObjects<ToodleDoFolder>(Region<ToodleDoFolder>());
            if (last == null || last.lastedit_context != account.lastedit_context) _context.Cache.RemoveAllObjects<ToodleDoTaskContext>(Region<ToodleDoTaskContext>());
            if (last == null || last.lastedit_goal != account.lastedit_goal) _context.Cache.RemoveAllObjects<ToodleDoTaskGoal>(Region<ToodleDoTaskGoal>());
            if (last == null || last.lastedit_location != account.lastedit_location) _context.Cache.RemoveAllObjects<ToodleDoTaskLocation>(Region<ToodleDoTaskLocation>());
            // Stored after the comparisons, so the next refresh compares against this reply.
            _context.Cache.AddObject("account", account, "#account");
        }

        public void ResetLocalCache()
        {
            // Clears every region, including the account snapshot, so the next RefreshCache drops
            // all lists.
            _context.Cache.ResetCache();
        }

        #endregion
    }
}
