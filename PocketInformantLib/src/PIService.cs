/*
 * Wraps one PIClient in the facade the add-in calls to authenticate, manage the session and read
 * or write folders, calendars, tags, contexts, locations, notes, tasks, events, event exceptions
 * and attendees. Most methods forward to the client's generic Get, GetByTitle, Insert, Update,
 * Upsert or Delete, and many first turn a null or empty id or name into a null result. Task and
 * event writes run in two phases. The entities go to the client first. Then, for each one, the
 * location, alarm and, for events, attendee records tied to its uid are created, updated or
 * deleted to match. The client built in the constructor holds the session: SessionStart opens one
 * when none is alive, and GetFolders closes it when done.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Serialization;

namespace PocketInformantLib
{
    public class PIService
    {
        /// <summary>
        /// Set only by the public Authenticate, from whether the client returned a user, and read
        /// there to decide whether to throw.
        /// </summary>
        private bool _authenticated = false;
        /// <summary>
        /// Holds the user from the last public Authenticate call, or null when that call failed.
        /// </summary>
        private PIUser _user;
        /// <summary>
        /// The single client that every call goes through. The constructor creates it and nothing
        /// replaces it, so the proxy, retry and timeout settings apply to all later calls.
        /// </summary>
        private PIClient _client;

        #region Construction & Property
        /// <summary>
        /// Reads and writes the shared client's proxy directly, so a value set here affects every
        /// later request.
        /// </summary>
        public System.Net.IWebProxy Proxy { get { return this._client.Proxy; } set { this._client.Proxy = value; } }

        /// <summary>
        /// Builds the client from the session context and gives it 5 session retries and a
        /// 20-second session timeout before any other call can run.
        /// </summary>
        public PIService(PISessionContext context)
        {
            this._client = new PIClient(context);
            this._client.SessionRetry = 5;
            this._client.SessionTimeout = TimeSpan.FromSeconds(20);
        }

        /// <summary>
        /// Throws PocketInformantInvalidCredException when the client returns no user, so a normal
        /// return means a user is held.
        /// </summary>
        public void Authenticate(bool refreshCache)
        {
            this._user = this._client.Authenticate();
            this._authenticated = this._user != null;
            if (!this._authenticated)
            {
                throw (new PocketInformantInvalidCredException());
            }
        }

        public void ResetCache()
        {
            this._client.ResetLocalCache();
        }

        /// <summary>
        /// Parameterless overload used by SessionStart and UpsertTask. It only starts a client
        /// session and, unlike the public overload, neither checks for a user nor throws on bad
        /// credentials.
        /// </summary>
        private void Authenticate()
        {
            this._client.SessionStart();
        }

        /// <summary>
        /// Starts a session only when the client reports none alive, so repeated calls keep the
        /// session that already exists.
        /// </summary>
        public void SessionStart()
        {
            if(!this._client.IsSessionAlive())
            {
                Authenticate();
            }
        }
        public void SessionEnd()
        {
            // Any exception from ending the session is swallowed. SessionEnd can therefore run in
            // the finally of GetFolders without replacing that method's own result or error.
            try
            {
                this._client.SessionEnd();
            }
            catch
            {
            }
        }

        public void RefreshCache(bool notes, bool tasks, bool events)
        {
            this._client.RefereshCache(notes, tasks, events, false);
        }

        public List<PIFolder> getFolders(bool useCache = true)
        {
            return this._client.Get<PIFolder>(useCache);
        }
        public List<PICalendar> getCalendars(bool useCache = true)
        {
            // Drops the three internal calendars for tasks, notes and travel by exact,
            // case-sensitive uid match, so only the remaining calendars are returned.
            return this._client.Get<PICalendar>(useCache).Where(x => x.uid != "InternalTaskCalendarUID" && x.uid != "InternalNotesCalendarUID" && x.uid != "InternalTravelCalendarUID").ToList();
        }
        public PITag getTag(string id)
        {
            // A null or empty id gives null without calling the client.
            if(string.IsNullOrEmpty(id))
            {
                return null;
            }
            return this._client.Get<PITag>(id);
        }
        public PITag getTagByName(string name)
        {
            if(string.IsNullOrEmpty(name))
            {
                return null;
            }
            PITag[] tags = this._client.GetByTitle<PITag>(name);
            // When several tags share the title, the first one the client returns is used; no
            // match gives null.
            if(tags == null || tags.Length == 0)
            {
                return null;
            }
            return tags[0];
        }
        public PIFolder getFolderByName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            PIFolder[] folders = this._client.GetByTitle<PIFolder>(name);
            if (folders == null || folders.Length == 0)
            {
                return null;
            }
            return folders[0];
        }
        public PIFolder getFolder(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            return this._client.Get<PIFolder>(id);
        }
        public PICalendar createCalendar(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            // Only the title is set on the new calendar; the returned object is whatever the
            // client's Insert gives back.
            PICalendar cal = new PICalendar();
            cal.title = name;
            return this._client.Insert<PICalendar>(cal);
        }
        public PIFolder createFolder(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            PIFolder folder = new PIFolder();
            folder.title = name;
            return this._client.Insert<PIFolder>(folder);
        }
        public List<PITag> getTags()
        {
            return this._client.Get<PITag>(true);
        }
        public PITag createTag(string tagName, string color)
        {
            if (string.IsNullOrEmpty(tagName))
            {
                return null;
            }
            PITag tag = new PITag();
            tag.title = tagName;
            tag.color = color;
            return this._client.Insert<PITag>(tag);
        }

        public PITag Upsert(PITag tag)
        {
            return this._client.Upsert<PITag>(tag);
        }

        #endregion Construction & Property

        #region Notes

        /// <summary>
        /// Returns true whenever the client call returns, so a failure can only surface as an
        /// exception from the client.
        /// </summary>
        public bool Delete(PINote note)
        {
            this._client.Delete<PINote>(note);
            return true;
        }
        public List<PINote> Insert(PINote[] note)
        {
            return this._client.Insert<PINote>(new List<PINote>(note));
        }
        public List<PINote> Update(PINote[] notes)
        {
            // Duplicates by uid are dropped first, keeping the first of each, so the client
            // receives each note once.
            notes = RemoveDuplicate<PINote>(notes);
            return this._client.Update<PINote>(new List<PINote>(notes));
        }
        public List<PINote> Delete(PINote[] note)
        {
            return this._client.Delete<PINote>(new List<PINote>(note));
        }
        public PINote Upsert(PINote note)
        {
            return this._client.Upsert<PINote>(note);
        }
        public List<PINote> GetNotes(string folderId)
        {
            // Reads every note with Get<PINote>(true) and filters in memory. Notes without a uid
            // are skipped, and a null or empty folderId matches every folder.
            var list = this._client.Get<PINote>(true);
            List<PINote> ret = new List<PINote>();
            foreach (var note in list)
            {
                if (!string.IsNullOrEmpty(note.uid))
                {
                    if (note.folder == folderId || string.IsNullOrEmpty(folderId))
                    {
                        ret.Add(note);
                    }
                }
            }
            return ret;
        }
        public List<PINote> FindNotes(string title, string folderId)
        {
            List<PINote> ret = new List<PINote>();
            var list = this._client.GetByTitle<PINote>(title);
            if (list != null)
            {
                foreach (var note in list)
                {
                    // note out entity not found
                    if (note != null && !string.IsNullOrEmpty(note.uid) )
                    {
                        // A null or empty folderId matches any folder; otherwise the folder must
                        // equal it exactly.
                        if (note.folder == folderId || string.IsNullOrEmpty(folderId))
                        {
                            ret.Add(note);
                        }
                    }
                }
            }
            return ret;
        }
        public PINote GetNote(string key)
        {
            var note = this._client.Get<PINote>(key);
            // not out entity not found
            if (note != null && string.IsNullOrEmpty(note.uid))
            {
                return null;
            }
            return note;
        }
        #endregion Notes

        #region Tasks

        public bool Delete(PITask task)
        {
            // Deletes the task first, then its location record and its alarms, both looked up by
            // the task's uid. The uid must therefore be set on the task passed in.
            this._client.Delete<PITask>(task);
            var loc = GetLocationForEntity(task.uid);
            if(loc != null)
            {
                this._client.Delete<PILocation>(loc);
            }
            var alarms = GetAlarmsForEntity(task.uid);
            if(alarms != null)
            {
                this._client.Delete<PIAlarm>(alarms);
            }
            return true;
        }
       
        public List<PITask> Insert(PITask[] values)
        {
            // Inserts all tasks first, then syncs the side records of each returned task by the
            // uid the insert result carries.
            var ret = this._client.Insert<PITask>(new List<PITask>(values));
            foreach (var x in ret)
            {
                var loc = GetLocationForEntity(x.uid);
                // A null or empty location deletes any existing location record. A non-empty one
                // reuses the existing record or a new one, links it to the task's uid, and upserts
                // it with the task's location text.
                if (string.IsNullOrEmpty(x.location) && loc != null)
                {
                    this._client.Delete<PILocation>(loc);
                }
                else if (!string.IsNullOrEmpty(x.location))
                {
                    if (loc == null)
                    {
                        loc = new PILocation();
                    }
                    loc.item = x.uid;
                    loc.title = x.location;
                    this._client.Upsert<PILocation>(loc);
                }
                var alarms = GetAlarmsForEntity(x.uid);
                // With no Reminder, only the first stored alarm is deleted; otherwise the reminder
                // is tied to the task's uid and upserted.
                if (x.Reminder == null && alarms.Count > 0)
                {
                    this._client.Delete<PIAlarm>(alarms[0]);
                }
                else if (x.Reminder != null)
                {
                    x.Reminder.item = x.uid;
                    this._client.Upsert<PIAlarm>(x.Reminder);
                }
            }
            return ret;
        }
        public List<PITask> Update(PITask[] values)
        {
            // Drops duplicate uids, then updates the tasks and syncs location and alarm records
            // the same way Insert does.
            values = RemoveDuplicate<PITask>(values);
            var ret = this._client.Update<PITask>(new List<PITask>(values));
            foreach (var x in ret)
            {
                var loc = GetLocationForEntity(x.uid);
                // Only an empty string deletes the location record here. A null location leaves
                // the stored record untouched, whereas Insert treats null and empty alike.
                if (x.location == "" && loc != null)
                {
                    this._client.Delete<PILocation>(loc);
                }
                else if (!string.IsNullOrEmpty(x.location))
                {
                    if (loc == null)
                    {
                        loc = new PILocation();
                    }
                    loc.item = x.uid;
                    loc.title = x.location;
                    this._client.Upsert<PILocation>(loc);
                }
                var alarms = GetAlarmsForEntity(x.uid);
                if (x.Reminder == null && alarms.Count > 0)
                {
                    this._client.Delete<PIAlarm>(alarms[0]);
                }
                else if (x.Reminder != null)
                {
                    x.Reminder.item = x.uid;
                    this._client.Upsert<PIAlarm>(x.Reminder);
                }
            }

            return ret;
        }
        public List<PITask> Delete(PITask[] values)
        {
            // Location and alarm records are removed only for the tasks the client returns from
            // the delete.
            var ret = this._client.Delete<PITask>(new List<PITask>(values));
            foreach (var x in ret)
            {
                var loc = GetLocationForEntity(x.uid);
                if (loc != null)
                {
                    this._client.Delete<PILocation>(loc);
                }
                var alarms = GetAlarmsForEntity(x.uid);
                if (alarms != null)
                {
                    this._client.Delete<PIAlarm>(alarms);
                }
            }
            return ret;
        }
        public PITask UpsertTask(PITask task)
        {
            // Starts a session first when none is alive; the other write methods leave that to the
            // caller.
            if (!this._client.IsSessionAlive())
            {
                Authenticate();
            }
            return this._client.Upsert<PITask>(task);
        }

        public IList<PITask> GetTasks(string folderId)
        {
            List<PITask> ret = new List<PITask>();
            // Loads every task and every location record up front, so each task costs only an
            // in-memory search for its location.
            var list = this._client.Get<PITask>(true);
            var locs = this._client.Get<PILocation>(true);

            foreach (var task in list)
            {
                // Tasks without a uid are skipped. Among the rest, a null or empty folderId
                // matches every project.
                if (!string.IsNullOrEmpty(task.uid))
                {
                    if (task.project == folderId || string.IsNullOrEmpty(folderId))
                    {
                        ret.Add(task);
                    }
                    var loc = locs.FirstOrDefault(x => String.Compare(x.item, task.uid, true) == 0);
                    // Sets location to the location record's title. The item match ignores case.
                    task.location = loc != null ? loc.title : null;
                }
            }

            // Sorts newest first using a key built from lastUpdated in sortable "s" form plus "1"
            // for a completed task or "0" otherwise, compared by the reversing comparer. When two
            // tasks share a timestamp, the completed one's key ends in 1 and so comes first.
            return ret.OrderBy(x => x.lastUpdated.ToString("s") + (x.Completed ? "1" : "0"), new DescendedDateComparer()).ToList();
        }
        public List<PITask> FindTasks(string title, string folderId)
        {
            List<PITask> ret = new List<PITask>();
            var list = this._client.GetByTitle<PITask>(title);
            if (list == null || list.Length == 0)
            {
                return ret;
            }
            foreach (PITask task in list)
            {
                if (task.project == folderId || string.IsNullOrEmpty(folderId))
                {
                    ret.Add(task);
                }
            }
            return ret;
        }
        public PITask GetTask(string key)
        {
            // A null or empty key gives null. A task with an empty uid is also treated as not
            // found.
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            var task = this._client.Get<PITask>(key);
            // not out entity not found
            if (task != null && string.IsNullOrEmpty(task.uid))
            {
                return null;
            }
            return task;
        }
        #endregion Tasks

        #region Context
        public PIContext getContext(string id)
        {
            if(string.IsNullOrEmpty(id))
            {
                return null;
            }
            return this._client.Get<PIContext>(id);
        }
        /// <summary>
        /// Resolves each id to its tag and joins the titles with the current culture's list
        /// separator, skipping ids that have no tag. A null or empty array gives null, but ids that
        /// all miss give an empty string. For ids a and b, where only a is the tag Work, the result
        /// is "Work".
        /// </summary>
        public string getTags(string[] tagIds)
        {
            if(tagIds == null || tagIds.Length == 0)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            foreach(string id in tagIds)
            {
                PITag tag = getTag(id);
                if(tag != null)
                {
                    if(sb.Length > 0)
                    {
                        sb.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                    }
                    sb.Append(tag.title);
                }
            }
            return sb.ToString();
        }
        public string[] getTagIds(string tagList)
        {
            if (string.IsNullOrEmpty(tagList))
            {
                return null;
            }
            // Splits on the first character of the current culture's list separator, mirroring the
            // join in getTags(string[]). Each part is looked up as it stands, with no trimming.
            string[] tags = tagList.Split(CultureInfo.CurrentCulture.TextInfo.ListSeparator[0]);
            var list = new List<string>();
            // Names that match no tag are dropped, so the array can be shorter than the number of
            // parts.
            foreach (string tag in tags)
            {
                PITag ptag = getTagByName(tag);
                if (ptag != null)
                {
                    list.Add(ptag.uid);
                }
            }
            return list.ToArray();
        }
        public PIContext getContextByName(string name)
        {
            // Gives the first context the client returns for the title, or null when none matches.
            PIContext[] contexts = this._client.GetByTitle<PIContext>(name);
            if(contexts == null || contexts.Length == 0)
            {
                return null;
            }
            return contexts[0];
        }
        public PIContext createContext(string name)
        {
            PIContext context = new PIContext();
            context.title = name;
            return this._client.Insert<PIContext>(context);
        }
        #endregion Context

        #region Location
        public PILocation getLocationByName(string name)
        {
            PILocation[] locs = this._client.GetByTitle<PILocation>(name);
            if(locs == null || locs.Length == 0)
            {
                return null;
            }
            return locs[0];
        }
        public PILocation getLocation(string id)
        {
            return this._client.Get<PILocation>(id);
        }
        public PILocation GetLocationForEntity(string uid)
        {
            return this._client.GetLocationForEntity(uid);
        }
        public List<PIAlarm> GetAlarmsForEntity(string uid)
        {
            return this._client.GetAlarmsForEntity(uid);
        }
        public List<PIAttendee> GetAttendeesForEntity(string uid)
        {
            return this._client.GetAttendeesForEntity(uid);
        }
        public PILocation updateLocation(PILocation piLocation)
        {
            return this._client.Update<PILocation>(piLocation);
        }
        /// <summary>
        /// Creates a location record whose item is the owning entity's uid, the field GetTasks
        /// matches when it fills in task locations.
        /// </summary>
        public PILocation createLocation(string name, string uid)
        {
            PILocation loc = new PILocation();
            loc.item = uid;
            loc.title = name;
            return this._client.Insert<PILocation>(loc);
        }
        #endregion Location

        #region Calendar
        public bool Delete(PIEvent task)
        {
            this._client.Delete<PIEvent>(task);
            return true;
        }
        /// <summary>
        /// Keeps the first value for each uid. Every value must be a PIEntity with a non-null uid,
        /// or the lookup throws. Example: values with uids a, b, a give the first a and b.
        /// </summary>
        private T[] RemoveDuplicate<T>(T[] values)
        {
            var remover = new Dictionary<string, T>();
            foreach(T value in values)
            {
                PIEntity entity = value as PIEntity;
                if(!remover.ContainsKey(entity.uid))
                {
                    remover.Add(entity.uid, value);
                }
            }
            return remover.Values.ToArray();
        }

        public List<PIEventException> Update(PIEventException[] values)
        {
            // After the client update, side records are synced for each input value rather than
            // for the returned list, so each input must already carry its uid.
            values = RemoveDuplicate<PIEventException>(values);
            var ret = this._client.Update<PIEventException>(new List<PIEventException>(values));
            
            foreach (var x in values)
            {
                var alarm = GetAlarmsForEntity(x.uid);
                // With no Reminder, only the first stored alarm is deleted. Otherwise only the
                // first reminder in the list is tied to the exception's uid and upserted.
                if (x.Reminder == null && alarm.Count > 0)
                {
                    this._client.Delete<PIAlarm>(alarm[0]);
                }
                else if (x.Reminder != null)
                {
                    x.Reminder[0].item = x.uid;
                    this._client.Upsert<PIAlarm>(x.Reminder[0]);
                }
                // Creates a record when none exists and text is given, deletes it when the text is
                // empty, and retitles it when the titles differ ignoring case. A stored "Office"
                // against a new "office" therefore changes nothing.
                PILocation loc = GetLocationForEntity(x.uid);
                if(loc == null)
                {
                    if(!string.IsNullOrEmpty(x.Location))
                    {
                        loc = createLocation(x.Location, x.uid);
                    }
                    // else not have the initial location
                }
                else if(loc != null && string.IsNullOrEmpty(x.Location))
                {
                    this._client.Delete<PILocation>(loc);
                }
                else if(!string.IsNullOrEmpty(x.Location) && string.Compare(loc.title, x.Location, true) != 0)
                { // update the location
                    loc.title = x.Location;
                    this.updateLocation(loc);
                }
            }

            return ret;
        }
        public List<PIEventException> Insert(PIEventException[] values)
        {
            values = RemoveDuplicate<PIEventException>(values);
            // Like Update, this syncs side records from the input values after the insert, so each
            // needs its uid before the call.
            var ret = this._client.Insert<PIEventException>(new List<PIEventException>(values));
           
            foreach (var x in values)
            {
                var alarm = GetAlarmsForEntity(x.uid);
                if (x.Reminder == null && alarm.Count > 0)
                {
                    this._client.Delete<PIAlarm>(alarm[0]);
                }
                else if (x.Reminder != null)
                {
                    x.Reminder[0].item = x.uid;
                    this._client.Upsert<PIAlarm>(x.Reminder[0]);
                }

                PILocation loc = GetLocationForEntity(x.uid);
                if (loc == null)
                {
                    if (!string.IsNullOrEmpty(x.Location))
                    {
                        loc = createLocation(x.Location, x.uid);
                    }
                    // else not have the initial location
                }
                else if (loc != null && string.IsNullOrEmpty(x.Location))
                {
                    this._client.Delete<PILocation>(loc);
                }
                else if (!string.IsNullOrEmpty(x.Location) && string.Compare(loc.title, x.Location, true) != 0)
                { // update the location
                    loc.title = x.Location;
                    this.updateLocation(loc);
                }
            }

            return ret;
        }
        public List<PIEvent> Insert(PIEvent[] values)
        {
            values = RemoveDuplicate<PIEvent>(values);
            var ret = this._client.Insert<PIEvent>(new List<PIEvent>(values));
           
            foreach (var x in values)
            {
                // Points every attendee at the event's uid and inserts them as one batch.
                // Attendees must be a non-null list.
                x.Attendees.ForEach(a => a.parentEvent = x.uid);
                this._client.Insert<PIAttendee>(x.Attendees);
                var alarms = GetAlarmsForEntity(x.uid);
                if (x.Reminder == null && alarms.Count > 0)
                {
                    this._client.Delete<PIAlarm>(alarms[0]);
                }
                else if (x.Reminder != null)
                {
                    x.Reminder[0].item = x.uid;
                    this._client.Upsert<PIAlarm>(x.Reminder[0]);
                }
                PILocation loc = GetLocationForEntity(x.uid);
                if(loc == null)
                {
                    if (!string.IsNullOrEmpty(x.Location))
                    {
                        loc = createLocation(x.Location, x.uid);
                    }
                    // else not have the initial location
                }
                else if (loc != null && string.IsNullOrEmpty(x.Location))
                {
                    this._client.Delete<PILocation>(loc);
                }
                else if (!string.IsNullOrEmpty(x.Location) && string.Compare(loc.title, x.Location, true) != 0)
                { // update the location
                    loc.title = x.Location;
                    this.updateLocation(loc);
                }
            }

            return ret;
        }
        public List<PIEvent> Update(PIEvent[] values)
        {
            values = RemoveDuplicate<PIEvent>(values);
            // Syncs attendees, alarm and location for each input event after the batch update.
            var ret = this._client.Update<PIEvent>(new List<PIEvent>(values));

            foreach (var ev in values)
            {
                var attendees = GetAttendeesForEntity(ev.uid);
                ev.Attendees.ForEach(x => x.parentEvent = ev.uid);
                List<PIAttendee> rmAttendee = new List<PIAttendee>();
                // Marks for deletion every stored attendee whose email appears on none of the
                // incoming attendees.
                attendees.ForEach(a =>
                {
                    if(!ev.Attendees.Any(x=>x.email == a.email))
                    {
                        rmAttendee.Add(a);   
                    }
                });
                List<string> emailList = new List<string>();
                // Also marks each stored attendee after the first with a given email, so one
                // survives per email. Stored a@x, b@x, a@x against incoming a@x marks b@x and the
                // second a@x.
                attendees.ForEach(a => {
                    if (!emailList.Contains(a.email))
                        emailList.Add(a.email);
                    else
                        rmAttendee.Add(a);
                    });
                this._client.Delete<PIAttendee>(rmAttendee);
                rmAttendee.ForEach(a=> {
                    ev.Attendees.Remove(a);
                    });

                // Each attendee is sent under the uid of the stored attendee with its email.
                ev.Attendees.ForEach(x => x.uid = attendees.FirstOrDefault(a => a.email == x.email)?.uid ?? x.uid);
                List<PIAttendee> updateAttendees = ev.Attendees.ToList();

                // All remaining incoming attendees, whether matched to a stored uid or keeping
                // their own, go to the client in one Update call.
                this._client.Update<PIAttendee>(updateAttendees);

                var alarms = GetAlarmsForEntity(ev.uid);
                if (ev.Reminder == null && alarms.Count > 0)
                {
                    this._client.Delete<PIAlarm>(alarms[0]);
                }
                else if (ev.Reminder != null)
                {
                    ev.Reminder[0].item = ev.uid;
                    this._client.Upsert<PIAlarm>(ev.Reminder[0]);
                }

                PILocation loc = GetLocationForEntity(ev.uid);
                if (loc == null)
                {
                    if (!string.IsNullOrEmpty(ev.Location))
                    {
                        loc = createLocation(ev.Location, ev.uid);
                    }
                    // else not have the initial location
                }
                else if (loc != null && string.IsNullOrEmpty(ev.Location))
                {
                    this._client.Delete<PILocation>(loc);
                }
                else if (!string.IsNullOrEmpty(ev.Location) && string.Compare(loc.title, ev.Location, true) != 0)
                { // update the location
                    loc.title = ev.Location;
                    this.updateLocation(loc);
                }
            }

            return ret;
        }
        public List<PIEvent> Delete(PIEvent[] values)
        {
            // Unlike the task deletes, this removes no location, alarm or attendee records.
            return this._client.Delete<PIEvent>(new List<PIEvent>(values));
        }
        public List<PIEventException> Delete(PIEventException[] values)
        {
            return this._client.Delete<PIEventException>(new List<PIEventException>(values));
        }
        public PIEvent UpsertEvent(PIEvent evt)
        {
            return this._client.Upsert<PIEvent>(evt);
        }
        public List<PIEvent> GetEvents(string cal)
        {
            return this._client.GetEvents(cal);
        }
        public List<PIEvent> GetEvents(string cal, DateTime from, DateTime to)
        {
            return this._client.GetEvents(cal, from, to);
        }
        public PIEventException GetEventException(string cal, string parentEventId, DateTime originalOccurrence)
        {
            return _client.GetExceptionOccurrence(cal, parentEventId, originalOccurrence);
        }

        public  List<PIEvent> FindEvent(string cal, string title, DateTime startDateUTC, bool recurring)
        {
            // The cal argument plays no part in the search; matching relies only on the title, the
            // recurrence flag and the start.
            var list = this._client.GetByTitle<PIEvent>(title);
            List<PIEvent> ret = new List<PIEvent>();

            foreach (PIEvent evt in list)
            {
                // Keeps events whose recurrence state matches the flag: recurring true keeps
                // events with a recurrence, false keeps those without.
                if ((evt.recurrence == null) != recurring)
                {
                    // An all-day event matches when its UTC start date equals the local date of
                    // startDateUTC; any other event needs the exact same start instant.
                    if ((evt.isAllDay && evt.StartDateUTC.Date== startDateUTC.ToLocalTime().Date) || (!evt.isAllDay && evt.StartDateUTC == startDateUTC))
                    {
                        ret.Add(evt);
                    }
                }
            }
            return ret;
        }
        public PIEventException FindException(string cal, string parentEventId, DateTime originalStartDate)
        {
            return this._client.GetExceptionOccurrence(cal, parentEventId, originalStartDate);
        }
        public List<PIAttendee> GetAttendees(string eventId)
        {
            // Filters every attendee from Get<PIAttendee>(true) in memory by exact parentEvent,
            // the field the event Insert and Update set on their attendees.
            return this._client.Get<PIAttendee>(true).Where(x => x.parentEvent == eventId).ToList();
        }
        public List<PIAttendee> Insert(PIAttendee[] attendee)
        {
            return this._client.Insert<PIAttendee>(new List<PIAttendee>(attendee));
        }

        public List<PIAttendee> Update(PIAttendee[] attendees)
        {
            attendees = RemoveDuplicate<PIAttendee>(attendees);
            return this._client.Update<PIAttendee>(new List<PIAttendee>(attendees));
        }
        public bool Delete(PIAttendee attendee)
        {
            this._client.Delete<PIAttendee>(attendee);
            return true;
        }
        public List<PIAttendee> Delete(PIAttendee[] values)
        {
            return this._client.Delete<PIAttendee>(new List<PIAttendee>(values));
        }
        public PIAttendee Upsert(PIAttendee attendee)
        {
            return this._client.Upsert<PIAttendee>(attendee);
        }
        public PIEvent GetEvent(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            var calendarItem = this._client.Get<PIEvent>(key);
            //EventException not found
            if (calendarItem != null && string.IsNullOrEmpty(calendarItem.uid))
            {
                return null;
            }
            // Only a null from the event lookup falls back to the exception lookup with the same
            // key, so the result may be a PIEventException.
            if (calendarItem == null)
            {
                calendarItem = this._client.Get<PIEventException>(key);
            }
            return calendarItem;
        }
        /// <summary>
        /// Unlike GetEvent, a result with an empty uid is returned as it is.
        /// </summary>
        public PIEventException GetEventException(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                return null;
            }
            var event1 = this._client.Get<PIEventException>(key);
            return event1;
        }
        #endregion Calendar
        /// <summary>
        /// Refreshes with all three flags false and reads the folders. The finally ends the session
        /// even when either step throws.
        /// </summary>
        public List<PIFolder> GetFolders()
        {
            try
            {
                RefreshCache(false, false, false);
                return getFolders(true);
            }
            finally
            {
                SessionEnd();
            }
        }

        public bool OccursWithin(PIEvent event1, DateTime startTimeUTC, DateTime endTimeUTC)
        {
            return this._client.OccurrsWithin(event1, startTimeUTC, endTimeUTC);
        }
        /// <summary>
        /// Negates the default string comparison to sort in descending order. Compare("b", "a") is
        /// positive by default, becomes negative here, and so "b" sorts before "a".
        /// </summary>
        private class DescendedDateComparer : IComparer<string>
        {
            public int Compare(string x, string y)
            {
                var value = Comparer<string>.Default.Compare(x, y);
                return 0 - value;
            }
        }
    }  
}
