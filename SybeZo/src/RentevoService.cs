/*
 * Wraps a remote sync web API that stores projects, tasks, notes, contexts, teams and user info,
 * and keeps an in-memory dictionary for each, keyed by the server hash. Any call that needs a
 * session key first runs Authenticate, which logs in with the credentials from the shared
 * RentevoContext and stores the key back on that context so later URLs carry it. Reads go through
 * GetObjects, which fetches JSON, converts it to XML and deserializes each node with
 * XmlSerializer. Writes go through ChangeObject, which posts JSON and deserializes the objects the
 * server sends back. Upserts and deletes only patch caches that are already loaded, and both
 * request paths share the proxy, timeout, keep-alive and Expect100Continue settings.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using Newtonsoft.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Web;
using System.Linq;

namespace SybeZo
{
    /// <summary>
    /// Nothing here is synchronized: the caches are plain dictionaries that are filled on first use
    /// and changed by every upsert or delete.
    /// </summary>
    public class RentevoService
    {
        #region Members

        private IWebProxy _proxy;
        /// <summary>
        /// The value is passed straight to HttpWebRequest.Timeout, where -1 means no timeout and
        /// positive values are milliseconds.
        /// </summary>
        private int _timeout = -1;
        private int _retry = 5;
        private bool _keepAlive = true;
        /// <summary>
        /// When false, every request turns off the 100-continue handshake on its ServicePoint; when
        /// true, the ServicePoint's existing setting is left alone.
        /// </summary>
        private bool _expect100Continue = false;
        /// <summary>
        /// This affects only getdata and process requests; login always uses the secure scheme.
        /// </summary>
        private bool _useSSL = false;
        /// <summary>
        /// Holds the app token, credentials and session key. Authenticate writes the key here, so
        /// every service that shares this context sees the new key.
        /// </summary>
        private RentevoContext _context;
        /// <summary>
        /// The five caches are keyed by each object's server hash and stay null until the matching
        /// Get method first runs; upserts only patch a cache that already exists.
        /// </summary>
        private Dictionary<string, RentevoNote> _noteCache;
        private Dictionary<string, RentevoTask> _taskCache;
        private Dictionary<string, RentevoProject> _projectCache;
        private Dictionary<string, RentevoTaskContext> _contextCache;
        private Dictionary<string, RentevoTeam> _teamCache;

        #region Public Properties

        /// <summary>
        /// Reads and writes go straight to the context and do not clear the stored key, so the
        /// existing session key stays in use until Authenticate replaces it.
        /// </summary>
        public NetworkCredential Credentials
        {
            get { return _context.Credentials; }
            set { _context.Credentials = value; }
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

        public bool UseSSL
        {
            get { return _useSSL; }
            set { _useSSL = value; }
        }

        #endregion

        #endregion

        public RentevoService(RentevoContext context)
        {
            _context = context;
        }

        #region Public Methods

        /// <summary>
        /// Builds "&lt;base&gt;/&lt;method&gt;/app_key-&lt;token&gt;", choosing the scheme from
        /// secure, and appends "/key-&lt;key&gt;" once a session key is set. For example, method
        /// "getdata" with token T and key K ends in "/getdata/app_key-T/key-K".
        /// </summary>
        public string GetRentevoURL(string method, bool secure)
        {
            string newUrl = "";

            if (secure)
                newUrl = "https://webapp.rentevo.com/sync2/" + method + "/app_key-" + _context.AppToken;
            else
                newUrl = "http://webapp.rentevo.com/sync2/" + method + "/app_key-" + _context.AppToken;

            if (_context.Key != "")
                newUrl += "/key-" + _context.Key;

            return (newUrl);
        }

        /// <returns>true for Rentevo valid credentials; throws InvalidCredentialsException for Rentevo invalid credentials</returns>
        public bool Authenticate()
        {
            // The user name is URL-encoded and the password is sent as the lowercase hex MD5 of
            // its ASCII bytes. This URL always uses the secure scheme, whatever UseSSL says.
            string url = string.Format(GetRentevoURL("login", true) + "/email-{0}/password-{1}",
                                              HttpUtility.UrlEncode(_context.Credentials.UserName), HashString(_context.Credentials.Password).ToLower());

            // authenticate is false because no key exists yet; passing true would see the empty
            // key, call Authenticate again and recurse.
            XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(GetResponseString(url, false), "Response");

            // A response with no key element sets the key to null, so the check below throws
            // instead of keeping an old key.
            if (xmlDoc.SelectSingleNode("//Response/key") != null)
                _context.Key = xmlDoc.SelectSingleNode("//Response/key").InnerText;
            else
                _context.Key = null;

            if (string.IsNullOrEmpty(_context.Key))
                throw new InvalidCredentialsException("Invalid credentials.");
            
            return true;
        }

        #region FIND and GET Methods

        /// <summary>
        /// Loads projects on first use, then scans the cached values with a case-sensitive,
        /// culture-aware comparison and returns the first match or null. If two projects share a
        /// name, the one returned depends on dictionary order.
        /// </summary>
        public RentevoProject GetProejctByName(string projectName)
        {
            if (this._projectCache == null)
                this.GetProjects();

            foreach (var item in _projectCache.Values)
            {
                if (string.Compare(item.name, projectName) == 0)
                    return item;
            }
            return null;
        }

        public RentevoProject GetProjectById(string projectId)
        {
            if (string.IsNullOrEmpty(projectId))
                return null;

            if (_projectCache == null)
                this.GetProjects();

            if (_projectCache.ContainsKey(projectId))
                return _projectCache[projectId];
            else
                return null;
        }

        /// <summary>
        /// A request is always sent, but its result fills the cache only while the cache is null.
        /// After that the fetched list is discarded and the cached values, including upserted
        /// items, are returned; for duplicate hashes the first object is kept.
        /// </summary>
        public List<RentevoProject> GetProjects()
        {
            List<RentevoProject> projects = this.GetObjects<RentevoProject>(RentevoObjectType.project);
            if (_projectCache == null)
            {
                _projectCache = new Dictionary<string, RentevoProject>();
                foreach (RentevoProject project in projects)
                {
                    if (!_projectCache.ContainsKey(project.hash))
                        _projectCache.Add(project.hash, project);
                }
            }
            return new List<RentevoProject>(_projectCache.Values);
        }

        /// <summary>
        /// Matches on an exact project hash, a case-insensitive title and an equal DueDate, and
        /// returns the first match in cache order or null.
        /// </summary>
        public RentevoTask FindTask(string title, string projectid, DateTime dueDate)
        {
            List<RentevoTask> tasks = null;
            // An empty cache counts as not loaded, so an account with no tasks requests the task
            // list again on every call.
            if (_taskCache == null || _taskCache.Count == 0)
                tasks = GetTasks();
            else
                tasks = new List<RentevoTask>(_taskCache.Values.ToArray());

            RentevoTask match = tasks.FirstOrDefault(task => task.project_hash == projectid
                                                            && string.Compare(task.name, title, ignoreCase: true) == 0
                                                            && task.DueDate == dueDate);

            return match;
        }

        public RentevoTask GetTask(string taskId)
        {
            if (_taskCache == null)
                GetTasks();

            if (this._taskCache.ContainsKey(taskId))
                return this._taskCache[taskId];
            else
                return null;
        }

        public List<RentevoTask> GetTasks()
        {
            return GetTasks(null);
        }

        /// <summary>
        /// The cache is built from two requests, open tasks and then done tasks, and a hash seen
        /// twice keeps its first copy. A null or empty projectid returns all cached tasks;
        /// otherwise only tasks whose project_hash equals it exactly are returned.
        /// </summary>
        public List<RentevoTask> GetTasks(string projectid)
        {
            // Includes done tasks.
            if (_taskCache == null || !_taskCache.Any())
            {
                List<RentevoTask> tasks = this.GetObjects<RentevoTask>(RentevoObjectType.task);
                _taskCache = new Dictionary<string, RentevoTask>();
                foreach (RentevoTask task in tasks)
                {
                    // If any one context reference has a null hash, the whole list is dropped, not
                    // just that entry.
                    if (task.contexts != null)
                    {
                        //sometimes rentevo sends a context ref with a null context hash - we should treat this as having no contexts
                        if (task.contexts.Any(x => x.context_hash == null))
                            task.contexts = null;
                    }
                    if (!_taskCache.ContainsKey(task.hash))
                        _taskCache.Add(task.hash, task);
                }
            }

            if (!string.IsNullOrEmpty(projectid))
            {
                // The list is new on every call, but the task objects in it are the cached
                // instances, so editing them changes the cache.
                var result = _taskCache.Where(x => x.Value.project_hash == projectid).Select(x => x.Value).ToList();
                return result;
            }
            else
                return _taskCache.Values.ToList();
        }

        /// <summary>
        /// A null or empty projectId matches notes in any project. Titles compare
        /// case-insensitively, and the first cached match wins.
        /// </summary>
        public RentevoNote FindNote(string title, string projectId)
        {
            List<RentevoNote> notes = null;
            if(_noteCache == null || !_noteCache.Any())
                notes = this.GetNotes();
            else
                notes = _noteCache.Values.ToList();

            return notes.FirstOrDefault(note => (note.project_hash == projectId || string.IsNullOrEmpty(projectId))
                    && string.Compare(note.name, title, ignoreCase:true) == 0);
        }

        public RentevoNote GetNote(string noteId)
        {
            if (_noteCache == null)
                GetNotes();

            if(this._noteCache != null && _noteCache.ContainsKey(noteId))
                return _noteCache[noteId];
            else
                return null;
        }

        /// <summary>
        /// Notes come from a single request, because GetObjects adds done items only for tasks; the
        /// caching and filtering rules match GetTasks.
        /// </summary>
        public List<RentevoNote> GetNotes(string projectid)
        {
            if (_noteCache == null || !_noteCache.Any())
            {
                List<RentevoNote> notes = this.GetObjects<RentevoNote>(RentevoObjectType.note);
                _noteCache = new Dictionary<string, RentevoNote>();
                foreach (RentevoNote note in notes)
                {
                    if(note.contexts != null)
                    {
                        //sometimes rentevo sends a context ref with a null context hash - we should treat this as having no contexts
                        if(note.contexts.Any(x => x.context_hash == null))
                            note.contexts = null;
                    }

                    if (!_noteCache.ContainsKey(note.hash))
                        _noteCache.Add(note.hash, note);
                }
            }

            if (!string.IsNullOrEmpty(projectid))
            {
                var result = _noteCache.Where(x => x.Value.project_hash == projectid).Select(x => x.Value).ToList();
                return result;
            }
            else
                return _noteCache.Values.ToList();

        }

        public List<RentevoNote> GetNotes()
        {
            return GetNotes(null);
        }

        /// <summary>
        /// Every call sends a request through GetContexts. Both names are trimmed and compared
        /// ignoring case, so " Home" matches "home".
        /// </summary>
        public RentevoTaskContext GetContextByName(string contextName)
        {
            if (string.IsNullOrEmpty(contextName))
                return null;

            foreach (RentevoTaskContext item in GetContexts())
            {
                if (string.Compare(item.name.Trim(), contextName.Trim(), ignoreCase: true) == 0)
                    return item;
            }
                return null;
        }

        public RentevoTaskContext GetContextById(string contextId)
        {
            if (string.IsNullOrEmpty(contextId))
                return null;

            // This call fills the cache when needed and also sends a request every time.
            this.GetContexts();

            if (_contextCache.ContainsKey(contextId))
                return _contextCache[contextId];
            else
                return null;
        }

        /// <summary>
        /// As with GetProjects, later calls still fetch but return the cache. Add has no duplicate
        /// check, so two contexts with the same hash throw ArgumentException partway through and
        /// leave _contextCache non-null but partial.
        /// </summary>
        public List<RentevoTaskContext> GetContexts()
        {
            List<RentevoTaskContext> context = this.GetObjects<RentevoTaskContext>(RentevoObjectType.context);
            if (_contextCache == null)
            {
                _contextCache = new Dictionary<string, RentevoTaskContext>();
                foreach (RentevoTaskContext item in context)
                    _contextCache.Add(item.hash, item);
            }

            return new List<RentevoTaskContext>(_contextCache.Values);
        }

        public RentevoUserInfo GetUserinfo()
        {
            // Takes the first deserialized node. If no node has a hash element the list is empty,
            // and indexing throws ArgumentOutOfRangeException.
            RentevoUserInfo ret = this.GetObjects<RentevoUserInfo>(RentevoObjectType.userinfo)[0];
            return ret;
        }

        public List<RentevoTeam> GetTeams()
        {
            List<RentevoTeam> teams = this.GetObjects<RentevoTeam>(RentevoObjectType.team);
            if (_teamCache == null)
            {
                _teamCache = new Dictionary<string, RentevoTeam>();
                // Duplicate hashes behave as in GetContexts.
                foreach (RentevoTeam item in teams)
                    _teamCache.Add(item.hash, item);
            }
            return new List<RentevoTeam>(_teamCache.Values);
        }

        #endregion

        #region UPSERT and DELETE methods

        public RentevoTask UpsertTask(RentevoTask task)
        {
            // An empty next_sort becomes null, so the serializer, which ignores nulls, leaves the
            // field out of the posted JSON instead of sending an empty string.
            if (string.IsNullOrEmpty(task.next_sort))
                task.next_sort = null;

            List<RentevoTask> returned = this.ChangeObject<RentevoTask>(RentevoObjectType.task, task);
            foreach (var item in returned)
            {
                // A returned item without a hash aborts the call with an exception; items earlier
                // in the list have already been written to the cache by then.
                if (item == null || string.IsNullOrEmpty(item.hash))
                    throw new Exception("Operation failed.");

                if (this._taskCache != null)
                {
                    if (this._taskCache.ContainsKey(item.hash))
                        this._taskCache[item.hash] = item;
                    else
                        this._taskCache.Add(item.hash, item);
                }
            }

            // Among returned items whose name equals the input name exactly, picks the one with
            // the greatest ts, or null if none matches. For example, two returned "Call" items
            // with ts 5 and 9 yield the ts 9 item.
            var thetask = returned.Where(z => z.name == task.name).OrderByDescending(x => x.ts).FirstOrDefault();
            return thetask;
        }

        public RentevoNote UpsertNote(RentevoNote note)
        {
            // Only notes need a title here; tasks, projects, contexts and teams are sent without
            // this check.
            if (string.IsNullOrEmpty(note.name))
                throw new Exception("No title.");

            List<RentevoNote> returned = this.ChangeObject<RentevoNote>(RentevoObjectType.note, note);
            foreach (var item in returned)
            {
                // Returned notes get no hash check, so while the cache is loaded a null hash makes
                // ContainsKey throw ArgumentNullException.
                if (this._noteCache != null)
                {
                    if (this._noteCache.ContainsKey(item.hash))
                        this._noteCache[item.hash] = item;
                    else
                        this._noteCache.Add(item.hash, item);
                }
            }

            var thenote = returned.Where(z => z.name == note.name).OrderByDescending(x => x.ts).FirstOrDefault();
            return thenote;
        }

        /// <summary>
        /// Uses the same cache and return rules as UpsertNote, without the title check.
        /// </summary>
        public RentevoProject UpsertProject(RentevoProject project)
        {
            List<RentevoProject> returned = this.ChangeObject<RentevoProject>(RentevoObjectType.project, project);
            foreach (var item in returned)
            {
                if (this._projectCache != null)
                {
                    if (this._projectCache.ContainsKey(item.hash))
                        this._projectCache[item.hash] = item;
                    else
                        this._projectCache.Add(item.hash, item);
                }
            }

            var theproject = returned.Where(z => z.name == project.name).OrderByDescending(x => x.ts).FirstOrDefault();
            return theproject;
        }

        public RentevoTaskContext UpsertContext(RentevoTaskContext context)
        {
            List<RentevoTaskContext> returned = this.ChangeObject<RentevoTaskContext>(RentevoObjectType.context, context);
            foreach (var item in returned)
            {
                if (this._contextCache != null)
                {
                    if (this._contextCache.ContainsKey(item.hash))
                        this._contextCache[item.hash] = item;
                    else
                        this._contextCache.Add(item.hash, item);
                }
            }

            var thecontext = returned.Where(z => z.name == context.name).OrderByDescending(x => x.ts).FirstOrDefault();
            return thecontext;
        }

        public RentevoTeam UpsertTeam(RentevoTeam team)
        {
            List<RentevoTeam> returned = this.ChangeObject<RentevoTeam>(RentevoObjectType.team, team);
            foreach (var item in returned)
            {
                if (this._teamCache != null)
                {
                    if (this._teamCache.ContainsKey(item.hash))
                        this._teamCache[item.hash] = item;
                    else
                        this._teamCache.Add(item.hash, item);
                }
            }
            // Returns the last returned team instead of matching by name.
            return returned.LastOrDefault();
        }

        /// <summary>
        /// Deletion is an update sent with flag "deleted". The caller's object is changed in place,
        /// and the server's copy is returned, or null if nothing came back.
        /// </summary>
        public RentevoTask DeleteTask(RentevoTask task)
        {
            task.flag = "deleted";
            List<RentevoTask> returned = this.ChangeObject<RentevoTask>(RentevoObjectType.task, task);
            foreach (var item in returned)
            {
                // Entries leave the cache only if it is loaded; a cache that is not yet loaded is
                // filled later from the server.
                if (this._taskCache != null && this._taskCache.ContainsKey(item.hash))
                        this._taskCache.Remove(item.hash);
            }

            task = returned.LastOrDefault();
            return task;
        }

        public RentevoNote DeleteNote(RentevoNote note)
        {
            note.flag = "deleted";
            List<RentevoNote> returned = this.ChangeObject<RentevoNote>(RentevoObjectType.note, note);
            foreach (var item in returned)
            {
                // The input note's hash is removed whenever any returned hash is present in the
                // cache.
                if (this._noteCache != null && this._noteCache.ContainsKey(item.hash))
                    this._noteCache.Remove(note.hash);
            }

            note = returned.LastOrDefault();
            return note;
        }

        #endregion

        #endregion

        #region Private Methods

        #region Rentevo WedAPI Related Methods

        /// <summary>
        /// Enum member names are the wire names: they form the what- URL segment, the JSON wrapper
        /// key and the XPath element names, so renaming a member changes all three.
        /// </summary>
        private string ToString(RentevoObjectType type)
        {
            return type.ToString();
        }

        /// <summary>
        /// Tasks are fetched twice, first without and then with showdone-1, and the two lists are
        /// joined in that order; every other type uses one request.
        /// </summary>
        private List<T> GetObjects<T>(RentevoObjectType objectType)
        {
            List<T> result = new List<T>();
            result.AddRange(GetObjects<T>(objectType, false));
            if(objectType == RentevoObjectType.task)
                result.AddRange(GetObjects<T>(objectType, true));
            return result;
        }

        private List<T> GetObjects<T>(RentevoObjectType objectType, bool showDone)
        {
            if (string.IsNullOrEmpty(_context.Key))
                Authenticate();

            // For example, a task request with showDone ends in
            // "/getdata/app_key-T/key-K/what-task/showdone-1".
            string url = string.Format(GetRentevoURL("getdata", _useSSL) + "/what-" + ToString(objectType) + (showDone ? "/showdone-1" : ""));

            string response = GetResponseString(url, true);
            XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(response, "Response");
            // An error element directly under Response becomes an exception carrying its text.
            if (xmlDoc.SelectSingleNode("//Response/error") != null)
                throw new Exception(xmlDoc.SelectSingleNode("//Response/error").InnerText);

            // Searches the whole document, at any depth, for elements named after the type. Nodes
            // without a hash child are skipped, so they never reach XmlSerializer.
            XmlNodeList nodes = xmlDoc.SelectNodes("//" + ToString(objectType));
            List<T> objectlist = new List<T>();
            foreach (XmlNode node in nodes)
            {
                if (node.SelectSingleNode("hash") != null)
                {
                    XmlNodeReader reader = new XmlNodeReader(node);
                    XmlSerializer mySerializer = new XmlSerializer(typeof(T));
                    objectlist.Add((T)mySerializer.Deserialize(reader));
                }
            }

            return objectlist;
        }

        /// <summary>
        /// Call api/process.  type is project / note / task etc...  
        /// </summary>
        /// <returns>new objects created (usually just one)</returns>
        private List<T> ChangeObject<T>(RentevoObjectType type, T newObject)
        {
            if (string.IsNullOrEmpty(_context.Key))
                Authenticate();

            JsonSerializerSettings serializerSettings = new JsonSerializerSettings();
            // Null properties are left out of the JSON, so unset fields are not sent as explicit
            // nulls.
            serializerSettings.NullValueHandling = NullValueHandling.Ignore;
            string jsonObject = JsonConvert.SerializeObject(newObject, Newtonsoft.Json.Formatting.None, serializerSettings);
            // Wraps the single object in an array under the type name, for example
            // {"task":[{...}]}.
            jsonObject = "{\"" + ToString(type) + "\":[" + jsonObject + "]}";

            string url = GetRentevoURL("process", _useSSL);
            
            string response = GetResponseString(url, jsonObject,true);
            if (response == null)
                throw new Exception("Request failed.");

            XmlDocument xmlDoc = JsonConvert.DeserializeXmlNode(response, "Response");
            if(xmlDoc == null)
                throw new Exception("Failed to parse response.");

            // Takes the first element named after the type anywhere in the response; each of its
            // child elements becomes one returned object.
            XmlNode returnNode = xmlDoc.SelectSingleNode("//" + ToString(type));

            if (returnNode == null || returnNode.ChildNodes.Count == 0)
                throw new Exception("Response missing expeced object type.");
            
            // The flag search covers the whole response, so any element named flag with the value
            // "error" fails the entire call. The exception uses the first message element's text
            // when there is one.
            XmlNode errorCheckNode = xmlDoc.SelectSingleNode("//flag");
            if (errorCheckNode != null && errorCheckNode.InnerText == "error")
            {
                XmlNode errorNode = xmlDoc.SelectSingleNode("//message");
                if (errorNode != null)
                    throw new Exception(errorNode.InnerText);
                else
                    throw new Exception("Request failed.");
            }

            List<T> objectlist = new List<T>();
            foreach (XmlElement childNode in returnNode.ChildNodes)
            {
                // Each child's content is copied into a new element named after the type, so the
                // serializer reads an element of the same name as in GetObjects.
                XmlElement node = xmlDoc.CreateElement(ToString(type));
                node.InnerXml = childNode.InnerXml;
                XmlNodeReader reader = new XmlNodeReader(node);
                XmlSerializer mySerializer = new XmlSerializer(typeof(T));
                objectlist.Add((T)mySerializer.Deserialize(reader));
            }
            return objectlist;
        }

        #endregion

        #region Actual HTTP reuqests

        /// <summary>
        /// Issues a GET and returns the body as text. GetResponse already raises WebException for
        /// error statuses; the status check also rejects any other status that is not 200.
        /// </summary>
        public string GetResponseString(string url, bool authenticate)
        {
            if (authenticate && string.IsNullOrEmpty(_context.Key))
                Authenticate();

            HttpWebRequest request = null;
            
            request = (HttpWebRequest)WebRequest.Create(url);
            // A new CookieContainer per request means no cookies carry between calls; the session
            // travels only in the URL key.
            request.CookieContainer = new CookieContainer();
            request.KeepAlive = _keepAlive;
            request.Timeout = _timeout;
            request.Proxy = _proxy;
            // ServicePoint is shared by requests to the same host, so this also changes other
            // requests the process makes to that host.
            if (!_expect100Continue)
                request.ServicePoint.Expect100Continue = false;

            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            if (response == null)
                throw new NullReferenceException();

            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception(response.StatusDescription);

            using (Stream dataStream = response.GetResponseStream())
            using (StreamReader reader = new StreamReader(dataStream))
                return reader.ReadToEnd();
        }

        /// <summary>
        /// Uses the same request setup as the GET overload, then adds a POST body; ChangeObject
        /// sends its JSON through here.
        /// </summary>
        private string GetResponseString(string url, string poststring, bool authenticate)
        {
            if (authenticate && string.IsNullOrEmpty(_context.Key))
                Authenticate();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.CookieContainer = new CookieContainer();
            request.KeepAlive = _keepAlive;
            request.Timeout = _timeout;
            request.Proxy = _proxy;
            if (!_expect100Continue)
                request.ServicePoint.Expect100Continue = false;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";

            // Add the Poststring to the request.
            byte[] postBytes = Encoding.UTF8.GetBytes(poststring);
            // ContentLength must be the UTF-8 byte count, not the character count: "é" is one
            // character but two bytes.
            request.ContentLength = postBytes.Length;
            Stream requestStream = request.GetRequestStream();
            requestStream.Write(postBytes, 0, postBytes.Length);
            // The body must be fully written and the stream closed before GetResponse completes
            // the request.
            requestStream.Close();

            HttpWebResponse response = request.GetResponse() as HttpWebResponse;
            if (response == null)
                throw new NullReferenceException();

            if (response.StatusCode != HttpStatusCode.OK)
                throw new Exception(response.StatusDescription);

            string html = null;
            using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                html = reader.ReadToEnd();

            return html;
        }

        #endregion

        /// <summary>
        /// Only the member names are used, through ToString; the numeric values play no part.
        /// </summary>
        private enum RentevoObjectType { project = 0, task = 1, note = 2, context = 3, userinfo = 4, team = 5 };

        #region Helper Methods

        /// <summary>
        /// Returns the 32-character lowercase hex MD5 of the ASCII bytes of source; a null source
        /// makes GetBytes throw.
        /// </summary>
        private string HashString(string source)
        {
            MD5 md5 = new MD5CryptoServiceProvider();

            byte[] bs = Encoding.ASCII.GetBytes(source);
            bs = md5.ComputeHash(bs);

            return BytesToHex(bs);
        }

        private static string BytesToHex(byte[] bytes)
        {
            // The capacity is only a starting size: the output is twice the byte count, and the
            // builder grows as needed.
            StringBuilder sb = new StringBuilder(bytes.Length);

            for (int x=0; x<bytes.Length; x++)
            {
                // "x2" gives two lowercase digits with a leading zero, so byte 10 becomes "0a" and
                // every byte adds exactly two characters.
                sb.Append(bytes[x].ToString("x2"));
            }

            return sb.ToString();
        }

        #endregion
        #endregion
    }
}
