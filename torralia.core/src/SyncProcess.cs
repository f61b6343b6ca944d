using System;
using System.Collections.Generic;
using System.Threading;
using torralia.core.configuration;
using torralia.core.utility;

namespace torralia.core
{
	/// <summary>
	/// In the tray (trayMode) it only schedules: once a minute it checks whether the automatic
	/// sync is due and raises SyncDisconnected, and Abort raises SyncAbort; the tray passes both
	/// on to the add-in. In the add-in Syncronize runs, on its own thread, every enabled mapping
	/// of each kind asked for through the controller its list selects.
	/// </summary>
	public class SyncProcess : ISyncOperator, IDisposable
	{
		private IOutlookAccessor _outlook;
		private UserSettings _settings;
		private SyncTable _syncTable;
		private bool _trayMode;
		private bool _enabled;
		private volatile bool _abort;
		private volatile bool _running;
		private IController _controller;
		private Thread _thread;
		private frmSyncStatus _status;
		private System.Windows.Forms.Timer _timer;

		public event SyncEndedHandler SyncEnded;
		public event SyncChangeHandler SyncDisconnected;
		public event SyncChangeHandler SyncAbort;

		public SyncProcess(IOutlookAccessor outlook, UserSettings settings, SyncTable syncTable, bool trayMode)
		{
			_outlook = outlook;
			_settings = settings;
			_syncTable = syncTable;
			_trayMode = trayMode;

			if (_trayMode)
			{
				_timer = new System.Windows.Forms.Timer();
				_timer.Interval = 60000;
				_timer.Tick += OnTimer;
				_timer.Start();
			}
		}

		public UserSettings Settings
		{
			set { _settings = value; }
		}

		/// <summary>
		/// The tray's automatic sync switch.
		/// </summary>
		public bool Enabled
		{
			set { _enabled = value; }
		}

		public bool IsRunning
		{
			get { return _running; }
		}

		private void OnTimer(object sender, EventArgs e)
		{
			if (!_enabled || Controller.IsSyncRunning())
			{
				return;
			}
			// The add-in writes the last sync time, so it is read from the file.
			_settings.Load();
			if (_settings.SYNCTASK_BACKGROUND && DateTime.Now - _settings.SYNCTASK_LASTSYNC >= TimeSpan.FromMinutes(_settings.SYNCTASK_INTERVAL))
			{
				EventLogger.Trace("Automatic sync is due.");
				if (SyncDisconnected != null) SyncDisconnected();
			}
		}

		public void Syncronize(bool showDialog, bool contacts, bool calendars, bool notes, bool tasks, bool allowMinimize, bool manualSync)
		{
			if (_trayMode || _running)
			{
				return;
			}
			_abort = false;
			_running = true;
			Controller.SetSyncRunning(true);
			_thread = new Thread(() => Run(showDialog, allowMinimize && _settings.SYNCTASK_MINPROG, contacts, calendars, notes, tasks));
			_thread.IsBackground = true;
			_thread.SetApartmentState(ApartmentState.STA);
			_thread.Start();
		}

		private void Run(bool showDialog, bool minimized, bool contacts, bool calendars, bool notes, bool tasks)
		{
			try
			{
				// The status window and the error dialogs belong to this thread, which runs the mappings.
				if (showDialog) (_status = new frmSyncStatus(minimized)).Show();
				EventLogger.Trace("Sync started.");
				if (calendars) SyncCalendars();
				if (contacts) SyncContacts();
				if (tasks) SyncTasks();
				if (notes) SyncNotes();

				// Only the time is written back: an unregistered copy's controllers turn deletes off
				// on the mappings for this run alone.
				_settings.SYNCTASK_LASTSYNC = DateTime.Now;
				var stored = new UserSettings(Controller.SettingsFile) { SYNCTASK_LASTSYNC = _settings.SYNCTASK_LASTSYNC };
				stored.Save();
				EventLogger.Trace("Sync ended{0}.", _abort ? " (aborted)" : "");
			}
			catch (Exception ex)
			{
				EventLogger.TraceError("Sync failed.", ex);
			}
			finally
			{
				if (_status != null) _status.Dispose();
				_status = null;
				_controller = null;
				_running = false;
				Controller.SetSyncRunning(false);
				if (SyncEnded != null) SyncEnded();
			}
		}

		#region dispatch
		// One branch per mapping list: the list a mapping sits in selects its controller.

		/// <summary>
		/// Signs a Google service in for the mapping's account, with the browser the settings choose
		/// (a stored token needs none).
		/// </summary>
		private void GoogleSignIn(Action<string, string> initialize, Action<GoogleLib.Service.AuthMode> setAuthMode, string username)
		{
			setAuthMode(_settings.USE_NATIVE_AUTH_BROWSER7 ? GoogleLib.Service.AuthMode.Native : GoogleLib.Service.AuthMode.InternetExplorer);
			initialize(username, "torraLia");
		}

		private void SyncCalendars()
		{
			// FeedMappings -> CalendarController (GoogleLib)
			foreach (CalendarFeedMapping fm in Mappings(_settings.FeedMappings))
			{
				using (var service = GoogleLib.Service.CalendarService.CreateInstance(Controller.WorkingDir, fm.Username))
				{
					var c = new CalendarController(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, CalendarFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					c.OnCollision += (Microsoft.Office.Interop.Outlook._AppointmentItem a, object e, ref ConflictResolve r) => { };
					DateTime start, end;
					GetRange(fm, out start, out end);
					// Events come from Google only; the controller reads them from the service's cache.
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { GoogleSignIn(service.Initialize, a => service.AuthMode = a, fm.Username); service.RefreshCache(); c.UpdateOutlookCalendar(start, end, _syncTable, fm, _settings); },
						false, null);
				}
			}
			// CalendarMappingsPocketInformant -> CalendarInformantController (PocketInformantLib)
			foreach (CalendarFeedMapping fm in Mappings(_settings.CalendarMappingsPocketInformant))
			{
				using (var cache = InformantCache(fm.Username))
				{
					var service = InformantService(fm.Username, fm.Password, cache);
					var c = new CalendarInformantController(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, CalendarFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					// A conflict is skipped over (the handler leaves the default).
					c.OnCollision += (Microsoft.Office.Interop.Outlook._AppointmentItem a, object e, ref ConflictResolve r) => { };
					DateTime start, end;
					GetRange(fm, out start, out end);
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { service.RefreshCache(false, false, true); c.UpdateOutlookEvents(start, end, _syncTable, fm); },
						fm.Sync2Google, () => { service.RefreshCache(false, false, true); c.UpdateInformantEvents(start, end, _syncTable, fm); });
					service.SessionEnd();
				}
			}
			// CalendarCalDavMapping -> CalendarDavController (CalDav)
			foreach (CalendarFeedMapping fm in Mappings(_settings.CalendarCalDavMapping))
			{
				var c = new CalendarDavController(_outlook.Instance, new WebDavLib.CalDavClient(DavEndpoint(fm.WebDavServer, fm.Username, fm.Password)));
				c.OnStatus += OnStatus;
				c.OnError += (Exception ex, CalendarFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
				DateTime start, end;
				GetRange(fm, out start, out end);
				RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
					fm.Sync2Outlook, () => c.UpdateOutlookEvents(start, end, _syncTable, fm, _settings),
					fm.Sync2Google, () => c.UpdateServerEvents(start, end, _syncTable, fm, _settings));
			}
		}

		private void SyncContacts()
		{
			// PeopleMappings -> ContactController3 (GoogleLib)
			foreach (ContactFeedMapping fm in Mappings(_settings.PeopleMappings))
			{
				using (var service = GoogleLib.Service.PersonService.CreateInstance(Controller.WorkingDir, fm.Username))
				{
					var c = new ContactController3(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, ContactFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					c.OnCollision += (Microsoft.Office.Interop.Outlook._ContactItem a, Google.Apis.PeopleService.v1.Data.Person p, ref ConflictResolve r) => { };
					Action refresh = () => { GoogleSignIn(service.Initialize, a => service.AuthMode = a, fm.Username); service.Sync(); };
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { refresh(); c.UpdateOutlookContacts(_syncTable, fm); if (fm.SyncDistLists) c.UpdateOutlookContactsDL(_syncTable, fm); },
						fm.Sync2Google, () =>
						{
							refresh();
							// A contact the cache holds but Google no longer has: the cache is read again in full and the pass repeated.
							if (c.UpdateGoogleContacts(_syncTable, fm) == ContactSyncResult.RESET_CACHE)
							{
								service.ResetCache();
								service.Sync();
								c.UpdateGoogleContacts(_syncTable, fm);
							}
							if (fm.SyncDistLists) c.UpdateGoogleContactsDL(_syncTable, fm);
						});
				}
			}
			// ContactCardDavMapping -> ContactDavController (CalDav)
			foreach (ContactFeedMapping fm in Mappings(_settings.ContactCardDavMapping))
			{
				using (var client = WebDavLib.CardDavClient.CreateInstance(Controller.WorkingDir, DavEndpoint(fm.ContactGroupPath, fm.Username, fm.Password)))
				{
					var c = new ContactDavController(_outlook.Instance, client);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, ContactFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					// The controller reads the cards from the client's cache, so each pass refreshes it first.
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { client.RefreshCache(); c.UpdateOutlookContacts(_syncTable, fm); },
						fm.Sync2Google, () => { client.RefreshCache(); c.UpdateServerContacts(_syncTable, fm, _settings); });
				}
			}
		}

		private void SyncTasks()
		{
			// TaskMappings -> TaskListController2, TaskMappingGoogleCal -> TaskCalController (GoogleLib)
			foreach (TaskFeedMapping fm in Mappings(_settings.TaskMappings))
			{
				using (var service = GoogleLib.Service.TaskService.CreateInstance(Controller.WorkingDir, fm.Username))
				{
					var c = new TaskListController2(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, TaskFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					c.OnCollision += (TaskItemEx t, object e, ref ConflictResolve r) => { };
					Action refresh = () => { GoogleSignIn(service.Initialize, a => service.AuthMode = a, fm.Username); service.RefreshCache(); };
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { refresh(); c.UpdateOutlookTasks(_syncTable, fm); },
						fm.Sync2Google, () => { refresh(); c.UpdateGoogleTasks(_syncTable, fm); });
				}
			}
			foreach (TaskFeedMapping fm in Mappings(_settings.TaskMappingGoogleCal))
			{
				using (var service = GoogleLib.Service.CalendarService.CreateInstance(Controller.WorkingDir, fm.Username))
				{
					var c = new TaskCalController(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, TaskFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					c.OnCollision += (TaskItemEx t, object e, ref ConflictResolve r) => { };
					Action refresh = () => { GoogleSignIn(service.Initialize, a => service.AuthMode = a, fm.Username); service.RefreshCache(); };
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { refresh(); c.UpdateOutlookTasks(_syncTable, fm); },
						fm.Sync2Google, () => { refresh(); c.UpdateGoogleCalendar(_syncTable, fm); });
				}
			}
			// TaskCalDavMapping -> TaskDavController (CalDav)
			foreach (TaskFeedMapping fm in Mappings(_settings.TaskCalDavMapping))
			{
				var c = new TaskDavController(_outlook.Instance, new WebDavLib.CalDavClient(DavEndpoint(fm.WebDavServer, fm.Username, fm.Password)));
				c.OnStatus += OnStatus;
				c.OnError += (Exception ex, TaskFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
				RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
					fm.Sync2Outlook, () => c.UpdateOutlookTasks(_syncTable, fm),
					fm.Sync2Google, () => c.UpdateServerTasks(_syncTable, fm, _settings));
			}
			// TaskMappingsPocketInformant -> TaskInformantController (PocketInformantLib)
			foreach (TaskFeedMapping fm in Mappings(_settings.TaskMappingsPocketInformant))
			{
				using (var cache = InformantCache(fm.Username))
				{
					var service = InformantService(fm.Username, fm.Password, cache);
					var c = new TaskInformantController(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, TaskFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					c.OnCollision += (TaskItemEx t, object e, ref ConflictResolve r) => { };
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { service.RefreshCache(false, true, false); c.UpdateOutlookTasks(_syncTable, fm); },
						fm.Sync2Google, () => { service.RefreshCache(false, true, false); c.UpdateInformantTasks(_syncTable, fm); });
					service.SessionEnd();
				}
			}
			foreach (TaskFeedMapping fm in Mappings(_settings.TaskMappingsEvernote))
			{
				var c = new TaskEvernoteController(TaskEvernoteController.CreateContext(_outlook.Instance, _settings, fm));
				c.OnStatus += OnStatus;
				c.OnError += (Exception ex, TaskFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
				RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
					fm.Sync2Outlook, () => c.UpdateOutlookTasks(_syncTable, fm),
					fm.Sync2Google, () => c.UpdateEvernoteNotes(_syncTable, fm));
			}
			// TaskMappingsTodoist -> TaskTodoistController (TodoistLib)
			foreach (TaskFeedMapping fm in Mappings(_settings.TaskMappingsTodoist))
			{
				using (var cache = new ObjectCache.JsonObjectCache(System.IO.Path.Combine(Controller.WorkingDir, @"Cache\Todoist", fm.Username), ObjectCache.JsonObjectCache.CacheMode.Persistent, "cache"))
				{
					var context = new TodoistLib.TodoistContext() { Username = fm.Username, Cache = cache };
					var service = new TodoistLib.TodoistService(Controller.WorkingDir, context, _settings.USE_NATIVE_AUTH_BROWSER7 ? TodoistLib.AuthMode.Native : TodoistLib.AuthMode.Web) { Proxy = Controller.Proxy };
					var c = new TaskTodoistController(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, TaskFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					c.OnCollision += (TaskItemEx t, object e, ref ConflictResolve r) => { };
					// Each pass starts from the server's current state.
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { service.Sync(); c.UpdateOutlookTasks(_syncTable, fm); },
						fm.Sync2Google, () => { service.Sync(); c.UpdateTodoistTasks(_syncTable, fm); });
				}
			}
		}

		private void SyncNotes()
		{
			// NoteMappings -> NotesDriveController, NotesMappingGmail -> NotesGmailController, NotesMappingKeep -> NotesKeepController (GoogleLib)
			foreach (NotesFeedMapping fm in Mappings(_settings.NoteMappings))
			{
				var service = new GoogleLib.Service.DocumentService();
				var c = new NotesDriveController(_outlook.Instance, service);
				c.OnStatus += OnStatus;
				c.OnError += (Exception ex, NotesFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
				c.OnCollision += (Microsoft.Office.Interop.Outlook._NoteItem n, Google.Apis.Drive.v2.Data.File e, ref ConflictResolve r) => { };
				// The notes are read from Drive on each pass.
				RunMapping(c, fm.Enabled && fm.GoogleNotesSource == NotesFeedMapping.NotesSource.GDocs, fm.PrimarySyncDirection,
					fm.Sync2Outlook, () => { GoogleSignIn(service.Initialize, a => service.AuthMode = a, fm.Username); c.UpdateOutlookNotes(_syncTable, fm); },
					fm.Sync2Google, () => { GoogleSignIn(service.Initialize, a => service.AuthMode = a, fm.Username); c.UpdateGoogleNotes(_syncTable, fm); });
			}
			foreach (NotesFeedMapping fm in Mappings(_settings.NotesMappingGmail))
			{
				using (var c = new NotesGmailController(_outlook.Instance, fm, _settings))
				{
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, NotesFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					// The messages of the folder are read over IMAP on each pass.
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { c.Initialize(); c.UpdateOutlookNotes(_syncTable); },
						fm.Sync2Google, () => { c.Initialize(); c.UpdateGmailNotes(_syncTable); });
				}
			}
			foreach (NotesFeedMapping fm in Mappings(_settings.NotesMappingKeep))
			{
				using (var service = GoogleLib.Service.KeepService.CreateInstance(Controller.WorkingDir, fm.Username, "torraLia", false))
				{
					service.Credentials = new System.Net.NetworkCredential(fm.Username, fm.Password);
					var c = new NotesKeepController(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, NotesFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					c.OnCollision += (Microsoft.Office.Interop.Outlook._NoteItem n, object e, ref ConflictResolve r) => { };
					// The controller reads the notes from the service's cache, so each pass syncs it first.
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { service.Initialize(); service.Sync(); c.UpdateOutlookNotes(_syncTable, fm); },
						fm.Sync2Google, () => { service.Initialize(); service.Sync(); c.UpdateGoogleNotes(_syncTable, fm); });
				}
			}
			foreach (NotesFeedMapping fm in Mappings(_settings.NotesMappingsSimplenote))
			{
				var c = new NotesSimplenoteController(NotesSimplenoteController.CreateContext(_outlook.Instance, _settings, fm));
				c.OnStatus += OnStatus;
				c.OnError += (Exception ex, NotesFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
				RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
					fm.Sync2Outlook, () => c.UpdateOutlookNotes(_syncTable, fm),
					fm.Sync2Google, () => c.UpdateSimplenoteNotes(_syncTable, fm));
			}
			// NotesMappingsPocketInformant -> NotesInformantController (PocketInformantLib)
			foreach (NotesFeedMapping fm in Mappings(_settings.NotesMappingsPocketInformant))
			{
				using (var cache = InformantCache(fm.Username))
				{
					var service = InformantService(fm.Username, fm.Password, cache);
					var c = new NotesInformantController(_outlook.Instance, service);
					c.OnStatus += OnStatus;
					c.OnError += (Exception ex, NotesFeedMapping f, string s, ref bool cancel) => OnError(ex, s, f.ContinueOnError3, ref cancel);
					c.OnCollision += (Microsoft.Office.Interop.Outlook._NoteItem n, object e, ref ConflictResolve r) => { };
					RunMapping(c, fm.Enabled, fm.PrimarySyncDirection,
						fm.Sync2Outlook, () => { service.RefreshCache(true, false, false); c.UpdateOutlookNotes(_syncTable, fm); },
						fm.Sync2Google, () => { service.RefreshCache(true, false, false); c.UpdateInformantNotes(_syncTable, fm); });
					service.SessionEnd();
				}
			}
		}

		/// <summary>
		/// The CalDAV/CardDAV collection of a mapping and its account.
		/// </summary>
		internal static WebDavEndpoint.Endpoint DavEndpoint(string uri, string username, string password)
		{
			return new WebDavEndpoint.Endpoint { uri = uri, credentials = new System.Net.NetworkCredential(username, password) };
		}

		/// <summary>
		/// The Pocket Informant cache of an account, shared by its task, event and note mappings
		/// (the folder the controllers' account checks use).
		/// </summary>
		internal static ObjectCache.JsonObjectCache InformantCache(string username)
		{
			return new ObjectCache.JsonObjectCache(System.IO.Path.Combine(Controller.WorkingDir, "Cache\\PocketInformant", username), ObjectCache.JsonObjectCache.CacheMode.JsonCache, "cache");
		}

		internal static PocketInformantLib.PIService InformantService(string username, string password, ObjectCache.JsonObjectCache cache)
		{
			var context = new PocketInformantLib.PISessionContext();
			context.Credentials = new System.Net.NetworkCredential(username, password);
			context.Cache = cache;
			return new PocketInformantLib.PIService(context) { Proxy = Controller.Proxy };
		}

		/// <summary>
		/// The mappings of a list; none when the list is missing or the sync was aborted.
		/// </summary>
		private IEnumerable<T> Mappings<T>(List<T> list)
		{
			if (list == null) yield break;
			foreach (T fm in list)
			{
				if (_abort) yield break;
				yield return fm;
			}
		}

		/// <summary>
		/// Runs both directions of one enabled mapping, the primary direction first. A failure is
		/// logged and shown, and the next mapping runs.
		/// </summary>
		private void RunMapping(IController controller, bool enabled, SyncDirection primary, bool toOutlook, Action outlookPass, bool toService, Action servicePass)
		{
			if (!enabled || _abort)
			{
				return;
			}
			_controller = controller;
			try
			{
				Action[] passes = primary == SyncDirection.Outlook2Google
					? new[] { toService ? servicePass : null, toOutlook ? outlookPass : null }
					: new[] { toOutlook ? outlookPass : null, toService ? servicePass : null };
				foreach (Action pass in passes)
				{
					if (pass != null && !_abort) pass();
				}
			}
			catch (Exception ex)
			{
				ShowError("Sync mapping failed.", ex);
			}
			finally
			{
				_controller = null;
			}
		}

		/// <summary>
		/// The calendar range of a mapping: its own, or the default range of the settings when
		/// UseDefSyncRange is set.
		/// </summary>
		private void GetRange(CalendarFeedMapping fm, out DateTime start, out DateTime end)
		{
			bool all = fm.UseDefSyncRange ? _settings.SYNC_USEALLITEMS : fm.SyncUseAllItems;
			bool dayRange = fm.UseDefSyncRange ? _settings.SYNC_USEDAYRANGE : fm.SyncUseDayRange;
			if (all)
			{
				start = DateTime.MinValue;
				end = DateTime.MaxValue;
			}
			else if (dayRange)
			{
				start = DateTime.Today.AddDays(-(fm.UseDefSyncRange ? _settings.SYNC_DAYRANGE_START : fm.SyncByDayStart));
				end = DateTime.Today.AddDays(fm.UseDefSyncRange ? _settings.SYNC_DAYRANGE_END : fm.SyncByDayEnd);
			}
			else
			{
				start = fm.UseDefSyncRange ? _settings.SYNC_STARTRANGE : fm.SyncStartRange;
				end = fm.UseDefSyncRange ? _settings.SYNC_ENDRANGE : fm.SyncEndRange;
			}
		}

		private void OnStatus(string statusMessage, string activeEvent, long index, long total)
		{
			EventLogger.Trace("{0} {1} ({2}/{3})", statusMessage, activeEvent, index, total);
			if (_status != null) _status.SetStatus(statusMessage, activeEvent, index, total);
		}

		/// <summary>
		/// Stops the mapping unless it continues on errors.
		/// </summary>
		private void OnError(Exception ex, string subject, bool continueOnError, ref bool cancel)
		{
			ShowError("Sync error [" + subject + "]", ex);
			cancel = !continueOnError;
		}

		/// <summary>
		/// Logs the error and shows it; the dialog closes itself after ERRORDLG_TIMEOUT seconds when
		/// ERRORDLG_AUTOCLOSE is on.
		/// </summary>
		private void ShowError(string message, Exception ex)
		{
			EventLogger.TraceError(message, ex);
			using (var dialog = new frmError(message, ex, _settings.ERRORDLG_AUTOCLOSE ? _settings.ERRORDLG_TIMEOUT : -1))
			{
				dialog.ShowDialog();
			}
		}

		#endregion

		/// <summary>
		/// In the tray this asks the add-in to stop its sync.
		/// </summary>
		public void Abort()
		{
			if (_trayMode)
			{
				if (SyncAbort != null) SyncAbort();
				return;
			}
			_abort = true;
			IController controller = _controller;
			if (controller != null)
			{
				controller.AbortCurrentSync();
			}
		}

		public void Dispose()
		{
			if (_timer != null)
			{
				_timer.Stop();
				_timer.Dispose();
				_timer = null;
			}
			if (!_trayMode && _running)
			{
				Abort();
			}
		}
	}
}
