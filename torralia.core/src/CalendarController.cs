/*
 * Pulls the events of one Google calendar into one Outlook folder and records each pairing of a
 * Google event with an Outlook item as a sync entry in the sync table. UpdateOutlookCalendar first
 * resolves the folder and the calendar. It then walks the events sorted by id, matching each one
 * to an Outlook item through the sync table or, for an unpaired event, by its subject and start.
 * Each event is filtered, checked for a collision, written through WriteOutlookEvent and then
 * re-stamped in its sync entry. Occurrences of a series are reached through the Outlook master's
 * recurrence pattern and keyed by the master's EntryID plus the original date. Pairings to delete
 * are gathered during the walk and handled afterwards, optionally confirmed by the user in a
 * dialog, and AbortCurrentSync sets a flag that makes the run return false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Google.Apis.Calendar.v3.Data;
using torralia.core.configuration;
using torralia.core.utility;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
    /// <summary>
    /// This Module contains all the code necessary to convert Google events into Outlook 
    /// appointment items.
    /// </summary>
    public partial class CalendarController : IController
    {
        /// <summary>
        /// Checked before each event and each delete; cleared when a sync starts, so an abort
        /// stops only the run in progress.
        /// </summary>
        private bool _abortSync;
        /// <summary>
        /// Kept so WriteOutlookEvent can hand the same Outlook instance to the recurrence writer;
        /// the OutlookService below wraps it too.
        /// </summary>
        private Outlook._Application _outlook;
        /// <summary>
        /// All folder and item lookups, searches, saves and deletes in the sync go through this
        /// wrapper.
        /// </summary>
        private OutlookService _outlookService;

        /// <summary>
        /// Raised when writing an event throws; the handler may clear abortOnError so the run
        /// carries on with the next event, otherwise the sync returns false.
        /// </summary>
        public event OnCalendarErrorHandler OnError;
        /// <summary>
        /// Receives a message, the active subject, and a position and total; -1 for both means no
        /// count applies.
        /// </summary>
        public event OnStatusEventHandler OnStatus;
        /// <summary>
        /// Raised without a null check when both sides changed and OverwriteOlderEntries is off.
        /// </summary>
        public event OnCalendarGenericCollisionHandler OnCollision;

        /// <summary>
        /// The subject of the event being synced, for the status and error handlers.
        /// </summary>
        public string ActiveSubject { get; set; }

        /// <summary>
        /// The service's caches must be filled (RefreshCache) before a sync: events are read from
        /// them only.
        /// </summary>
        public CalendarController(Outlook._Application outlook, GoogleLib.Service.CalendarService calendarService)
        {
            _outlook = outlook;
            // One OutlookService is created per controller and shared by every sync run it makes.
            _outlookService = new OutlookService(_outlook);
            _calendarService = calendarService;
            _abortSync = false;
        }

        /// <summary>
        /// Only sets the flag and returns at once: the event being written is finished, and the run
        /// stops at the next check or when a write error is caught.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            _abortSync = true;
        }

        /// <summary>
        /// This is the main function exported from this module. It calls the function(s) necessary 
        /// to synchronize Google with Outlook.
        /// </summary>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="syncTable"></param>
        /// <param name="feedMapping"></param>
        /// <param name="userSettings"></param>
        /// <returns>Returns false when the sync was aborted, otherwise true.</returns>
        public bool UpdateOutlookCalendar(DateTime startTime, DateTime endTime, SyncTable syncTable, CalendarFeedMapping feedMapping, UserSettings userSettings)
        {
            EventLogger.Trace("UpdateOutlookCalendar() Start [{0}] End [{1}]", startTime, endTime);

            // An unregistered copy never deletes Outlook items; the flag is cleared on the mapping
            // object itself, so it stays off for the rest of this call.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }
            _abortSync = false;

            // A missing folder fails the whole mapping, before any Google event is read.
            Outlook.MAPIFolder appointmentFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (appointmentFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google Calendar"));
            }

            // The calendar is first looked up by its saved id; if that id is gone, one whose
            // "Summary (AccessRole)" text equals the saved name, ignoring case, is taken instead,
            // and the mapping is repointed to it.
            if (_calendarService.GetCalendarList(false).FirstOrDefault(x => x.Id == feedMapping.GoogleFeedPath) == null)
            {
                CalendarListEntry calendarEntry = _calendarService.GetCalendarList(false).FirstOrDefault(x => string.Compare(string.Format("{0} ({1})", x.Summary, x.AccessRole), feedMapping.GoogleFeedName, true) == 0);
                if (calendarEntry == null)
                {
                    throw new Exception("The selected Google calendar you are syncing with is no longer valid. Please update your torraLia Google calendar sync mapping and reselect the Google calendar you want to sync with.");
                }

                // The saved name takes the form "Summary (AccessRole)", as the mapping dialog saves it.
                feedMapping.GoogleFeedName = string.Format("{0} ({1})", calendarEntry.Summary, calendarEntry.AccessRole);
                feedMapping.GoogleFeedPath = calendarEntry.Id;
                // Saved at once, so the repaired mapping is kept even if the sync fails later.
                userSettings.Save();
            }

            // Used for the log count, and below pending or collided events are taken out of this
            // list so their pairings are not lost.
            var syncedEntries = syncTable.GetSyncEntries(feedMapping.FeedId);
            List<Event> events = null;
            if (OnStatus != null) OnStatus("Reading Google Calendar events ...", "", -1, -1);

            // MinValue to MaxValue is the marker for no range: the whole calendar is read instead
            // of a window.
            if (startTime == DateTime.MinValue && endTime == DateTime.MaxValue)
            {
                events = _calendarService.GetEvents(feedMapping.GoogleFeedPath);
            }
            else
            {
                EventLogger.Trace("Sync Range: [{0}] to [{1}]", startTime, endTime);
                events = _calendarService.GetEvents(feedMapping.GoogleFeedPath, startTime, endTime);
            }

            var i = 0;
            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Google Calendar Path   = [{0}]", feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Calendar Path  = [{0}]", appointmentFolder.FolderPath);
            EventLogger.Trace("Sync Entries           = [{0}]", syncedEntries.Count);
            EventLogger.Trace("Google Events          = [{0}]", events.Count());
            EventLogger.Trace("Outlook Events         = [{0}]", appointmentFolder.Items.Count);
            EventLogger.Trace("=================================================================");

            List<SyncEntry> deleteSyncItems = new List<SyncEntry>();

            // An occurrence whose id is its master's id plus a suffix sorts after that master, so
            // a master paired earlier in this loop is already in the sync table when its
            // occurrences come up.
            List<Event> sortedEvents = events.OrderBy(x => x.Id).ToList();
            foreach (Event currentEvent in sortedEvents)
            {
                if (_abortSync)
                    return false;

                // Set before anything that can fail, so OnStatus and OnError report the event
                // being worked on.
                ActiveSubject = currentEvent.Summary;
                i++;

                if (OnStatus != null) OnStatus("Syncing Google event ...", ActiveSubject, i, events.Count());

                SyncEntry syncEntry = null;
                SyncEntry masterGoogleEvent = null;
                Outlook._AppointmentItem outlookEvent = null;
                Outlook._AppointmentItem oRecurringMaster = null;
                string outlookID = null;

                // Null means this Google event has never been paired with an Outlook item in this
                // mapping.
                syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, currentEvent.Id);

                EventLogger.Trace("EVENT: [{0}] [{1}] [{2}] [{3}] [{4}] [{7}] R: [{6}] NEW: [{5}]",
                    i, currentEvent.Id, currentEvent.UpdatedDateTimeOffset == null ? "" : currentEvent.UpdatedDateTimeOffset.Value.LocalDateTime.ToString(), ActiveSubject,
                        _calendarService.GetDate(currentEvent.Start == null ? currentEvent.OriginalStartTime : currentEvent.Start), syncEntry == null,
                        currentEvent.RecurringEventId != null, currentEvent.Status);

                // An occurrence the account declined is handled as cancelled, so below it is
                // removed from the Outlook series instead of being written.
                if (currentEvent.RecurringEventId != null && currentEvent.Attendees != null
                    && currentEvent.Attendees.Any() && currentEvent.Attendees.Any(x => x.Self == true && x.ResponseStatus == "declined"))
                {
                    currentEvent.Status = "cancelled";
                }

                // A paired event that is unchanged on Google, or has no update stamp, is skipped.
                // With Sync2Google on it is always skipped here. Otherwise it is written again
                // when its Outlook item was changed or removed, and a vanished item first loses
                // its entry, so the event is matched or created afresh.
                if (syncEntry != null && (currentEvent.UpdatedDateTimeOffset == null || !IsModified(syncEntry, currentEvent)))
                {
                    bool skip = true;
                    if (!feedMapping.Sync2Google && syncEntry != null)
                    {
                        try
                        {
                            outlookEvent = _outlookService.GetOutlookAppointment(appointmentFolder, syncEntry.OUTLOOK_ENTRYID);
                            if (outlookEvent == null || IsModified(syncEntry, outlookEvent))
                            {
                                skip = false;
                            }
                            if (outlookEvent == null)
                            {
                                syncTable.RemoveEntry(syncEntry);
                                syncEntry = null;
                            }
                        }
                        catch (System.Exception ex)
                        {
                            EventLogger.TraceError("Failure reading Outlook entry.", ex);
                            // A failure while reading keeps the skip, so the pairing is left as it
                            // was.
                            skip = true;
                        }
                    }

                    if (skip)
                        continue;
                }

                // A cancelled standalone event is queued for deletion only if it was paired;
                // without an entry there is nothing in Outlook to remove. Cancelled occurrences go
                // on to the series handling below.
                if (currentEvent.Status == "cancelled" && currentEvent.RecurringEventId == null)
                {
                    EventLogger.TraceError("** SKPPING ENTRY - ITEM DELETED (Google Event Cancelled) **");

                    if (syncEntry != null)
                        deleteSyncItems.Add(syncEntry);
                    continue;
                }

                // Occurrences may carry only an original start, so the start check applies only to
                // standalone events and series masters.
                if (currentEvent.RecurringEventId == null)
                {
                    if (currentEvent.Start == null || _calendarService.GetDate(currentEvent.Start) == null)
                    {
                        EventLogger.TraceError("** SKPPING ENTRY DUE TO MISSING START DATE/TIME **");
                        continue;
                    }
                }

                // The Outlook item may already have been read by the one-way check above;
                // otherwise it is fetched by the entry's EntryID.
                if (syncEntry != null && outlookEvent == null)
                {
                    try
                    {
                        outlookEvent = GetOutlookAppointment(syncEntry, currentEvent, appointmentFolder);
                    }
                    catch (System.Exception ex)
                    {
                        // When reading fails for an event Google has cancelled, the entry still
                        // takes the event's update stamp and ETag, recording the cancellation as
                        // seen without touching Outlook.
                        if (currentEvent.Status == "cancelled")
                        {
                            syncEntry.GOOGLE_LASTUPDATE = currentEvent.UpdatedDateTimeOffset == null ? DateTime.MinValue : currentEvent.UpdatedDateTimeOffset.Value.UtcDateTime;
                            syncEntry.EXTERNAL_SYNC_TAG = currentEvent.ETag;
                            syncTable.Set(syncEntry, true);
                            EventLogger.TraceError("Entry deleted/cancelled from Outlook Outlook");
                            continue;
                        }

                        EventLogger.TraceError("Failure reading Outlook entry.", ex);
                        continue;
                    }
                }

                if (outlookEvent != null)
                {
                    // An Outlook item the user declined, or whose meeting was cancelled, is never
                    // overwritten from Google; its entry is re-stamped only when Google cancelled
                    // the event too.
                    if ((outlookEvent.ResponseStatus == Outlook.OlResponseStatus.olResponseDeclined)
                        || (outlookEvent.MeetingStatus == Outlook.OlMeetingStatus.olMeetingCanceled)
                        || (outlookEvent.MeetingStatus == Outlook.OlMeetingStatus.olMeetingReceivedAndCanceled))
                    {
                        EventLogger.TraceError(string.Format("** SKPPING ENTRY DUE TO BEING CANCELLED (GoogleEvent.Status = [{0}])", currentEvent.Status));
                        if (syncEntry != null && currentEvent.Status == "cancelled")
                        {
                            syncEntry.GOOGLE_LASTUPDATE = currentEvent.UpdatedDateTimeOffset == null ? DateTime.MinValue : currentEvent.UpdatedDateTimeOffset.Value.UtcDateTime;
                            syncEntry.EXTERNAL_SYNC_TAG = currentEvent.ETag;
                            syncTable.Set(syncEntry, true);
                        }
                        continue;
                    }
                }

                // An occurrence of a series. The greedy first group splits the id at its last '_',
                // and the part after it is read as a plain date (all-day series) or as a UTC
                // date-time.
                if (currentEvent.RecurringEventId != null)
                {
                    // parse google id
                    // ie "_60o30dr564o30c1g60rj8gpl6kor36pl66oq4d9k6csjid2f68shgchi60@google.com_20171004T100000Z"
                    var match = Regex.Match(currentEvent.Id, "(^_?.*)_(.*)");
                    var originalDate = DateTime.MinValue;
                    if (match.Success && !DateTime.TryParseExact(match.Groups[2].Value, "yyyyMMdd", null, DateTimeStyles.AssumeLocal, out originalDate))
                    {
                        // AssumeUniversal without AdjustToUniversal yields the local time of that
                        // instant, which is the form GetOccurrence below takes.
                        DateTime.TryParseExact(match.Groups[2].Value, "yyyyMMdd\\THHmmss\\Z", null, DateTimeStyles.AssumeUniversal, out originalDate);
                    }

                    // If neither format parses, originalDate stays at MinValue, which is how the
                    // failure is detected.
                    if (!match.Success || originalDate == DateTime.MinValue)
                    {
                        EventLogger.TraceError(string.Format("** FAILED TO PARSE GOOGLE ID [{0}] **", currentEvent.Id));
                        continue;
                    }

                    // The master must already be paired in this mapping; otherwise the occurrence
                    // waits for a later run.
                    masterGoogleEvent = syncTable.FindByGoogleID(feedMapping.FeedId, currentEvent.RecurringEventId);
                    if (masterGoogleEvent == null)
                    {
                        EventLogger.TraceError("** GOOGLE MASTER RECURRING EVENT NOT FOUND **");
                        continue;
                    }

                    oRecurringMaster = _outlookService.GetOutlookAppointment(appointmentFolder, masterGoogleEvent.OUTLOOK_ENTRYID);
                    if (oRecurringMaster == null)
                    {
                        EventLogger.TraceError("** OUTLOOK MASTER RECURRING EVENT NOT FOUND  **");
                        continue; // No master appointment ??
                    }

                    // All-day series (the flag set, or a duration of 1440 minutes, a full day) key
                    // occurrences by date alone, for example the master's EntryID, '_' and
                    // yyyyMMdd. Timed series use the UTC start as yyyyMMddTHHmmssZ. The delete
                    // phase recognises an occurrence by this '_'.
                    if (oRecurringMaster.AllDayEvent || oRecurringMaster.Duration == 1440)
                    {
                        outlookID = oRecurringMaster.EntryID + "_" + originalDate.ToString("yyyyMMdd");
                    }
                    else
                    {
                        outlookID = oRecurringMaster.EntryID + "_" + originalDate.ToUniversalTime().ToString("yyyyMMdd\\THHmmss\\Z");
                    }

                    Outlook.RecurrencePattern oRecurrencePattern = oRecurringMaster.GetRecurrencePattern();
                    bool isDeletedException = false;
                    bool addException = false;
                    syncEntry = null;
                    try
                    {
                        // GetOccurrence throws when no occurrence starts at that exact time, such
                        // as a moved or deleted one; the catch then searches the pattern's
                        // exceptions. Either way the pairing is looked up by the composed id, not
                        // the Google id.
                        outlookEvent = oRecurrencePattern.GetOccurrence(originalDate);
                        syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, outlookID);
                    }
                    catch(System.Exception ex)
                    {
                        EventLogger.TraceError("RECURRENCE EXCEPTION: " + ex.Message);
                        syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, outlookID);
                        addException = true;
                    }

                    if (addException)
                    {
                        foreach (Outlook.Exception exception in oRecurrencePattern.Exceptions)
                        {
                            // An exception matches on the same day or the same instant. A deleted
                            // one marks the occurrence as removed in Outlook, and a moved one
                            // whose item cannot be read is handled the same way.
                            if (exception.OriginalDate.Date == originalDate.Date || exception.OriginalDate == originalDate)
                            {
                                isDeletedException = exception.Deleted;

                                if (!exception.Deleted)
                                {
                                    try
                                    {
                                        outlookEvent = exception.AppointmentItem;
                                        syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, outlookID);
                                    }
                                    catch(System.Exception ex)
                                    {
                                        EventLogger.TraceError("** RECURRING INSTANCE FAILED ** : " + ex.Message);
                                        isDeletedException = true;
                                    }
                                }
                            }
                        }
                    }

                    // No Outlook occurrence exists: the pairing is still recorded under the
                    // composed id and stamped with the master's modification time, and nothing is
                    // written to Outlook.
                    if (outlookEvent == null)
                    {
                        EventLogger.TraceError("** RECURRING INSTANCE NOT FOUND **");
                        if (syncEntry == null)
                            syncEntry = new SyncEntry();

                        syncEntry.GOOGLE_ENTRYID = currentEvent.Id;
                        syncEntry.GOOGLE_LASTUPDATE = currentEvent.UpdatedDateTimeOffset == null ? DateTime.MinValue : currentEvent.UpdatedDateTimeOffset.Value.UtcDateTime;
                        syncEntry.EXTERNAL_SYNC_TAG = currentEvent.ETag;
                        syncEntry.OUTLOOK_ENTRYID = outlookID;
                        syncEntry.OUTLOOK_LASTUPDATE = oRecurringMaster.LastModificationTime.ToUniversalTime();
                        syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                        syncEntry.OUTLOOK_FOLDERID = appointmentFolder.EntryID;
                        syncEntry.FEEDID = feedMapping.FeedId;
                        syncTable.Set(syncEntry, true);
                        continue;
                    }

                    // A cancelled Google occurrence, or one already removed from the Outlook
                    // series, is deleted from the series and paired under the composed id instead
                    // of being written.
                    if (outlookEvent != null && (currentEvent.Status == "cancelled" || isDeletedException))
                    {
                        if (syncEntry == null)
                            syncEntry = new SyncEntry();

                        syncEntry.GOOGLE_ENTRYID = currentEvent.Id;
                        EventLogger.Trace("Deleting Entry - REMOVE DELETE CANCELLED OCCURRENCE");
                        if (outlookEvent != null)
                            _outlookService.DeleteOutlookEvent(outlookEvent);
                        syncEntry.OUTLOOK_ENTRYID = outlookID;
                        syncEntry.OUTLOOK_LASTUPDATE = oRecurringMaster.LastModificationTime.ToUniversalTime();
                        syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                        syncEntry.OUTLOOK_FOLDERID = appointmentFolder.EntryID;
                        syncEntry.FEEDID = feedMapping.FeedId;
                        syncTable.Set(syncEntry, true);
                        continue;
                    }
                }
                else
                {
                    // An unpaired standalone event or master is matched to an existing Outlook
                    // item by subject, start, all-day and recurring flags, PubFreeBusy and
                    // category. Only an item not yet paired in this mapping is taken, so two
                    // Google events cannot claim the same item.
                    if (outlookEvent == null)
                    {
                        // Only the first mapped category is passed, and only when SyncWithCategory
                        // is on.
                        string category = feedMapping.SyncWithCategory ? feedMapping.Categories.FirstOrDefault() : null;
                        List<Outlook._AppointmentItem> outlookCalendarItems = _outlookService.FindOutlookAppointment(appointmentFolder, currentEvent.Summary,
                            _calendarService.GetDate(currentEvent.Start).Value, _calendarService.IsAllDay(currentEvent),
                            currentEvent.Recurrence != null && currentEvent.Recurrence.Any(), feedMapping.PubFreeBusy, category);

                        if (outlookCalendarItems != null)
                        {
                            outlookEvent = outlookCalendarItems.FirstOrDefault(x => syncTable.FindByOutlookID(feedMapping.FeedId, x.EntryID) == null);
                        }
                    }
                }

                // We have a cancelled meeting request. If we don't have an outlook event
                // then we skip.
                if (syncEntry == null && outlookEvent == null && currentEvent.Status == "cancelled" && currentEvent.RecurringEventId == null)
                {
                    EventLogger.TraceError("** SKPPING CANCELLED NON-RECURRING MEETING REQUEST **");

                    if (syncEntry != null)
                        deleteSyncItems.Add(syncEntry);
                    continue;
                }

                // When there is no Outlook item, an event that the mapping's user declined in
                // Google is not created; an existing entry only takes the new stamp and ETag.
                if (outlookEvent == null && currentEvent.Status != "cancelled" && currentEvent.RecurringEventId == null && currentEvent.Attendees != null)
                {
                    // The attendee is found by an email that starts with the username, ignoring
                    // case, which is looser than the exact match used below.
                    var attendee = currentEvent.Attendees.FirstOrDefault(x => x.Email != null && x.Email.ToLower().StartsWith(feedMapping.Username.ToLower()));
                    if (attendee != null && attendee.ResponseStatus == "declined")
                    {
                        EventLogger.TraceError("** SKPPING ENTRY - EVENT DECLINED **");

                        if (syncEntry == null)
                            continue;

                        syncEntry.GOOGLE_LASTUPDATE = currentEvent.UpdatedDateTimeOffset == null ? DateTime.MinValue : currentEvent.UpdatedDateTimeOffset.Value.UtcDateTime;
                        syncEntry.EXTERNAL_SYNC_TAG = currentEvent.ETag;
                        syncTable.Set(syncEntry, true);
                        continue;
                    }
                }

                // With OnlySyncAcceptedMeetings on, an invitation from someone else that still
                // waits for the user's answer is not written, and an item that is already paired
                // stays in Outlook as it is.
                if (feedMapping.OnlySyncAcceptedMeetings && currentEvent.Organizer != null)
                {
                    if (currentEvent.Organizer.Self != true && currentEvent.Attendees != null)
                    {
                        if (currentEvent.Attendees.Any(x => string.Compare(x.Email, feedMapping.Username, StringComparison.OrdinalIgnoreCase) == 0 && x.ResponseStatus == "needsAction"))
                        {
                            var attendee = currentEvent.Attendees.Where(x => string.Compare(x.Email, feedMapping.Username, StringComparison.OrdinalIgnoreCase) == 0 && x.ResponseStatus == "needsAction").FirstOrDefault();

                            EventLogger.Trace("Skipping Entry - User has not accepted appointment request. Status = " + (attendee == null ? currentEvent.Status : attendee.ResponseStatus));
                            if (syncEntry == null)
                                continue;

                            // Remove from existing sync entries so it does not get removed.
                            syncedEntries.Remove(syncEntry);
                            continue;
                        }
                    }
                }

                // Events whose privacy class is excluded by the mapping are skipped, and any
                // earlier pairing is queued for deletion so the Outlook copy goes too.
                if ((!feedMapping.SyncPrivateAppointments && _calendarService.IsPrivateConfidential(currentEvent))
                    || (!feedMapping.SyncPublicAppointments && _calendarService.IsPublic(currentEvent)))
                {
                    if (syncEntry != null)
                        deleteSyncItems.Add(syncEntry);

                    EventLogger.Trace("Skipping entry - Private/Confidential/Public Item.");
                    continue;
                }

                // Each of five fields is tested only against the conditions named for it: subject,
                // body, location, availability and visibility.
                if (feedMapping.EnableKeywordFilter && feedMapping.KeywordConditions != null && feedMapping.KeywordConditions.Any())
                {
                    List<bool> removeEntry = new List<bool>();
                    removeEntry.Add(Controller.ContainsFilteredKeyword(currentEvent.Summary, feedMapping.KeywordConditions.Where(x => x.FieldName == "subject")));
                    removeEntry.Add(Controller.ContainsFilteredKeyword(currentEvent.Description ?? "", feedMapping.KeywordConditions.Where(x => x.FieldName == "body")));
                    removeEntry.Add(Controller.ContainsFilteredKeyword(currentEvent.Location ?? "", feedMapping.KeywordConditions.Where(x => x.FieldName == "location")));
                    removeEntry.Add(Controller.ContainsFilteredKeyword(currentEvent.BusyStatus(), feedMapping.KeywordConditions.Where(x => x.FieldName == "availability")));
                    removeEntry.Add(Controller.ContainsFilteredKeyword(currentEvent.Visibility, feedMapping.KeywordConditions.Where(x => x.FieldName == "visibility")));

                    // Include keeps the event only if some field hits, and Exclude drops it if any
                    // field does. For example, Include with only a subject hit gives
                    // true,false,false,false,false; Any is true, so the event is kept.
                    if ((feedMapping.KeywordAction == KeywordAction.Include && !removeEntry.Any(x => x == true))
                        || (feedMapping.KeywordAction == KeywordAction.Exclude && removeEntry.Any(x => x == true)))
                    {
                        if (syncEntry != null)
                            deleteSyncItems.Add(syncEntry);

                        EventLogger.Trace("Skipping Entry - Excluded based on keyword filter.");
                        continue;
                    }
                }

                // A collision is checked only for a paired item in a two-way mapping.
                if (outlookEvent != null && syncEntry != null && feedMapping.Sync2Google)
                {
                    if (IsCollision(currentEvent, outlookEvent ?? outlookEvent, syncEntry))
                    {
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            // Google wins when ConflictResolution is not Outlook and either the
                            // Google event is newer or the rule is not Newer. For example, Newer
                            // with an older Google event gives (false || false), so the event is
                            // skipped and its entry is kept.
                            if (!((IsGoogleEntryNewer(currentEvent, outlookEvent)
                                || feedMapping.ConflictResolution != ConflictResolution.Newer)
                                && feedMapping.ConflictResolution != ConflictResolution.Outlook))
                            {
                                if (syncEntry == null)
                                    continue;

                                // Remove from existing sync entries so it does not get removed.
                                syncedEntries.Remove(syncEntry);
                                continue;
                            }
                        }
                        else
                        {
                            // The handler starts from SkipOver and may change the answer. UseNewer
                            // records the Google update stamp in the entry; both UseNewer and
                            // SkipOver skip this write, and any other answer falls through so
                            // Google's version is written.
                            ConflictResolve conflictResolve = ConflictResolve.SkipOver;
                            OnCollision(outlookEvent, currentEvent, ref conflictResolve);

                            if (conflictResolve == ConflictResolve.UseNewer || conflictResolve == ConflictResolve.SkipOver)
                            {
                                if (conflictResolve == ConflictResolve.UseNewer)
                                {
                                    if (syncEntry != null)
                                    {
                                        syncEntry.GOOGLE_LASTUPDATE = currentEvent.UpdatedDateTimeOffset == null ? DateTime.MinValue : currentEvent.UpdatedDateTimeOffset.Value.UtcDateTime;
                                        syncTable.Set(syncEntry, true);
                                    }
                                }

                                if (syncEntry == null)
                                    continue;

                                // Remove from existing sync entries so it does not get removed.
                                syncedEntries.Remove(syncEntry);
                                continue;
                            }
                        }
                    }
                }

                try
                {
                    // newAppt steers WriteOutlookEvent: a new item always gets the subject, may
                    // start with its reminder off, and may be the only kind to receive categories.
                    bool newAppt = outlookEvent == null;

                    if (outlookEvent == null)
                    {
                        outlookEvent = _outlookService.CreateOutlookAppointment(appointmentFolder);
                    }

                    Outlook.OlResponseStatus responseStatus = WriteOutlookEvent(currentEvent, appointmentFolder, ref outlookEvent, feedMapping, newAppt);
                    // An event the account declined in Google is queued for deletion if it is
                    // paired, instead of being saved and stamped.
                    if (responseStatus == Outlook.OlResponseStatus.olResponseDeclined)
                    {
                        if (syncEntry != null)
                            deleteSyncItems.Add(syncEntry);

                        continue;
                    }

                    // For recurring events we need to write out the updated master recurring event as well.
                    if (oRecurringMaster != null)
                    {
                        // The master and then the occurrence are saved, and each save refreshes
                        // the master's entry, so its stored Outlook time follows the series'
                        // latest change.
                        _outlookService.SaveOutlookAppointment(oRecurringMaster);
                        masterGoogleEvent.OUTLOOK_LASTUPDATE = oRecurringMaster.LastModificationTime.ToUniversalTime();
                        syncTable.Set(masterGoogleEvent, true);

                        _outlookService.SaveOutlookAppointment(outlookEvent);
                        masterGoogleEvent.OUTLOOK_LASTUPDATE = outlookEvent.LastModificationTime.ToUniversalTime();
                        syncTable.Set(masterGoogleEvent, true);
                    }
                    else
                    {
                        _outlookService.SaveOutlookAppointment(outlookEvent);

                        // remove the occurrences that the Google recurrence excludes (EXDATE)
                        // so Outlook matches the recurrence exceptions.
                        if (currentEvent.Recurrence != null && currentEvent.Recurrence.Any())
                        {
                            // Each recurrence line starting with EXDATE is split at its last ':',
                            // since parameters may come before it, and the dates after it are
                            // split on commas.
                            foreach (var recurrence in currentEvent.Recurrence)
                            {
                                var match = System.Text.RegularExpressions.Regex.Match(recurrence, "^EXDATE.*:(.*)");
                                if (match.Success)
                                {
                                    foreach (var date in match.Groups[1].Value.Split(new char[] { ',' }))
                                    {
                                        try
                                        {
                                            // Eight characters are read as a date, anything else
                                            // as yyyyMMddTHHmmss without zone conversion; a value
                                            // in any other form throws and is only logged.
                                            var exdate = date.Length == 8 ? DateTime.ParseExact(date, "yyyyMMdd", null) : DateTime.ParseExact(date, "yyyyMMdd\\THHmmss", null);
                                            var occurrence = outlookEvent.GetRecurrencePattern().GetOccurrence(exdate);

                                            EventLogger.Trace("Deleting Entry - Date [{0}] ResponseStatus [{1}]", exdate, occurrence.ResponseStatus);
                                            // An occurrence the user already declined is kept
                                            // rather than deleted.
                                            if (occurrence.ResponseStatus != Outlook.OlResponseStatus.olResponseDeclined)
                                            {
                                                occurrence.Delete();
                                            }
                                        }
                                        catch (System.Exception ex)
                                        {
                                            EventLogger.TraceError(ex.Message);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    if (userSettings.LOG_LEVEL == TraceLevel.Verbose)
                    {
                        EventLogger.TraceDebug("AllDayEvent? = [{0}]", outlookEvent.AllDayEvent);
                    }

                    // A new pairing keys an occurrence by its composed id and any other item by
                    // its Outlook EntryID, which is read after the save above.
                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                        syncEntry.OUTLOOK_ENTRYID = outlookID ?? outlookEvent.EntryID;
                    }

                    if (syncEntry.OUTLOOK_ENTRYID == null)
                        syncEntry.OUTLOOK_ENTRYID = outlookID ?? outlookEvent.EntryID;

                    syncEntry.GOOGLE_ENTRYID = currentEvent.Id;
                    // The URI is cleared, both last-update times are stored in UTC, and the folder
                    // and feed ids tie the entry to this mapping.
                    syncEntry.GOOGLE_ENTRYURI = null;
                    syncEntry.OUTLOOK_LASTUPDATE = outlookEvent.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                    syncEntry.GOOGLE_LASTUPDATE = currentEvent.UpdatedDateTimeOffset == null ? DateTime.MinValue : currentEvent.UpdatedDateTimeOffset.Value.UtcDateTime;
                    syncEntry.EXTERNAL_SYNC_TAG = currentEvent.ETag;
                    syncEntry.OUTLOOK_FOLDERID = appointmentFolder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;
                    syncTable.Set(syncEntry, true);
                }
                catch (System.Exception ex)
                {
                    // An error raised after an abort ends the run without asking the handler.
                    if (_abortSync)
                        return false;

                    // Without an OnError handler, any write error ends the run.
                    bool abortOnError = true;
                    if (OnError != null)
                    {
                        OnError(ex, feedMapping, ActiveSubject, ref abortOnError);
                    }

                    if (abortOnError)
                        return false;
                }
            }

            // Now lets go through and delete items in outlook for removed google entries.
            if (feedMapping.AllowDeletes && deleteSyncItems.Count > 0 && !_abortSync)
            {
                // Deletes happen only when they are allowed (never for an unregistered copy),
                // something is queued and no abort was requested.
                frmDeleteItems frmDel = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Event, appointmentFolder.FullFolderPath);
                foreach (SyncEntry syncEvent in deleteSyncItems)
                {
                    EventLogger.Trace("Delete Entry: ID [{0}] OutlookID [{1}]", syncEvent.ID, syncEvent.OUTLOOK_ENTRYID);
                    Outlook._AppointmentItem outlookEvent = null;
                    try
                    {
                        if (OnStatus != null) OnStatus("Reading Outlook event ...", null, -1, -1);

                        // A failed read leaves the item null, so its pairing is simply dropped
                        // below.
                        outlookEvent = _outlookService.GetOutlookAppointment(appointmentFolder, syncEvent.OUTLOOK_ENTRYID);
                    }
                    catch (System.Exception ex)
                    {
                        EventLogger.TraceError("Failure while reading Outlook entry. ", ex);
                    }

                    if (outlookEvent != null)
                    {
                        // When day-range syncing does not allow deletes (from the mapping, or from
                        // the user settings if the mapping uses the default range), a non-master
                        // item outside the range only loses its pairing and stays in Outlook. The
                        // range runs from startTime to the midnight after endTime's day, so an
                        // endTime of 17:00 still covers items later that evening.
                        if (feedMapping.UseDefSyncRange == false && feedMapping.SyncUseDayRange == true && feedMapping.AllowDayRangeDeletes == false
                            || feedMapping.UseDefSyncRange == true && userSettings.SYNC_USEDAYRANGE == true && userSettings.SYNC_ALLOWDAYRANGEDELETES == false)
                        {
                            EventLogger.Trace(string.Format("{0} {1} {2}", startTime, endTime, outlookEvent.Start));
                            if (syncEvent != null && outlookEvent.RecurrenceState != Outlook.OlRecurrenceState.olApptMaster)
                            {
                                if (!(outlookEvent.Start >= startTime && outlookEvent.Start < endTime.Date.AddDays(1)))
                                {
                                    syncTable.RemoveEntry(syncEvent);
                                    continue;
                                }
                            }
                        }

                        string itemType = _outlookService.GetOutlookAppointmentType(outlookEvent);

                        // Each remaining candidate becomes one row in the form, showing its start,
                        // subject, type and organizer.
                        var columns = new List<ColumnHeader>() { new ColumnHeader() { Text = "Start", Width = 135 },
                                                             new ColumnHeader() { Text = "Subject", Width = 250 },
                                                             new ColumnHeader() { Text = "Type", Width = 100 },
                                                             new ColumnHeader() { Text = "Organizer", Width = 150 } };

                        var values = new List<string>()
                        {
                            outlookEvent.Start.ToString("yyyy-MM-dd") + " " + outlookEvent.Start.ToString("t"),
                            outlookEvent.Subject,
                            itemType,
                            _outlookService.GetAppointmentOrganizerEmail(outlookEvent)
                        };

                        frmDel.AddSelection(syncEvent, false, columns, values);
                    }
                    else
                    {
                        // An item that no longer exists in Outlook only loses its pairing.
                        if (syncEvent != null)
                            syncTable.RemoveEntry(syncEvent);
                    }
                }

                // Without ConfirmDeletes the selection is used as it was added and no dialog is
                // shown; a cancelled dialog deletes nothing and leaves every pairing in place.
                var deleteEntries = frmDel.GetSelection();
                if (feedMapping.ConfirmDeletes && deleteEntries.Count > 0)
                {
                    var rc = frmDel.ShowDialog();
                    if (rc == DialogResult.OK)
                    {
                        deleteEntries = frmDel.GetSelection();
                    }
                    else
                    {
                        deleteEntries.Clear();
                    }
                }
            
                if (deleteEntries.Count > 0)
                {
                    // Entries not marked Delete lose their pairing, so their items stay in Outlook
                    // but are no longer synced.
                    deleteEntries.ForEach(x =>
                    {
                        if (!x.Delete)
                            syncTable.RemoveEntry(x.Object as SyncEntry);
                    });

                    deleteEntries = deleteEntries.Where(x => x.Delete).ToList();

                    int j = 0;
                    foreach (frmDeleteItems.DeleteEntry entry in deleteEntries)
                    {
                        try
                        {
                            SyncEntry syncEntry = entry.Object as SyncEntry;

                            // Abort is checked between deletes, so deletes already made remain.
                            if (_abortSync)
                                break;

                            Outlook._AppointmentItem outlookEvent = _outlookService.GetOutlookAppointment(appointmentFolder, syncEntry.OUTLOOK_ENTRYID);
                            if (OnStatus != null) OnStatus("Deleting Outlook event ...", outlookEvent.Subject, ++j, deleteEntries.Count);

                            EventLogger.TraceError(string.Format("Sync Entry [{0}]", syncEntry.OUTLOOK_ENTRYID));
                            // An id without '_' names a standalone item, which is deleted along
                            // with its entry. An id with '_' names an occurrence: the occurrence
                            // is deleted, and the master, named by the part before the first '_',
                            // is saved again.
                            if (!syncEntry.OUTLOOK_ENTRYID.Contains("_"))
                            {
                                _outlookService.DeleteOutlookEvent(outlookEvent);
                                syncTable.RemoveEntry(syncEntry);
                            }

                            if (syncEntry.OUTLOOK_ENTRYID.Contains("_"))
                            {
                                _outlookService.DeleteOutlookEvent(outlookEvent);

                                // for recurrence exceptions we need to recreate the Recurring meeting
                                var masterId = (syncEntry.OUTLOOK_ENTRYID.Split(new char[] { '_' }).First());
                                var outlookRecurrenceEvent = _outlookService.GetOutlookAppointment(appointmentFolder, masterId);
                                if (outlookRecurrenceEvent != null)
                                {
                                    // After the save, the master's own entry takes its new
                                    // modification time, so that change is recorded in the sync
                                    // table too.
                                    outlookRecurrenceEvent.Save();
                                    var syncRecurrenceEntry = syncTable.FindByOutlookID(feedMapping.FeedId, outlookRecurrenceEvent.EntryID);
                                    if (syncRecurrenceEntry != null)
                                    {
                                        syncRecurrenceEntry.OUTLOOK_LASTUPDATE = outlookRecurrenceEvent.LastModificationTime.ToUniversalTime();
                                        syncTable.Set(syncRecurrenceEntry, true);
                                    }
                                }
                            }
                        }
                        catch(System.Exception ex)
                        {
                            EventLogger.TraceError("Failure while deleting event. ", ex);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The Outlook item paired with the event; an occurrence is named by the master's EntryID
        /// and its date. Null when the item is gone.
        /// </summary>
        private Outlook._AppointmentItem GetOutlookAppointment(SyncEntry syncEntry, Event googleEvent, Outlook.MAPIFolder folder)
        {
            // The Google event is used only for the trace; the lookup rests on the stored EntryID
            // alone.
            EventLogger.Trace("GetOutlookAppointment() [{0}] [{1}]", syncEntry.OUTLOOK_ENTRYID, googleEvent.Id);
            return _outlookService.GetOutlookAppointment(folder, syncEntry.OUTLOOK_ENTRYID);
        }

        /// <summary>
        /// Copies the Google event into the Outlook item: subject, body, location, times (an
        /// all-day event keeps its dates, its end date exclusive), visibility, busy status,
        /// reminder, categories and a series' RRULE. Returns the account's own answer to the
        /// event (declined makes the caller drop the item); olResponseOrganized when the account
        /// organizes it, olResponseNone when it is no attendee.
        /// </summary>
        private Outlook.OlResponseStatus WriteOutlookEvent(Event googleEvent, Outlook.MAPIFolder folder, ref Outlook._AppointmentItem apptItem, CalendarFeedMapping feedMapping, bool newAppt)
        {
            EventLogger.Trace("WriteOutlookEvent() [{0}]", googleEvent.Summary);

            // The account's answer comes from the attendee marked Self or whose email equals the
            // username, ignoring case. An organiser keeps olResponseOrganized, and a declined
            // answer returns before anything is written to the item.
            Outlook.OlResponseStatus response = Outlook.OlResponseStatus.olResponseNone;
            if (googleEvent.Organizer != null && googleEvent.Organizer.Self == true)
            {
                response = Outlook.OlResponseStatus.olResponseOrganized;
            }
            var self = googleEvent.Attendees == null ? null : googleEvent.Attendees.FirstOrDefault(x => x.Self == true || (x.Email != null && string.Compare(x.Email, feedMapping.Username, true) == 0));
            if (self != null && response != Outlook.OlResponseStatus.olResponseOrganized)
            {
                switch (self.ResponseStatus)
                {
                    case "declined": return Outlook.OlResponseStatus.olResponseDeclined;
                    case "accepted": response = Outlook.OlResponseStatus.olResponseAccepted; break;
                    case "tentative": response = Outlook.OlResponseStatus.olResponseTentative; break;
                    default: response = Outlook.OlResponseStatus.olResponseNotResponded; break;
                }
            }

            // A new item starts with its reminder off unless the Outlook default is wanted; the
            // reminder step below may switch it on again.
            if (newAppt && !feedMapping.UseOutlookDefaultReminder)
            {
                apptItem.ReminderSet = false;
            }

            // A new item always takes the subject, so it is never left blank even when subject
            // sync is off.
            if (feedMapping.SyncSubject || newAppt)
            {
                apptItem.Subject = googleEvent.Summary ?? "";
            }
            // A null description leaves the body untouched, whereas a null location clears the
            // Outlook location.
            if (feedMapping.SyncBody && googleEvent.Description != null)
            {
                apptItem.Body = googleEvent.Description;
            }
            if (feedMapping.SyncLocation)
            {
                apptItem.Location = googleEvent.Location ?? "";
            }

            // All-day events carry dates only: Outlook takes them as local midnights, the end
            // being the day after the last day, as Google gives it.
            bool allDay = _calendarService.IsAllDay(googleEvent);
            DateTime start = _calendarService.GetDate(googleEvent.Start).Value;
            // A missing or unreadable end falls back to the start, giving a zero-length timed item
            // or, below, a one-day all-day item.
            DateTime end = googleEvent.End == null ? start : _calendarService.GetDate(googleEvent.End) ?? start;
            if (allDay)
            {
                // For example, an all-day event whose end equals its start becomes start plus one
                // day, so Outlook never gets an empty or reversed all-day span.
                if (end <= start)
                {
                    end = start.AddDays(1);
                }
                apptItem.AllDayEvent = true;
                apptItem.Start = start.Date;
                apptItem.End = end.Date;
            }
            else
            {
                apptItem.AllDayEvent = false;
                apptItem.Start = start;
                apptItem.End = end;
            }

            // FlagAsPrivate forces at least private even for public events, and only Google's
            // "confidential" visibility maps to olConfidential.
            if (_calendarService.IsPrivateConfidential(googleEvent) || feedMapping.FlagAsPrivate)
            {
                apptItem.Sensitivity = googleEvent.Visibility == "confidential" ? Outlook.OlSensitivity.olConfidential : Outlook.OlSensitivity.olPrivate;
            }
            else
            {
                apptItem.Sensitivity = Outlook.OlSensitivity.olNormal;
            }

            if (feedMapping.SyncAppointmentStatus)
            {
                // Any busy status other than "free" or "tentative" becomes busy.
                apptItem.BusyStatus = googleEvent.BusyStatus() == "free" ? Outlook.OlBusyStatus.olFree
                    : googleEvent.BusyStatus() == "tentative" ? Outlook.OlBusyStatus.olTentative : Outlook.OlBusyStatus.olBusy;
            }

            // A pop-up reminder override becomes Outlook's reminder; with none, the event's
            // reminder is off unless the calendar default applies.
            if (feedMapping.SyncReminders && googleEvent.Reminders != null)
            {
                // Of several pop-up overrides the smallest is used; for example, 10 and 30 minutes
                // give a 10-minute reminder. Without one, the reminder is turned off unless the
                // calendar default applies.
                var popup = googleEvent.Reminders.Overrides == null ? null : googleEvent.Reminders.Overrides.Where(x => x.Method == "popup" && x.Minutes != null).OrderBy(x => x.Minutes).FirstOrDefault();
                if (popup != null)
                {
                    apptItem.ReminderSet = true;
                    apptItem.ReminderMinutesBeforeStart = popup.Minutes.Value;
                }
                else if (googleEvent.Reminders.UseDefault != true)
                {
                    apptItem.ReminderSet = false;
                }
            }

            // Categories are merged, not replaced: the item's list is split, missing mapped ones
            // are appended and the list is joined back. With AssignCategoresToNewItems on,
            // existing items are left alone.
            if (feedMapping.AssignCategores && feedMapping.Categories != null && feedMapping.Categories.Length > 0 && (newAppt || !feedMapping.AssignCategoresToNewItems))
            {
                var categories = ParseUtil.SplitString(apptItem.Categories);
                foreach (var category in feedMapping.Categories.Where(x => !ParseUtil.Contains(categories, x)))
                {
                    categories.Add(category);
                }
                apptItem.Categories = ParseUtil.JoinString(categories);
            }

            // Only a standalone event or series master sets a recurrence; the first RRULE line,
            // minus its prefix, is applied through CalendarDavController using the item's start
            // and end just written.
            if (googleEvent.RecurringEventId == null && googleEvent.Recurrence != null)
            {
                var rrule = googleEvent.Recurrence.FirstOrDefault(x => x.StartsWith("RRULE:"));
                if (rrule != null)
                {
                    new CalendarDavController(_outlook, null).SetAppointentRecurrence(apptItem, rrule.Substring("RRULE:".Length), apptItem.Start, apptItem.End);
                }
            }
            else if (googleEvent.RecurringEventId == null && apptItem.IsRecurring)
            {
                // A standalone event with no recurrence list clears any pattern left on the
                // Outlook item, turning it back into a single appointment.
                apptItem.ClearRecurrencePattern();
            }

            return response;
        }
    }
}
