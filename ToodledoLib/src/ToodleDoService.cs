using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Xml.Serialization;
using ObjectCache;
using Newtonsoft.Json;

namespace ToodledoLib
{
    /// <summary>
    /// Class to allow access to the Toodledo CI or client.
    /// Issues<br />
    /// <list type="">
    /// <listitem>Some properties opf tasks are ignored to simplify this client. e.g. 'meta' is not implemented.</listitem>
    /// <listitem>Get() will throw an exception if there is an error. You need to handle it.</listitem>
    /// </list>
    ///
    ///
    /// </summary>
    public class ToodleDoService
    {
        private ToodleDoContext _context;
        /// <summary>
        /// Every public member forwards to this client. The service keeps no state of its own for
        /// requests.
        /// </summary>
        private ToodleDoClient _client;
        private string _tokenPath;

        /// <summary>
        /// Proxy, Retry, Timeout, Expect100Continue and KeepAlive are stored only on the client, so
        /// each read returns the client's current value.
        /// </summary>
        public IWebProxy Proxy { get { return this._client.Proxy; } set { this._client.Proxy = value; } }

        public int Retry { get { return this._client.Retry; } set { this._client.Retry = value; } }

        public int Timeout { get { return this._client.Timeout; } set { this._client.Timeout = value; } }

        public bool Expect100Continue { get { return this._client.Expect100Continue; } set { this._client.Expect100Continue = value; } }

        public bool KeepAlive { get { return this._client.KeepAlive; } set { this._client.KeepAlive = value; } }

        /// <summary>
        /// Create the ToodleDoService object and connect it to your Toodledo File.
        /// </summary>
        /// <param name="tokenPath">The path to your Toodledo File.<br />
        /// The File is broken into three lines. As a result, the file path determines your ToodleDo account.<br />
        /// Line 1 - The AccessToken is read from this line (the first line) of the File.<br />
        /// Line 2 - This line (the second line) of the File isn't used by the client. Its an expiry information<br />
        /// Line 3 - The Application ID from your Toodledo Subscription plan is read from this line (the third line) of the File.
        /// </param>
        /// <param name="context">The ToodleDoContext to return to cache queries to Toodledo</param>
        /// <param name="authMode">The Authenticator to use for Authentication. Normally you want InternetExplorer. Set to native if you don't want to use IE. </param>
        public ToodleDoService(string tokenPath, ToodleDoContext context, AuthMode authMode = AuthMode.InternetExplorer)
        {
            // The client is built and given an authenticator before Cache is checked. When Cache
            // is missing, the exception below abandons that client along with this service.
            _client = new ToodleDoClient(tokenPath, context);
            // Allow the user of the library to use a different authorisation mechanism if they desire
            if (authMode == AuthMode.Native) _client.Authenticator = new NativeServiceCodeReceiver();
            else _client.Authenticator = new ToodleDoAuthWindow();
            // If the client constructor accepts a null context, reading context.Cache here throws
            // NullReferenceException instead of this message.
            if (context.Cache == null) throw new Exception("Context missing cache specification.");
            _tokenPath = tokenPath;
            _context = context;
        }

        /// <summary>
        /// Get all notes.
        /// </summary>
        /// <returns>List of Notes</returns>
        public List<ToodleDoNote> GetNotes()
        {
            // -1 is passed as the folder id to ask for notes from every folder. GetTasks() uses
            // the same value for tasks.
            return _client.GetNotes(-1);
        }

        /// <summary>
        /// Get the notes in a folder.
        /// </summary>
        /// <param name="folderId">ID of the folder you want to get.</param>
        /// <returns></returns>
        public List<ToodleDoNote> GetNotes(int folderId)
        {
            return _client.GetNotes(folderId);
        }


        public List<ToodleDoTask> GetTasks()
        {
            // -1 requests tasks from every folder, matching GetNotes().
            return GetTasks(-1);
        }

        /// <summary>
        /// Get Note By its ID.
        /// </summary>
        /// <param name="noteId">ToodleDo ID of the note.</param>
        /// <param name="folderId">ToodleDo ID of the folder.</param>
        /// <returns>ToodleDo note, null if note not found</returns>
        public ToodleDoNote GetNoteByID(int noteId, int folderId)
        {
            return _client.GetNoteById(noteId, folderId);
        }

        /// <summary>
        /// Get Task By its ID.
        /// </summary>
        /// <param name="taskId">ToodleDo ID of the task.</param>
        /// <param name="folderId">ToodleDo ID of the folder.</param>
        /// <returns>ToodleDo task</returns>
        public ToodleDoTask GetTaskByID(int taskId, int folderId)
        {
            return _client.GetTaskById(taskId, folderId);
        }

        /// <summary>
        /// Calls the Toodledo API getTasks method and returns the result.
        /// </summary>
        /// <returns>A collection of tasks</returns>
        public List<ToodleDoTask> GetTasks(int folderId)
        {
            return _client.GetTasks(folderId); ;
        }

        /// <summary>
        /// Get a list of the folders you have in Toodledo.
        /// </summary>
        /// <returns>List of ToodleDoFolders</returns>
        public List<ToodleDoFolder> GetFolders()
        {
            // GetGoals, GetLocations and GetContexts pass the same true argument to their client
            // calls.
            return _client.GetFolders(true);
        }

        /// <summary>
        /// Delete a task from ToodleDo, specified by its ID
        /// </summary>
        /// <param name="taskIds">The task to delete.</param>
        /// <returns></returns>
        public List<string> DeleteTask(string[] taskIds)
        {
            // The array form returns a list of strings, while the single-task overload returns
            // only a bool.
            return _client.DeleteTask(taskIds);
        }

        /// <summary>
        /// Delete a task from ToodleDo, specified by its ID
        /// </summary>
        /// <param name="task">The task to delete.</param>
        /// <returns></returns>
        public bool DeleteTask(ToodleDoTask task)
        {
            return _client.DeleteTask(task);
        }

        public bool DeleteNote(ToodleDoNote note)
        {
            return _client.DeleteNote(note);
        }

        /// <summary>
        /// Delete a note from ToodleDo, specified by its ID.
        /// </summary>
        /// <param name="noteIds">Array of note ID's to delete from ToodleDo.</param>
        /// <returns></returns>
        public List<string> DeleteNote(string[] noteIds)
        {
            return _client.DeleteNote(noteIds);
        }

        /// <summary>
        /// Add up to 50 tasks at once. The server will reject any more than 50.
        /// </summary>
        /// <param name="taskList">An array of ToodleDoTask objects to add.</param>
        /// <returns></returns>
        public List<ToodleDoTask> InsertTask(ToodleDoTask[] taskList)
        {
            // The 50-item limit is not checked here; the whole array goes to the client unchanged.
            return _client.InsertTask(taskList);
        }

        /// <summary>
        /// Add up to 50 notes at once. The server will reject any more than 50.
        /// </summary>
        /// <param name="noteList">An array of ToodleDoTask objects to add.</param>
        /// <returns>newly inserted tasks, with their server assigned ID</returns>
        public List<ToodleDoNote> InsertNote(ToodleDoNote[] noteList)
        {
            // As with InsertTask, no count check is made before the array is handed on.
            return _client.InsertNote(noteList);
        }

        /// <summary>
        /// Edit a task. The task ID must already exist in the ToodleDo service.<br />
        /// This function will take all fields that are populated in the task and update them in the database.
        /// You can set anything to empty and it will be erased, except fields that cannot be empty in ToodleDo. These include:title,length,timer, and timeron
        /// </summary>
        /// <remarks>
        /// This function allows empty strings to be set in some fields. ToodleDo tolerates empty for the following fields:<br />
        /// tags, context,location, startDate, duedate, duetime, starttime, note, remind, and repeat
        /// </remarks>
        /// <exception cref="System.IO.IOException">Thrown if the data returned from edit is malformed.</exception>
        /// <param name="taskList">Task to edit. Task ID must be valid and task must already exist for it to work correctly.</param>
        /// <returns></returns>
        public ToodleDoTask UpdateTask(ToodleDoTask taskList)
        {
            return _client.UpdateTask(taskList);
        }

        /// <summary>
        /// Edit up to 50 tasks at once. Server will reject more than 50 tasks.
        /// </summary>
        /// <remarks>
        /// This function allows empty strings to be set in some fields. ToodleDo tolerates empty for the following fields:<br />
        /// tags, context,location, startDate, duedate, duetime, starttime, note, remind, and repeat
        /// </remarks>
        /// <exception cref="System.IO.IOException">Thrown if data returned from edit is malformed.</exception>
        /// <param name="taskList">An array of tasks to edit. The IDs must already exist.</param>
        /// <returns>An array of tasks containing you edited tasks.</returns>
        public List<ToodleDoTask> UpdateTask(ToodleDoTask[] taskList)
        {
            // The 50-task limit is left to the server; the array is passed on whole.
            return _client.UpdateTask(taskList);
        }

        /// <summary>
        /// Edit up to 50 notes at once. Server will reject more than 50 notes.
        /// </summary>
        /// <exception cref="System.IO.IOException">Thrown if data returned from edit is malformed.</exception>
        /// <param name="noteList">An array of tasks to edit. The IDs must already exist.</param>
        /// <returns>An array of tasks containing you edited tasks.</returns>
        public List<ToodleDoNote> UpdateNote(ToodleDoNote[] noteList)
        {
            return _client.UpdateNote(noteList);
        }

        /// <summary>
        /// Edit a folder. The folder must already exist.
        /// </summary>
        /// <param name="folder">The folder to edit. The ID must be valid.</param>
        /// <returns>The edited list posted to you from the server, or null if there was an error.</returns>
        public List<ToodleDoFolder> UpdateFolder(ToodleDoFolder folder)
        {

            return _client.UpdateFolder(folder);
        }

        /// <summary>
        /// Delete the specified folder on your ToodleDo account.
        /// </summary>
        /// <param name="folder">The folder to delete. Must have a valid ID.</param>
        /// <returns></returns>
        public bool DeleteFolder(ToodleDoFolder folder)
        {

            return _client.DeleteFolder(folder);
        }

        /// <summary>
        /// Get the folder that has the desired ID.
        /// </summary>
        /// <param name="folderId">ID of the folder to get.</param>
        /// <returns>ToodleDoFolder object if successful, null if folder doesn't exist or failed.</returns>
        public ToodleDoFolder GetFolderById(int folderId)
        {
            return _client.GetFolderById(folderId);
        }

        /// <summary>
        /// Add a folder to Toodledo.
        /// </summary>
        /// <param name="folder">Folder to add.</param>
        /// <returns>The ToodleDoFolder new created list returned from the server.</returns>
        public ToodleDoFolder InsertFolder(ToodleDoFolder folder)
        {
            return _client.InsertFolder(folder);
        }

        /// <summary>
        /// Get the folder matching a Name.
        /// </summary>
        /// <param name="folderName">Name of the folder to get.</param>
        /// <returns>ToodleDoFolder if successful, null if folder doesn't exist or the query failed. </returns>
        public ToodleDoFolder GetFolderByName(string folderName)
        {
            // Names longer than 64 characters are cut to their first 64 before the lookup. A
            // 70-character name therefore matches a folder named with its first 64 characters. A
            // null name throws on Length.
            if (folderName.Length > 64) folderName = folderName.Substring(0, 64);
            return _client.GetFolderByName(folderName);
        }

        /// <summary>
        /// Gets the goal objects associated with this account.
        /// </summary>
        /// <returns>Goals</returns>
        public List<ToodleDoTaskGoal> GetGoals()
        {
            return _client.GetGoals(true);
        }

        /// <summary>
        /// Get a goal matching a Id.
        /// </summary>
        /// <param name="goalId">Id of the goal to get.</param>
        /// <returns>ToodleDoGoal if successful, null if goal doesn't exist or the query failed. </returns>
        public ToodleDoTaskGoal GetGoalById(int goalId)
        {
            return _client.GetGoalById(goalId);
        }

        /// <summary>
        /// Gets the location objects associated with this account.
        /// </summary>
        /// <returns>List of locations</returns>
        public List<ToodleDoTaskLocation> GetLocations()
        {
            return _client.GetLocations(true);
        }

        /// <summary>
        /// Get a location matching a ID.
        /// </summary>
        /// <param name="locationId">Name of the location to get.</param>
        /// <returns>ToodleDoTaskLocation if successful, null if location doesn't exist or the query failed.</returns>
        public ToodleDoTaskLocation GetLocationById(int locationId)
        {
            return _client.GetLocationById(locationId);
        }

        /// <summary>
        /// Get a location matching a Name.
        /// </summary>
        /// <param name="locationName">Name of the location to get.</param>
        /// <returns>ToodleDoTaskLocation if successful, null if location doesn't exist or the query failed.</returns>
        public ToodleDoTaskLocation GetLocationByName(string locationName)
        {
            // Same 64-character cut as GetFolderByName. A null name throws NullReferenceException
            // before the client is called.
            if (locationName.Length > 64) locationName = locationName.Substring(0, 64);
            return _client.GetLocationByName(locationName);
        }

        /// <summary>
        /// Insert a new Task Location
        /// </summary>
        /// <param name="location">The ToodleDoTaskLocation to create</param>
        /// <returns>The new ToodleDoTaskLocation object as it is stored</returns>
        /// <exception cref="System.IO.IOException">Error.</exception>
        public ToodleDoTaskLocation InsertLocation(ToodleDoTaskLocation location)
        {
            return _client.InsertLocation(location);
        }


        /// <summary>
        /// Get the context, specified by ID.
        /// </summary>
        /// <param name="contextId">Context ID.</param>
        /// <returns>Context</returns>
        public ToodleDoTaskContext GetContextById(int contextId)
        {
            return _client.GetContextById(contextId);
        }

        /// <summary>
        /// Get a context, specified by name.
        /// </summary>
        /// <param name="contextName">Context name.</param>
        /// <returns>ToodleDoTaskContext, or null if no context matches name.</returns>
        public ToodleDoTaskContext GetContextByName(string contextName)
        {
            // Same 64-character cut as the folder and location lookups. A null name throws on
            // Length.
            if (contextName.Length > 64)
                contextName = contextName.Substring(0, 64);
            return _client.GetContextByName(contextName);
        }

        /// <summary>
        /// Gets the context objects associated with this account.
        /// </summary>
        /// <returns>List of contexts</returns>
        public List<ToodleDoTaskContext> GetContexts()
        {
            return _client.GetContexts(true);
        }

        /// <summary>
        /// Insert a new Task Context
        /// </summary>
        /// <param name="context">The ToodleDoTaskContext to create</param>
        /// <returns>The new ToodleDoTaskContext object as it is stored</returns>
        /// <exception cref="System.IO.IOException">Error.</exception>
        public ToodleDoTaskContext InsertContext(ToodleDoTaskContext context)
        {
            return _client.InsertContext(context);
        }

        /// <summary>
        /// Get a goal matching a Name.
        /// </summary>
        /// <param name="goalName">Name of the goal to get.</param>
        /// <returns>ToodleDoGoal if successful, null if goal doesn't exist or the query failed.</returns>
        public ToodleDoTaskGoal GetGoalByName(string goalName)
        {
            // Goal names are passed on as given, without the 64-character cut used for folders,
            // locations and contexts.
            return _client.GetGoalByName(goalName);
        }

        /// <summary>
        /// Insert a new Task Goal
        /// </summary>
        /// <param name="goal">The ToodleDoTaskGoal to create</param>
        /// <returns>The new ToodleDoTaskGoal object as it is stored</returns>
        /// <exception cref="System.IO.IOException">Error.</exception>
        public ToodleDoTaskGoal InsertGoal(ToodleDoTaskGoal goal)
        {
            return _client.InsertGoal(goal);
        }

        /// <summary>
        /// Force the library to get a new copy of the information from the database.
        /// </summary>
        public void RefreshCache()
        {
            // GetAuthorization runs before RefreshCache on every refresh, so the refresh always
            // goes through the same step as Authorize(). Swapping the two calls would refresh
            // before that step.
            _client.GetAuthorization();
            _client.RefreshCache();
        }

        /// <summary>
        /// Clear out all the local caches inside the system IO state tracking
        /// </summary>
        public void ResetLocalCache()
        {
            // Unlike RefreshCache, this makes no authorization call first.
            _client.ResetLocalCache();
        }

        /// <summary>
        /// Authorize the library, if it is not already authorized.
        /// Authorization information is stored in three lines in a text file.<br />
        /// The file path determines your ToodleDo account.<br />
        /// Line 1 - The AccessToken is read from this line (the first line). AccessToken is PreferencesKey generated from server.<br />
        /// Line 2 - The name of the database file name.<br />
        /// Line 3 - The Application ID from your Toodledo Subscription plan is provided.<br />
        /// </summary>
        public void Authorize()
        {
            // This is the same call RefreshCache makes before refreshing.
            _client.GetAuthorization();
        }

        public void Unauthorize()
        {
            // The token is cleared through the client. IsAuthorized then reports whatever the
            // client finds afterwards.
            _client.ResetToken();
        }

        /// <summary>
        /// Does the Tokenfile exist and contain data?
        /// </summary>
        /// <returns></returns>
        public bool IsAuthorized()
        {
            return _client.IsAuthorized();
        }
    }
}
