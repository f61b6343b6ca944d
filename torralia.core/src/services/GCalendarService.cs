/*
 * Wraps Google Calendar data API calls for the sync code. It finds an event by subject and time
 * range, fetches events and recurring instances by id, deletes or cancels events, and reads
 * participants, visibility and times. Server queries, gets and inserts go through the
 * CalendarService held by the Context given to the constructor, so that service must be ready
 * before any of them run. HasModifiedEvents is the exception, since it takes a service as a
 * parameter. Many lookups log errors and return null instead of throwing, but authentication
 * errors in GetGoogleEventEntry and non-403 delete errors are rethrown. A recurring instance id is
 * a base id plus an underscore and a UTC date or date-time suffix.
 */
namespace torralia.core.services {
    using System;
    using System.IO;
    using Google.GData.Calendar;
    using Google.GData.Client;
    using Google.GData.Extensions;
    using ExtensionMethods;
    using XmlHelper;
    
    
    internal class GCalendarService {
        
        /// <summary>
        /// Its GoogleCalendar service runs the queries, gets and inserts, and it also supplies the
        /// username that IsInvited compares against.
        /// </summary>
        private Context m_context;
        
        public GCalendarService(Context context) {
            this.m_context = context;
        }
        
        /// <summary>
        /// Returns true if the query returns at least one entry. A failing query is not caught, so
        /// its exception reaches the caller.
        /// </summary>
        public static bool HasModifiedEvents(CalendarService service, Uri calendarPath, DateTime modifiedSince) {
            EventQuery query = new EventQuery();
            query.Uri = calendarPath;
            // Only entries updated at or after modifiedSince count; the time is sent in UTC, marked with Z.
            query.ExtraParameters = ("updated-min=" + modifiedSince.ToUniversalTime().ToString("yyyy-MM-dd\"T\"HH:mm:ss\"Z\""));
            EventFeed feed = service.Query(query);
            return (feed.Entries.Count > 0);
        }
        
        /// <summary>
        /// Returns the entries of the account's calendar-list feed. GetCalendarName and
        /// GetTimeZoneName match calendar ids against the links of these entries.
        /// </summary>
        public AtomEntryCollection GetGoogleCalendarList(bool useSsl) {
            FeedQuery query = new FeedQuery();
            query.Uri = new Uri("https://www.google.com/calendar/feeds/default");
            AtomFeed feed = this.m_context.GoogleCalendar.Query(query);
            return feed.Entries;
        }
        
        /// <summary>
        /// Returns the title of the first entry that has any link equal to calendarId, compared
        /// ignoring case. Returns null when entries is empty or nothing matches.
        /// </summary>
        public string GetCalendarName(AtomEntryCollection entries, string calendarId) {
            foreach (AtomEntry entry in entries) {
                foreach (AtomLink link in entry.Links) {
                    if ((string.Compare(link.AbsoluteUri, calendarId, true) == 0)) {
                        return entry.Title.Text;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Uses the same case-insensitive link match as GetCalendarName, then reads the value
        /// attribute of that entry's gCal timezone extension. Returns null when no entry matches.
        /// </summary>
        public string GetTimeZoneName(AtomEntryCollection entries, string calendarId) {
            string timeZone;
            foreach (AtomEntry entry in entries) {
                foreach (AtomLink link in entry.Links) {
                    if ((string.Compare(link.AbsoluteUri, calendarId, true) == 0)) {
                        // The found extension is put into a list so that each element is cast to
                        // XmlExtension and checked by name before its value attribute is read.
                        ExtensionList elements = new ExtensionList(null);
                        elements.Add(entry.FindExtension("timezone", "http://schemas.google.com/gCal/2005"));
                        foreach (IExtensionElementFactory element in elements) {
                            XmlExtension asXml = ((XmlExtension)(element));
                            if ((string.Compare(asXml.XmlName, "timezone", true) == 0)) {
                                timeZone = asXml.Node.Attributes["value"].Value;
                                return timeZone;
                            }
                        }
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// Returns the first non-cancelled, non-exception event whose times equal the inputs. Its
        /// title must also match subject ignoring case, or be blank when privateEntry is set; when
        /// freeBusy is set, any title matches. isDuplicate is only ever set to true here, never
        /// cleared. Any error is logged and gives null.
        /// </summary>
        public EventEntry FindGoogleEvent(string subject, DateTime startDate, DateTime endDate, bool privateEntry, string feedPath, bool freeBusy, CalendarFeedMapping feedMapping, SyncTable syncTable, ref bool isDuplicate) {
            EventLogger.Trace(((("Criteria: Subject [" + subject) 
                            + ("] StartDate [" + (startDate.ToString("s") + "]")))));
            EventQuery query = new EventQuery();
            // At most 250 entries come back in ascending order, so a matching event beyond the
            // first 250 is never seen.
            query.NumberToRetrieve = 250;
            query.Uri = new Uri(feedPath);
            query.TimeZone = "UCT";
            query.StartTime = startDate;
            // The end bound is pushed one second past endDate, so an end of 10:00:00 is sent as
            // 10:00:01.
            query.EndTime = endDate.AddSeconds(1);
            query.FutureEvents = false;
            query.SortOrder = CalendarSortOrder.ascending;
            EventFeed feed;
            try {
                feed = this.m_context.GoogleCalendar.Query(query);
                if (((feed != null) 
                            && (feed.Entries.Count > 0))) {
                    foreach (EventEntry entry in feed.Entries) {
                        // Cancelled entries are skipped before any other check.
                        if (((entry.Status == null) 
                                    || (entry.Status.Value != "http://schemas.google.com/g/2005#event.canceled"))) {
                            // With RemoveDuplicates on, entries that already have a sync-table row
                            // are still considered. With it off, those entries are skipped.
                            if ((feedMapping.RemoveDuplicates 
                                        || (syncTable.FindByGoogleID(feedMapping.FeedId, entry.EventId, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId) == null))) {
                                // This line can only be reached for an already-synced entry when
                                // RemoveDuplicates is on. isDuplicate is set even if that entry
                                // later fails the time or title test.
                                if ((syncTable.FindByGoogleID(feedMapping.FeedId, entry.EventId, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId) != null)) {
                                    isDuplicate = true;
                                }
                                // Recurrence exceptions, meaning entries that have an
                                // OriginalEvent, are never returned by this method.
                                if ((((entry.Status == null) 
                                            || (entry.Status.Value != "http://schemas.google.com/g/2005#event.canceled")) 
                                            && (entry.OriginalEvent == null))) {
                                    When googleSTime = GetGoogleEventStartTime(entry);
                                    When googleETime = GetGoogleEventStartTime(entry);
                                    // The inputs are converted to local time and compared with ==
                                    // against the event's When values, so the times must agree
                                    // exactly, down to the tick.
                                    DateTime sTime = startDate.ToLocalTime();
                                    DateTime eTime = endDate.ToLocalTime();
                                    if (((googleSTime.StartTime == sTime) 
                                                && (googleETime.EndTime == eTime))) {
                                        // Match on title
                                        if (((entry.Title != null) 
                                                    && (entry.Title.Text != null))) {
                                            // A null subject is compared as an empty string, so it
                                            // only matches an event whose title text is empty.
                                            if ((entry.Title.Text.ToLower() == (subject == null 
                                                            ? "" 
                                                            : subject.ToLower()))) {
                                                EventLogger.Trace("Match found.");
                                                return entry;
                                            }
                                        }
                                        // Allow for a private items
                                        if (privateEntry) {
                                            // A private item can also match an event whose title
                                            // is missing or blank, whatever subject was passed in.
                                            if (((entry.Title == null) 
                                                        || (entry.Title.Text.Trim() == ""))) {
                                                EventLogger.Trace("Match found.");
                                                return entry;
                                            }
                                        }
                                        // Free busy
                                        if (freeBusy) {
                                            // In free/busy mode the times alone decide the match,
                                            // and the first entry in order whose times match is
                                            // returned.
                                            EventLogger.Trace("Match found.");
                                            return entry;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                EventLogger.Trace("Match not found.");
                return null;
            }
            catch (Exception ex) {
                // Query and matching errors both end here as null, so the caller sees the same
                // result for a failure and for no match.
                EventLogger.TraceError("Failure searching for Google event", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Builds four candidate instance ids by shifting the time by +30, +60, -30 and -60 minutes
        /// and tries them in that order. The unshifted time is never tried. Returns the first
        /// candidate that Get returns, or null if all four throw.
        /// </summary>
        public EventEntry GetGoogleRecurringEventEntry2(string googleId, DateTime utcDateTime, CalendarFeedMapping feedMapping) {
            EventLogger.Trace(("Google Recurrence Entry [" + (googleId + ("] [" + (utcDateTime.ToString() + "]")))));
            string[] googleIds = new string[4];
            // The time is formatted as given, not converted to UTC. For example, a 14:00:00 input
            // gives a first candidate ending in the date followed by T143000Z.
            googleIds[0] = (googleId + ("_" 
                            + utcDateTime.AddMinutes(30).ToString("yyyyMMdd\\THHmmss\\Z")));
            googleIds[1] = (googleId + ("_" 
                            + utcDateTime.AddMinutes(60).ToString("yyyyMMdd\\THHmmss\\Z")));
            googleIds[2] = (googleId + ("_" 
                            + utcDateTime.AddMinutes(-30).ToString("yyyyMMdd\\THHmmss\\Z")));
            googleIds[3] = (googleId + ("_" 
                            + utcDateTime.AddMinutes(-60).ToString("yyyyMMdd\\THHmmss\\Z")));
            for (int i = 0; (i < 4); i = (i + 1)) {
                EventEntry entry;
                try {
                    entry = ((EventEntry)(this.m_context.GoogleCalendar.Get(googleIds[i])));
                }
                catch {
                    // Any exception from Get moves on to the next candidate.
                    continue;
                }
                return entry;
            }
            return null;
        }
        
        /// <summary>
        /// First tries a direct Get. If that throws GDataRequestException, it queries the feed over
        /// a window around the date in the id's suffix and matches recurring instances. Other
        /// exception types from Get and any errors from the query are not caught.
        /// </summary>
        public EventEntry GetGoogleRecurringEventEntry(string googleId, CalendarFeedMapping feedMapping) {
            EventLogger.Trace((("Criteria: GoogleId [" + googleId) 
                            + "]"));
            // Easy when it just works.
            try {
                return ((EventEntry)(this.m_context.GoogleCalendar.Get(googleId)));
            }
            catch (GDataRequestException ex) {
                EventLogger.TraceError("Failure while reading Google event.", ex);
            }
            // These checks only need to be used for recurring events.
            if (((googleId == null) 
                        || ((googleId == "") || !googleId.Contains("_")))) {
                return new EventEntry();
            }
            EventQuery query = new EventQuery();
            query.NumberToRetrieve = 250;
            query.Uri = new Uri(feedMapping.GoogleFeedPath);
            query.SingleEvents = false;
            // Everything after the last underscore is taken as the instance date, in either of the
            // two forms that IsParsableDateFormat accepts.
            string recurringDateTime = googleId.Substring((googleId.LastIndexOf("_") + 1));
            string realGoogleId = googleId.Substring(0, (googleId.LastIndexOf("_") - 1));
            EventLogger.Trace(("Google Recurrence Date [" + (recurringDateTime + "]")));
            // If this is the base id then the id will not contain any
            // date format.
            if (!this.IsParsableDateFormat(recurringDateTime)) {
                return null;
            }
            // Only the first eight characters, the date part, are parsed. The recurrence window
            // runs from the day before that date to the day after it.
            DateTime start = DateTime.ParseExact(recurringDateTime.Substring(0, 8), "yyyyMMdd", null);
            query.RecurrenceStart = start.AddDays(-1);
            query.RecurrenceEnd = start.AddDays(1);
            EventFeed feed = this.m_context.GoogleCalendar.Query(query);
            foreach (EventEntry recur in feed.Entries) {
                // Only entries with an OriginalEvent are examined. The length of the id suffix
                // picks the parse format: eight characters mean date only, anything else means the
                // full date-time form.
                if ((recur.OriginalEvent != null)) {
                    string instanceDateTime = recur.EventId.Substring((recur.EventId.LastIndexOf("_") + 1));
                    string instanceId = recur.EventId.Substring(0, (recur.EventId.LastIndexOf("_") - 1));
                    DateTime instanceDate;
                    if ((instanceDateTime.Length == 8)) {
                        instanceDate = DateTime.ParseExact(instanceDateTime, "yyyyMMdd", null);
                    }
                    else {
                        instanceDate = DateTime.ParseExact(instanceDateTime, "yyyyMMdd\\THHmmss\\Z", null);
                    }
                    // A match needs the instance's base id to equal the last path segment of the
                    // requested base id, and the same calendar day. Time of day is ignored.
                    if (((instanceId == System.IO.Path.GetFileName(realGoogleId)) 
                                && (start.Date == instanceDate.Date))) {
                        // We found a match.
                        return recur;
                    }
                }
            }
            return null;
        }
        
        /// <summary>
        /// googleId is used as the URI of a single event, and one entry is requested. Returns an
        /// empty EventEntry for a null or empty id, the first entry on success, and null on error
        /// or when there are no entries.
        /// </summary>
        public EventEntry GetGoogleEventEntry(string googleId, CalendarFeedMapping feedMapping) {
            EventLogger.Trace((("Criteria: GoogleId [" + googleId) 
                            + "]"));
            if (((googleId == null) 
                        || (googleId == ""))) {
                return new EventEntry();
            }
            // Easy when it just works.
            EventQuery query = new EventQuery();
            query.NumberToRetrieve = 1;
            query.Uri = new Uri(googleId);
            EventFeed feed = null;
            try {
                feed = this.m_context.GoogleCalendar.Query(query);
            }
            catch (GDataRequestException ex) {
                EventLogger.TraceError(("Failure reading Google event. " + Controller.GetExceptionMessage(ex)), ex);
                // Only messages containing the exact lowercase word authentication are rethrown,
                // and every other request error falls through to a null result.
                if ((ex.Message.IndexOf("authentication") > -1)) {
                    throw ex;
                }
                feed = null;
            }
            catch (Exception ex) {
                EventLogger.TraceError("Failure quering Google calendar.", ex);
                if ((ex.Message.IndexOf("authentication") > -1)) {
                    throw ex;
                }
                feed = null;
            }
            EventEntry eventEntry = null;
            if (((feed != null) 
                        && (feed.Entries.Count > 0))) {
                // If the first entry is not an EventEntry, the as cast gives null.
                eventEntry = (feed.Entries[0] as EventEntry);
            }
            return eventEntry;
        }
        
        /// <summary>
        /// A missing title element gives an empty string, but a title element whose Text is null
        /// still returns null.
        /// </summary>
        public string GetEventTitle(EventEntry eventEntry) {
            if ((eventEntry.Title == null)) {
                return "";
            }
            return eventEntry.Title.Text;
        }
        
        /// <summary>
        /// Every return path returns true. Failures other than a 403 are thrown, so false is never
        /// returned.
        /// </summary>
        public bool DeleteEvent(ref EventEntry entry, string calendarPath) {
            if (((entry.OriginalEvent != null) 
                        && (entry.SelfUri == null))) {
                // Execption within recurring event, we will simply cancel it, because
                // Google Calendar doesn't support a delete.
                try {
                    // The instance is marked cancelled, opaque and default-visibility, then
                    // inserted into calendarPath.
                    entry.Status = EventEntry.EventStatus.CANCELED;
                    entry.EventTransparency = EventEntry.Transparency.OPAQUE;
                    entry.EventVisibility = EventEntry.Visibility.DEFAULT;
                    // entry is a ref parameter, so the caller receives the copy the server returns
                    // from Insert.
                    entry = this.m_context.GoogleCalendar.Insert(new Uri(calendarPath), entry);

                    return true;
                }
                catch (Exception ex) {
                    // A message containing (403) is logged and reported as success, so the caller
                    // carries on as if the instance were gone. Any other error is logged and
                    // rethrown.
                    if (Controller.GetExceptionMessage(ex).Contains("(403)")) {
                        EventLogger.TraceError(("Failed to delete recurring instance: " + Controller.GetExceptionMessage(ex)));
                        return true;
                    }
                    EventLogger.TraceError(("Failure deleting Google recurrence exception. " + Controller.GetExceptionMessage(ex)), ex);
                    throw ex;
                }
            }
            else {
                try {
                    // This path relies on the entry's own Delete and does not use calendarPath.
                    entry.Delete();
                    return true;
                }
                catch (Exception ex) {
                    if (Controller.GetExceptionMessage(ex).Contains("(403)")) {
                        EventLogger.TraceError(("Failed to delete recurring instance: " + Controller.GetExceptionMessage(ex)));
                        return true;
                    }
                    EventLogger.TraceError(("Failure deleting Google recurrence exception. " + Controller.GetExceptionMessage(ex)), ex);
                    throw ex;
                }
            }
        }
        
        /// <summary>
        /// Uses an exact, case-sensitive email match and returns the first participant in list
        /// order, or null if none matches.
        /// </summary>
        public Who FindGoogleEventParticipant(EventEntry entry, string email) {
            EventLogger.Trace("");
            foreach (Who value in entry.Participants) {
                if ((value.Email == email)) {
                    return value;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Uses a case-insensitive prefix match. For example, an email of abc matches a participant
        /// whose address begins with ABC. Returns the first match in list order, or null when there
        /// are no participants or nothing matches.
        /// </summary>
        public Who GetEventParticipant(EventEntry eventEntry, string email) {
            if ((eventEntry.Participants == null)) {
                return null;
            }
            foreach (Who value in eventEntry.Participants) {
                if (value.Email.ToLower().StartsWith(email.ToLower())) {
                    return value;
                }
            }
            return null;
        }
        
        /// <summary>
        /// Returns the email of the first participant whose Rel is the organizer relation. Returns
        /// null when Participants is null or no participant has that Rel.
        /// </summary>
        public string GetEventOrganizer(EventEntry eventEntry) {
            if ((eventEntry.Participants == null)) {
                return null;
            }
            foreach (Who value in eventEntry.Participants) {
                if ((value.Rel == "http://schemas.google.com/g/2005#event.organizer")) {
                    return value.Email;
                }
            }
            return null;
        }
        
        /// <summary>
        /// True when some participant has invited status and a non-empty email that starts with the
        /// context service's credential username, compared ignoring case.
        /// </summary>
        public bool IsInvited(EventEntry entry) {
            foreach (Who value in entry.Participants) {
                if (((value.Attendee_Status != null) 
                            && (((value.Attendee_Status.Value == "http://schemas.google.com/g/2005#event.invited") 
                            && (!string.IsNullOrEmpty(value.Email) 
                            && value.Email.ToLower().StartsWith(this.m_context.GoogleCalendar.Credentials.Username.ToLower())))))) {
                    return true;
                }
            }
            return false;
        }
        
        /// <summary>
        /// For a recurring entry, returns the single When if there is exactly one. Otherwise it
        /// parses the DTSTART and DTEND lines of the recurrence text. For a non-recurring entry, it
        /// returns an empty When when there are no times, and otherwise the When with the earliest
        /// StartTime.
        /// </summary>
        public static When GetGoogleEventStartTime(EventEntry eventEntry) {
            ExtensionCollection<When> gTimes = eventEntry.Times;
            if ((eventEntry.Recurrence != null)) {
                if ((gTimes.Count == 1)) {
                    return gTimes[0];
                }
                // Group 2 is the text after the last colon on the DTSTART line, up to its CR LF.
                // The line must end in CR LF, or the match fails and group 2 is empty.
                System.Text.RegularExpressions.Match dstart = System.Text.RegularExpressions.Regex.Match(eventEntry.Recurrence.Value, "DTSTART(.*):(.*)([\\r][\\n])");
                System.Text.RegularExpressions.Match dend = System.Text.RegularExpressions.Regex.Match(eventEntry.Recurrence.Value, "DTEND(.*):(.*)([\\r][\\n])");
                DateTime start = Convert.TextToDate(dstart.Groups[2].Value);
                DateTime end = Convert.TextToDate(dend.Groups[2].Value);
                // The all-day flag is true only when start and end share a time of day but fall on
                // different dates. For example, 00:00 on one day to 00:00 the next gives true, and
                // 09:00 to 10:00 on the same day gives false.
                return new When(start, Convert.TextToDate(dend.Groups[2].Value), ((start.TimeOfDay == end.TimeOfDay) 
                                && !(start.Date == end.Date)));
            }
            if ((gTimes.Count == 0)) {
                return new When();
            }
            When earliest = null;
            if ((gTimes.Count == 1)) {
                return gTimes[0];
            }
            // The linear scan keeps the first When with the smallest StartTime, so ties go to the
            // earlier item.
            earliest = gTimes[0];
            for (int i = 1; (i < gTimes.Count); i = (i + 1)) {
                if ((gTimes[i].StartTime < earliest.StartTime)) {
                    earliest = gTimes[i];
                }
            }
            return earliest;
        }
        
        /// <summary>
        /// A recurring entry always gets a When built from DTSTART and DTEND, with no all-day flag
        /// and no single-When shortcut. Otherwise the When with the greatest StartTime is returned,
        /// and ties keep the earlier item.
        /// </summary>
        public static When GetGoogleEventEndTime(EventEntry eventEntry) {
            ExtensionCollection<When> gTimes = eventEntry.Times;
            if ((eventEntry.Recurrence != null)) {
                System.Text.RegularExpressions.Match dstart = System.Text.RegularExpressions.Regex.Match(eventEntry.Recurrence.Value, "DTSTART(.*):(.*)([\\r][\\n])");
                System.Text.RegularExpressions.Match dend = System.Text.RegularExpressions.Regex.Match(eventEntry.Recurrence.Value, "DTEND(.*):(.*)([\\r][\\n])");
                return new When(Convert.TextToDate(dstart.Groups[2].Value), Convert.TextToDate(dend.Groups[2].Value));
            }
            if ((gTimes.Count == 0)) {
                return new When();
            }
            When latest = null;
            if ((gTimes.Count == 1)) {
                return gTimes[0];
            }
            latest = gTimes[0];
            for (int i = 1; (i < gTimes.Count); i = (i + 1)) {
                if ((gTimes[i].StartTime > latest.StartTime)) {
                    latest = gTimes[i];
                }
            }
            return latest;
        }
        
        /// <summary>
        /// Default visibility counts as public here. Private and confidential are checked by
        /// IsPrivateConfidential, so the two methods never both return true for the same value.
        /// </summary>
        public bool IsPublic(EventEntry entry) {
            return ((entry.EventVisibility.Value == "http://schemas.google.com/g/2005#event.public") 
                        || (entry.EventVisibility.Value == "http://schemas.google.com/g/2005#event.default"));
        }
        
        public bool IsPrivateConfidential(EventEntry entry) {
            return ((entry.EventVisibility.Value == "http://schemas.google.com/g/2005#event.private") 
                        || (entry.EventVisibility.Value == "http://schemas.google.com/g/2005#event.confidential"));
        }
        
        public bool IsRecurringEventException(EventEntry eventEntry) {
            return !(eventEntry.OriginalEvent == null);
        }
        
        /// <summary>
        /// ParseExact needs the whole string to fit one of the two formats, so date-time with the T
        /// and Z markers or eight date digits pass, and any other text returns false.
        /// </summary>
        public bool IsParsableDateFormat(string date) {
            // FULL DATE TIME FORMAT
            // This must be first, only checks starting data
            try {
                DateTime result = DateTime.ParseExact(date, "yyyyMMdd\\THHmmss\\Z", null);
                return true;
            }
            catch {
            }
            // DATE ONLY FORMAT
            // This must be second, only checks starting data
            try {
                DateTime result = DateTime.ParseExact(date, "yyyyMMdd", null);
                return true;
            }
            catch {
                return false;
            }
        }
        
        /// <summary>
        /// Queries the default private feed for events from a day before now to a day after. A null
        /// feed raises an Exception, and errors from the query itself also reach the caller.
        /// </summary>
        public bool ValidateAccount() {
            // Retrieve today's events.
            EventQuery query = new EventQuery();
            query.NumberToRetrieve = 250;
            query.Uri = new Uri(@"https://www.google.com/calendar/feeds/default/private/full");
            query.StartTime = DateTime.Now.AddDays(-1);
            query.EndTime = DateTime.Now.AddDays(1);
            if ((this.m_context.GoogleCalendar.Query(query) == null)) {
                throw new Exception("Unable to access default calendar");
            }
            return true;
        }
    }
}
