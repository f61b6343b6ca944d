using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml.Serialization;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PocketInformantLib
{
    /// <summary>
    /// The service's I/O. Each kind of item lives at the path named by its XmlRoot (tasks, events,
    /// notes, ...) and travels as JSON; the reply to a write or a read of changes is a PIResponse
    /// (status, the server time to keep, the affected ids). A read of changes also carries the
    /// changed items in an array named like the path. Items are kept in the context's cache, one
    /// region per kind, keyed by uid; the session's last…Edit/Delete times are kept there too.
    /// </summary>
    public class PIClient
    {
        /// <summary>
        /// The service address; appSettings "PocketInformantBaseUri" points it elsewhere.
        /// </summary>
        private static string BaseUri = ConfigurationManager.AppSettings["PocketInformantBaseUri"] ?? "https://api.pocketinformant.com/";

        private PISessionContext _context;

        public PIClient(PISessionContext context)
        {
            this._context = context;
            this.SessionRetry = 1;
            this.SessionTimeout = TimeSpan.FromSeconds(100);
        }

        public IWebProxy Proxy { get; set; }

        /// <summary>
        /// How many times a call whose session has expired starts a new session and is sent again.
        /// </summary>
        public int SessionRetry { get; set; }

        /// <summary>
        /// Time allowed for each request.
        /// </summary>
        public TimeSpan SessionTimeout { get; set; }

        #region session

        public PIUser Authenticate()
        {
            this.SessionStart();
            this._context.User = JsonConvert.DeserializeObject<PIUser>(this.Call("GET", "user", null));
            return this._context.User;
        }

        /// <summary>
        /// Signs in with the context's credentials. The stamps of the previous sessions are kept
        /// from the cache, so only changes since then are read.
        /// </summary>
        public void SessionStart()
        {
            var login = new { username = this._context.Credentials.UserName, password = this._context.Credentials.Password };
            var session = JsonConvert.DeserializeObject<PISession>(this.Call("POST", "session", login, false));
            var kept = this._context.Cache.GetObject<PISession>("session", "#session");
            if (kept != null)
            {
                kept.sessionID = session.sessionID;
                kept.userID = session.userID;
                session = kept;
            }
            this._context.Session = session;
        }

        public bool IsSessionAlive()
        {
            if (this._context.Session == null)
                return false;
            try
            {
                this.Call("GET", "session", null, false);
                return true;
            }
            catch (PocketInformantInvalidCredException)
            {
                return false;
            }
        }

        public void SessionEnd()
        {
            if (this._context.Session == null)
                return;
            try
            {
                this.Call("DELETE", "session", null, false);
            }
            finally
            {
                this.SaveSession();
                this._context.Session = null;
            }
        }

        private void SaveSession()
        {
            if (this._context.Session != null)
                this._context.Cache.AddObject<PISession>("session", this._context.Session, "#session");
        }

        public void ResetLocalCache()
        {
            this._context.Cache.ResetCache();
            this._context.Session = null;
        }

        #endregion

        #region reading

        /// <summary>
        /// Reads the changes since the last read into the cache: the lists every item refers to
        /// (calendars, folders, tags, contexts, locations, alarms) always, notes, tasks and events
        /// (with their exceptions and attendees) when asked. fullRefresh reads the whole history.
        /// </summary>
        public void RefereshCache(bool notes, bool tasks, bool events, bool fullRefresh)
        {
            if (this._context.Session == null)
                this.SessionStart();
            if (fullRefresh)
                this._context.Session = this.ResetStamps(this._context.Session);

            this.Refresh<PICalendar>();
            this.Refresh<PIFolder>();
            this.Refresh<PITag>();
            this.Refresh<PIContext>();
            this.Refresh<PILocation>();
            this.Refresh<PIAlarm>();
            if (notes)
                this.Refresh<PINote>();
            if (tasks)
                this.Refresh<PITask>();
            if (events)
            {
                this.Refresh<PIEvent>();
                this.Refresh<PIEventException>();
                this.Refresh<PIAttendee>();
            }
            this.SaveSession();
        }

        private PISession ResetStamps(PISession session)
        {
            foreach (var field in typeof(PISession).GetFields().Where(x => x.FieldType == typeof(DateTime)))
                field.SetValue(session, DateTime.MinValue);
            return session;
        }

        /// <summary>
        /// Session field names of each kind's stamps (lastTaskEdit, lastTaskDelete, ...). Attendees
        /// have none and are read whole each time.
        /// </summary>
        private static readonly Dictionary<Type, string> Stamps = new Dictionary<Type, string>()
        {
            { typeof(PICalendar), "Calendar" }, { typeof(PIFolder), "Folder" }, { typeof(PITag), "Tag" },
            { typeof(PIContext), "Context" }, { typeof(PILocation), "Location" }, { typeof(PIAlarm), "Alarm" },
            { typeof(PINote), "Note" }, { typeof(PITask), "Task" }, { typeof(PIEvent), "Event" },
            { typeof(PIEventException), "Exception" }
        };

        private void Refresh<T>()
        {
            FieldInfo edit = null, delete = null;
            string stamp;
            if (Stamps.TryGetValue(typeof(T), out stamp))
            {
                edit = typeof(PISession).GetField("last" + stamp + "Edit");
                delete = typeof(PISession).GetField("last" + stamp + "Delete");
            }
            var session = this._context.Session;
            DateTime since = edit == null ? DateTime.MinValue : (DateTime)edit.GetValue(session);
            DateTime deletedSince = delete == null ? DateTime.MinValue : (DateTime)delete.GetValue(session);

            string reply = this.Call("GET", string.Format("{0}?since={1}&deletedSince={2}", Kind<T>(),
                Uri.EscapeDataString(since.ToString("o")), Uri.EscapeDataString(deletedSince.ToString("o"))), null);
            var response = CheckResponse(reply);
            var changed = JObject.Parse(reply)[Kind<T>()];

            // Without stamps the whole list came back, so whatever is not in it is gone.
            if (edit == null)
                this._context.Cache.RemoveAllObjects<T>(Region<T>());
            if (changed != null)
                foreach (T item in changed.ToObject<List<T>>())
                    this._context.Cache.AddObject<T>((item as PIEntity).uid, item, Region<T>());
            if (response.ids != null)
                this._context.Cache.RemoveObject<T>(response.ids, Region<T>());

            if (edit != null)
            {
                edit.SetValue(session, response.lastSeen);
                delete.SetValue(session, response.lastSeen);
            }
        }

        public List<T> Get<T>(bool useCache)
        {
            if (!useCache)
            {
                if (this._context.Session == null)
                    this.SessionStart();
                this.Refresh<T>();
                this.SaveSession();
            }
            var list = this._context.Cache.GetObjects<T>(Region<T>());
            list.ForEach(x => this.Complete(x));
            return list;
        }

        /// <summary>
        /// The cached item with this uid, or null.
        /// </summary>
        public T Get<T>(string uid)
        {
            if (string.IsNullOrEmpty(uid))
                return default(T);
            return this.Complete(this._context.Cache.GetObject<T>(uid, Region<T>()));
        }

        /// <summary>
        /// Cached items whose title matches, ignoring case.
        /// </summary>
        public T[] GetByTitle<T>(string title)
        {
            return this.Get<T>(true).Where(x => string.Compare((x as PIEntity).title, title, true) == 0).ToArray();
        }

        /// <summary>
        /// Events are handed out with their attendees.
        /// </summary>
        private T Complete<T>(T item)
        {
            var ev = item as PIEvent;
            if (ev != null)
                ev.Attendees = this.GetAttendeesForEntity(ev.uid);
            return item;
        }

        public PILocation GetLocationForEntity(string uid)
        {
            return this._context.Cache.GetObjects<PILocation>(Region<PILocation>()).FirstOrDefault(x => string.Compare(x.item, uid, true) == 0);
        }

        public List<PIAlarm> GetAlarmsForEntity(string uid)
        {
            return this._context.Cache.GetObjects<PIAlarm>(Region<PIAlarm>()).Where(x => x.item == uid).ToList();
        }

        public List<PIAttendee> GetAttendeesForEntity(string uid)
        {
            return this._context.Cache.GetObjects<PIAttendee>(Region<PIAttendee>()).Where(x => x.parentEvent == uid).ToList();
        }

        /// <summary>
        /// Events of one calendar; a null or empty calendar means all of them.
        /// </summary>
        public List<PIEvent> GetEvents(string cal)
        {
            return this.Get<PIEvent>(true).Where(x => string.IsNullOrEmpty(cal) || x.cal == cal).ToList();
        }

        public List<PIEvent> GetEvents(string cal, DateTime from, DateTime to)
        {
            return this.GetEvents(cal).Where(x => this.OccurrsWithin(x, from, to)).ToList();
        }

        /// <summary>
        /// The exception that replaces the occurrence of the parent event on the day of
        /// originalOccurrence (local time), or null.
        /// </summary>
        public PIEventException GetExceptionOccurrence(string cal, string parentEvent, DateTime originalOccurrence)
        {
            return this.Get<PIEventException>(true).FirstOrDefault(x => x.parentEvent == parentEvent
                && x.occurrence.ToLocalTime().Date == originalOccurrence.ToLocalTime().Date);
        }

        #endregion

        #region occurrences

        /// <summary>
        /// Whether the event, or one of its occurrences, overlaps the range. A deleted occurrence
        /// does not count; a moved one counts at its new time.
        /// </summary>
        public bool OccurrsWithin(PIEvent evt, DateTime startTimeUTC, DateTime endTimeUTC)
        {
            DateTime start = evt.StartDateUTC.ToUniversalTime(), from = startTimeUTC.ToUniversalTime(), to = endTimeUTC.ToUniversalTime();
            TimeSpan length = evt.EndDateUTC.Year == 1 || evt.EndDateUTC < evt.StartDateUTC ? TimeSpan.Zero : evt.EndDateUTC - evt.StartDateUTC;
            if (!evt.IsRepeating)
                return start <= to && start + length >= from;

            var exceptions = this.Get<PIEventException>(true).Where(x => x.parentEvent == evt.uid).ToList();
            if (exceptions.Any(x => !x.isDeleted && x.StartDateUTC.ToUniversalTime() <= to && x.EndDateUTC.ToUniversalTime() >= from))
                return true;
            foreach (DateTime occurrence in Occurrences(start, evt.recurrence, to))
            {
                if (occurrence + length < from)
                    continue;
                if (!exceptions.Any(x => x.occurrence.ToUniversalTime().Date == occurrence.Date))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Start times of a rule's occurrences, in order, up to the given time. Days of the week
        /// run 1 = Sunday to 7 = Saturday; a week number of -1 is the last one of the month.
        /// </summary>
        public static IEnumerable<DateTime> Occurrences(DateTime start, PIRecurrence rule, DateTime until)
        {
            int interval = rule.interval > 0 ? rule.interval : 1, count = 0;
            DateTime end = rule.EndDate.Year == 1 ? DateTime.MaxValue.Date : rule.EndDate.Date;
            for (int step = 0; ; step++)
            {
                var candidates = new List<DateTime>();
                switch (rule.type)
                {
                    case PIRecurrenceRuleEnum.Daily:
                        candidates.Add(start.AddDays(step * interval));
                        break;
                    case PIRecurrenceRuleEnum.Weekly:
                        DateTime week = start.Date.AddDays(-(int)start.DayOfWeek + 7 * step * interval);
                        var days = rule.daysOfWeek != null && rule.daysOfWeek.Length > 0 ? rule.daysOfWeek : new[] { (int)start.DayOfWeek + 1 };
                        candidates.AddRange(days.OrderBy(d => d).Select(d => week.AddDays(d - 1) + start.TimeOfDay));
                        break;
                    case PIRecurrenceRuleEnum.Monthly:
                        candidates.AddRange(DaysOfMonth(start, start.AddMonths(step * interval), rule));
                        break;
                    case PIRecurrenceRuleEnum.Yearly:
                        DateTime year = start.AddYears(step * interval);
                        var months = rule.monthsOfYear != null && rule.monthsOfYear.Length > 0 ? rule.monthsOfYear : new[] { start.Month };
                        foreach (int month in months.OrderBy(m => m))
                            candidates.AddRange(DaysOfMonth(start, new DateTime(year.Year, month, 1), rule));
                        break;
                    default:
                        yield break;
                }
                foreach (DateTime candidate in candidates.Where(x => x >= start))
                {
                    if (candidate > until || candidate.Date > end || (rule.count > 0 && count >= rule.count))
                        yield break;
                    count++;
                    yield return candidate;
                }
            }
        }

        private static IEnumerable<DateTime> DaysOfMonth(DateTime start, DateTime month, PIRecurrence rule)
        {
            DateTime first = new DateTime(month.Year, month.Month, 1) + start.TimeOfDay;
            int length = DateTime.DaysInMonth(month.Year, month.Month);
            var days = new List<DateTime>();
            if (rule.nthWeekDays != null && rule.nthWeekDays.Length > 0)
            {
                foreach (var nth in rule.nthWeekDays)
                {
                    var matching = Enumerable.Range(0, length).Select(d => first.AddDays(d)).Where(d => (int)d.DayOfWeek + 1 == nth.dayOfWeek).ToList();
                    if (nth.weekNumber == -1)
                        days.Add(matching.Last());
                    else if (nth.weekNumber >= 1 && nth.weekNumber <= matching.Count)
                        days.Add(matching[nth.weekNumber - 1]);
                }
            }
            else
            {
                var dates = rule.daysOfMonth != null && rule.daysOfMonth.Length > 0 ? rule.daysOfMonth : new[] { start.Day };
                days.AddRange(dates.Where(d => d >= 1 && d <= length).Select(d => first.AddDays(d - 1)));
            }
            return days.OrderBy(d => d);
        }

        #endregion

        #region writing

        public T Insert<T>(T item)
        {
            return this.Insert<T>(new List<T>() { item }).FirstOrDefault();
        }

        public List<T> Insert<T>(List<T> items)
        {
            return this.Write<T>("POST", Kind<T>(), items);
        }

        public T Update<T>(T item)
        {
            return this.Update<T>(new List<T>() { item }).FirstOrDefault();
        }

        public List<T> Update<T>(List<T> items)
        {
            return this.Write<T>("PUT", Kind<T>(), items);
        }

        /// <summary>
        /// An item the cache already holds is updated, any other inserted.
        /// </summary>
        public T Upsert<T>(T item)
        {
            string uid = (item as PIEntity).uid;
            if (this._context.Cache.GetObject<T>(uid, Region<T>()) != null)
                return this.Update<T>(item);
            return this.Insert<T>(item);
        }

        public T Delete<T>(T item)
        {
            return this.Delete<T>(new List<T>() { item }).FirstOrDefault();
        }

        /// <summary>
        /// Returns the items the service reports deleted; they leave the cache.
        /// </summary>
        public List<T> Delete<T>(List<T> items)
        {
            if (items == null || items.Count == 0)
                return new List<T>();
            var response = CheckResponse(this.Call("POST", Kind<T>() + "/delete", items.Select(x => (x as PIEntity).uid).ToArray()));
            var ids = response.ids ?? new string[0];
            this._context.Cache.RemoveObject<T>(ids, Region<T>());
            return items.Where(x => ids.Contains((x as PIEntity).uid)).ToList();
        }

        /// <summary>
        /// Sends the items and returns those the service took, stamped with its time and cached.
        /// </summary>
        private List<T> Write<T>(string method, string path, List<T> items)
        {
            if (items == null || items.Count == 0)
                return new List<T>();
            var response = CheckResponse(this.Call(method, path, items));
            var ids = response.ids ?? new string[0];
            var written = items.Where(x => ids.Contains((x as PIEntity).uid)).ToList();
            foreach (T item in written)
            {
                (item as PIEntity).lastUpdated = response.lastSeen;
                this._context.Cache.AddObject<T>((item as PIEntity).uid, item, Region<T>());
            }
            return written;
        }

        #endregion

        #region transport

        private static string Kind<T>()
        {
            var root = typeof(T).GetCustomAttributes(typeof(XmlRootAttribute), false).FirstOrDefault() as XmlRootAttribute;
            return root.ElementName;
        }

        private static string Region<T>()
        {
            return "#" + Kind<T>();
        }

        private static PIResponse CheckResponse(string reply)
        {
            var response = JsonConvert.DeserializeObject<PIResponse>(reply);
            if (response == null || response.status != "ok")
                throw new IOException("Pocket Informant refused the request: " + (response == null ? reply : response.status));
            return response;
        }

        /// <summary>
        /// One request with the API key and the context's cookies, which are updated from the
        /// reply. A refused session is started again (SessionRetry times) unless startSession is
        /// false; a refusal that remains means the credentials are wrong.
        /// </summary>
        private string Call(string method, string path, object body, bool startSession = true)
        {
            for (int attempt = 0; ; attempt++)
            {
                if (startSession && this._context.Session == null)
                    this.SessionStart();

                var request = (HttpWebRequest)WebRequest.Create(BaseUri + path);
                request.Method = method;
                request.Timeout = (int)this.SessionTimeout.TotalMilliseconds;
                if (this.Proxy != null)
                    request.Proxy = this.Proxy;
                request.Headers["X-Api-Key"] = this._context.ApiKey;
                request.CookieContainer = new CookieContainer();
                request.CookieContainer.Add(this._context.Cookies);
                if (body != null)
                {
                    byte[] data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                    request.ContentType = "application/json";
                    request.ContentLength = data.Length;
                    using (Stream stream = request.GetRequestStream())
                        stream.Write(data, 0, data.Length);
                }

                HttpWebResponse response;
                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    response = (HttpWebResponse)ex.Response;
                }

                using (response)
                {
                    this._context.Cookies.Add(response.Cookies);
                    string text;
                    using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                        text = reader.ReadToEnd();

                    if (response.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        if (startSession && attempt < this.SessionRetry)
                        {
                            this.SaveSession();
                            this._context.Session = null;
                            continue;
                        }
                        throw new PocketInformantInvalidCredException();
                    }
                    if ((int)response.StatusCode >= 300)
                        throw new IOException(string.Format("[{0}] [{1}] [{2}]", (int)response.StatusCode, path, text));
                    return text;
                }
            }
        }

        #endregion
    }
}
