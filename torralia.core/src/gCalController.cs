using System;
using Microsoft.Win32;
using Google.GData.Client;
using Google.GData.Calendar;
using Google.GData.Contacts;
using Google.GData.Documents;
using Google.GData.Extensions;
using Evernote.EDAM.Type;

namespace torralia.core
{
    class GCalController
    {
        Context m_context;
        public GCalController(Context context)
        {
            m_context = context;
        }

        public static bool HasModifiedEvents(CalendarService service, Uri calendarPath, DateTime modifiedSince)
        {
            EventQuery query = new EventQuery();
            query.Uri = calendarPath;
            // The timestamp is converted to UTC and marked with Z, so the server reads it as UTC.
            query.ExtraParameters = "updated-min=" + modifiedSince.ToUniversalTime().ToString("yyyy-MM-dd\"T\"HH:mm:ss\"Z\"");
            EventFeed feed = service.Query(query);

            // Any entry updated since the given time counts as a change, deleted ones included.
            if (feed.Entries.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Returns Google Calendars
        /// </summary>
        /// <param name="useSsl"></param>
        /// <returns></returns>
        public AtomEntryCollection GetGoogleCalendarList(bool useSsl)
        {
            FeedQuery query = new FeedQuery();
            string defaultCalendarListUri = (useSsl ? "https" : "http") + "://www.google.com/calendar/feeds/default";
            query.Uri = new Uri(defaultCalendarListUri);
            AtomFeed feed = m_context.GoogleCalendar.Query(query);
            
            return (feed.Entries);
        }

        /// <summary>
        /// Gets the full name of a GCal calendar
        /// </summary>
        /// <param name="entries"></param>
        /// <param name="calendarId"></param>
        /// <returns></returns>
        public string GetCalendarName(AtomEntryCollection entries, string calendarId)
        {
            foreach (AtomEntry entry in entries)
            {
                foreach (AtomLink link in entry.Links)
                {
                    // Calendars match when any link equals the id, ignoring case. If none matches
                    // the result is null.
                    if (String.Compare(link.AbsoluteUri, calendarId, true) == 0)
                    {
                        return (entry.Title.Text);
                    }
                }
            }

            return null;
        }

        public string GetTimeZoneName(AtomEntryCollection entries, string calendarId)
        {
            foreach (AtomEntry entry in entries)
            {
                foreach (AtomLink link in entry.Links)
                {
                    if (String.Compare(link.AbsoluteUri, calendarId, true) == 0)
                    {
                        ExtensionList list = new ExtensionList(null);
                        list.Add(entry.FindExtension("timezone", "http://schemas.google.com/gCal/2005"));

                        foreach (XmlExtension element in list)
                        {
                            if (String.Compare(element.XmlName, "timezone", true) == 0)
                            {
                                // Throws if the timezone element has no "value" attribute.
                                return element.Node.Attributes["value"].Value;
                            }
                        }
                    }
                }
            }

            return null;
        }

        //for repeating events, try to match events with startDate = DateTime
        //for non-repeating events, try to match startDate = DateTime AND Title

        public EventEntry FindGoogleEvent(string subject, DateTime startDate, DateTime endDate,
            bool privateEntry, string feedPath, bool freeBusy, CalendarFeedMapping feedMapping, SyncTable syncTable, ref bool isDuplicate)
        {
            EventLogger.Trace("Criteria: Subject [" + subject + "] StartDate [" + startDate.ToString("s") + "]");

            //do a lookup
            //look for a matching event
            //ignore original instances
            EventQuery q = new EventQuery();
            // Only the first 250 events in the window are examined; matches beyond that are not
            // found.
            q.NumberToRetrieve = 250;
            q.Uri = new Uri(feedPath);

            //query by times
            //solves problems finding all day events
            q.StartTime = startDate;
            // The extra second keeps an event that ends exactly at endDate inside the query
            // window.
            q.EndTime = endDate.AddSeconds(1);

            q.FutureEvents = false;

            q.SortOrder = CalendarSortOrder.ascending;
            
            //query
            try
            {
                EventFeed f = m_context.GoogleCalendar.Query(q);
                if (f != null && f.Entries.Count > 0)
                {
                    foreach (EventEntry entry in f.Entries)
                    {
                        //skip deleted events
                        if (entry.Status != null && entry.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                        {
                            continue;
                        }

                        if (feedMapping.RemoveDuplicates == false &&
                            syncTable.Find(feedMapping.FeedId, entry.EventId, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId) != null)
                        {
                            continue;
                        }

                        // This check runs only when RemoveDuplicates is true, because otherwise
                        // already-synced events were skipped above. A hit marks the caller's flag,
                        // and the loop still carries on matching.
                        if (syncTable.Find(feedMapping.FeedId, entry.EventId, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId) != null) isDuplicate = true;
                    
                        // Reaching here needs Status non-null; a null Status throws and is
                        // swallowed by the catch below as "not found".
                        if (entry.Status.Value == "http://schemas.google.com/g/2005#event.canceled")
                        {
                            continue;
                        }

                        if (entry.OriginalEvent != null)
                        {
                            //we are searching for other instances, not originals
                            continue;
                        }

                        // Start and end must both match exactly. The query window alone also lets
                        // through events that merely overlap it.
                        if (GetGoogleEventStartTime(entry).StartTime != startDate ||
                             GetGoogleEventStartTime(entry).EndTime != endDate)
                        {
                            continue;
                        }

                        //see if title matches
                        if (entry.Title != null && entry.Title.Text != null && entry.Title.Text.ToLower() == (subject != null ? subject.ToLower() : ""))
                        {
                            EventLogger.Trace("Match found.");
                            return entry;
                        }

                        //handle the special case where O-event is private, but G-event is public
                        if (privateEntry == true && (entry.Title == null || entry.Title.Text.Trim() == ""))
                        {
                            EventLogger.Trace("Match found.");
                            return entry;
                        }

                        //handle the special case where O-event is set to free, we want to set G-event
                        if (freeBusy == true)
                        {
                            EventLogger.Trace("Match found.");
                            return entry;
                        }
                    }
                }

                EventLogger.Trace("Match not found.");
                return null;
            }
            catch (Exception oops)
            {
                EventLogger.TraceError("Failure searching for Google event", oops);
                return null;
            }

        }

        /// <summary>
        /// Queries for Google recurring events. Tries to guess the event id based on common
        /// offsets. Google does not supported fetching recurring events due to this problem.
        /// </summary>
        /// <param name="googleId"></param>
        /// <param name="utcDateTime"></param>
        /// <returns></returns>
        public EventEntry GetGoogleRecurringEventEntry2(string googleId, DateTime utcDateTime, CalendarFeedMapping feedMapping)
        {
            EventLogger.Trace("Google Recurrence Entry [" + googleId + "] [" + utcDateTime + "]");
            string[] guesses = new string[4];
            
            // Instance ids are the series id plus "_" and a UTC stamp. Trying +/-30 and +/-60
            // minutes covers time-zone and daylight-saving shifts, e.g. 10:00Z gives
            // ..._20120101T103000Z first. The first Get that succeeds wins.
            guesses[0] = googleId + "_" + utcDateTime.AddMinutes(30).ToString("yyyyMMdd\\THHmmss\\Z");
            guesses[1] = googleId + "_" + utcDateTime.AddMinutes(60).ToString("yyyyMMdd\\THHmmss\\Z");
            guesses[2] = googleId + "_" + utcDateTime.AddMinutes(-30).ToString("yyyyMMdd\\THHmmss\\Z");
            guesses[3] = googleId + "_" + utcDateTime.AddMinutes(-60).ToString("yyyyMMdd\\THHmmss\\Z");
            
            for (int j = 0; j < 4; j++)
            {
                try
                {
                    // Any failure, including a network error, counts as a miss and the next guess
                    // is tried. When all four fail the result is null.
                    EventEntry eventEntry = (EventEntry)m_context.GoogleCalendar.Get(guesses[j]);
                    return eventEntry;
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Queries for Google recurring events.
        /// Search is performed on timestamp only. 
        /// </summary>
        /// <param name="googleId"></param>
        /// <param name="feedMapping"></param>
        /// <returns></returns>
        public EventEntry GetGoogleRecurringEventEntry(string googleId, CalendarFeedMapping feedMapping)
        {
            EventLogger.Trace("Criteria: GoogleId [" + googleId + "]");

            try
            {
                EventEntry eventEntry = (EventEntry)m_context.GoogleCalendar.Get(googleId);
                return eventEntry;
            }
            catch (Google.GData.Client.GDataRequestException gre)
            {
                EventLogger.TraceError("Failure while reading Google event.", gre);
            }

            // An id without an underscore carries no instance timestamp, so there is nothing to
            // search for. A blank entry is returned instead of null.
            if (googleId == null || googleId == "" || !googleId.Contains("_"))
                return new EventEntry();
            
            EventQuery q = new EventQuery();
            q.NumberToRetrieve = 250;
            q.Uri = new Uri(feedMapping.GoogleFeedPath);

            //we aren'e interested in isolating non-recurring events
            q.SingleEvents = false;

            //strip out the event and timestamp
            string rdate = googleId.Substring(googleId.LastIndexOf("_") + 1);
            // Drops the underscore and the character before it, so "abc_20120101" yields "ab". The
            // second-to-last-instance check compares the same cut of the entry's own id, so both
            // sides lose one character alike.
            string gId = googleId.Substring(0, googleId.LastIndexOf("_") - 1);

            //lookup in the google date format
            EventLogger.Trace("Google Recurrence Date [" + rdate + "]");
            if (!IsParsableDateFormat(rdate))
                return null;

            DateTime startDate = DateTime.ParseExact(rdate.Substring(0, 8), "yyyyMMdd", null);
            // A two-day window around the instance date catches instances whose UTC date differs
            // from the local date by up to a day.
            q.RecurrenceStart = startDate.AddDays(-1);
            q.RecurrenceEnd = startDate.AddDays(1);

            EventFeed f = m_context.GoogleCalendar.Query(q);
            foreach (EventEntry entry in f.Entries)
            {
                if (entry.OriginalEvent != null)
                {
                    string otime = entry.EventId.Substring(entry.EventId.LastIndexOf("_") + 1);
                    // Cut the same way as gId above, so the two ids stay comparable even though
                    // each has lost its last character.
                    string oId = entry.EventId.Substring(0, entry.EventId.LastIndexOf("_") - 1);

                    DateTime start;
                    // An 8-character stamp is an all-day instance, written as yyyyMMdd. Any other
                    // length is parsed as a timed UTC stamp and throws if it does not fit.
                    if (otime.Length == 8)
                        start = DateTime.ParseExact(otime, "yyyyMMdd", null);
                    else
                        start = DateTime.ParseExact(otime, "yyyyMMdd\\THHmmss\\Z", null);

                    // GetFileName keeps only the text after the last slash, so a full feed URI and
                    // a bare event id compare on the id part alone.
                    if (oId == System.IO.Path.GetFileName(gId) &&
                        startDate.Date == start.Date)
                    {
                        return (EventEntry)entry;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Gets a google event instance from a Google Calendar event ID
        /// </summary>
        /// <param name="googleId"></param>
        /// <param name="feedMapping"></param>
        /// <returns></returns>
        public EventEntry GetGoogleEventEntry(string googleId, CalendarFeedMapping feedMapping)
        {
            EventLogger.Trace("Criteria: GoogleId [" + googleId + "]");

            // An empty id returns a blank entry, not null, so callers can tell "no id" from "not
            // found".
            if (googleId == null || googleId == "") return new EventEntry();

            EventQuery query2 = new EventQuery();
            query2.NumberToRetrieve = 1;
            query2.Uri = new Uri(googleId);
            
            EventFeed feed = null;
            try
            {
                feed = m_context.GoogleCalendar.Query(query2);
            }
            catch (Google.GData.Client.GDataRequestException gdr)
            {
                EventLogger.TraceError("Failure reading Google event. " + Controller.GetExceptionMessage(gdr), gdr);

                // Authentication failures are rethrown so that callers stop. Any other error gives
                // null, the same as "not found".
                if (gdr.Message.IndexOf("authentication") > -1)
                    throw gdr;

                feed = null;
            }
            catch (Exception oops)
            {
                EventLogger.TraceError("Failure quering Google calendar.", oops);

                //throw authentication exceptions back up the stack
                if (oops.Message.IndexOf("authentication") > -1)
                    throw oops;

                feed = null;
            }

            EventEntry entry = null;
            if (feed != null)
            {
                if (feed.Entries.Count > 0)
                    entry = feed.Entries[0] as EventEntry;
            }

            return entry;
        }

        public string GetEventTitle(EventEntry eventEntry)
        {
            return (eventEntry.Title != null ? eventEntry.Title.Text : "");
        }

        public bool DeleteEvent(ref EventEntry entry, string calendarPath)
        {
            //this logic tries to handle to many cases
            //too muh branching makes this difficult to maintain
            if (entry.OriginalEvent != null && entry.SelfUri == null)
            {
                //an exception instance must be marked as cancelled
                try
                {

                entry.Status = Google.GData.Calendar.EventEntry.EventStatus.CANCELED;

                //marking this as opaque makes it appear as I'd expected in google cal,
                //where total delete simply makes the event disappear, deleting an exception however
                //that doesn't set these fields results in an orphan with the same name as the original instance title
                //this isn't horrible, just ugly and you don't get an expection on delete
                entry.EventTransparency = Google.GData.Calendar.EventEntry.Transparency.OPAQUE;

                entry.EventVisibility = Google.GData.Calendar.EventEntry.Visibility.DEFAULT;

                entry = (EventEntry)m_context.GoogleCalendar.Insert(new Uri(calendarPath), entry);
                    return true;
                }
                catch (Exception oops)
                {
                    // A 403 is logged and reported as a successful delete, so the sync carries on
                    // and does not treat the entry as still pending.
                    if (Controller.GetExceptionMessage(oops).Contains("(403)"))
                    {
                        EventLogger.TraceError("Failed to delete recurring instance: " + Controller.GetExceptionMessage(oops));
                        return true;
                    }
                    EventLogger.TraceError("Failure deleting Google recurrence exception. " + Controller.GetExceptionMessage(oops), oops);
                    throw oops;
                }
            }
            else
            {
                try
                {
                    entry.Delete();
                    return true;
                }
                catch (Exception oops)
                {
                    if (Controller.GetExceptionMessage(oops).Contains("(403)"))
                    {
                        EventLogger.TraceError("Failed to delete recurring instance: " + Controller.GetExceptionMessage(oops));
                        return true;
                    }
                    
                    EventLogger.TraceError("Failure deleting Google recurrence exception. " + Controller.GetExceptionMessage(oops), oops);
                    throw oops;
                }
            }
        }

        /// <summary>
        /// Gets the contact info of an event participant
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="email"></param>
        public Who FindGoogleEventParticipant(EventEntry entry, string email)
        {
            EventLogger.Trace("");

            foreach (Who w in entry.Participants)
            {
                if (w.Email == email) return w;
            }
            
            return null;
        }

        /// <summary>
        /// Gets the contact info of an event participant
        /// </summary>
        /// <param name="eventEntry"></param>
        /// <param name="email"></param>
        public Who GetEventParticipant(EventEntry eventEntry, string email)
        {
            //event entry are returned with an empty participants collection if uric parameters are specified on query,
            //doh!
            if (eventEntry.Participants == null)
                return null;

            foreach (Who w in eventEntry.Participants)
            {
                if (w.Email.ToLower().StartsWith(email.ToLower())) return w;
            }

            return null;
        }

        /// <summary>
        /// Gets the event organizer
        /// </summary>
        /// <param name="eventEntry"></param>
        /// <returns></returns>
        public string GetEventOrganizer(EventEntry eventEntry)
        {
            if (eventEntry.Participants == null)
                return null;

            foreach (Who w in eventEntry.Participants)
            {
                if (w.Rel == "http://schemas.google.com/g/2005#event.organizer") return w.Email;
            }

            return null;
        }

        public bool IsInvited(EventEntry entry)
        {
            //not dealing with recurring events at the moment
            foreach (Who w in entry.Participants)
            {
                // True only when the account username is a prefix of an attendee's email whose
                // status is still "invited".
                if (w.Attendee_Status != null &&
                    w.Attendee_Status.Value == "http://schemas.google.com/g/2005#event.invited" &&
                    !string.IsNullOrEmpty(w.Email) &&
                    w.Email.ToLower().StartsWith(m_context.GoogleCalendar.Credentials.Username.ToLower()))
                {
                    return true;
                }
            }
            return false;
        }
        public static When GetGoogleEventStartTime(EventEntry eventEntry)
        {
            ExtensionCollection<When> timeRanges = eventEntry.Times;

            if (eventEntry.Recurrence != null)
            {
                //this algorithm doesn't seem to return the correct value all the time
                //safer to parse the recurring text manually
                if (timeRanges.Count == 1)
                    return timeRanges[0];
                else
                {
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(eventEntry.Recurrence.Value, @"DTSTART(.*):(.*)([\r][\n])");
                    System.Text.RegularExpressions.Match m2 = System.Text.RegularExpressions.Regex.Match(eventEntry.Recurrence.Value, @"DTEND(.*):(.*)([\r][\n])");
                    When when = new When(Convert.TextToDate(m.Groups[2].Value), Convert.TextToDate(m2.Groups[2].Value));
                    return when;
                }
            }
            else
            {
                // No time ranges yields an empty When rather than null.
                if (timeRanges.Count == 0) return new When();
                
                When wh = null;
                if (timeRanges.Count == 1)
                    return timeRanges[0];
                else
                {
                    wh = timeRanges[0];

                    // The earliest start among the time ranges is taken as the event start.
                    for (int j = 1; j < timeRanges.Count; j++)
                        if (timeRanges[j].StartTime < wh.StartTime) wh = timeRanges[j];

                    return wh;
                }
            }
        }

        public When GetGoogleEventEndTime(EventEntry eventEntry)
        {
            ExtensionCollection<When> timeRanges = eventEntry.Times;

            // Recurring events always come from the rule text here, even when only one range
            // exists, unlike GetGoogleEventStartTime.
            if (eventEntry.Recurrence != null)
            {
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(eventEntry.Recurrence.Value, @"DTSTART(.*):(.*)([\r][\n])");
                System.Text.RegularExpressions.Match m2 = System.Text.RegularExpressions.Regex.Match(eventEntry.Recurrence.Value, @"DTEND(.*):(.*)([\r][\n])");
                When when = new When(Convert.TextToDate(m.Groups[2].Value), Convert.TextToDate(m2.Groups[2].Value));
                return when;
            }
            else
            {
                if (timeRanges.Count == 0) return new When();
                
                When wh = null;
                if (timeRanges.Count == 1)
                    return timeRanges[0];
                else
                {
                    wh = timeRanges[0];

                    // Picks the range with the latest start; its EndTime is the end of the last
                    // occurrence.
                    for (int j = 1; j < timeRanges.Count; j++)
                        if (timeRanges[j].StartTime > wh.StartTime) wh = timeRanges[j];

                    return wh;
                }
            }
        }

        /// <summary>
        /// Determines whether event is public on Google
        /// </summary>
        /// <param name="entry"></param>
        /// <returns></returns>
        public bool IsPublic(EventEntry entry)
        {
            // Default visibility counts as public. EventVisibility must be set or this throws.
            return (entry.EventVisibility.Value == "http://schemas.google.com/g/2005#event.public" ||
                    entry.EventVisibility.Value == "http://schemas.google.com/g/2005#event.default");
        }

        public bool IsPrivateConfidential(EventEntry entry)
        {
            return (entry.EventVisibility.Value == "http://schemas.google.com/g/2005#event.private" ||
                    entry.EventVisibility.Value == "http://schemas.google.com/g/2005#event.confidential");
        }

        /// <summary>
        /// Determines whether event is a recurring event exception
        /// </summary>
        /// <param name="eventEntry"></param>
        /// <returns></returns>
        public bool IsRecurringEventException(EventEntry eventEntry)
        {
            return (!(eventEntry.OriginalEvent == null));
        }

         /// <summary>
        /// Indicates whether date is a parsable google date format.
        /// </summary>
        /// <param name="date"></param>
        /// <returns></returns>
        public bool IsParsableDateFormat(string date)
        {
            try
            {
                DateTime.ParseExact(date, "yyyyMMdd\\THHmmss\\Z", null);
                return true;
            }
            catch
            {
            }

            try
            {
                DateTime.ParseExact(date, "yyyyMMdd", null);
                return true;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Succeeds only if the default private feed can be queried for a two-day window around
        /// now. Errors from Query propagate to the caller.
        /// </summary>
        public bool ValidateAccount()
        {
            EventQuery q = new EventQuery();
            q.NumberToRetrieve = 250;
            q.Uri = new Uri("https://www.google.com/calendar/feeds/default/private/full");
            q.StartTime = System.DateTime.Now.AddDays(-1);
            q.EndTime = System.DateTime.Now.AddDays(1);
            if (m_context.GoogleCalendar.Query(q) == null)
                throw new Exception("Unable to access default calendar");
            return true;
        }
     }
}
