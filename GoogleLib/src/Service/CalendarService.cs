/*
 * Wraps the Google Calendar v3 API behind a local encrypted JSON object cache. Reads come from the
 * cache, and writes go to the API and then store the server's reply back in the cache. A caller
 * creates an instance with CreateInstance, calls Initialize to get OAuth credentials kept in a
 * FileDataStore, then calls RefreshCache to pull calendars and events using per-calendar sync
 * tokens. Events are cached in a collection named by their calendar id, list entries under
 * "#calendarlist" and sync state under "#sync". Range queries filter cached events through
 * OccursWithin, which steps through recurrence rules, and batch writes send at most 50 requests
 * per batch.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Linq;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Flows;
using Google.Apis.Services;
using System.Net;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Requests;
using Newtonsoft.Json;
using System.Text.RegularExpressions;
using Google.Apis.Util.Store;
using System.Net.Http;
using System.Collections.Specialized;
using System.Threading;
using System.IO;
using ObjectCache;
using System.Globalization;

namespace GoogleLib.Service {
	public class CalendarService : IDisposable {
		/// <summary>
		/// Numeric ids match the string keys of _colorTable; EventColorToCalendarColor maps each
		/// one to the CalendarColor member with the same name.
		/// </summary>
		public enum EventColor {
			Lavender = 1,
			Sage = 2,
			Grape = 3,
			Flamingo = 4,
			Banana = 5,
			Tangerine = 6,
			Peacock = 7,
			Graphite = 8,
			Blueberry = 9,
			Basil = 10,
			Tomato = 11
		}

		/// <summary>
		/// The numeric ids here are not in name order; conversions go through member names, as in
		/// EventColorToCalendarColor.
		/// </summary>
		public enum CalendarColor {
			Radicchio = 21,
			Cherry_Blossom = 22,
			Tomato = 3,
			Flamingo = 2,
			Tangerine = 4,
			Pumkin = 5,
			Mango = 6,
			Banana = 12,
			Citron = 11,
			Avacado = 10,
			Pistacio = 9,
			Sage = 12,
			Basil = 8,
			Eucalytus = 7,
			Peacock = 14,
			Cobalt = 15,
			Blueberry = 16,
			Lavender = 17,
			Wisteria = 18,
			Amythyst = 24,
			Grape = 23,
			Cocoa = 1,
			Graphite = 19,
			Birch = 20
		}
		/// <summary>
		/// Used by Purge: return true to let a cancelled event be removed from the local cache.
		/// </summary>
		public delegate bool SafeToDeleteHandler(string entryId, string calendarId);
		/// <summary>
		/// _GetEvents calls this once per fetched event with a running count that starts at 0 for
		/// each calendar.
		/// </summary>
		public delegate void RefreshStatus(long count);
		/// <summary>
		/// GetColors writes these names into the ETag field of each event ColorDefinition, and
		/// writes an empty string for ids that are not listed.
		/// </summary>
		private static Dictionary<string, string> _colorTable = new Dictionary<string, string>() {
			{"1", "Lavender"},
			{"2", "Sage"},
			{"3", "Grape"},
			{"4", "Flamingo"},
			{"5", "Banana"},
			{"6", "Tangerine"},
			{"7", "Peacock"},
			{"8", "Graphite"},
			{"9", "Blueberry"},
			{"10", "Basil"},
			{"11", "Tomato"}

		};

		/// <summary>
		/// Stays null until Initialize gets a credential; every API method builds a new client from
		/// it.
		/// </summary>
		BaseClientService.Initializer _authenticator;
		/// <summary>
		/// Holds events keyed by calendar id, calendar list entries under "#calendarlist" and
		/// SyncState under "#sync".
		/// </summary>
		JsonObjectCache _cache;
		string _userName;
		FileDataStore _dataStore;
		string _userNameKey;
		bool _showHiddenInvitations;

		public IWebProxy Proxy { set; get; }
		public bool ShowHiddenInvitations {
			set { _showHiddenInvitations = value; }
			get { return _showHiddenInvitations; }
		}
		/// <summary>
		/// Passed to the code receiver during Initialize, so set it before calling Initialize.
		/// </summary>
		public AuthMode AuthMode { set; get; } = Service.AuthMode.InternetExplorer;

		public void ResetCache() {
			_cache.ResetCache();
		}

		/// <summary>
		/// Deletes the cache directory and everything in it from disk, or does nothing if it is
		/// absent.
		/// </summary>
		public void FlushCache() {
			if(Directory.Exists(_cache.CacheDir))
				Directory.Delete(_cache.CacheDir, true);
		}
		
		/// <summary>
		/// The cache lives under cacheDir\Cache\Google\&lt;userName&gt;, and a null user name is
		/// treated as empty. Initialize must still be called with the user name to authorize.
		/// </summary>
		public static CalendarService CreateInstance(string cacheDir, string userName, bool showHiddenInvitations = false, string appName = "torraLia", bool fipsComplaint = false) {
			userName = userName ?? "";
			var cache = new JsonObjectCache(Path.Combine(cacheDir, @"Cache\Google", userName), JsonObjectCache.CacheMode.AllDisk, "cache") { fipsCompliance = fipsComplaint };			
			return new CalendarService(cache, showHiddenInvitations, "torraLia");
		}



		/// <summary>
		/// Forces cached objects to be encrypted. The data store created here lets IsAuthorized and
		/// Unauthorize work before Initialize.
		/// </summary>
		private CalendarService(JsonObjectCache cache, bool showHiddenInvitations, string appName = "torraLia") {
			_showHiddenInvitations = showHiddenInvitations;
			_cache = cache;			
			_cache.ObjectType = JsonObjectCache.CacheObjectType.Encrypt;
			_dataStore = new FileDataStore(appName);
		}

		/// <summary>
		/// Runs the OAuth flow synchronously and turns any failure into AuthorizationFailed. Only
		/// on success does it set _authenticator, which all later API calls need.
		/// </summary>
		public void Initialize(string userName, string appName = "torraLia") {
			_userName = userName;
			_userNameKey = userName + "@Google.Api.Calendars";
			_dataStore = new FileDataStore(appName);
			var clientSecrets = new ClientSecrets {
				ClientId = KeyChain.ClientID,
				ClientSecret = KeyChain.SecretKey
			};

			UserCredential credential;
			try {
				credential = AuthorizeAsyncCore(
					clientSecrets,
					new[] { Google.Apis.Calendar.v3.CalendarService.Scope.Calendar },
					_userName,
					_userNameKey,
					CancellationToken.None,
					AuthMode,
					_dataStore
				);
				// A null credential returns without setting _authenticator, so on a first call
				// Authenticate will throw.
				if(credential == null) return;
			} catch(AggregateException ex) {
				// Wait() wraps task failures, so the message comes from the first inner exception.
				throw new AuthorizationFailed(ex.InnerExceptions[0].Message);
			} catch(Exception ex) {
				throw new AuthorizationFailed(ex.Message);
			}

			_authenticator = new BaseClientService.Initializer() {
				HttpClientInitializer = credential,
				ApplicationName = "torraLia"
			};			
		}

		/// <summary>
		/// The flow reads and writes tokens in dataStore under the key in user, so a token stored
		/// earlier is reused instead of prompting again. email only goes to the code receiver.
		/// </summary>
		private static UserCredential AuthorizeAsyncCore(
			ClientSecrets clientSecrets,
			IEnumerable<string> scopes,
			string email,
			string user,
			CancellationToken taskCancellationToken,
			AuthMode authMode,
			IDataStore dataStore = null) {
			var initializer = new GoogleAuthorizationCodeFlow.Initializer {
				ClientSecrets = clientSecrets,
				Scopes = scopes,
				DataStore = dataStore
			};
			var consolidateAuthorizationTask = new AuthorizationCodeInstalledApp(
				new GoogleAuthorizationCodeFlow(initializer),
				new NativeServiceCodeReceiver() { Username = email, AuthMode = authMode })
				.AuthorizeAsync(user, taskCancellationToken);

			// Blocks the caller; failures surface as AggregateException, which Initialize unwraps.
			consolidateAuthorizationTask.Wait();
			return consolidateAuthorizationTask.Result;
		}

		/// <summary>
		/// Removes only the stored token; this instance keeps its current _authenticator until
		/// Initialize runs again.
		/// </summary>
		public void Unauthorize(string userName) {

			_dataStore.DeleteAsync<Google.Apis.Auth.OAuth2.Responses.TokenResponse>(userName + "@Google.Api.Calendars").Wait();

		}

		/// <summary>
		/// Only checks that a token is stored, not that it is still valid, and blocks on the data
		/// store read.
		/// </summary>
		public bool IsAuthorized(string userName) {
			if(String.IsNullOrEmpty(userName)) return false;
			var task = _dataStore.GetAsync<Google.Apis.Auth.OAuth2.Responses.TokenResponse>(userName + "@Google.Api.Calendars");
			if(task == null) return false;
			return (task.Result != null);
		}

		/// <summary>
		/// Issues one calendar list request so that bad credentials raise an exception; the
		/// response is discarded.
		/// </summary>
		public void Authenticate() {
			if(_authenticator == null) throw new Exception("Service not initialized");
			var cl = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var listRequest = cl.CalendarList.List().Execute();

		}

		/// <summary>
		/// Does nothing unless a token is stored for the current user. It rebuilds the cached
		/// calendar list, then syncs each calendar's events incrementally with the token saved for
		/// that calendar. If the server answers 410 Gone because a token expired, it drops that
		/// calendar's cached events and resyncs it in full with no token. Any other API error
		/// propagates before the sync state is saved, so the tokens already on disk are reused next
		/// time.
		/// </summary>
		public void RefreshCache(RefreshStatus refreshStatus = null, string calendarId = null) {
			var cacheInfo = _cache.GetObject<SyncState>("Sync.Calendars", "#sync", true) ?? new SyncState();
			if(IsAuthorized(_userName)) {
				// Clears the cached list, then removes one by one anything GetObjects still
				// returns, so GetCalendarList below finds the cache empty and fetches from the
				// API.
				_cache.RemoveAllObjects<CalendarListEntry>("#calendarlist");
				_cache.GetObjects<CalendarListEntry>("#calendarlist").ForEach((x) => { _cache.RemoveObject<CalendarListEntry>(x.Id, "#calendarlist"); });
				// The full list is fetched and cached either way; calendarId only limits which
				// calendars get their events synced.
				var calendarList = calendarId == null ? GetCalendarList(false) : GetCalendarList(false).Where(x => x.Id == calendarId).ToList();
				foreach(var cal in calendarList) {
					_cache.AddObject(cal.Id, cal, "#calendarlist");
					try {
						string syncToken = null;
						if(cacheInfo.SyncTokenList.ContainsKey(cal.Id)) {
							syncToken = cacheInfo.SyncTokenList[cal.Id];
						}

						// syncToken is passed by reference and comes back as the token from the
						// last page, which is stored for the next run.
						_GetEvents(cal.Id, cacheInfo.LastSync, ref syncToken, refreshStatus);

						if(cacheInfo.SyncTokenList.ContainsKey(cal.Id)) {
							cacheInfo.SyncTokenList[cal.Id] = syncToken;
						} else {
							cacheInfo.SyncTokenList.Add(cal.Id, syncToken);
						}

					} catch(Google.GoogleApiException e) {
						// Gone means the sync token is no longer accepted, so a full listing from
						// an empty cache replaces the incremental one.
						if(e.HttpStatusCode == System.Net.HttpStatusCode.Gone) {
							string syncToken = null;
							_cache.RemoveAllObjects<Event>(cal.Id);
							_GetEvents(cal.Id, DateTime.MinValue, ref syncToken, refreshStatus);

							if(cacheInfo.SyncTokenList.ContainsKey(cal.Id)) {
								cacheInfo.SyncTokenList[cal.Id] = syncToken;
							} else {
								cacheInfo.SyncTokenList.Add(cal.Id, syncToken);
							}

						} else {
							throw;
						}
					}
				}
				// Recorded in UTC and saved only after every selected calendar has synced.
				cacheInfo.LastSync = DateTime.UtcNow;
				_cache.AddObject("Sync.Calendars", cacheInfo, "#sync");
			}
		}

		public List<Event> GetEvents(string calendarId, Func<Event, bool> filter) {
			return _cache.GetObjects<Event>(calendarId, filter, true);
		}

		public List<Event> GetEvents(string calendarId) {
			return _cache.GetObjects<Event>(calendarId);
		}

		/// <summary>
		/// All-day events carry Date as "yyyy-MM-dd" and come back at midnight with an unspecified
		/// kind; timed events are converted to local time. A null argument or a parse failure
		/// yields null.
		/// </summary>
		public static DateTime? GetEventDate(EventDateTime time) {
			
			try {
				DateTime? localTime = time.Date == null ? time.DateTimeDateTimeOffset?.LocalDateTime : DateTime.ParseExact(time.Date, "yyyy-MM-dd", null);
				return (localTime == null) ? null : (DateTime?)localTime;
			} catch {
				return null;
			}
		}

		/// <summary>
		/// Parses the three compact forms found in RRULE UNTIL values: date only, date with time,
		/// and date with time plus a trailing Z. Any failure, including null input, returns
		/// DateTime.MinValue.
		/// </summary>
		public static DateTime TextToDate(string s) {
			try {
				if (s.Contains("T")) {
					if (s.Contains("Z")) {
						// ParseExact leaves the kind unspecified, and ToLocalTime treats an
						// unspecified kind as UTC, so the trailing Z is honoured.
						var dt = DateTime.ParseExact(s, @"yyyyMMdd""T""HHmmss""Z""", new CultureInfo("en-US"));
						dt = dt.ToLocalTime();
						return dt;
					}
					else
						return DateTime.ParseExact(s, @"yyyyMMdd""T""HHmmss", new CultureInfo("en-US"));
				}
				else return DateTime.ParseExact(s, @"yyyyMMdd", new CultureInfo("en-US"));
			} catch {
				return DateTime.MinValue;
			}
		}

		//returns true if the EventDateTime is within a date range
		public static bool Between(EventDateTime time, DateTime startTime, DateTime endTime) {
			// startTime is an inclusive lower bound with its time of day, but the upper bound is
			// the start of the day after endTime, so all of endTime's day counts. For example,
			// endTime at 15:00 still includes an event at 23:00 that day. A missing start throws
			// inside the try and returns false.
			try {
				DateTime? localTime = time.Date == null ? time.DateTimeDateTimeOffset?.LocalDateTime : DateTime.ParseExact(time.Date, "yyyy-MM-dd", null);
				return localTime.Value >= startTime && localTime.Value < endTime.Date.AddDays(1);
			} catch(Exception) {
				return false;
			}
		}

		/// <summary>
		/// Splits "K=V;K=V" into a case-insensitive StringDictionary where the first occurrence of
		/// a key wins. Looking up a missing key gives null, which OccursWithin relies on for
		/// defaults. For example, "FREQ=WEEKLY;COUNT=3;" gives FREQ→WEEKLY and COUNT→3. A part
		/// without '=' throws IndexOutOfRangeException.
		/// </summary>
		public static StringDictionary ParseRRule(string rrule) {
			var result = new StringDictionary();
			var keyValues = rrule.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
			foreach(var keyValue in keyValues) {
				var kv = keyValue.Split(new char[] { '=' });
				if(!result.ContainsKey(kv[0])) result.Add(kv[0], kv[1]);
			}
			return result;
		}

		/// <summary>
		/// Maps each listed background value to its replacement and returns any other value, null
		/// included, unchanged.
		/// </summary>
		public static string UpgradeEventColor(string color) {
			switch(color) {
				case "#a4bdfc":
					return "#7986CB";
				case "#7ae7bf":
					return "#33B679";
				case "#dbadff":
					return "#8E24AA";
				case "#ff887c":
					return "#E67C73";
				case "#fbd75b":
					return "#F6BF26";
				case "#ffb878":
					return "#F4511E";

				case "#46d6db":
					return "#039BE5";
				case "#e1e1e1":
					return "#616161";
				case "#5484ed":
					return "#3F51B5";
				case "#51b749":
					return "#0B8043";
				case "#dc2127":
					return "#D50000";
				default:
					return color;
			}
		}

		/// <summary>
		/// Returns null for non-numeric input. Ids 1–11 are mapped by member name, so "7" (Peacock)
		/// becomes "14"; any other number comes back unchanged as text.
		/// </summary>
		public static string EventColorToCalendarColor(string eventColorId) {

			var i = 0;
			if(!int.TryParse(eventColorId, out i))
				return null;
			switch(i) {
				case (int)EventColor.Lavender:
					i = (int)CalendarColor.Lavender;
					break;
				case (int)EventColor.Sage:
					i = (int)CalendarColor.Sage;
					break;
				case (int)EventColor.Grape:
					i = (int)CalendarColor.Grape;
					break;
				case (int)EventColor.Flamingo:
					i = (int)CalendarColor.Flamingo;
					break;
				case (int)EventColor.Banana:
					i = (int)CalendarColor.Banana;
					break;
				case (int)EventColor.Tangerine:
					i = (int)CalendarColor.Tangerine;
					break;
				case (int)EventColor.Peacock:
					i = (int)CalendarColor.Peacock;
					break;
				case (int)EventColor.Graphite:
					i = (int)CalendarColor.Graphite;
					break;
				case (int)EventColor.Blueberry:
					i = (int)CalendarColor.Blueberry;
					break;
				case (int)EventColor.Basil:
					i = (int)CalendarColor.Basil;
					break;
				case (int)EventColor.Tomato:
					i = (int)CalendarColor.Tomato;
					break;
				default:
					break;
			}
			return i.ToString();
		}

		/// <summary>
		/// Fetches the palette from the API on every call without caching it, and returns only the
		/// event colors, rewritten in place.
		/// </summary>
		public IDictionary<string, ColorDefinition> GetColors() {
			var cl = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var colors = cl.Colors.Get().Execute();
			foreach(var colorKV in colors.Event__) {
				colorKV.Value.Background = UpgradeEventColor(colorKV.Value.Background);
				if(_colorTable.ContainsKey(colorKV.Key)) {
					colorKV.Value.ETag = _colorTable[colorKV.Key];
				} else {
					colorKV.Value.ETag = "";
				}
			}

			return colors.Event__;
		}

		/// <summary>
		/// useCache is passed straight to the cache; IsModified passes false.
		/// </summary>
		public Event GetEvent(string eventId, string calendarId, bool useCache = true) {
			return _cache.GetObject<Event>(eventId, calendarId, useCache);
		}

		/// <summary>
		/// Exceptions are the cached instances whose RecurringEventId is the series id.
		/// </summary>
		public List<Event> GetEventExceptions(string calendarId, string eventId) {
			return GetEvents(calendarId, (x) => { return x.RecurringEventId == eventId; });
		}

		/// <summary>
		/// Decides whether a cached event should appear in a query window. Instances of a series
		/// always return false, because GetEvents adds them through their master. A single event is
		/// tested with Between, and cancelled single events always pass so callers see deletions.
		/// For a series, it reads FREQ, INTERVAL, COUNT and UNTIL from the RRULE lines and steps
		/// from the first start until it finds an occurrence inside [startTime, endTime] or passes
		/// the rule's end.
		/// </summary>
		public bool OccursWithin(Event event1, DateTime startTime, DateTime endTime) {
			try {
				// A failed read of Created is also replaced with MinValue, giving the sort in
				// GetEvents a value for every event.
				if(!event1.CreatedDateTimeOffset.HasValue) event1.CreatedDateTimeOffset = DateTimeOffset.MinValue;
			} catch {
				event1.CreatedDateTimeOffset = DateTimeOffset.MinValue;
			}
			if(event1.RecurringEventId != null) return false;
			if((event1.Recurrence == null) || (event1.Recurrence.Any() == false)) {
				if(event1.Status == "cancelled") return true;
				if((event1.Start.Date != null) || (event1.Start?.DateTimeDateTimeOffset != null))
					return Between(event1.Start, startTime, endTime);
				return false;
			} else {
				// Joins every RRULE line's body into one rule string and skips other lines such as
				// EXDATE. For example, ["RRULE:FREQ=DAILY;COUNT=5"] becomes
				// "RRULE:FREQ=DAILY;COUNT=5;".
				var rrule = new StringBuilder();
				rrule.Append("RRULE:");
				event1.Recurrence.ToList().ForEach((x) => {
					var r = Regex.Match(x, @"RRULE:(.*)");
					if(r.Success)
						rrule.Append(r.Groups[1].Value + ";");
				});
				var dict = ParseRRule(Regex.Match(rrule.ToString(), @"RRULE:(.*)").Groups[1].Value);
				// A missing COUNT gives -1, meaning no count limit, and a missing INTERVAL gives
				// 1. A missing FREQ gives null, which ends the stepping loop on its first pass.
				var count = Convert.ToInt32(dict["COUNT"] ?? "-1");
				var interval = Convert.ToInt32(dict["INTERVAL"] ?? "1");
				var freq = dict["FREQ"];
				if(event1.Recurrence != null) {
					var startDate = GetEventDate(event1.Start);
					if(startDate == null) return false;
					// Without COUNT or UNTIL, stepping continues until one day past endTime.
					DateTime? endDate = endTime.AddDays(1);
					// The end is start plus interval×count units. For example, WEEKLY with
					// INTERVAL=2 and COUNT=3 gives start + 2×7×3 = 42 days.
					if(count > -1) {
						try {
							if(freq == "DAILY")
								endDate = startDate.Value.AddDays(interval * count);
							else if(freq == "MONTHLY")
								endDate = startDate.Value.AddMonths(interval * count);
							else if(freq == "WEEKLY")
								endDate = startDate.Value.AddDays(interval * 7 * count);
							else if(freq == "YEARLY")
								endDate = startDate.Value.AddYears(interval * count);
						} catch(Exception e) {
							// Going past DateTime's range is reported as no overlap; other errors
							// are rethrown with the event summary appended.
							if(e.Message.Contains("un-representable")) return false;
							throw new Exception($"{e.Message} [{event1.Summary}]");
						}

					}
					// UNTIL replaces any COUNT-based end. An unparsable value becomes MinValue, so
					// the loop stops after its first step.
					if(!string.IsNullOrEmpty(dict["UNTIL"])) endDate = TextToDate(dict["UNTIL"]);
					if((startDate >= startTime) && (startDate <= endTime))
						return true;
					if((endDate >= startTime) && (endDate <= endTime)) return true;
					// Each pass advances by one interval. For example, DAILY with INTERVAL=3
					// checks start+3, start+6 and so on. An interval of 0 or less skips the loop.
					while(interval > 0) {
						if(freq == "DAILY")
							startDate = startDate.Value.AddDays(interval);
						else if(freq == "MONTHLY")
							startDate = startDate.Value.AddMonths(interval);
						else if(freq == "WEEKLY")
							startDate = startDate.Value.AddDays(interval * 7);
						else if(freq == "YEARLY")
							startDate = startDate.Value.AddYears(interval);
						else break;

						// Stop once an occurrence falls after the rule's end.
						if(startDate > endDate) break;
						if((startDate >= startTime) && (startDate <= endTime))
							return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Filters the cached events of one calendar through OccursWithin. For each series master
		/// it then appends that series' cached exceptions, stamping each with the master's Updated
		/// value; this changes the cached objects in memory. The result is sorted by the Created
		/// text in sortable "s" form followed by RecurringEventId, so the text order matches
		/// creation order to the second.
		/// </summary>
		public List<Event> GetEvents(string calendarId, DateTime startTimeUTC, DateTime endTimeUTC) {

			var events = _cache.GetObjects<Event>(calendarId, (event1) => {
				return OccursWithin(event1, startTimeUTC, endTimeUTC);
			}, true);

			var eventList = new Dictionary<string, Event>();
			events.ForEach((x) => {if(!eventList.ContainsKey(x.Id)) eventList.Add(x.Id, x); });

			foreach(var evnt in eventList.Values.Where(x=>x.Recurrence != null)) {
				var exceptions = GetEventExceptions(calendarId, evnt.Id);
				exceptions.ForEach((x) => { x.UpdatedDateTimeOffset = evnt.UpdatedDateTimeOffset; });
				events.AddRange(exceptions.Where(x => !eventList.ContainsKey(x.Id)));
			}
			return events.OrderBy(x => (x.CreatedDateTimeOffset.HasValue ? x.CreatedDateTimeOffset.Value : DateTime.MinValue).ToString("s") + x.RecurringEventId).ToList();
		}



		/// <summary>
		/// Pages through events.list for one calendar. With a sync token the server returns only
		/// changes, deletions included; without one it returns a full listing that leaves out
		/// deleted events. Each event is stored in or removed from the cache, the ref syncToken
		/// ends as the last page's token, and the return value is every cached event of the
		/// calendar, not just those fetched.
		/// </summary>
		public List<Event> _GetEvents(string calendarId, DateTime? modifiedSince, ref string syncToken, RefreshStatus refreshStatus) {
			var evl = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var listRequest = evl.Events.List(calendarId);

			listRequest.ShowDeleted = true;
			listRequest.MaxAttendees = 5000;
			listRequest.ShowHiddenInvitations = _showHiddenInvitations;
			// Series come back as one master with RRULE plus separate exception instances, which
			// is the shape OccursWithin and GetEventExceptions expect.
			listRequest.SingleEvents = false;
			listRequest.SyncToken = syncToken;
			listRequest.EventTypesList = new List<EventsResource.ListRequest.EventTypesEnum>() {
				EventsResource.ListRequest.EventTypesEnum.Default,
				EventsResource.ListRequest.EventTypesEnum.WorkingLocation
			};
			// A full listing has nothing to delete locally, so deleted events are left out.
			if(syncToken == null) listRequest.ShowDeleted = false;
			Events events = null;
			long i = 0;
			var calendarEntry = GetCalendarList(false);

			do {
				events = listRequest.Execute();
				// A page with no items ends paging.
				if(events.Items == null) break;
				foreach(Event event1 in events.Items) {
					refreshStatus?.Invoke(i++);
					Event parent = null;
					if(event1.RecurringEventId != null) {
						parent = _cache.GetObject<Event>(event1.RecurringEventId, calendarId, true);
					}

					if(parent != null) {
						// When an instance of a cached series has no Updated value, its start is
						// rebuilt from the id text after the last underscore. "yyyyMMdd" gives an
						// all-day start and "yyyyMMddTHHmmssZ" gives a UTC timed start.
						if((event1.UpdatedDateTimeOffset == null) && (event1.RecurringEventId != null)) {
							event1.UpdatedDateTimeOffset = new DateTimeOffset(DateTime.UtcNow);
							var d = Regex.Match(event1.Id, @"(^_?.*)_(.*)");
							if(d.Success) {
								var dstr = d.Groups[2].Value;
								event1.Start = new EventDateTime();
								if(DateTime.TryParseExact(dstr, "yyyyMMdd", null, DateTimeStyles.AssumeLocal, out DateTime dto)) {
									event1.Start.Date = dto.ToString("yyyy-MM-dd");
									event1.Start.DateTimeDateTimeOffset = new DateTimeOffset(dto);
								} else if(DateTime.TryParseExact(dstr, @"yyyyMMdd\THHmmss\Z", null, DateTimeStyles.AssumeUniversal, out dto)) {
									event1.Start.DateTimeRaw = dstr;
									event1.Start.DateTimeDateTimeOffset = new DateTimeOffset(dto);
								}
							}
						}

					}
					// A cancelled single event with no Updated value, or a cancelled instance
					// whose series is not cached, is dropped. Other cancellations are stored so
					// the cancellation persists locally until Purge.
					if(event1.Status == "cancelled") {
						if(((event1.UpdatedDateTimeOffset == null) && (event1.RecurringEventId == null)) ||
							((event1.RecurringEventId != null) && (parent == null))
						) {
							_cache.RemoveObject<Event>(event1.Id, calendarId);
							continue;
						}
					}
					try {
						// Same MinValue default as in OccursWithin.
						if(!event1.CreatedDateTimeOffset.HasValue) event1.CreatedDateTimeOffset = DateTimeOffset.MinValue;
					} catch {
						event1.CreatedDateTimeOffset = DateTimeOffset.MinValue;
					}
					_cache.AddObject(event1.Id, event1, calendarId);
				}
				listRequest.PageToken = events.NextPageToken;
				// Overwritten on every page; the value from the final page is the one that
				// survives.
				syncToken = events.NextSyncToken;
				if(listRequest.UpdatedMinDateTimeOffset != null) {
					listRequest.UpdatedMinDateTimeOffset = new DateTimeOffset(modifiedSince.Value.ToUniversalTime());
				}
			} while(listRequest.PageToken != null);

			return _cache.GetObjects<Event>(calendarId);
		}

		/// <summary>
		/// Drops the attachment with the given Drive id and patches the event; SupportsAttachments
		/// is required for the API to accept attachment changes. The returned event is not written
		/// to the cache.
		/// </summary>
		public Event RemoveAttachment(Event evnt, string calendarId, string fileId) {
			var cal = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			evnt.Attachments = evnt.Attachments.Where((x) => { return x.FileId != fileId; }).ToList();
			var req = new EventsResource.PatchRequest(cal, evnt, calendarId, evnt.Id) { SupportsAttachments = true };
			return req.Execute();
		}

		/// <summary>
		/// Makes the event's attachments match fileList. Each file goes through updateFile and is
		/// attached if its Drive id is new. Any attachment whose title's file name is not among
		/// fileList's file names is passed to removeFile and detached. The event is patched and
		/// cached only if something changed. Matching uses file names only, so "a\x.pdf" keeps an
		/// attachment titled "x.pdf".
		/// </summary>
		public Event UpdateAttachments(Event evnt, string calendarId, List<string> fileList, Func<string, Google.Apis.Drive.v2.Data.File> updateFile, Action<string> removeFile) {
			var cal = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			if(evnt.Attachments == null) evnt.Attachments = new List<EventAttachment>();
			bool changed = false;
			foreach(var file in fileList) {
				var driveFile = updateFile(file);
				if(evnt.Attachments.All(x => x.FileId != driveFile.Id)) {
					var att = new EventAttachment();
					att.FileId = driveFile.Id;
					att.MimeType = driveFile.MimeType ?? GoogleLib.Service.MimeType.GetMimeType(Path.GetFileName(driveFile.Title));
					att.Title = Path.GetFileName(driveFile.Title);
					att.FileUrl = driveFile.AlternateLink;
					evnt.Attachments.Add(att);
					changed = true;
				}
			}
			// Iterates a snapshot because Attachments is replaced inside the loop.
			foreach(var attachment in evnt.Attachments.ToList()) {
				if(fileList.Any(x => Path.GetFileName(x) == Path.GetFileName(attachment.Title)) == false) {
					removeFile(attachment.FileId);
					evnt.Attachments = evnt.Attachments.Where((x) => { return x.FileId != attachment.FileId; }).ToList();
					changed = true;
				}
			}
			if(changed) {
				var req = new EventsResource.PatchRequest(cal, evnt, calendarId, evnt.Id) { SupportsAttachments = true };
				evnt = req.Execute();
				_cache.AddObject(evnt.Id, evnt, calendarId);
			}
			return evnt;
		}

		/// <summary>
		/// Returns null without sending a request when the file is already attached; otherwise
		/// returns the patched event without caching it.
		/// </summary>
		public Event AddAttachment(Event evnt, string calendarId, Google.Apis.Drive.v2.Data.File file) {
			var cal = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			if(evnt.Attachments == null) evnt.Attachments = new List<EventAttachment>();
			if(evnt.Attachments.Any(x => x.FileId == file.Id) == false) {
				var att = new EventAttachment();
				att.FileId = file.Id;
				att.MimeType = file.MimeType ?? GoogleLib.Service.MimeType.GetMimeType(Path.GetFileName(file.Title));
				att.Title = Path.GetFileName(file.Title);
				att.FileUrl = file.AlternateLink;
				evnt.Attachments.Add(att);
				var req = new EventsResource.PatchRequest(cal, evnt, calendarId, evnt.Id) { SupportsAttachments = true };
				return req.Execute();
			}
			return null;
		}

		/// <summary>
		/// Compares the JSON of the cached copy with the JSON of entry, so any field difference,
		/// ETag included, counts. A missing cached copy serializes as "null" and so reports
		/// modified.
		/// </summary>
		public bool IsModified(Event entry, string calendarId) {
			var cachedEntry = GetEvent(entry.Id, calendarId, false);
			var cachedjson = JsonConvert.SerializeObject(cachedEntry);
			var newjson = JsonConvert.SerializeObject(entry);
			return cachedjson != newjson;
		}

		/// <summary>
		/// Sends updates without notifications, in batches of 50 that each finish before the next
		/// starts; for example, 120 events go as 50, 50 and 20. Callbacks append results in the
		/// order the batch reports them and store each successful reply in the cache.
		/// </summary>
		public List<SyncResult<Event>> UpdateEvent(List<Event> events, string calendarId) {
			var cal = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var batch = new BatchRequest2(cal);
			List<SyncResult<Event>> results = new List<SyncResult<Event>>();
			int count = 0;
			foreach(var entry in events) {
				var update = cal.Events.Update(entry, calendarId, entry.Id);
				update.SendNotifications = false;
				batch.Queue<Event>(update,
					(content, error, i, message) => {
						results.Add(new SyncResult<Event>() {
							Item = content,
							Error = error,
							Message = message.StatusCode.ToString(),
							Index = i,
							Status = (BatchStatusCode)message.StatusCode
						});
						if(error == null) _cache.AddObject(content.Id, content, calendarId);
					});
				count++;
				if(count == 50) {
					batch.ExecuteAsync().Wait();
					count = 0;
					batch = new BatchRequest2(cal);
				}
			}
			if(count > 0) {
				batch.ExecuteAsync().Wait();
			}
			return results;
		}


		/// <summary>
		/// Clears Id on the caller's events so the server assigns one. Events with an ICalUID go
		/// through import; the rest are inserted without notifications. Batching and caching work
		/// as in UpdateEvent.
		/// </summary>
		public List<SyncResult<Event>> InsertEvent(List<Event> events, string calendarId) {
			var cal = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var batch = new BatchRequest2(cal);
			List<SyncResult<Event>> results = new List<SyncResult<Event>>();
			int count = 0;
			foreach(var entry in events) {
				entry.Id = null;
				IClientServiceRequest insert;
				if(!string.IsNullOrEmpty(entry.ICalUID)) {
					insert = cal.Events.Import(entry, calendarId);
				} else {
					insert = cal.Events.Insert(entry, calendarId);
					((EventsResource.InsertRequest)insert).SendNotifications = false;
				}

				batch.Queue<Event>(insert,
					(content, error, i, message) => {
						results.Add(new SyncResult<Event>() {
							Item = content,
							Error = error,
							Message = message.StatusCode.ToString(),
							Index = i,
							Status = (BatchStatusCode)message.StatusCode
						});
						if(error == null) _cache.AddObject(content.Id, content, calendarId);
					});
				count++;
				if(count == 50) {
					batch.ExecuteAsync().Wait();
					count = 0;
					batch = new BatchRequest2(cal);
				}
			}
			if(count > 0) {
				batch.ExecuteAsync().Wait();
			}
			return results;
		}

		/// <summary>
		/// A delete reply has no body, so each result carries the input event. The cache entry is
		/// also removed on 404 or 410, since the event is already absent on the server.
		/// </summary>
		public List<SyncResult<Event>> DeleteEvent(List<Event> events, string calendarId) {
			var cal = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var batch = new BatchRequest2(cal);
			List<SyncResult<Event>> results = new List<SyncResult<Event>>();
			int count = 0;
			foreach(var entry in events) {
				var delete = cal.Events.Delete(calendarId, entry.Id);
				delete.SendNotifications = false;
				batch.Queue<Event>(delete,
					(content, error, i, message) => {
						results.Add(new SyncResult<Event>() {
							Item = entry,
							Error = error,
							Message = message.StatusCode.ToString(),
							Index = i,
							Status = (BatchStatusCode)message.StatusCode
						});
						if(error == null || error.Code == 404 || error.Code == 410 || error.Code == 200) _cache.RemoveObject<Event>(entry.Id, calendarId);
					});
				count++;
				if(count == 50) {
					batch.ExecuteAsync().Wait();
					count = 0;
					batch = new BatchRequest2(cal);
				}
			}
			if(count > 0) {
				batch.ExecuteAsync().Wait();
			}
			return results;
		}


		/// <summary>
		/// Searches only the cached events of one calendar and skips events without a start or with
		/// cancelled status. startDate must equal GetEventDate exactly: local time for timed events
		/// and midnight for all-day ones. isException is matched against whether RecurringEventId
		/// is set.
		/// </summary>
		public List<Event> FindEvent(string calendarId,
					 string title,
					 DateTime startDate,
					 bool isException,
					 bool privateEntry = false) {
			title = title ?? "";
			if(privateEntry) {
				return _cache.GetObjects<Event>(calendarId)
						.Where(x => {
							if((x.Start == null) || (x.Status == "cancelled")) return false;
							var dateMatch = GetEventDate(x.Start) == startDate;
							// Private entries match on date and exception state, and on a title that
							// is the same or left empty.
							var titleMatch = string.IsNullOrEmpty(x.Summary) || x.Summary == title;
							var exceptionMatch = isException == (x.RecurringEventId != null);
							return dateMatch && titleMatch && exceptionMatch;
						}).ToList();
			} else {
				return _cache.GetObjects<Event>(calendarId)
					.Where(x => {
						if((x.Start == null) || (x.Status == "cancelled")) return false;
						// Writes "" into null summaries of the cached objects so the trimmed,
						// case-insensitive comparison below can run.
						x.Summary = x.Summary ?? "";
						if(String.Compare(x.Summary.Trim(), title.Trim(), true) != 0) return false;
						if(GetEventDate(x.Start) != startDate) return false;
						if(isException != (x.RecurringEventId != null)) return false;
						return true;
					}).ToList();
			};
		}

		/// <summary>
		/// InsertCalendar sends only the summary, so only calendarName reaches the server.
		/// </summary>
		public CalendarListEntry CreateCalendar(string calendarName, string timeZone = null) {
			var entry = new CalendarListEntry();
			entry.Summary = calendarName;
			entry.TimeZone = "America/New_York";
			return InsertCalendar(entry);
		}

		/// <summary>
		/// Served from the cache unless it is empty or refresh is true; the API listing includes
		/// hidden calendars and follows every page.
		/// </summary>
		public List<CalendarListEntry> GetCalendarList(bool refresh = false) {
			if(refresh) _cache.RemoveAllObjects<CalendarListEntry>("#calendarlist");
			var entries = _cache.GetObjects<CalendarListEntry>("#calendarlist");
			if(entries.Count() > 0) return entries;
			var cl = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var listRequest = cl.CalendarList.List();
			listRequest.ShowHidden = true;
			CalendarList calendarList = null;
			do {
				calendarList = listRequest.Execute();
				if(calendarList.Items == null) break;
				foreach(var calendarListEntry in calendarList.Items) {

					_cache.AddObject(calendarListEntry.Id, calendarListEntry, "#calendarlist");
				}
				listRequest.PageToken = calendarList.NextPageToken;
			} while(calendarList.NextPageToken != null);

			return _cache.GetObjects<CalendarListEntry>("#calendarlist");
		}

		/// <summary>
		/// Sends the whole entry as a calendar list update and caches the server's version under
		/// its id.
		/// </summary>
		public CalendarListEntry UpdateCalendar(CalendarListEntry upsertCalendarList) {
			var cl = new Google.Apis.Calendar.v3.CalendarService(_authenticator);

			var result = cl.CalendarList.Update(upsertCalendarList, upsertCalendarList.Id).Execute();
			_cache.AddObject(result.Id, result, "#calendarlist");
			return result;
		}

		/// <summary>
		/// Creates a calendar with only the summary, then fetches its list entry so the returned
		/// and cached object has list-entry fields.
		/// </summary>
		public CalendarListEntry InsertCalendar(CalendarListEntry upsertCalendarList) {
			var cl = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var value = new Google.Apis.Calendar.v3.Data.Calendar();
			value.Summary = upsertCalendarList.Summary;
			var cal = cl.Calendars.Insert(value).Execute();
			var listEntry = cl.CalendarList.Get(cal.Id).Execute();
			_cache.AddObject(listEntry.Id, listEntry, "#calendarlist");
			return listEntry;
		}

		/// <summary>
		/// Removes the calendar from the user's calendar list and from the cached list; its cached
		/// events stay.
		/// </summary>
		public string DeleteCalendar(string calendarId) {
			var cl = new Google.Apis.Calendar.v3.CalendarService(_authenticator);
			var result = cl.CalendarList.Delete(calendarId).Execute();
			_cache.RemoveObject<CalendarListEntry>(calendarId, "#calendarlist");
			return result;
		}

		/// <summary>
		/// Searches the cached list only, case-insensitively, and returns null when nothing
		/// matches.
		/// </summary>
		public CalendarListEntry FindCalendar(string title) {
			return _cache.GetObjects<CalendarListEntry>("#calendarlist").FirstOrDefault(x => String.Compare(x.Summary, title, true) == 0);
		}

		/// <summary>
		/// Unlike GetEventDate, all-day dates are marked Local and parse errors are not caught.
		/// </summary>
		public DateTime? GetDate(EventDateTime time) {
			if(time.Date == null) {
				return time.DateTimeDateTimeOffset?.LocalDateTime;
			} else {
				return DateTime.SpecifyKind(DateTime.ParseExact(time.Date, "yyyy-MM-dd", null), DateTimeKind.Local);
			}
		}

		/// <summary>
		/// An all-day value takes the local calendar date of time, and a timed value is stored in
		/// UTC; timeZone is copied as given in both cases.
		/// </summary>
		public EventDateTime ToDate(DateTime time, bool allDay, string timeZone = null) {
			var result = new EventDateTime();
			if(allDay) {
				result.Date = time.ToLocalTime().Date.ToString("yyyy-MM-dd");
				result.TimeZone = timeZone;
			} else {
				result.DateTimeDateTimeOffset = new DateTimeOffset(time.ToUniversalTime());
				result.TimeZone = timeZone;
			}
			return result;
		}

		public bool IsPrivateConfidential(Event entry) {
			return entry.Visibility == "private" || entry.Visibility == "confidential";
		}
		public bool IsPublic(Event entry) {
			return entry.Visibility == "public" || entry.Visibility == "default";
		}


		/// <summary>
		/// Requires a series id and an underscore after position 10 of Id. An Id with no underscore
		/// gives -1, and a null Id compares as false.
		/// </summary>
		public bool IsRecurringException(Event entry) {
			return (entry.RecurringEventId != null) && (entry.Id?.IndexOf("_") > 10);
		}
		/// <summary>
		/// A null Start throws.
		/// </summary>
		public bool IsAllDay(Event entry) {
			return entry.Start.DateTimeDateTimeOffset == null;
		}

		public void Dispose() {
			_cache.Dispose();
		}

		/// <summary>
		/// Removes cancelled single events from the local cache only, for one calendar or all of
		/// them. safeToDelete can veto each removal, and series instances are never touched.
		/// </summary>
		public void Purge(string calendarId = null, SafeToDeleteHandler safeToDelete = null) {
			foreach(var cal in string.IsNullOrEmpty(calendarId) ? GetCalendarList(false) : GetCalendarList(false).Where(x => x.Id == calendarId)) {
				foreach(var event1 in GetEvents(cal.Id).Where(x => x.Status == "cancelled" && x.RecurringEventId == null)) {
					if(safeToDelete == null || safeToDelete(event1.Id, cal.Id)) _cache.RemoveObject<Event>(event1.Id, cal.Id);
				}
			}
		}

	}
}
