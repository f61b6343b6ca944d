/*
 * Wraps the Google Tasks API behind a JSON object cache. Initialize runs the OAuth installed-app
 * flow, keeps tokens in a FileDataStore under "<user>@Google.Api.Tasks", and builds the client
 * initializer that every later server call reuses. Reads (GetTaskLists, GetTasks, GetTask) are
 * served from the cache, which RefreshCache fills; writes go to the server first and then store
 * the server's copy in the cache. Tasks are grouped in the cache by list id, and the class keeps
 * that list id in each Task's Parent field. Batch writes are sent in chunks of 25 requests.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Http;
using Google.Apis.Requests;
using Google.Apis.Services;
using Google.Apis.Tasks.v1;
using Google.Apis.Tasks.v1.Data;
using Google.Apis.Util.Store;
using Newtonsoft.Json;
using ObjectCache;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;

namespace GoogleLib.Service
{

	public class TaskService : IDisposable
	{
		/// <summary>
		/// Passed to the code receiver inside Initialize, so it must be set before Initialize to
		/// take effect.
		/// </summary>
		public AuthMode AuthMode { get; set; } = AuthMode.InternetExplorer;
		/// <summary>
		/// Stays null until Initialize completes authorization; every TasksService built here is
		/// created from it.
		/// </summary>
		private BaseClientService.Initializer _authenticator;
		private JsonObjectCache _cache;
		private string _userName;
		private FileDataStore _dataStore;
		private string _userNameKey;

		#region Utilities

		public void ResetCache()
		{
			_cache.ResetCache();
		}

		/// <summary>
		/// Deletes the cache directory and everything beneath it, and does nothing if the directory
		/// is absent.
		/// </summary>
		public void FlushCache()
		{
			if (Directory.Exists(_cache.CacheDir))
			{
				Directory.Delete(_cache.CacheDir, true);
			}
		}

		/// <summary>
		/// Null or empty input yields DateTime.MinValue; anything else goes to DateTime.Parse,
		/// which throws on unparseable text.
		/// </summary>
		public static DateTime ParseDate(string date)
		{
			if (string.IsNullOrEmpty(date))
				return DateTime.MinValue;

			return DateTime.Parse(date);
		}

		#endregion

		#region Init

		/// <summary>
		/// A null userName becomes "", so the cache lives in
		/// cacheDir\Cache\Google\&lt;userName&gt;. The returned service has no credentials, so
		/// Initialize must run before any server call.
		/// </summary>
		public static TaskService CreateInstance(string cacheDir, string userName, string appName = "torraLia", bool fipsComplaint = false)
		{
			userName = (userName == null ? "" : userName);
			var cache = new JsonObjectCache(System.IO.Path.Combine(cacheDir, "Cache\\Google", userName), JsonObjectCache.CacheMode.FlatFile, "cache");
			cache.fipsCompliance = fipsComplaint;
			return new TaskService(cache, "torraLia");
		}

		// Create local cache and use appname separate
		public TaskService(JsonObjectCache cache, string appName = "torraLia")
		{
			// Leaves _userName and _authenticator unset, so only cache reads work until Initialize
			// is called.
			_cache = cache;
			_cache.ObjectType = JsonObjectCache.CacheObjectType.OAuth;
			_dataStore = new FileDataStore(appName);
		}

		public TaskService(string userName, JsonObjectCache objectCache, string appName = "torraLia")
		{
			_cache = objectCache;
			_cache.ObjectType = JsonObjectCache.CacheObjectType.OAuth;
			Initialize(userName, appName);
		}

		/// <summary>
		/// Throws on an empty username, then blocks while the OAuth flow runs. A null credential
		/// returns early and leaves _authenticator unchanged. Failures are rethrown as
		/// AuthorizationFailed, and an AggregateException contributes its first inner message.
		/// </summary>
		public void Initialize(string userName, string appName = "torraLia")
		{
			if (string.IsNullOrEmpty(userName))
				throw new Exception("Missing required username");

			_userName = userName;
			_userNameKey = userName + "@Google.Api.Tasks";

			_dataStore = new FileDataStore(appName);

			var client = new ClientSecrets
			{
				ClientId = KeyChain.ClientID,
				ClientSecret = KeyChain.SecretKey
			};


			UserCredential autenticator = null;
			try
			{
				autenticator = AuthorizeAsyncCore(client,
					new string[] { TasksService.Scope.Tasks }, _userName,
												  _userNameKey, CancellationToken.None, AuthMode, _dataStore);
				if (autenticator == null)
					return;
			}
			catch (AggregateException ex) { throw new AuthorizationFailed(ex.InnerExceptions[0].Message); }
			catch (Exception ex) { throw new AuthorizationFailed(ex.Message); }

			_authenticator = new BaseClientService.Initializer()
			{
				HttpClientInitializer = autenticator,
				ApplicationName = "torraLia"
			};
		}

		/// <summary>
		/// Builds a Google code flow over the given scopes and data store, then runs it through
		/// AuthorizationCodeInstalledApp with a NativeServiceCodeReceiver. email goes to the
		/// receiver, while user is the data store key the token is read from and saved under.
		/// </summary>
		internal static UserCredential AuthorizeAsyncCore(ClientSecrets clientSecrets, IEnumerable<string> scopes, string email,
						 string user, CancellationToken taskCancellationToken, AuthMode authMode,
						 IDataStore dataStore = null)
		{
			var initializer = new GoogleAuthorizationCodeFlow.Initializer();
			initializer.ClientSecrets = clientSecrets;
			initializer.Scopes = scopes;
			initializer.DataStore = dataStore;

			AuthorizationCodeFlow codeFlow = new GoogleAuthorizationCodeFlow(initializer);

			var tcs = new Google.Apis.Auth.OAuth2.AuthorizationCodeInstalledApp(
						codeFlow, new NativeServiceCodeReceiver()
						{
							Username = email,
							AuthMode = authMode
						}).AuthorizeAsync(user, taskCancellationToken);
			// Blocks the caller; a failed flow surfaces here as an AggregateException, which
			// Initialize unwraps.
			tcs.Wait();
			return tcs.Result;
		}

		public void Unauthorize(string userName)
		{
			// Removes the stored token under the same key Initialize uses, blocking until the
			// delete finishes.
			var t = _dataStore.DeleteAsync<TokenResponse>(userName + "@Google.Api.Tasks");
			t.Wait();
		}

		public bool IsAuthorized(string userName)
		{

			if (string.IsNullOrEmpty(userName))
				return false;

			// Blocks on Result and is true whenever any token is stored for the user; the token's
			// expiry is not checked.
			var t = _dataStore.GetAsync<TokenResponse>(userName + "@Google.Api.Tasks");
			return (t != null && t.Result != null);
		}

		// Force a login by querying the user's tasklists
		public void Authenticate()
		{
			// Runs one tasklist request to force the credential to be used, and discards the
			// response.
			if (_authenticator == null)
				throw new Exception("Service not initialized");

			var service = new TasksService(_authenticator);
			var request = service.Tasklists.List();
			var response = request.Execute();
		}
		#endregion

		#region Basic Operations

		/// <summary>
		/// Throws nothing if unauthorized; it only skips the server refresh. When authorized, lists
		/// are refetched and each list's tasks are pulled incrementally from the last sync time,
		/// including deleted and hidden ones.
		/// </summary>
		public void RefreshCache()
		{
			// Get the last delta sync time
			var state = _cache.GetObject<SyncState>("Sync.Tasks", "#sync") ?? new SyncState();

			if (IsAuthorized(_userName))
			{
				// Must run before GetTaskLists, otherwise that call would return the stale cached
				// lists instead of going to the server.
				_cache.RemoveAllObjects<TaskList>("#tasklist");

				foreach (TaskList list in GetTaskLists())
				{
					_cache.AddObject<TaskList>(list.Id, list, "#tasklist");
					GetTasks(list.Id, true, true, state.LastSync);
				}

				// Update the deltasync timestamp
				state.LastSync = DateTime.UtcNow;
				// Saved only after every list synced, so a failure part-way leaves the old
				// timestamp and the next refresh repeats the delta.
				_cache.AddObject<SyncState>("Sync.Tasks", state, "#sync");
			}

			// Clear cache
			_cache.RemoveAllObjects<Task>("@default");
		}

		/// <summary>
		/// Compares JSON of the caller's entry with the cached copy from the given list. Any field
		/// difference, Parent included, or a missing cached copy (serialized as "null") counts as
		/// modified.
		/// </summary>
		public bool IsModified(Task entry, string listId)
		{
			var target = JsonConvert.SerializeObject(GetTask(entry.Id, listId, false));
			var source = JsonConvert.SerializeObject(entry);
			return target != source;
		}

		public List<TaskList> GetTaskLists()
		{
			// A non-empty cache returns without a server call; otherwise all pages are fetched,
			// stopping when Items is null or NextPageToken is null.
			var items = _cache.GetObjects<TaskList>("#tasklist");
			if (items.Count > 0)
				return items;
			var service = new TasksService(_authenticator);
			var request = service.Tasklists.List();
			TaskLists lists = null;
			do
			{

				lists = request.Execute();
				if (lists.Items == null)
					break;

				foreach (TaskList list in lists.Items)
				{
					_cache.AddObject<TaskList>(list.Id, list, "#tasklist");
				}

				// Update with the next page
				request.PageToken = lists.NextPageToken;
			} while (lists.NextPageToken != null);

			return _cache.GetObjects<TaskList>("#tasklist");
		}

		/// <summary>
		/// With a list id this is a single cache lookup. Without one, it scans cached lists in
		/// order and stamps the first match's Parent with that list id.
		/// </summary>
		public Task GetTask(string taskId, string listId, bool useCache = true)
		{

			// if list id is specified then
			if (!string.IsNullOrEmpty(listId))
				return _cache.GetObject<Task>(taskId, listId, useCache);

			// Otherwise load all lists
			foreach (var tasklist in GetTaskLists())
			{

				Task result = _cache.GetObject<Task>(taskId, tasklist.Id, useCache);
				if (result != null)
				{
					// Indicate its parent tasklist id
					result.Parent = tasklist.Id;
					return result;
				}
			}
			return null;
		}

		public List<Task> GetTasks(string listId, Boolean includeHidden = true)
		{
			if (string.IsNullOrEmpty(listId) || listId == "@default")
			{
				var results = new List<Task>();
				GetTaskLists().ForEach(x => results.AddRange(_cache.GetObjects<Task>(x.Id)));
				results.AddRange(_cache.GetObjects<Task>("@default"));
				// When no list id is specifed return all tasks for all tasklist
				return (!includeHidden ? results.Where(x => x.Hidden != true).ToList() : results);
			}

			return _cache.GetObjects<Task>(listId).Where(x => !x.Hidden.HasValue || (x.Hidden.Value == includeHidden)).ToList();
		}

		/// <summary>
		/// Server fetch that merges changes into the cache. The 'Z' in the UpdatedMin format is a
		/// literal, so modifiedSince must already be UTC, as RefreshCache's DateTime.UtcNow is.
		/// </summary>
		private List<Task> GetTasks(string listId, Boolean showDeleted, Boolean showHidden, DateTime? modifiedSince)
		{

			var service = new TasksService(_authenticator);
			var request = service.Tasks.List(listId);

			// Set retrieval parameters
			request.ShowDeleted = showDeleted;
			request.ShowHidden = showHidden;
			request.ShowCompleted = true;
			if (modifiedSince.HasValue)
				request.UpdatedMin = modifiedSince.Value.ToString("yyyy'-'MM'-'dd'T'HH:mm:ss'Z'", System.Globalization.DateTimeFormatInfo.InvariantInfo);

			Tasks tasks = null;
			do
			{
				tasks = request.Execute();

				if (tasks.Items == null)
					break;

				foreach (Task task in tasks.Items)
				{
					// Overwrites the server's Parent with the list id, matching how the rest of
					// the class reads Parent.
					task.Parent = listId;


					// Update cache
					_cache.AddObject<Task>(task.Id, task, listId);

					// Deleted tasks are dropped from the cache and skipped, so they never reach
					// the second add.
					if (task.Deleted.HasValue && task.Deleted.Value)
						_cache.RemoveObject<Task>(task.Id, listId);

					if ((task.Deleted.HasValue && task.Deleted.Value))
						continue;

					_cache.AddObject<Task>(task.Id, task, listId);

				}

				// Update with the next page
				request.PageToken = tasks.NextPageToken;
			} while (tasks.NextPageToken != null);

			// Returns the whole cached list, not just the fetched changes.
			return _cache.GetObjects<Task>(listId);
		}

		/// <summary>
		/// A task whose cached copy sits in a different list than task.Parent counts as a move: it
		/// is inserted into the new list with Ref set to the old id, then the old copy is deleted.
		/// Tasks not found in the cache go to a plain update. Results arrive in the order updates,
		/// inserts, deletes.
		/// </summary>
		public List<SyncResult<Task>> UpdateTask(List<Task> tasks, string listId = null)
		{
			var taskToMove = new List<Task>();
			var tasksToMove = new List<SyncObject<Task>>();
			var tasksToUpdate = new List<Task>();

			// figure out which are the ones that needs to be moved
			foreach (var task in tasks)
			{
				var cachedTask = GetTask(task.Id, null, false);
				if (cachedTask != null && cachedTask.Parent != task.Parent)
				{
					taskToMove.Add(cachedTask);
					tasksToMove.Add(new SyncObject<Task> { Item = task, Ref = cachedTask.Id });
				}
				else
				{
					tasksToUpdate.Add(task);
				}
			}

			var results = new List<SyncResult<Task>>();
			if (tasksToUpdate.Any())
				results.AddRange(UpdateTask2(tasksToUpdate, listId));
			if (tasksToMove.Any())
				results.AddRange(InsertTask(tasksToMove));
			if (taskToMove.Any())
			{
				var remResults = DeleteTasks(taskToMove);
				// Forced to GONE whatever the server answered, so callers treat the old id as
				// retired.
				remResults.ForEach(x => x.Status = BatchStatusCode.GONE);	//All these Task GONE for good
				results.AddRange(remResults);
			}
			return results;
		}

		public List<SyncResult<Task>> UpdateTask2(List<Task> tasks, string listId = null)
		{
			var service = new TasksService(_authenticator);
			var request = new BatchRequest2(service);

			var results = new List<SyncResult<Task>>();
			var queuedTask = new List<Task>();
			var parentIds = new List<string>();
			foreach (Task task in tasks)
			{
				listId = task.Parent;
				if (string.IsNullOrEmpty(listId))
					listId = "@default";
				//Clean Parent for Update
				task.Parent = null;

				queuedTask.Add(task);

				// Indexed by the callback's i, which counts within the current batch, so it is
				// cleared with each batch.
				parentIds.Add(listId);
				request.Queue<Task>(service.Tasks.Update(task, listId, task.Id),
					delegate (Task content, RequestError error, int i, HttpResponseMessage message)
					{
						// Added for every response, errors included; only successes update the
						// cache.
						results.Add(new SyncResult<Task>
						{
							Item = content,
							Error = error,
							Message = message.StatusCode.ToString(),
							Index = i,
							Status = (BatchStatusCode)((int)message.StatusCode)
						});
						if (error == null)
						{
							content.Parent = parentIds[i];
							if (string.IsNullOrEmpty(content.Parent))
								content.Parent = "@default";
							_cache.AddObject<Task>(content.Id, content, content.Parent);
						}
					});

				// Flushes at 25 queued calls and starts a new batch, e.g. 60 tasks go as 25, 25
				// and 10. Index values restart at each batch.
				if (queuedTask.Count == 25)
				{
					// More than the 25 calls allowed
					request.ExecuteAsync().Wait();
					queuedTask.Clear();
					parentIds.Clear();
					request = new BatchRequest2(service);
				}
			}


			if (queuedTask.Count > 0)
				request.ExecuteAsync().Wait();

			return results;
		}

		/// <summary>
		/// Ref is set to each task's current id so results can be matched back after the server
		/// assigns new ids.
		/// </summary>
		public List<SyncResult<Task>> InsertTask(List<Task> tasks)
		{
			var list = new List<SyncObject<Task>>();
			tasks.ForEach(x => list.Add(new SyncObject<Task> { Item = x, Ref = x.Id }));
			return InsertTask(list);
		}

		public List<SyncResult<Task>> InsertTask(List<SyncObject<Task>> tasks)
		{
			var service = new TasksService(_authenticator);
			var request = new BatchRequest2(service);

			var results = new List<SyncResult<Task>>();
			var taskRefId = new List<string>();
			var parentIds = new List<string>();
			foreach (SyncObject<Task> stask in tasks)
			{
				var task = stask.Item;
				string listId = task.Parent;
				if (string.IsNullOrEmpty(listId))
					listId = "@default";

				// Mutates the caller's objects: Id is cleared so the server issues a new one, and
				// Parent is cleared because it holds the list id.
				task.Id = null;
				task.Parent = null;

				taskRefId.Add(stask.Ref);
				parentIds.Add(listId);
				request.Queue<Task>(service.Tasks.Insert(task, listId),
					delegate (Task content, RequestError error, int i, HttpResponseMessage message)
					{
						results.Add(new SyncResult<Task>
						{
							Ref = taskRefId[i],
							Item = content,
							Error = error,
							Message = message.StatusCode.ToString(),
							Index = i,
							Status = (BatchStatusCode)((int)message.StatusCode)
						});
						if (error == null)
						{
							// The cached copy is placed under the list it was inserted into.
							content.Parent = parentIds[i];
							if (string.IsNullOrEmpty(content.Parent))
								content.Parent = "@default";
							_cache.AddObject<Task>(content.Id, content, content.Parent);
						}
					});

				if (taskRefId.Count == 25)
				{
					// More than the 25 calls allowed
					request.ExecuteAsync().Wait();
					taskRefId.Clear();
					parentIds.Clear();
					request = new BatchRequest2(service);
				}
			}

			if (taskRefId.Count > 0)
				request.ExecuteAsync().Wait();

			return results;
		}

		/// <summary>
		/// Uses task.Parent as the list id, so tasks need it set, as GetTask without a list id
		/// provides. A 404 or 410 also removes the cache entry, since the task is gone either way.
		/// </summary>
		public List<SyncResult<Task>> DeleteTasks(List<Task> tasks)
		{
			var service = new TasksService(_authenticator);
			var request = new BatchRequest2(service);

			var results = new List<SyncResult<Task>>();
			var queuedTask = new List<Task>();
			foreach (Task task in tasks)
			{

				queuedTask.Add(task);

				request.Queue<Task>(service.Tasks.Delete(task.Parent, task.Id),
					delegate (Task content, RequestError error, int i, HttpResponseMessage message)
					{
						//content will be null in case of error
						results.Add(new SyncResult<Task>
						{
							Item = queuedTask[i],
							Error = error,
							Message = message.StatusCode.ToString(),
							Index = i,
							Status = (BatchStatusCode)((int)message.StatusCode),
							Ref = queuedTask[i].Id
						});
						if (error == null || error.Code == 404 || error.Code == 410)
							_cache.RemoveObject<Task>(queuedTask[i].Id, queuedTask[i].Parent);
					});

				if (queuedTask.Count == 25)
				{
					// More than the 25 calls allowed
					request.ExecuteAsync().Wait();
					queuedTask.Clear();
					request = new BatchRequest2(service);
				}
			}


			if (queuedTask.Count > 0)
				request.ExecuteAsync().Wait();

			return results;
		}

		/// <summary>
		/// Titles match case-insensitively. If either due date is present, both must be present and
		/// fall on the same UTC calendar date; with both null, the title alone decides.
		/// </summary>
		public List<Task> FindTask(string listid, string title, DateTime? utcDueDate, bool searchHidden)
		{
			TasksService service = new TasksService(_authenticator);
			var tasks = GetTasks(listid, searchHidden);

			var results = new List<Task>();
			foreach (var task in tasks)
			{
				DateTime? dueDate = (task.Due == null ? (DateTime?)null : DateTime.Parse(task.Due));
				if (string.Compare(task.Title, title, true) == 0)
				{
					if (utcDueDate != null || task.Due != null)
					{
						if (task.Due == null
							|| utcDueDate == null
							|| utcDueDate.Value.Date != dueDate.Value.ToUniversalTime().Date)
						{

							continue;
						}
					}
					results.Add(task);
				}
			}
			return results;
		}

		public TaskList UpdateTaskList(TaskList upsertTaskList)
		{
			var service = new TasksService(_authenticator);

			// The server's response replaces this value before use, and that response is what gets
			// cached.
			TaskList tasklist = _cache.GetObject<TaskList>(upsertTaskList.Id, "#tasklist");
			tasklist = service.Tasklists.Update(upsertTaskList, upsertTaskList.Id).Execute();

			_cache.AddObject<TaskList>(tasklist.Id, tasklist, "#tasklist");

			return tasklist;
		}

		public TaskList InserTaskList(TaskList upsertTaskList)
		{
			var service = new TasksService(_authenticator);

			// The server assigns the new list's id, and that copy is what gets cached.
			TaskList tasklist = service.Tasklists.Insert(upsertTaskList).Execute();

			_cache.AddObject<TaskList>(tasklist.Id, tasklist, "#tasklist");

			return tasklist;
		}

		public string DeleteTaskList(string listId)
		{
			var service = new TasksService(_authenticator);

			string ret = service.Tasklists.Delete(listId).Execute();

			// Removes only the list entry; tasks cached under this list id are left in place.
			_cache.RemoveObject<TaskList>(listId, "#tasklist");

			return ret;
		}

		/// <summary>
		/// Searches cached lists, fetching them if the cache is empty, and returns the first
		/// case-insensitive title match or null.
		/// </summary>
		public TaskList FindTaskList(string title)
		{
			TasksService service = new TasksService(_authenticator);
			var tasklists = GetTaskLists();

			foreach (var task in tasklists)
			{
				if (string.Compare(task.Title, title, true) == 0)
				{
					{
						return task;
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Same search as FindTaskList, matching the id case-insensitively.
		/// </summary>
		public TaskList FindTaskListById(string id)
		{
			TasksService service = new TasksService(_authenticator);
			var tasklists = GetTaskLists();

			foreach (var task in tasklists)
			{
				if (string.Compare(task.Id, id, true) == 0)
				{
					{
						return task;
					}
				}
			}
			return null;
		}
		#endregion

		/// <summary>
		/// Disposes the cache, so no cache-backed call works afterwards.
		/// </summary>
		public void Dispose()
		{
			_cache.Dispose();
		}
	}
}
