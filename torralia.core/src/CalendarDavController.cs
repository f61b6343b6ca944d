/*
 * Syncs one CalDAV calendar with one Outlook calendar folder in either direction, and pairs items
 * through a SyncTable keyed by the mapping's FeedId. UpdateOutlookEvents reads the server events
 * and skips those whose ETag is unchanged. It filters the rest, finds or creates an Outlook
 * appointment for each, and writes it through WriteOutlookEvent, EventToAppointment and
 * SetAppointentRecurrence. UpdateServerEvents walks the Outlook items in a window and skips those
 * whose modification time is unchanged. It rebuilds each remaining item with WriteServerEvent,
 * AppointmentToEvent and buildRecurrence, then saves it. In both passes, the pairings left
 * unvisited become delete candidates for a delete dialog, and AbortCurrentSync sets the shared
 * flag that stops a pass early.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using CalDav;
using Microsoft.Office.Interop.Outlook;
using torralia.core.configuration;
using torralia.core.utility;
using Attachment = Microsoft.Office.Interop.Outlook.Attachment;
using Exception = System.Exception;
using Recurrence = CalDav.Recurrence;
using Timer = System.Timers.Timer;
using WebDavLib.Calendar;
using WebDavLib.Utils;
using TimeZoneMap = WebDavLib.Utils.TimeZoneMap;

namespace torralia.core
{
    /// <summary>
    /// One instance serves one CalDAV client and one Outlook application. The abort flag and
    /// ActiveSubject belong to the instance and are shared by both Update methods. Each Update
    /// method clears the abort flag at its start, so an abort requested before a call begins has no
    /// effect on that call.
    /// </summary>
    public class CalendarDavController : IController
    {
        #region Events

        /// <summary>
        /// Raised once for each item whose create, write or save throws while no abort is pending.
        /// It carries the exception, the mapping and the current subject.
        /// </summary>
        public event OnCalendarErrorHandler OnError;
        /// <summary>
        /// Progress callback with a caption, a detail text (usually the current subject, sometimes
        /// null), a position and a total. Positions count from one, and attachment steps pass -1
        /// for both numbers.
        /// </summary>
        public event OnStatusEventHandler OnStatus;

        #endregion

        #region Local Variables

        /// <summary>
        /// Set from outside by AbortCurrentSync. Both Update methods clear it at their start and
        /// check it before each item and during the delete phase.
        /// </summary>
        private bool _abortSync;
        /// <summary>
        /// The CalDAV client is fixed at construction. Its EndpointUri is the calendar collection
        /// that every list, save, refresh and delete in this class targets.
        /// </summary>
        private WebDavLib.CalDavClient _calendarService;
        /// <summary>
        /// Wraps the Outlook application for folder lookup, item access, saving, searches and the
        /// major-version checks that choose the time-zone handling.
        /// </summary>
        private OutlookService _outlookService;

        #endregion

        /// <summary>
        /// Wraps the Outlook application in a new OutlookService, uses the CalDAV client as given,
        /// and starts with no abort pending.
        /// </summary>
        public CalendarDavController(_Application outlook, WebDavLib.CalDavClient calendarService)
        {
            _abortSync = false;
            _outlookService = new OutlookService(outlook);
            _calendarService = calendarService;
        }

        /// <summary>
        /// Attachments move in either direction only when this is true and the mapping's
        /// SyncAttachments is also set.
        /// </summary>
        public bool AllowManagedAttachments { get; set; }
        /// <summary>
        /// The subject of the item being processed. It is passed to OnStatus and OnError and
        /// appears in error text, so after a failure it names the item that failed.
        /// </summary>
        public string ActiveSubject { get; set; }
        public string _activeSubject = "";

        #region Public Methods

        /// <summary>
        /// Only sets the flag. A running loop notices it at its next check, so the item in progress
        /// finishes first.
        /// </summary>
        public void AbortCurrentSync()
        {
            _abortSync = true;
        }

        /// <summary>
        /// Pulls server events into the mapped Outlook folder. startTime and endTime bound the
        /// server query, and endTime's year can select the unbounded read. Returns false on abort
        /// or when an item error is not cleared by OnError. Otherwise it returns true, also when
        /// the nag check ends the loop early or an abort stops the delete phase partway.
        /// </summary>
        public bool UpdateOutlookEvents(System.DateTime startTime, System.DateTime endTime, SyncTable syncTable,
                                        CalendarFeedMapping feedMapping, UserSettings userSettings)
        {
            EventLogger.Trace("UpdateOutlookEvents()");

            // Without registration, deletes are switched off on the mapping object itself. The
            // change lasts for the rest of this run and is seen by any other holder of the same
            // mapping.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            // A leftover abort from an earlier run is cleared here, so only a call made during
            // this run can stop it.
            _abortSync = false;

            // The folder is looked up by EntryID and StoreID. A null result means the mapped
            // folder cannot be opened, and the method throws instead of syncing into nothing.
            var folder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (folder == null)
            {
                throw new Exception(string.Format(
                                        "The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync" +
                                        " mapping and reselect the Outlook folder to sync with.", "CalDav Calendar"));
            }
            // Whatever is still in mySyncEntries when the loop ends becomes a delete candidate. So
            // every path that keeps an item must remove its entry from this list.
            var mySyncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            if (OnStatus != null)
            {
                OnStatus(string.Format("Reading CalDav [{0}] Calendar ...", feedMapping.Username), "...", 0, 0);
            }

            List<EventElement> entries;

            // An end year of 4501 means no upper bound, so the whole server calendar is fetched
            // instead of a time range.
            if (endTime.Year == 4501)
            {
                entries = _calendarService.GetEventElements(new Uri(_calendarService.EndpointUri));
            }
            else
            {
                entries = _calendarService.GetEventElements(new Uri(_calendarService.EndpointUri),
                                                            startTime.ToUniversalTime(), endTime.ToUniversalTime());
            }

            // granCount numbers the events that pass the first checks and drives progress.
            // nagCounter is passed by reference to Controller.NaggTime across iterations.
            var granCount = 0;
            var nagCounter = 0;
            // The total counts every fetched element, including those skipped later. Progress can
            // therefore finish below the total.
            var totalCalDavEvents = entries.Count();

            // The mapping's paths and the starting counts are traced once per run, before any item
            // is touched.
            EventLogger.Trace("=================================================================");
            EventLogger.Trace("CalDav Calendar Path  = [{0}] [{1}] [{2}]", feedMapping.GoogleAccountType,
                              feedMapping.GoogleFeedName, _calendarService.EndpointUri);
            EventLogger.Trace("Outlook Calendar Path = [{0}]", folder.FolderPath);
            EventLogger.Trace("Sync Entries          = [{0}]", mySyncEntries.Count);
            EventLogger.Trace("CalDav Events         = [{0}]", totalCalDavEvents);
            EventLogger.Trace("Outlook Events        = [{0}]", folder.Items.Count);
            EventLogger.Trace("=================================================================");

            // Each element stands for one server calendar object. Its content is fetched
            // separately by GetCalendar inside the loop.
            foreach (var entry in entries)
            {
                // Abort is checked before each element. Returning here also skips the delete
                // phase, so an aborted run never deletes.
                if (_abortSync)
                {
                    return false;
                }

                // A null calendar, or one with no events, is skipped without touching its sync
                // entry, so a paired item in that state stays a delete candidate.
                var vCalendar = _calendarService.GetCalendar(entry);

                if (vCalendar == null || vCalendar.Events == null)
                {
                    continue;
                }

                Event vEvent;

                // A calendar object that holds only overridden occurrences (every event has a
                // RECURRENCE-ID) has no master to sync, so it is skipped.
                if (vCalendar.Events.All(x => x.RecurrenceId != null))
                {
                    continue;
                }

                // The master is the event without a RECURRENCE-ID. Any overridden occurrences in
                // the same calendar are applied later by WriteOutlookEvent.
                vEvent = vCalendar.Events.FirstOrDefault(x => x.RecurrenceId == null);
                if (vEvent == null)
                {
                    EventLogger.Trace("Skipping Entry - Calendar entry missing expected Event record in CalDav payload.");
                    continue;
                }

                // An event without a start date is skipped, and its pairing, if any, stays in the
                // candidate list.
                if (vEvent.Start == null || !vEvent.Start.Date.HasValue)
                {
                    EventLogger.Trace("Skipping Entry - The event [{0}] is missing expected start date/time.",
                                      vEvent.Summary);
                    continue;
                }
                // ActiveSubject is set before any later step can fail, so OnError and the status
                // text name this event.
                ActiveSubject = vEvent.Summary;
                granCount++;
                // A true result ends the event loop, and execution continues with the delete phase
                // after the loop.
                if (Controller.NaggTime(ref nagCounter))
                {
                    break;
                }

                if (OnStatus != null)
                {
                    OnStatus(string.Format("Syncing CalDav [{0}] Events ...", feedMapping.Username), ActiveSubject,
                             granCount, totalCalDavEvents);
                }

                _AppointmentItem oEvent = null;

                // The pairing is found by the mapping's FeedId and the element's Id. Null means
                // this server event has never been synced into this folder.
                var syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, entry.Id);

                EventLogger.Trace("EVENTS: [{0}] [{1}] [{2}] NEW: [{3}]", granCount, vEvent.UID, ActiveSubject,
                                  syncEntry == null);

                #region Skip unmodified entries.

                if (syncEntry != null)
                {
                    // The ETag is unchanged, so the item is only struck from the delete candidates
                    // and is not rewritten.
                    if (!IsModified(syncEntry, entry))
                    {
                        mySyncEntries.Remove(syncEntry);
                        continue;
                    }
                }

                // A changed, paired event is reopened in Outlook by its stored EntryID, so the
                // existing appointment is updated instead of replaced.
                if (syncEntry != null)
                {
                    try
                    {
                        oEvent = _outlookService.GetOutlookAppointment(folder, syncEntry.OUTLOOK_ENTRYID);
                    }
                    catch (Exception eInner)
                    {
                        EventLogger.TraceError("Failure reading Outlook entry.", eInner);
                        // The entry leaves the candidate list so that an appointment that could
                        // not be read is never offered for deletion.
                        mySyncEntries.Remove(syncEntry);
                        continue;
                    }
                }

                #endregion

                #region Don't sync entries that haven't been accepted.
                // The user's participation status must be one of these two values for a meeting to
                // pass the accepted-only filter.
                var validStatus = new List<string> { "ACCEPTED", "TENTATIVE" };

                // This filter applies only when the server event has an organizer and the user is
                // listed as an attendee with a status other than ACCEPTED or TENTATIVE. An event
                // with no attendee list always passes.
                if (feedMapping.OnlySyncAcceptedMeetings &&
                    vEvent.Organizer != null && 
                    vEvent.Attendees != null && 
                    vEvent.Attendees.Any(x => string.Compare(x.Email, feedMapping.Username, StringComparison.OrdinalIgnoreCase) == 0 && !validStatus.Contains(x.ParticipantStatus)))
                {
                    // The lookup repeats the match from the condition above, so it finds the
                    // attendee that failed the check, and that attendee's status is logged.
                    var self = vEvent.Attendees != null
                                    ? vEvent.Attendees.FirstOrDefault(x => string.Compare(x.Email, feedMapping.Username, StringComparison.OrdinalIgnoreCase) == 0)
                                    : null;

                    EventLogger.Trace("Skipping Entry - User has not accepted appointment request. Status = " +
                                      ((self != null) ? self.ParticipantStatus : vEvent.Status));
                    // A pairing for a meeting that was not accepted is struck from the candidates
                    // but kept in the table. Its Outlook copy is then neither updated nor deleted.
                    if (syncEntry != null)
                    {
                        mySyncEntries.Remove(syncEntry);
                    }
                    continue;
                }
                #endregion

                #region Don't sync private appts.

                // The visibility filter runs only when one of the two visibility kinds is switched
                // off in the mapping.
                if (!feedMapping.SyncPublicAppointments || !feedMapping.SyncPrivateAppointments)
                {
                    // An event without a CLASS maps to olNormal through the nullable overload, so
                    // it is filtered as public.
                    var sensitivity = GetSensitvity(vEvent.Class);

                    // Private and Confidential count as private, and Normal and Personal count as
                    // public. Each group is dropped when its flag is off.
                    if ((!feedMapping.SyncPrivateAppointments &&
                         (sensitivity == Microsoft.Office.Interop.Outlook.OlSensitivity.olPrivate ||
                          sensitivity == Microsoft.Office.Interop.Outlook.OlSensitivity.olConfidential)) ||
                        (!feedMapping.SyncPublicAppointments &&
                         (sensitivity == Microsoft.Office.Interop.Outlook.OlSensitivity.olNormal ||
                          sensitivity == Microsoft.Office.Interop.Outlook.OlSensitivity.olPersonal)))
                    {
                        if (syncEntry != null)
                        {
                            // The pairing is dropped from the sync table, not just from the
                            // candidate list, so the Outlook item is neither deleted nor kept
                            // linked while it is filtered out.
                            syncTable.RemoveEntry(syncEntry);
                            if (syncEntry != null)
                            {
                                mySyncEntries.Remove(syncEntry);
                            }
                        }
                        EventLogger.Trace("Skipping entry - Private/Confidential/Public Item.");
                        continue;
                    }
                }
                #endregion

                #region Retrieve the appt item.

                // A paired entry whose appointment came back null skips this search. It gets a new
                // appointment below and reuses the same sync entry.
                if (oEvent == null && syncEntry == null)
                {
                    if (OnStatus != null)
                    {
                        OnStatus("Searching Outlook Events ...", null, granCount, totalCalDavEvents);
                    }

                    // Only brand-new server events are searched for in Outlook, so an existing
                    // appointment can be adopted instead of duplicated.
                    oEvent = FindOutlookEvent(folder, vEvent, entry, feedMapping, syncTable);
                }
                #endregion

                #region Evaluate keyword filters

                // Keyword filtering runs only when it is enabled and at least one condition
                // exists. Each field is tested only against the conditions with its own field
                // name.
                if (feedMapping.EnableKeywordFilter && feedMapping.KeywordConditions != null &&
                    feedMapping.KeywordConditions.Any())
                {
                    var checks = new List<bool>();
                    checks.Add(Controller.ContainsFilteredKeyword(vEvent.Summary,
                                         feedMapping.KeywordConditions.Where(x => x.FieldName == "subject")));
                    // A missing description or location is tested as an empty string.
                    checks.Add(Controller.ContainsFilteredKeyword(vEvent.Description ?? "",
                                         feedMapping.KeywordConditions.Where(x => x.FieldName == "body")));
                    checks.Add(Controller.ContainsFilteredKeyword(vEvent.Location ?? "",
                                         feedMapping.KeywordConditions.Where(x => x.FieldName == "location")));
                    // Visibility and availability are tested against the strings that the event's
                    // Sensitity() and BusyStatus() methods return.
                    checks.Add(Controller.ContainsFilteredKeyword(vEvent.Sensitity(),
                                         feedMapping.KeywordConditions.Where(x => x.FieldName == "visibility")));
                    checks.Add(Controller.ContainsFilteredKeyword(vEvent.BusyStatus(),
                                         feedMapping.KeywordConditions.Where(x => x.FieldName == "availability")));

                    // Include mode skips the item when no field matched. Exclude mode skips it
                    // when any field matched.
                    if ((feedMapping.KeywordAction == KeywordAction.Include && checks.All(x=> x==false)) ||
                        (feedMapping.KeywordAction == KeywordAction.Exclude && checks.Any(x=> x == true)))
                    {
                        // An event dropped by the keyword filter keeps its entry in the candidate
                        // list, so an Outlook copy made earlier can be offered for deletion.
                        EventLogger.Trace("Skipping Entry - Excluded based on keyword filter.");
                        continue;
                    }
                }

                #endregion

                #region New or updated event...

                // Create, write and save share one try block, so a failure in any of them goes to
                // the abort and OnError handling below.
                try
                {
                    var newEntry = false;
                    // A new appointment is created when nothing was found or adopted, and newEntry
                    // is set. That flag later enables the default visibility, the default busy
                    // status, the conversation ID and the organizer writes.
                    if (oEvent == null)
                    {
                        oEvent = _outlookService.CreateOutlookAppointment(folder);
                        newEntry = true;
                    }

                    // The full calendar text is traced only at Verbose level.
                    if (userSettings.LOG_LEVEL == System.Diagnostics.TraceLevel.Verbose)
                    {
                        EventLogger.TraceDebug(vCalendar.ToString());
                    }
                    // When the user declined the meeting, the write stops before the recurrence is
                    // applied. The item is still saved and paired below.
                    WriteOutlookEvent(oEvent, folder, vCalendar, feedMapping, newEntry);
                    

                    EventLogger.TraceDebug("AllDayEvent? = [{0}]", oEvent.AllDayEvent);
                    // The appointment is saved before the sync entry is filled, because a new item
                    // gets its EntryID only on save.
                    _outlookService.SaveOutlookAppointment(oEvent);
                    EventLogger.TraceDebug("AllDayEvent? = [{0}]", oEvent.AllDayEvent);

                    // A new pairing is created only for events seen for the first time. An
                    // existing entry is updated in place and keeps its identity.
                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    // The GOOGLE_* fields hold the server side of the pairing: the element Id, its
                    // URL and its CalendarId. FindByGoogleID and GetCalendar read these fields on
                    // later runs.
                    syncEntry.GOOGLE_ENTRYID = entry.Id;
                    syncEntry.GOOGLE_ENTRYURI = entry.Url.ToString();
                    syncEntry.GOOGLE_SOURCE = entry.CalendarId;
                    syncEntry.GOOGLE_LASTUPDATE = System.DateTime.UtcNow;
                    syncEntry.EXTERNAL_SYNC_TAG = entry.eTag;
                    syncEntry.OUTLOOK_ENTRYID = oEvent.EntryID;
                    // The modification time is stored in UTC, the same form that IsModified
                    // compares for Outlook items.
                    syncEntry.OUTLOOK_LASTUPDATE = oEvent.LastModificationTime.ToUniversalTime();
                    syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;

                    // The sync entry stores the server ETag and the Outlook modification time. The
                    // next run compares these two values to detect changes.
                    syncTable.Set(syncEntry, true);
                    // Striking the entry here keeps the delete phase from offering the appointment
                    // just written.
                    mySyncEntries.Remove(syncEntry);
                }
                catch (Exception eInner)
                {
                    // An exception caused by an abort ends the run without raising OnError.
                    if (_abortSync)
                    {
                        return false;
                    }

                    var showError = true;
                    // The handler can clear showError to let the loop continue with the next
                    // event. Otherwise the whole run stops with false.
                    if (OnError != null) OnError(eInner, feedMapping, ActiveSubject, ref showError);
                    if (showError)
                    {
                        return false;
                    }
                }

                // This is reached after the catch lets the loop go on, so a failed event's pairing
                // is not offered for deletion.
                if (syncEntry != null)
                {
                    mySyncEntries.Remove(syncEntry);
                }

                #endregion
            }

            #region Perform deletes.

            // The delete phase runs only when deletes are allowed, candidates remain and no abort
            // is pending.
            if (feedMapping.AllowDeletes && mySyncEntries.Count > 0 && !_abortSync)
            {
                // The dialog gathers rows under the folder's full path whether or not it is shown
                // later. Without confirmation, its selection is used directly.
                var deleteDialog = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook,
                                                      frmDeleteItems.DeleteItemType.Event, folder.FullFolderPath);
                // Each leftover pairing is either queued in the dialog, unlinked because it lies
                // outside the day range, or dropped because its appointment cannot be opened.
                for (var offset = 0; offset < mySyncEntries.Count && mySyncEntries.Count > 0; offset++)
                {
                    var syncEntry = mySyncEntries[offset];

                    EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", offset, syncEntry.ID,
                                      syncEntry.OUTLOOK_ENTRYID);

                    _AppointmentItem oEvent = null;
                    try
                    {
                        if (OnStatus != null)
                        {
                            // Progress counts the position in the candidate list, starting from
                            // one.
                            OnStatus("Reading Outlook appointment ...", null, offset + 1, mySyncEntries.Count);
                        }

                        oEvent = _outlookService.GetOutlookAppointment(folder, syncEntry.OUTLOOK_ENTRYID);
                    }
                    catch (Exception eInner)
                    {
                        // A read failure is only logged. oEvent stays null, so the branch below
                        // drops the pairing instead of listing it.
                        EventLogger.TraceError("Failure while reading Outlook appointment. ", eInner);
                    }

                    if (oEvent != null)
                    {
                        //The Outlook sync filter can filter on this prop so we need to be smart about
                        //whether or not we delete an item.
                        if (feedMapping.SyncUseDayRange && !feedMapping.AllowDayRangeDeletes)
                        {
                            EventLogger.Trace("{0} {1} {2}", startTime, endTime, oEvent.Start);
                            // Recurring masters are exempt from the window check, because their
                            // start is the first occurrence and may lie long before the window.
                            if (syncEntry != null && oEvent.RecurrenceState != OlRecurrenceState.olApptMaster)
                            {
                                // With a day range and no range deletes, an occurrence outside the
                                // window from startTime up to the end of endTime's day is only
                                // unlinked, never deleted. For example, with the window ending on
                                // day 10, an item starting on day 11 at 00:00 is unlinked.
                                if (!(oEvent.Start >= startTime && oEvent.Start < endTime.Date.AddDays(1)))
                                {
                                    syncTable.RemoveEntry(syncEntry);
                                    continue;
                                }
                            }
                        }

                        var dt = oEvent.Start;
                        // All-day items show midnight in the dialog, so a time-zone-shifted start
                        // does not display an odd hour.
                        if (oEvent.AllDayEvent)
                        {
                            dt = dt.Date;
                        }
                        // The row label has the form "[date time] Subject". The date is
                        // yyyy-MM-dd, and the time uses the current culture's short time pattern.
                        var apptStart = dt.ToString("yyyy-MM-dd") + " " + dt.ToString("t");
                        // The sync entry travels with the row and comes back as the selection's
                        // Object, which the deletion loop below reads.
                        deleteDialog.AddSelection("[" + apptStart + "] " + oEvent.Subject +
                                                  (oEvent.RecurrenceState == OlRecurrenceState.olApptException ? " [Occurrence]" : ""),
                                                  syncEntry,
                                                  Controller.IsDuplicate(syncTable,syncEntry));
                    }
                    else if (syncEntry != null)
                    {
                        // An appointment that can no longer be opened loses its pairing instead of
                        // being listed for deletion.
                        syncTable.RemoveEntry(syncEntry);
                    }
                }

                // This selection is used as is when ConfirmDeletes is off.
                var deleteList = deleteDialog.GetSelection();

                // Without confirmation, the dialog's default selection is deleted directly.
                // Cancelling empties the list, so nothing is deleted.
                if (feedMapping.ConfirmDeletes && deleteList.Count > 0)
                {
                    // The dialog is modal. OK rereads the selection, because the user may have
                    // changed the checks.
                    var result = deleteDialog.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        deleteList = deleteDialog.GetSelection();
                    }
                    else
                    {
                        deleteList.Clear();
                    }
                }

                if (deleteList.Count > 0)
                {
                    // Items the user unchecked lose their pairing, so they are not offered again
                    // and are not deleted later.
                    deleteList.ForEach(x =>
                        {
                            if (!x.Delete)
                            {
                                syncTable.RemoveEntry(x.Object as SyncEntry);
                            }
                        });
                    // Only checked items remain. nCount only drives the progress display.
                    deleteList = deleteList.Where(x => x.Delete).ToList();
                    var nCount = 0;
                    foreach (var deleteItem in deleteList)
                    {
                        try
                        {
                            var syncEntry = deleteItem.Object as SyncEntry;
                            // Abort stops the deletions, but the method still ends with true
                            // below.
                            if (_abortSync)
                            {
                                break;
                            }
                            // Each checked item is reopened by EntryID. A failure for one item is
                            // logged, and the loop moves on to the next.
                            var myItem = _outlookService.GetOutlookAppointment(folder,
                                                                         syncEntry.OUTLOOK_ENTRYID);
                            if (OnStatus != null)
                            {
                                OnStatus("Deleting Outlook event ...", myItem.Subject, ++nCount, deleteList.Count);
                            }

                            // The pairing is removed only after the Outlook delete returned
                            // without an error.
                            _outlookService.DeleteOutlookEvent(myItem);
                            syncTable.RemoveEntry(syncEntry);
                        }
                        catch (Exception eInner)
                        {
                            EventLogger.TraceError("Failure while deleting event. ", eInner);
                        }
                    }
                }
            }

            #endregion
            // True means the run reached its end. A nag break or an abort during deletion also
            // ends here.
            return true;
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Copies an Outlook appointment onto a CalDAV event in place and returns that same event.
        /// Subject, body, location, categories, color, reminders and participants are copied only
        /// when the mapping enables them. Times, the all-day flag, class, priority, status and
        /// transparency are always set. The mapping defaults may override class and transparency.
        /// mapiFolder is passed to the category color lookup.
        /// </summary>
        private Event AppointmentToEvent(_AppointmentItem apptItem, Event vEvent, CalendarFeedMapping feedMapping,
                                         string defaultTimezone = null, MAPIFolder mapiFolder = null)
        {
            // An event without a Url has never been stored on the server. It counts as new for the
            // default visibility and status rules below.
            var isItNew = (vEvent.Url == null);

            if (feedMapping.SyncSubject)
            {
                vEvent.Summary = apptItem.Subject;
            }

            if (feedMapping.SyncBody)
            {
                // CR characters are dropped and LF is written as the two characters backslash and
                // n. For example, "a\r\nb" becomes "a\nb" in the escaped text. EventToAppointment
                // reverses this.
                vEvent.Description = (apptItem.Body != null) ? apptItem.Body.Replace("\r", "").Replace("\n", "\\n") : null;
            }


            if (feedMapping.SyncLocation)
            {
                vEvent.Location = apptItem.Location;
            }

            vEvent.IsAllDay = apptItem.AllDayEvent;

            // All-day items keep only the date. Timed items start as UTC here, and on newer
            // Outlook versions these values are replaced by zone wall times below.
            vEvent.Start = new EventDate
                {
                    Date = (apptItem.AllDayEvent) ? apptItem.Start.Date : apptItem.Start.ToUniversalTime(),
                    IsAllDay = apptItem.AllDayEvent
                };
            vEvent.End = new EventDate
                {
                    Date = (apptItem.AllDayEvent) ? apptItem.End.Date : apptItem.End.ToUniversalTime(),
                    IsAllDay = apptItem.AllDayEvent
                };

            // These mapped zone names feed the trace. On Outlook versions above 11, both values
            // are recomputed from the appointment's own start and end zones.
            var tzStart= TimeZoneMap.ToICalTimeZone(_outlookService.GetApptStartTimeZoneId(apptItem));
            var tzEnd = TimeZoneMap.ToICalTimeZone(_outlookService.GetApptEndTimeZoneId(apptItem));
            
            // A passed default zone (the master's TZID, used for exceptions) overrides the
            // appointment's own zones, so the master and its occurrences share a TZID.
            if (!string.IsNullOrWhiteSpace(defaultTimezone))
            {
                tzStart = tzEnd = defaultTimezone;
            }
            EventLogger.Trace("TimeZone = Start [{0}] End [{1}]", tzStart, tzEnd);

            // Outlook versions above 11 expose per-appointment zones. Start is then sent as wall
            // time in that zone with a TZID, in place of the UTC value set above.
            if (_outlookService.GetOutlookMajorVersion() > 11 && !vEvent.IsAllDay)
            {
                tzStart = TimeZoneMap.ToICalTimeZone(apptItem.StartTimeZone.ID);
                EventLogger.Trace("StartTimeZone = [{0}]", tzStart);

                // StartInStartTimeZone is the clock time shown in the start zone. For example,
                // 09:00 in a zone two hours ahead of UTC is sent as 09:00 with that zone's TZID,
                // not as 07:00 UTC.
                vEvent.Start.Date = apptItem.StartInStartTimeZone;

                // When the zone cannot be mapped, any TZID left from an earlier write of this
                // event is removed, so the start is not read in a stale zone.
                if (!string.IsNullOrEmpty(tzStart) && !apptItem.AllDayEvent)
                {
                    vEvent.Start.Parameters["TZID"] = tzStart;
                }
                else if (vEvent.Start.Parameters["TZID"] != null)
                {
                    vEvent.Start.Parameters.Remove("TZID");
                }
            }

            if (_outlookService.GetOutlookMajorVersion() > 11 && !vEvent.IsAllDay)
            {
                // The end gets the same treatment with its own zone, so start and end can carry
                // different TZIDs, for example for a flight.
                tzEnd = TimeZoneMap.ToICalTimeZone(apptItem.EndTimeZone.ID);
                EventLogger.Trace("EndTimeZone = [{0}]", tzEnd);

                vEvent.End.Date = apptItem.EndInEndTimeZone;

                if (!string.IsNullOrEmpty(tzEnd) && !apptItem.AllDayEvent)
                {
                    vEvent.End.Parameters["TZID"] = tzEnd;
                }
                else if (vEvent.End.Parameters["TZID"] != null)
                {
                    vEvent.End.Parameters.Remove("TZID");
                }
            }

            // UTC-only mode converts to UTC and strips TZID, so the server receives plain UTC
            // times.
            if (feedMapping.SyncAsUTCOnly)
            {
                vEvent.Start.Date = vEvent.Start.Date.Value.ToUniversalTime();
                vEvent.Start.Parameters.Remove("TZID");

                vEvent.End.Date = vEvent.End.Date.Value.ToUniversalTime();
                vEvent.End.Parameters.Remove("TZID");
            }
            
            // Categories are split on the separators from ParseUtil.GetSystemSeparatorList, and
            // empty pieces are dropped. An item without categories sends null.
            if (feedMapping.SyncCategories)
            {
                vEvent.Categories = apptItem.Categories != null ? apptItem.Categories.Split(torralia.core.utility.ParseUtil.GetSystemSeparatorList(), StringSplitOptions.RemoveEmptyEntries) : null;
            }
            // This Class can be replaced by the default visibility below, for new items or when
            // that default is forced on all items.
            vEvent.Class = GetSensitvity(apptItem.Sensitivity);


            if (feedMapping.SyncColorProperty)
            {
                // Color comes from the first Outlook category only. With no categories, the color
                // is cleared.
                vEvent.Color = null;
                var catArray = ParseUtil.Split2Array(apptItem.Categories);
                if (catArray.Any())
                {
                    var colorString = _outlookService.GetCategoryColor(catArray.First(), mapiFolder);
                    vEvent.Color = ColorUtil.ColorToName(colorString);
                }
            }

            #region Set VisibilityType
            // The mapping's default visibility replaces the item's own class for new events, or
            // for every event when DefaultGoogleVisibilityAllItems is set. Any type name other
            // than the three below leaves the class as it came from the item.
            if (isItNew || feedMapping.DefaultGoogleVisibilityAllItems)
            {
                EventLogger.Trace("VISIBILITY");

                if (feedMapping.DefaultGoogleVisibilityType == "Public")
                {
                    vEvent.Class = CalDav.Classes.PUBLIC;
                }
                else if (feedMapping.DefaultGoogleVisibilityType == "Private")
                {
                    vEvent.Class = CalDav.Classes.PRIVATE;
                }
                else if (feedMapping.DefaultGoogleVisibilityType == "Confidential")
                {
                    vEvent.Class = CalDav.Classes.CONFIDENTIAL;
                }
            }
            #endregion
            vEvent.Priority = GetPriority(apptItem.Importance);
            // Status is always CONFIRMED, whatever Outlook's meeting state is.
            vEvent.Status = "CONFIRMED";
            // Tentative counts as free (TRANSPARENT). The default status below can override this
            // for new items or all items.
            vEvent.Transparency = GetTransparency(apptItem.BusyStatus);
            #region Set Initial Transparency

            // Only the names Busy and Available are acted on. Any other default status keeps the
            // transparency taken from the busy status.
            if (isItNew || feedMapping.DefaultGoogleStatusAllItems)
            {
                if (feedMapping.DefaultStatusType == "Busy")
                {
                    vEvent.Transparency = "OPAQUE";
                }
                else if (feedMapping.DefaultStatusType == "Available")
                {
                    vEvent.Transparency = "TRANSPARENT";
                }
            }
            #endregion

            #region Reminders

            // With reminder sync off, the server alarms are left exactly as they were.
            if (feedMapping.SyncReminders)
            {
                if (!apptItem.ReminderSet)
                {
                    // Turning the reminder off in Outlook removes all alarms from the server
                    // event.
                    vEvent.Alarms.Clear();
                }

                // A new alarm is made only when the event has none and the item has a reminder.
                // The start must also lie in the future, or the item must be recurring, or
                // past-due reminders must be synced.
                if (apptItem.ReminderSet && !vEvent.Alarms.Any())
                {
                    if (feedMapping.SyncPastDueReminders || apptItem.Start > System.DateTime.Now ||
                        apptItem.IsRecurring)
                    {
                        // A minus value means no usable lead time, so no alarm is created.
                        if (apptItem.ReminderMinutesBeforeStart > -1)
                        {
                            // The trigger is the lead time as a negative duration. For example, a
                            // reminder 15 minutes before the start becomes -15 minutes.
                            vEvent.Alarms.Add(new Alarm
                            {
                                Action = "DISPLAY",
                                Trigger = new Trigger {Duration = TimeSpan.FromMinutes(apptItem.ReminderMinutesBeforeStart * -1)},
                                Description = "Reminder"
                            });
                        }
                    }
                }

                //Handle changes
                if (apptItem.ReminderSet && vEvent.Alarms.Any())
                {
                    // Only the first alarm follows changes. Any further alarms are left as they
                    // were.
                    vEvent.Alarms.First().Trigger = new Trigger {Duration = TimeSpan.FromMinutes(apptItem.ReminderMinutesBeforeStart*-1)};
                }
            }
            #endregion

            #region Participants

            // Participants are written only for meetings. A plain appointment keeps whatever
            // organizer and attendees the server event had.
            if (feedMapping.SyncParticipants &&
                apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting)
            {
                // The user counts as organizer when Outlook says so, or when the server's
                // organizer address equals the mapping user name, ignoring case.
                var isOrganizer = _outlookService.IsMeetingOrganizer(apptItem) ||
                    (vEvent.Organizer != null && string.Compare(feedMapping.Username, vEvent.Organizer.Email, true) == 0);

                var organizerEmail = _outlookService.GetOrganizerEmail(apptItem);
                EventLogger.Trace("Organizer: [{0}]", organizerEmail);
                // An organizer value without "@" is not used as an address, so the server's
                // organizer and attendees are left unchanged.
                if (organizerEmail.Contains("@"))
                {
                    if (isOrganizer)
                    {
                        // When the user organizes, the attendee list is rebuilt from the Outlook
                        // recipients.
                        vEvent.Attendees.Clear();
                    }


                    if (string.IsNullOrEmpty(organizerEmail))
                    {
                        isOrganizer = true;
                    }

                    // The organizer is rebuilt on each write from Outlook's organizer name and
                    // address, with individual type and role CHAIR.
                    vEvent.Organizer = new Contact();
                    vEvent.Organizer.CommonName = apptItem.Organizer;
                    vEvent.Organizer.Email = organizerEmail;
                    vEvent.Organizer.MailTo = organizerEmail;
                    vEvent.Organizer.CuType = "INDIVIDUAL";
                    vEvent.Organizer.Role = "CHAIR";
                    // With impersonation on and the user organizing, the organizer address becomes
                    // the mapping user name, so the server sees its own account as organizer.
                    if (feedMapping.AllowGoogleAttendeeImpersonation && isOrganizer)
                    {
                        vEvent.Organizer.Email = feedMapping.Username;
                        vEvent.Organizer.MailTo = feedMapping.Username;
                    }

                    // Attendees that are not matched by any recipient stay in this list and are
                    // removed after the loop.
                    var attendeesToBeRemoved = vEvent.Attendees.ToList();

                    foreach (Recipient recipient in apptItem.Recipients)
                    {
                        // A recipient that gives no address is skipped, and it does not protect
                        // any attendee from removal.
                        var recipientEmail = _outlookService.ResolveRecipientEmail(recipient);
                        if (recipientEmail == null)
                        {
                            continue;
                        }

                        // Each matched attendee leaves the removal list. Matching uses exact,
                        // case-sensitive email equality.
                        var attendeeInvited = attendeesToBeRemoved.FirstOrDefault(x => x.Email == recipientEmail);
                        attendeesToBeRemoved = attendeesToBeRemoved.Where(x => x.Email != recipientEmail).ToList();

                        EventLogger.Trace("Recipient: [{0}]", recipientEmail);
                        // The organizer is never listed again as an attendee.
                        if (!(recipientEmail == vEvent.Organizer.Email) && !(recipient.Address == vEvent.Organizer.Email) &&
                            !string.IsNullOrEmpty(recipientEmail))
                        {
                            if (attendeeInvited == null)
                            {
                                attendeeInvited = new Contact(new System.Net.Mail.MailAddress(recipientEmail));
                                attendeeInvited.CuType = "INDIVIDUAL";
                                vEvent.Attendees.Add(attendeeInvited);
                            }
                            // Matched attendees are updated in place, so properties not set here
                            // keep the values the server had.
                            attendeeInvited.Email = recipientEmail;
                            attendeeInvited.MailTo = recipientEmail;
                            attendeeInvited.CommonName = recipient.Name;
                            attendeeInvited.Role = GetParticipantRole((OlMeetingRecipientType)recipient.Type);
                            // A meeting received and then canceled marks every listed attendee as
                            // DECLINED, whatever their recorded response.
                            if (apptItem.MeetingStatus == OlMeetingStatus.olMeetingReceivedAndCanceled)
                            {
                                attendeeInvited.ParticipantStatus = "DECLINED";
                            }
                            else
                            {
                                attendeeInvited.ParticipantStatus = GetParticipantStatus(recipient.MeetingResponseStatus);
                            }
                            // Under impersonation, the attendee whose address equals the Outlook
                            // organizer gets the mapping user name as its email.
                            if (feedMapping.AllowGoogleAttendeeImpersonation && string.Compare(recipientEmail, organizerEmail, true) == 0)
                            {
                                attendeeInvited.Email = feedMapping.Username;
                            }
                        }
                    }

                    // Attendees that no Outlook recipient matched are dropped, so guests present
                    // only on the server disappear.
                    foreach (var contact in attendeesToBeRemoved)
                    {
                        vEvent.Attendees.Remove(contact);
                    }

                    if (isOrganizer)
                    {
                        // These parameters go on the organizer only when the user organizes the
                        // meeting.
                        vEvent.Organizer.Parameters["SCHEDULE-AGENT"] = "CLIENT";
                        vEvent.Organizer.Parameters["X-SOGO-SEND-APPOINTMENT-NOTIFICATIONS"] = "NO";
                    }
                }
            }

            #endregion
            // The returned object is the same Event instance that was passed in.
            return vEvent;
        }

        /// <summary>
        /// Outlook importance maps to iCalendar PRIORITY: High becomes 1, Normal 5, Low 9. Any
        /// other value becomes null.
        /// </summary>
        private int? GetPriority(OlImportance importance)
        {
            if (importance == OlImportance.olImportanceHigh)
            {
                return 1;
            }
            if (importance == OlImportance.olImportanceNormal)
            {
                return 5;
            }
            if (importance == OlImportance.olImportanceLow)
            {
                return 9;
            }
            return null;
        }
        
        /// <summary>
        /// Personal and Private both map to PRIVATE, Normal maps to PUBLIC, and unknown values map
        /// to null.
        /// </summary>
        private CalDav.Classes? GetSensitvity(OlSensitivity sensitivity)
        {
            if (sensitivity == OlSensitivity.olConfidential)
            {
                return CalDav.Classes.CONFIDENTIAL;
            }
            if (sensitivity == OlSensitivity.olNormal)
            {
                return CalDav.Classes.PUBLIC;
            }
            if (sensitivity == OlSensitivity.olPrivate)
            {
                return CalDav.Classes.PRIVATE;
            }
            if (sensitivity == OlSensitivity.olPersonal)
            {
                return CalDav.Classes.PRIVATE;
            }
            return null;
        }

        /// <summary>
        /// Free and Tentative map to TRANSPARENT. Every other busy status, including Out of Office
        /// and Working Elsewhere, maps to OPAQUE.
        /// </summary>
        private string GetTransparency(OlBusyStatus busyStatus)
        {
            if (busyStatus == OlBusyStatus.olFree || busyStatus == OlBusyStatus.olTentative)
            {
                return "TRANSPARENT";
            }
            return "OPAQUE";
        }

        /// <summary>
        /// olResponseNone yields null, so no status is written. Organized counts as ACCEPTED.
        /// </summary>
        private string GetResponse(OlResponseStatus response)
        {
            switch (response)
            {
                case OlResponseStatus.olResponseAccepted:
                    return "ACCEPTED";
                case OlResponseStatus.olResponseDeclined:
                    return "DECLINED";
                case OlResponseStatus.olResponseNone:
                    return null;
                case OlResponseStatus.olResponseNotResponded:
                    return "NEEDS-ACTION";
                case OlResponseStatus.olResponseOrganized:
                    return "ACCEPTED";
                case OlResponseStatus.olResponseTentative:
                    return "TENTATIVE";
            }
            return null;
        }

        /// <summary>
        /// Resource recipients are sent as required participants. Any unlisted type becomes
        /// INDIVIDUAL.
        /// </summary>
        private string GetParticipantRole(OlMeetingRecipientType type)
        {
            switch (type)
            {
                case OlMeetingRecipientType.olRequired:
                case OlMeetingRecipientType.olResource:
                    return "REQ-PARTICIPANT";
                case OlMeetingRecipientType.olOptional:
                    return "OPT-PARTICIPANT";
                case OlMeetingRecipientType.olOrganizer:
                    return "CHAIR";
                default:
                    return "INDIVIDUAL";
            }
        }


        /// <summary>
        /// Gives the PARTSTAT text for an attendee's Outlook response. Accepted and Organized give
        /// ACCEPTED, and None gives null, so no status is written.
        /// </summary>
        private string GetParticipantStatus(OlResponseStatus responseStatus)
        {
            switch (responseStatus)
            {
                case OlResponseStatus.olResponseAccepted:
                    return "ACCEPTED";
                case OlResponseStatus.olResponseDeclined:
                    return "DECLINED";
                case OlResponseStatus.olResponseNone:
                    return null;
                case OlResponseStatus.olResponseNotResponded:
                    return "NEEDS-ACTION";
                case OlResponseStatus.olResponseOrganized:
                    return "ACCEPTED";
                case OlResponseStatus.olResponseTentative:
                    return "TENTATIVE";
            }
            return null;
        }

        /// <summary>
        /// Any unknown or missing PARTSTAT falls back to olResponseNone.
        /// </summary>
        private OlResponseStatus GetParticipantStatus(string responseStatus)
        {
            switch (responseStatus)
            {
                case "ACCEPTED":
                    return OlResponseStatus.olResponseAccepted;
                case "DECLINED":
                    return OlResponseStatus.olResponseDeclined;
                case "NEEDS-ACTION":
                    return OlResponseStatus.olResponseNotResponded;
                case "TENTATIVE":
                    return OlResponseStatus.olResponseTentative;
            }
            return OlResponseStatus.olResponseNone;
        }

        /// <summary>
        /// A floating (Unspecified) start is read as wall time in its TZID, or else in the first
        /// VTIMEZONE of the calendar, and is returned as local time. UTC and local values pass
        /// through unchanged.
        /// </summary>
        private DateTime _GetLocalEventDate(_Application application, Event vEvent, EventDate eventDate)
        {
            // An all-day value loses its time part and is returned without any zone conversion.
            var d = vEvent.IsAllDay ? eventDate.Date.Value.Date : eventDate.Date.Value;

            if (!vEvent.IsAllDay)
            {
                // The conversion is decided by the event's start, including its kind and TZID,
                // whichever eventDate was passed.
                if (vEvent.Start.Date.Value.Kind == DateTimeKind.Unspecified && _outlookService.GetOutlookMajorVersion() > 11)
                {
                    var tz0 = TimeZoneMap.ToOutlookTimeZone(vEvent.Start.Parameters["TZID"]);
                    if (string.IsNullOrEmpty(tz0) && vEvent.Calendar.TimeZones != null && vEvent.Calendar.TimeZones.Any() && vEvent.Calendar.TimeZones.First().Any())
                    {
                        var tz = vEvent.Calendar.TimeZones.First().First();

                        tz0 = TimeZoneMap.ToOutlookTimeZone(tz.TZID);
                    }

                    // When no zone name was mapped, the value is returned as parsed, without
                    // conversion.
                    if (tz0 != null)
                    {
                        var oTzStart = application.TimeZones[tz0];
                        var vTimeStart = TimeZoneInfo.FindSystemTimeZoneById(oTzStart.ID);
                        EventLogger.Trace("EventToAppointment() Start Time Zone Id [{0}]", vTimeStart);
                        // For example, 09:00 in a UTC+2 zone becomes 07:00 UTC and is then shown
                        // in the machine's local zone.
                        d = TimeZoneInfo.ConvertTimeToUtc(d, vTimeStart).ToLocalTime();
                    }
                }
            }

            return d;
        }

        /// <summary>
        /// Copies a CalDAV event onto an Outlook appointment, which may be a master, a single item
        /// or one occurrence. Times and zones are set first, then the mapped fields, sensitivity,
        /// importance, reminders, busy status, categories and participants. For meetings, some
        /// values are written through direct MAPI calls, with a save before and a reload after.
        /// Returns the appointment, possibly as a reloaded object, or null when the user declined.
        /// </summary>
        private _AppointmentItem EventToAppointment(MAPIFolder folder, Event vEvent, _AppointmentItem apptItem, CalendarFeedMapping feedMapping, bool newEntry)
        {
            // The old pattern is cleared first. WriteOutlookEvent reapplies the current RRULE
            // after this method returns.
            if (apptItem.IsRecurring && apptItem.RecurrenceState == OlRecurrenceState.olApptMaster)
            {
                apptItem.ClearRecurrencePattern();
            }

            // A new item has its recurrence pattern cleared whatever its current state.
            if (newEntry)
            {
                apptItem.ClearRecurrencePattern();
            }
            EventLogger.Trace("EventToAppointment() Local Time Zone [{0}]", TimeZoneInfo.Local.Id);

            // A missing start throws. For an overridden occurrence, the caller in
            // WriteOutlookEvent catches and logs the error.
            if (!vEvent.Start.Date.HasValue)
            {
                throw new Exception(string.Format("Bad CalDav Entry. The event [{0}] is missing expected start date/time.", vEvent.Summary));
            }

            // The event's value is written first. On Outlook versions above 11 it is replaced once
            // the start zone is known.
            apptItem.Start = vEvent.IsAllDay ? vEvent.Start.Date.Value.Date : vEvent.Start.Date.Value;
            EventLogger.Trace("EventToAppointment() Start Time [{0}] [{1}] [{2}]", apptItem.StartTimeZone.ID, apptItem.Start, apptItem.Start.Kind);
            // End is set only when it is not before Start. Otherwise Outlook keeps its current
            // end.
            if (vEvent.End.Date.HasValue && vEvent.End.Date.Value >= vEvent.Start.Date.Value)
            {
                apptItem.End = vEvent.IsAllDay ? vEvent.End.Date.Value.Date : vEvent.End.Date.Value;
            }

            // On versions above 11, the start zone comes from the TZID, then from the key "UTC"
            // for a UTC start, then from the calendar's first VTIMEZONE, in that order.
            if (_outlookService.GetOutlookMajorVersion() > 11)
            {
                // A UTC start with no TZID is looked up under the key "UTC". An empty key relies
                // on the VTIMEZONE fallback.
                var defaultEventKind = (vEvent.Start.Date.Value.Kind == DateTimeKind.Utc) ? "UTC" : "";
                var tz0 = TimeZoneMap.ToOutlookTimeZone(vEvent.Start.Parameters["TZID"] ?? defaultEventKind);
                if (string.IsNullOrEmpty(tz0) && vEvent.Calendar.TimeZones != null && vEvent.Calendar.TimeZones.Any() && vEvent.Calendar.TimeZones.First().Any())
                {
                    var tz = vEvent.Calendar.TimeZones.First().First();

                    tz0 = TimeZoneMap.ToOutlookTimeZone(tz.TZID);
                }
                if (tz0 != null)
                {
                    apptItem.StartTimeZone = apptItem.Application.TimeZones[tz0];
                    // Single events are converted to local time now. Recurring ones keep raw
                    // values, because SetAppointentRecurrence sets the pattern times.
                    if (!vEvent.Recurrences.Any())
                    {
                        var sTimeZone = TimeZoneInfo.FindSystemTimeZoneById(apptItem.StartTimeZone.ID);
                        // The branch depends on the kind of the end date. A UTC or local value is
                        // converted with ToLocalTime. A floating value is read in the start zone.
                        // For example, floating 09:00 in a zone one hour ahead of UTC becomes
                        // 08:00 UTC, which is then shown in local time.
                        apptItem.Start = (vEvent.End.Date.Value.Kind != DateTimeKind.Unspecified)
                                             ? vEvent.Start.Date.Value.ToLocalTime()
                                             : TimeZoneInfo.ConvertTimeToUtc(vEvent.Start.Date.Value, sTimeZone).ToLocalTime();
                    }
                    else
                    {
                        apptItem.Start = vEvent.Start.Date.Value;
                    }
                }
                EventLogger.Trace("EventToAppointment() Start TZID [{0}] Zone [{1}] Time [{2}]", tz0, apptItem.StartTimeZone.ID, apptItem.Start);
            }

            if (_outlookService.GetOutlookMajorVersion() > 11)
            {
                // The end zone is found by the same steps, with the TZID taken from DTEND. The UTC
                // key still depends on the start's kind.
                var defaultEventKind = (vEvent.Start.Date.Value.Kind == DateTimeKind.Utc) ? "UTC" : "";
                var tz0 = TimeZoneMap.ToOutlookTimeZone(vEvent.End.Parameters["TZID"] ?? defaultEventKind);
                if (string.IsNullOrEmpty(tz0) && vEvent.Calendar.TimeZones != null && vEvent.Calendar.TimeZones.Any() && vEvent.Calendar.TimeZones.First().Any())
                {
                    var tz = vEvent.Calendar.TimeZones.First().First();

                    tz0 = TimeZoneMap.ToOutlookTimeZone(tz.TZID);
                }
                if (tz0 != null)
                {
                    apptItem.EndTimeZone = apptItem.Application.TimeZones[tz0];
                    if (!vEvent.Recurrences.Any())
                    {
                        var sTimeZone = TimeZoneInfo.FindSystemTimeZoneById(apptItem.EndTimeZone.ID);
                        apptItem.End = (vEvent.End.Date.Value.Kind != DateTimeKind.Unspecified)
                                           ? vEvent.End.Date.Value.ToLocalTime()
                                           : TimeZoneInfo.ConvertTimeToUtc(vEvent.End.Date.Value, sTimeZone).ToLocalTime();
                    }
                    else
                    {
                        apptItem.End = vEvent.End.Date.Value;
                    }
                }
                EventLogger.Trace("EventToAppointment() End TZID [{0}] Zone [{1}] Time [{2}]", tz0, apptItem.StartTimeZone.ID, apptItem.End);
            }

            {
                // The all-day flag is written only when it differs from the event.
                if (vEvent.IsAllDay != apptItem.AllDayEvent)
                {
                    apptItem.AllDayEvent = vEvent.IsAllDay;
                }
            }

            if (apptItem.AllDayEvent)
            {
                apptItem.AllDayEvent = vEvent.IsAllDay;
                var diff = apptItem.End - apptItem.Start;
                // The all-day duration is rounded down to whole days. For example, a 3-day span
                // gives 4320 minutes.
                apptItem.Duration = 1440*diff.Days;
            }

            if (feedMapping.SyncSubject)
            {
                apptItem.Subject = vEvent.Summary;
            }

            if (feedMapping.SyncBody)
            {
                // This reverses the escaping in AppointmentToEvent. A null description clears the
                // body.
                apptItem.Body = (vEvent.Description != null) ? vEvent.Description.Replace("\\n", "\n") : "";
            }

            if (feedMapping.SyncLocation)
            {
                apptItem.Location = vEvent.Location;
            }

            // Only masters and single events (no RECURRENCE-ID) take their categories from the
            // server.
            if (vEvent.RecurrenceId == null && feedMapping.SyncCategories)
            {
                apptItem.Categories = ParseUtil.JoinString(vEvent.Categories);
            }
            
            #region Color
            if (feedMapping.SyncColorProperty)
            {
                // Color sync replaces all categories with the single category whose color maps to
                // the event color, or with none.
                apptItem.Categories = "";
                if (!string.IsNullOrEmpty(vEvent.Color))
                {
                    // The first session category whose color maps to the same web color name
                    // becomes the only category. If none matches, the item is left with no
                    // categories.
                    foreach (Category category in _outlookService.Instance.Session.Categories)
                    {
                        var c = ColorUtil.OlCategoryColor2ToWebColor((int)category.Color);
                        EventLogger.Trace("Event Color [{0}] Web Color [{1}]", vEvent.Color, c);

                        if (c == vEvent.Color)
                        {
                            apptItem.Categories = category.Name;
                            break;
                        }
                    }
                }
            }
            #endregion

            #region Sensitivity
            try
            {
                // Sensitivity is written for single items, masters and events without a
                // RECURRENCE-ID. A failure here is logged and does not stop the write.
                if (!apptItem.IsRecurring || apptItem.RecurrenceState == OlRecurrenceState.olApptMaster ||
                    vEvent.RecurrenceId == null)
                {
                    // PUBLIC does not overwrite the current sensitivity, and a Personal item keeps
                    // its value.
                    if (vEvent.Class != CalDav.Classes.PUBLIC &&
                        apptItem.Sensitivity != OlSensitivity.olPersonal)
                    {
                        apptItem.Sensitivity = GetSensitvity(vEvent.Class);
                    }

                    if (newEntry || feedMapping.DefaultOutlookVisibilityAllItems)
                    {
                        if (feedMapping.DefaultOutlookVisibilityType == "Public")
                        {
                            // The "Public" default maps to olPersonal, not olNormal.
                            apptItem.Sensitivity = OlSensitivity.olPersonal;
                        }
                        else if (feedMapping.DefaultOutlookVisibilityType == "Private")
                        {
                            apptItem.Sensitivity = OlSensitivity.olPrivate;
                        }
                        else if (feedMapping.DefaultOutlookVisibilityType == "Confidential")
                        {
                            apptItem.Sensitivity = OlSensitivity.olConfidential;
                        }
                        else if (feedMapping.DefaultOutlookVisibilityType == "Normal")
                        {
                            apptItem.Sensitivity = OlSensitivity.olNormal;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                EventLogger.TraceError("Error setting event visibility/sensitivity. ", e);
            }
            #endregion

            // Importance always follows PRIORITY. A missing priority sets the item back to Normal.
            apptItem.Importance = GetPriority(vEvent.Priority);

            #region Reminders

            // With reminder sync on, an event with no alarms, or with no alarm that has a trigger,
            // switches the Outlook reminder off.
            if (feedMapping.SyncReminders)
            {
                if (vEvent.Alarms != null)
                {
                    if (vEvent.Alarms.Any(x => x.Trigger != null))
                    {
                        apptItem.ReminderSet = true;
                        // Only the first alarm is read for the lead time.
                        var alarm = vEvent.Alarms.First();
                        // For example, a start at 10:00 with an absolute trigger at 09:45 gives 15
                        // minutes.
                        if (alarm.Trigger.DateTime.HasValue)
                        {
                            // An absolute trigger gives the minutes between the trigger and the
                            // start. A duration trigger, when present, wins. The absolute value
                            // turns -15 into 15.
                            apptItem.ReminderMinutesBeforeStart = (int)(apptItem.Start - alarm.Trigger.DateTime.Value).TotalMinutes;
                        }
                        if (alarm.Trigger.Duration.HasValue)
                        {
                            apptItem.ReminderMinutesBeforeStart = (int) Math.Abs(alarm.Trigger.Duration.Value.TotalMinutes);
                        }
                    } else
                    {
                        apptItem.ReminderSet = false;
                    }
                }
                else
                {
                    apptItem.ReminderSet = false;
                }
            }
            #endregion

            #region Transparency
            if (vEvent.Transparency == "OPAQUE")
            {
                // OPAQUE keeps Out of Office and Working Elsewhere. TRANSPARENT keeps Free and
                // Tentative. Anything else is forced to Busy or Free.
                if (apptItem.BusyStatus != OlBusyStatus.olOutOfOffice &&
                    apptItem.BusyStatus != OlBusyStatus.olWorkingElsewhere)
                {
                    apptItem.BusyStatus = OlBusyStatus.olBusy;
                }
            }
            else if (vEvent.Transparency == "TRANSPARENT")
            {
                if (apptItem.BusyStatus != OlBusyStatus.olFree &&
                    apptItem.BusyStatus != OlBusyStatus.olTentative)
                {
                    apptItem.BusyStatus = OlBusyStatus.olFree;
                }
            }
            #endregion

            // The mapping's default Outlook status replaces the mapped busy status for new items,
            // or for all items when DefaultOutlookStatusAllItems is set.
            if (newEntry || feedMapping.DefaultOutlookStatusAllItems)
            {
                if (feedMapping.DefaultOutlookStatusType == "Busy")
                {
                    apptItem.BusyStatus = OlBusyStatus.olBusy;
                }
                else if (feedMapping.DefaultOutlookStatusType == "Available")
                {
                    apptItem.BusyStatus = OlBusyStatus.olFree;
                }
                else if (feedMapping.DefaultOutlookStatusType == "Out-Of-Office")
                {
                    apptItem.BusyStatus = OlBusyStatus.olOutOfOffice;
                }
            }

            #region Participants

            // An event with an organizer and attendees turns the item into a meeting. This code
            // never turns a meeting back into a plain appointment.
            if (feedMapping.SyncParticipants &&
                vEvent.Organizer != null && vEvent.Attendees != null && vEvent.Attendees.Any() &&
                apptItem.MeetingStatus != OlMeetingStatus.olMeeting)
            {
                apptItem.MeetingStatus = OlMeetingStatus.olMeeting;
            }

            // Category assignment and restriction are skipped for occurrence exceptions.
            if (!_outlookService.IsRecurringEventException(apptItem))
            {
                // The single & evaluates both operands. The result is the same as &&, because both
                // are plain bools.
                if ((feedMapping.AssignCategoresToNewItems & newEntry) ||
                    (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory && vEvent.RecurrenceId == null))
                {
                    // Mapped categories are added only when missing, using ParseUtil.Contains.
                    // Repeated syncs therefore do not add duplicates.
                    if (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores)
                    {
                        if (feedMapping.Categories != null && feedMapping.Categories.Length != 0)
                        {
                            var tmp = ParseUtil.SplitString(apptItem.Categories);
                            for (var x = 0; x < feedMapping.Categories.Length; x++)
                            {
                                if (!ParseUtil.Contains(tmp, feedMapping.Categories[x]))
                                {
                                    tmp.Add(feedMapping.Categories[x]);
                                }
                            }
                            apptItem.Categories = ParseUtil.JoinString(tmp);
                        }
                    }
                }

                if (feedMapping.RestrictByCategory)
                {
                    var tmp = ParseUtil.SplitString(apptItem.Categories);
                    // Restrict mode strips the mapped categories from the item.
                    feedMapping.Categories.ToList().ForEach(tmp.Remove);
                    apptItem.Categories = ParseUtil.JoinString(tmp);
                }
            }

            // The organizer value falls back from Email to MailTo to CommonName. It stays null
            // when the event has no organizer.
            string value = null;
            if (vEvent.Organizer != null)
            {
                value = vEvent.Organizer.Email;
                if (string.IsNullOrEmpty(value))
                {
                    value = vEvent.Organizer.MailTo;
                }
                if (string.IsNullOrEmpty(value))
                {
                    value = vEvent.Organizer.CommonName;
                }
            }
            EventLogger.Trace("EventToAppointment() [VEVENT Organizer] [{0}]", value);

            // An event with no usable organizer value is treated as organized by the user. Below,
            // this is cleared again unless Outlook also names the current user as organizer.
            var IsEmailOrganizer = (string.IsNullOrEmpty(value) || string.Compare(vEvent.Organizer.Email, feedMapping.Username, true) == 0);
            // organizerChanged compares that value with the organizer address Outlook holds.
            // Together with newEntry, it gates the MAPI writes below.
            var outlookOrganizer = _outlookService.GetAppointmentOrganizerEmail(apptItem);
            EventLogger.Trace("EventToAppointment() [Outlook Organizer] [{0}]", outlookOrganizer);
            var organizerChanged = (value != outlookOrganizer);


            if (IsEmailOrganizer && apptItem.Organizer != _outlookService.GetCurrentUserName(apptItem.Application))
            {
                IsEmailOrganizer = false;
                organizerChanged = false;
            }

            // Each attendee with an address that is neither the organizer nor in the CHAIR role
            // must exist as a recipient, and missing ones are added.
            if (feedMapping.SyncParticipants && vEvent.Attendees != null && vEvent.Attendees.Any())
            {
                EventLogger.Trace("EventToAppointment() [SyncParticipants]");
                apptItem.Recipients.ResolveAll();
                foreach (var a in vEvent.Attendees)
                {
                    var mailTo = a.Email;
                    if (string.IsNullOrEmpty(mailTo))
                    {
                        mailTo = a.MailTo;
                    }

                    if (!string.IsNullOrEmpty(mailTo) && string.Compare(mailTo, value, true) != 0 && a.Role != "CHAIR")
                    {
                        EventLogger.Trace("EventToAppointment() [SyncParticipants] {0}", mailTo);
                        var recipientFound = false;
                        Recipient recipient = null;
                        // A recipient matches by its raw Address or by the SMTP address from
                        // GetSMTPAddress. Only a raw match keeps the recipient for the trace.
                        foreach (Recipient r in apptItem.Recipients)
                        {
                            if (r.Address == mailTo)
                            {
                                recipientFound = true;
                                recipient = r;
                                break;
                            }
                            var address = _outlookService.GetSMTPAddress(r.Address ?? r.Name);
                            if (address == mailTo)
                            {
                                recipientFound = true;
                                break;
                            }
                        }

                        if (!recipientFound)
                        {
                            // An unmatched attendee is added by its address text and checked in
                            // the pruning pass below.
                            recipient = apptItem.Recipients.Add(mailTo);
                        }

                        if (recipient != null)
                        {
                            EventLogger.Trace("EventToAppointment() [SyncParticipants] {0} {1}", recipient.Address,
                                              (OlResponseStatus) recipient.Type);
                        }
                    }
                }

                //
                // Remove any bogus contacts 
                //

                var badRecipients = new List<Recipient>();
                // Recipients that resolve are checked against the attendee list. Those with no
                // matching attendee by email or mailto are deleted.
                foreach (Recipient recipient in apptItem.Recipients)
                {
                    // badRecipients collects every recipient that resolves. Recipients that fail
                    // to resolve are never pruned.
                    if (recipient.Resolve())
                    {
                        badRecipients.Add(recipient);
                    }
                }

                EventLogger.Trace("EventToAppointment() [SyncParticipants] Pruning ...");
                foreach (var recipient in badRecipients)
                {
                    var recipientEmail = _outlookService.GetSMTPAddress(recipient.Address ?? recipient.Name);
                    // This match ignores case and accepts Email or MailTo, which is looser than
                    // the exact match used when adding.
                    var match = vEvent.Attendees.Any(x => string.Compare(x.Email, recipientEmail, true) == 0 || string.Compare(x.MailTo, recipientEmail, true) == 0);
                    if (!match)
                    {
                        EventLogger.Trace("EventToAppointment() [SyncParticipants] Prune [{0}]", recipientEmail);
                        recipient.Delete();
                    }
                }
            }

            // This block runs for a meeting organized by someone else, when the item is new or its
            // organizer changed, and only if a MAPI object is present.
            if (feedMapping.SyncParticipants && vEvent.Attendees != null && vEvent.Attendees.Any() &&
                (newEntry || organizerChanged) && !IsEmailOrganizer && apptItem.MAPIOBJECT != null)
            {
                EventLogger.Trace("EventToAppointment() [SyncOrganizer]");
                // The item must be saved before its MAPI object can take the direct property
                // writes below. It is reloaded afterwards, so later code sees the saved state.
                _outlookService.SaveOutlookAppointment(apptItem);

                var mailFrom = vEvent.Organizer.Email;
                if (string.IsNullOrEmpty(mailFrom))
                {
                    mailFrom = vEvent.Organizer.MailTo;
                }
                EventLogger.Trace("EventToAppointment() [{0}]", mailFrom);
                var mailFromName = mailFrom;

                // The following calls write fixed property tags with fixed values on the message
                // through the MAPI helper. They then set two one-off entries from the organizer's
                // name and address, write two named properties, and save the message.
                MAPI.SetMessageProperty(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 
                    0x0E070003u, 
                    5L);

                MAPI.SetMessageProperty(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 
                    0x80510003u, 
                    3L);

                MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 
                    0x0065001E, 
                    mailFromName);

                MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 
                    0x0042001E, 
                    mailFromName);

                MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 
                    0x0C1F001E, 
                    mailFromName);

                MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 
                    0x0C1A001E, 
                    mailFromName);
                MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 
                    0x0E04001E, 
                    mailFromName);

                // Both one-off calls take the session and the message, with the organizer address
                // used as both display name and address.
                MAPI.SetMessageOneOff(
                    Marshal.GetIUnknownForObject(apptItem.Session.MAPIOBJECT),
                    Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 0x00410102u, mailFromName, mailFrom);

                MAPI.SetMessageOneOff(
                    Marshal.GetIUnknownForObject(apptItem.Session.MAPIOBJECT),
                    Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 0x0C190102u, mailFromName, mailFrom);

                MAPI.SetMessageNamedProperty(apptItem.MAPIOBJECT, 0x00062002u, 0x00008229u, 1L);
                MAPI.SetMessageNamedProperty(apptItem.MAPIOBJECT, 0x00062002u, 0x00008217u, 3L);

                // The message is saved through MAPI and then reloaded by EntryID, so the object
                // returned carries the written values.
                MAPI.SaveMessage(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT));
                apptItem = _outlookService.GetOutlookAppointment(folder, apptItem.EntryID);
            }

            // For meetings organized by someone else, the user's own attendee status leads to an
            // Outlook response.
            if (feedMapping.SyncParticipants && !IsEmailOrganizer &&
                apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting)
            {
                EventLogger.Trace("EventToAppointment() [SyncMeetingStatus] {0}", vEvent.Status);

                try
                {
                    // The user is found by an attendee address that starts with the user name,
                    // compared case-insensitively.
                    var attendee = vEvent.Attendees.FirstOrDefault(x => x.Email != null && x.Email.ToLower().StartsWith(feedMapping.Username.ToLower()));
                    if (attendee != null)
                    {
                        // The item is marked as a received meeting before any response is sent.
                        apptItem.MeetingStatus = OlMeetingStatus.olMeetingReceived;

                        if (attendee.ParticipantStatus == "ACCEPTED" &&
                            apptItem.ResponseStatus != OlResponseStatus.olResponseAccepted)
                        {
                            // Respond runs without UI and without the extra-text prompt, and only
                            // when the status differs, so a repeated sync does not send it again.
                            apptItem.Respond(OlMeetingResponse.olMeetingAccepted, true, false);
                        }

                        if (attendee.ParticipantStatus == "TENTATIVE" &&
                            apptItem.ResponseStatus != OlResponseStatus.olResponseTentative)
                        {
                            apptItem.Respond(OlMeetingResponse.olMeetingTentative, true, false);
                        }

                        if (attendee.ParticipantStatus == "DECLINED")
                        {
                            if (apptItem.ResponseStatus != OlResponseStatus.olResponseDeclined)
                            {
                                apptItem.Respond(OlMeetingResponse.olMeetingDeclined, true, false);
                            }

                            // When the user declined, null is returned, so WriteOutlookEvent stops
                            // before applying recurrence.
                            return null;
                        }
                    }
                }
                catch (System.Exception e)
                {
                    // A failure while responding is logged, and the write continues.
                    EventLogger.TraceError("Failed to set event response status.", e);
                }
            }

            #region Sync Confirmed Meeting Instance (Uses MAPI Workarounds)

            if ((feedMapping.SyncParticipants && vEvent.Attendees != null && vEvent.Attendees.Any()) &&
                (newEntry || organizerChanged) && IsEmailOrganizer &&
                apptItem.MeetingStatus == OlMeetingStatus.olMeeting && apptItem.MAPIOBJECT != null)
            {
                // The item is saved first so the named property and status can be written through
                // MAPI. It is then reloaded by EntryID.
                _outlookService.SaveOutlookAppointment(apptItem);
                // Here the named property gets a different value than in the branch for other
                // organizers, and a status flag is set on the message through the folder's MAPI
                // object.
                MAPI.SetMessageNamedProperty(apptItem.MAPIOBJECT, 0x00062002u, 0x00008229u, 0L);
                MAPI.SetMessageStatus(Marshal.GetIUnknownForObject(folder.MAPIOBJECT),
                                               Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 0x00004000);
                apptItem = _outlookService.GetOutlookAppointment(folder, apptItem.EntryID);
            }
            #endregion
            #endregion

            if (newEntry)
            {
                // The conversation ID is set from the UID and, for occurrences, from the
                // recurrence date. This happens only when the item is created.
                _outlookService.SetAppointmentGlobalConversationID(apptItem, vEvent.UID, vEvent.RecurrenceId?.Date);
            }
            #region Sync Attachments

            // Attachments come down only when both the mapping flag and AllowManagedAttachments
            // are set.
            if (feedMapping.SyncAttachments && AllowManagedAttachments)
            {
                //Identify the attachments that were added as part of this sync so
                //we can remove them when we're done.
                var addedAttach = new List<Attachment>();
                // Any existing attachment with the same file name as a downloaded one is
                // collected. After the new copy is added, the old one is deleted, so re-syncs do
                // not pile up copies.
                var nAttachment = apptItem.Attachments.Count;
                foreach (var attachedFile in vEvent.Attachments)
                {
                    string tempFile = null;
                    try
                    {
                        if (OnStatus != null)
                        {
                            OnStatus("Download attachments ...", attachedFile.Filename, -1, -1);
                        }
                        var attachmentName = string.IsNullOrEmpty(attachedFile.Filename)
                                                 ? null
                                                 : System.IO.Path.GetFileName(attachedFile.Filename);
                        // Only the bare file name is used, so the temp path cannot point outside
                        // the temp folder.
                        if (!string.IsNullOrEmpty(attachmentName) && attachmentName != "." && attachmentName != "..")
                        {
                            tempFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), attachmentName);
                            EventLogger.TraceError(string.Format("Downloading Attachment ... {0}", tempFile));
                            _calendarService.DownloadAttachment(attachedFile, tempFile);
                            // Matching is by file name, ignoring case, and runs before the new
                            // copy is added, so the fresh copy is never collected for deletion.
                            foreach(Attachment attach in apptItem.Attachments)
                            {
                                if (string.Compare(attach.FileName, System.IO.Path.GetFileName(tempFile), true) == 0)
                                {
                                    addedAttach.Add(attach);
                                }
                            }
                            apptItem.Attachments.Add(tempFile);
                        }
                    }
                    finally
                    {
                        if (tempFile != null)
                        {
                            // The temp file is removed even when the download or the add fails.
                            System.IO.File.Delete(tempFile);
                        }
                    }
                }

                // Old copies are removed only after all downloads. A failed delete is logged, and
                // the next copy is tried.
                foreach (var attachment in addedAttach)
                {
                    try
                    {
                        // Only attachments stored by value are deleted. Linked ones stay.
                        if (attachment.Type == OlAttachmentType.olByValue)
                        {
                            attachment.Delete();
                        }
                    }
                    catch (System.Exception e)
                    {
                        EventLogger.TraceError("Failed to delete attachment. " + e.Message, e);
                        continue;
                    }
                }
            }
            #endregion

            // This can be a different object from the one passed in when a MAPI branch reloaded
            // the item.
            return apptItem;
        }

        /// <summary>
        /// PRIORITY 1 maps to High and 9 maps to Low. Any other value, including null, maps to
        /// Normal.
        /// </summary>
        private OlImportance GetPriority(int? importance)
        {
            if (importance == 1)
            {
                return OlImportance.olImportanceHigh;
            }
            if (importance == 9)
            {
                return OlImportance.olImportanceLow;
            }
            return OlImportance.olImportanceNormal;
        }

        /// <summary>
        /// PUBLIC and null both map to olNormal.
        /// </summary>
        private OlSensitivity GetSensitvity(CalDav.Classes? sensitivity)
        {
            if (sensitivity == CalDav.Classes.CONFIDENTIAL)
            {
                return OlSensitivity.olConfidential;
            }
            if (sensitivity == CalDav.Classes.PRIVATE)
            {
                return OlSensitivity.olPrivate;
            }
            return OlSensitivity.olNormal;
        }

        /// <summary>
        /// Rebuilds a server calendar from an Outlook appointment. It keeps the first event,
        /// rewrites it with AppointmentToEvent, and adds VTIMEZONE blocks for the TZIDs it uses.
        /// For a recurring item it also writes an RRULE from buildRecurrence and turns each Outlook
        /// exception into an EXDATE or an override VEVENT. Returns the same calendar object.
        /// </summary>
        private Calendar WriteServerEvent(Calendar vCalendar, _AppointmentItem apptItem, CalendarFeedMapping feedMapping, MAPIFolder folder = null, bool newEntry = false)
        {
            // Only the first event is kept. Exceptions are rebuilt below from Outlook, so stale
            // overrides on the server are dropped.
            var vEvent = vCalendar.Events.FirstOrDefault();
            vCalendar.Events.Clear();
            vCalendar.Events.Add(vEvent);
            vCalendar.TimeZones.Clear();

            vEvent = AppointmentToEvent(apptItem, vEvent, feedMapping, mapiFolder: folder);

            if (newEntry)
            {
                vCalendar.TimeZones.Clear();
            }
            // VTIMEZONE blocks are regenerated for the TZIDs actually used, with rules for the
            // year of the start.
            addEventTimeZone(vCalendar, vEvent.Start.Parameters["TZID"], apptItem.Start.Year);
            addEventTimeZone(vCalendar, vEvent.End.Parameters["TZID"], apptItem.Start.Year);
            // Rules are always reset, so an item that stopped recurring loses its RRULE on the
            // server.
            vEvent.Recurrences = new Collection<Recurrence>();

            if (apptItem.IsRecurring)
            {
                var pattern = apptItem.GetRecurrencePattern();
                var rule = buildRecurrence(apptItem);

                EventLogger.Trace("RRULE: [{0}]", rule);
                vEvent.Recurrences.Add(rule);
                
                // EXDATEs are rebuilt from Outlook's exception list on every write.
                vEvent.ExceptionDate.Clear();
                foreach (Microsoft.Office.Interop.Outlook.Exception e in pattern.Exceptions)
                {
                    try
                    {
                        EventLogger.Trace("EXDATE: [{0}] [{1}]", e.OriginalDate, e.Deleted);

                        // The occurrence ID keeps the master's time of day. For example, a series
                        // at 09:00 with a changed occurrence on the 5th gives an ID of the 5th at
                        // 09:00, even if that occurrence was moved. It uses the master's start
                        // parameters.
                        EventDate eventDate = new EventDate {
                            Date = (apptItem.AllDayEvent) ? e.OriginalDate.Date : e.OriginalDate.Date.Add(apptItem.Start.TimeOfDay),
                            IsAllDay = apptItem.AllDayEvent,
                            Parameters = vEvent.Start.Parameters
                        };

                        EventDate recurrenceId = eventDate;
                        // The kind is set to Unspecified, so the value is written as wall time
                        // under the master's TZID.
                        recurrenceId.Date = new DateTime(eventDate.Date.Value.Ticks, DateTimeKind.Unspecified);

                        if (e.Deleted)
                        {
                            vEvent.ExceptionDate.Add(recurrenceId);
                        }
                        else
                        {
                            // e.AppointmentItem is the changed occurrence, and its own fields
                            // become the override event.
                            AppointmentItem child = e.AppointmentItem;

                            Event exceptionEvent = new Event()
                            {
                                UID = vEvent.UID,
                                RecurrenceId = recurrenceId
                            };

                            // Modified occurrences become separate VEVENTs with the master UID.
                            // The master TZID is passed, so all share one zone.
                            vCalendar.Events.Add(AppointmentToEvent(child, exceptionEvent, feedMapping, vEvent.Start.Parameters["TZID"], folder));
                        }
                    }
                    catch (System.Exception ex)
                    {
                        EventLogger.TraceError("Failed to read exception. " + ex.Message, ex);
                    }
                }
            }

            return vCalendar;
        }

        /// <summary>
        /// Turns an item's Outlook recurrence pattern into an RRULE. It sets the frequency, the
        /// interval, UNTIL when the pattern has an end, and the BYDAY, BYMONTHDAY, BYMONTH and
        /// set-position fields each type needs. A recurrence type not handled below returns a rule
        /// with no fields set here.
        /// </summary>
        private Recurrence buildRecurrence(_AppointmentItem apptItem)
        {
            // These masks stand for Monday to Friday and for Saturday and Sunday. They are
            // compared with the month-nth day mask below.
            const OlDaysOfWeek weekday = OlDaysOfWeek.olMonday | OlDaysOfWeek.olTuesday | OlDaysOfWeek.olWednesday |
                                         OlDaysOfWeek.olThursday | OlDaysOfWeek.olFriday;
            const OlDaysOfWeek weekend = OlDaysOfWeek.olSaturday | OlDaysOfWeek.olSunday;

            var rrule = new Recurrence();
            var pattern = apptItem.GetRecurrencePattern();

            // UNTIL is moved to 23:30 on the pattern's last day, so the last occurrence on that
            // day is included. For example, day 20 becomes day 20 at 23:30.
            var until = pattern.PatternEndDate;
            until = until.AddHours(23);
            until = until.AddMinutes(30);
            until = until.AddSeconds(0);
            var recurUntilStr = until.ToString(@"yyyyMMdd");
            if (!apptItem.AllDayEvent)
            {
                recurUntilStr = until.ToUniversalTime().ToString(@"yyyyMMdd""T""HHmmss""Z""");
            }
            switch (pattern.RecurrenceType)
            {
                case OlRecurrenceType.olRecursDaily:
                    rrule.Frequency = Frequencies.Daily;
                    if (!pattern.NoEndDate)
                    {
                        // Every frequency sends UNTIL in UTC. For example, the end day 20 at 23:30
                        // in a zone two hours ahead of UTC becomes day 20 at 21:30 UTC.
                        rrule.Until = until.ToUniversalTime();
                    }
                    if (pattern.Interval > 0)
                    {
                        rrule.Interval = pattern.Interval;
                    }
                    if (pattern.DayOfWeekMask != 0)
                    {
                        // Day codes are always listed from Sunday to Saturday. For example, Friday
                        // and Monday give MO, FR.
                        var days = new List<string>();
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSunday) > 0)
                        {
                            days.Add("SU");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olMonday) > 0)
                        {
                            days.Add("MO");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olTuesday) > 0)
                        {
                            days.Add("TU");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olWednesday) > 0)
                        {
                            days.Add("WE");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olThursday) > 0)
                        {
                            days.Add("TH");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olFriday) > 0)
                        {
                            days.Add("FR");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSaturday) > 0)
                        {
                            days.Add("SA");
                        }
                        rrule.ByDay = days.ToArray();
                    }
                    break;
                case OlRecurrenceType.olRecursMonthly:
                    rrule.Frequency = Frequencies.Monthly;
                    if (!pattern.NoEndDate)
                    {
                        rrule.Until = until.ToUniversalTime();
                    }
                    if (pattern.Interval > 0)
                    {
                        rrule.Interval = pattern.Interval;
                    }
                    // A monthly-by-date pattern always sends BYMONTHDAY, taken from the pattern.
                    rrule.ByMonthDay = pattern.DayOfMonth;
                    break;
                case OlRecurrenceType.olRecursMonthNth:
                    rrule.Frequency = Frequencies.Monthly;
                    if (!pattern.NoEndDate)
                    {
                        rrule.Until = until.ToUniversalTime();
                    }
                    if (pattern.Interval > 0)
                    {
                        rrule.Interval = pattern.Interval;
                    }

                    if (pattern.DayOfWeekMask != 0)
                    {
                        // The instance is the week number within the month. For example, the
                        // second Tuesday gives BYDAY=TU with BYSETPOS=2, and the last Friday gives
                        // BYDAY=FR with BYSETPOS=-1.
                        var instance = pattern.Instance;
                        // Outlook instance 5 with no day of month means "last", which is written
                        // as position -1.
                        if (pattern.DayOfMonth == 0 && instance == 5)
                        {
                            instance = -1;
                        }
                        if (instance > 0 &&
                            (pattern.DayOfWeekMask != weekday) &&
                            (pattern.DayOfWeekMask != weekend))
                        {
                            var days = new List<string>();
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSunday) > 0)
                            {
                                days.Add("SU");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olMonday) > 0)
                            {
                                days.Add("MO");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olTuesday) > 0)
                            {
                                days.Add("TU");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olWednesday) > 0)
                            {
                                days.Add("WE");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olThursday) > 0)
                            {
                                days.Add("TH");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olFriday) > 0)
                            {
                                days.Add("FR");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSaturday) > 0)
                            {
                                days.Add("SA");
                            }
                            rrule.ByDay = days.ToArray();
                            rrule.SetPostion = instance;
                        }
                        else
                        {
                            var days = new List<string>();
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSunday) > 0)
                            {
                                days.Add("SU");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olMonday) > 0)
                            {
                                days.Add("MO");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olTuesday) > 0)
                            {
                                days.Add("TU");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olWednesday) > 0)
                            {
                                days.Add("WE");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olThursday) > 0)
                            {
                                days.Add("TH");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olFriday) > 0)
                            {
                                days.Add("FR");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSaturday) > 0)
                            {
                                days.Add("SA");
                            }
                            rrule.ByDay = days.ToArray();
                            rrule.SetPostion = instance;
                        }
                    }
                    break;
                case OlRecurrenceType.olRecursWeekly:
                    rrule.Frequency = Frequencies.Weekly;
                    if (!pattern.NoEndDate)
                    {
                        rrule.Until = until.ToUniversalTime();
                    }
                    // A weekly interval of 1 is left out as the default. BYDAY is sent only for
                    // more than one day, because one day follows from DTSTART.
                    if (pattern.Interval > 1)
                    {
                        rrule.Interval = pattern.Interval;
                    }
                    
                    if (pattern.DayOfWeekMask != 0)
                    {
                        var days = new List<string>();
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSunday) > 0)
                        {
                            days.Add("SU");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olMonday) > 0)
                        {
                            days.Add("MO");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olTuesday) > 0)
                        {
                            days.Add("TU");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olWednesday) > 0)
                        {
                            days.Add("WE");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olThursday) > 0)
                        {
                            days.Add("TH");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olFriday) > 0)
                        {
                            days.Add("FR");
                        }
                        if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSaturday) > 0)
                        {
                            days.Add("SA");
                        }
                        if (days.Count > 1)
                        {
                            rrule.ByDay = days.ToArray();
                        }
                    }
                    break;

                case OlRecurrenceType.olRecursYearly:
                    rrule.Frequency = Frequencies.Yearly;
                    if (!pattern.NoEndDate)
                    {
                        rrule.Until = until.ToUniversalTime();
                    }
                    if (pattern.Interval > 0)
                    {
                        // Outlook stores yearly intervals in months, so 12 becomes INTERVAL=1 and
                        // 24 becomes INTERVAL=2.
                        rrule.Interval = pattern.Interval / 12;
                    }
                    // BYMONTHDAY and BYMONTH are sent only when they differ from the item's start,
                    // because a yearly rule otherwise takes them from DTSTART.
                    if (pattern.DayOfMonth != apptItem.Start.Day)
                    {
                        rrule.ByMonthDay = pattern.DayOfMonth;
                    }
                    if (pattern.MonthOfYear != apptItem.Start.Month)
                    {
                        rrule.ByMonth = pattern.MonthOfYear;
                    }
                    break;
                case OlRecurrenceType.olRecursYearNth:
                    // A year-nth pattern with interval 12 is sent as monthly every 12 months, and
                    // without BYMONTH.
                    if (pattern.Interval == 12)
                    {
                        rrule.Frequency = Frequencies.Monthly;
                        if (pattern.Interval > 0)
                        {
                            rrule.Interval = 12;
                        }
                    }
                    else
                    {
                        rrule.Frequency = Frequencies.Yearly;
                        if (pattern.Interval > 0)
                        {
                            rrule.Interval = pattern.Interval / 12;
                        }
                    }
                    if (!pattern.NoEndDate)
                    {
                        rrule.Until = until.ToUniversalTime();
                    }
                    if (pattern.DayOfWeekMask != 0)
                    {
                        var instance = pattern.Instance;
                        if (pattern.DayOfMonth == 0 && instance == 5)
                        {
                            instance = -1;
                        }
                        // A positive instance is written as a prefix on each day, for example the
                        // third Sunday gives BYDAY=3SU. The last one gives BYDAY=SU with
                        // BYSETPOS=-1.
                        if (instance > 0)
                        {
                            var days = new List<string>();
                            if (pattern.DayOfMonth == 0 && instance == 5)
                            {
                                instance = -1;
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSunday) > 0)
                            {
                                days.Add(instance + "SU");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olMonday) > 0)
                            {
                                days.Add(instance + "MO");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olTuesday) > 0)
                            {
                                days.Add(instance + "TU");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olWednesday) > 0)
                            {
                                days.Add(instance + "WE");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olThursday) > 0)
                            {
                                days.Add(instance + "TH");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olFriday) > 0)
                            {
                                days.Add(instance + "FR");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSaturday) > 0)
                            {
                                days.Add(instance + "SA");
                            }
                            rrule.ByDay = days.ToArray();
                        }
                        else
                        {
                            var days = new List<string>();
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSunday) > 0)
                            {
                                days.Add("SU");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olMonday) > 0)
                            {
                                days.Add("MO");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olTuesday) > 0)
                            {
                                days.Add("TU");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olWednesday) > 0)
                            {
                                days.Add("WE");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olThursday) > 0)
                            {
                                days.Add("TH");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olFriday) > 0)
                            {
                                days.Add("FR");
                            }
                            if ((pattern.DayOfWeekMask & OlDaysOfWeek.olSaturday) > 0)
                            {
                                days.Add("SA");
                            }
                            rrule.ByDay = days.ToArray();
                            rrule.SetPostion = instance;
                        }
                    }
                    // BYMONTH is left out of the 12-month form, which is sent as monthly.
                    if (pattern.Interval != 12)
                    {
                        rrule.ByMonth = pattern.MonthOfYear;
                    }
                    break;
            }

            return rrule;
        }

        /// <summary>
        /// Writes a server calendar into an Outlook appointment. The master goes through
        /// EventToAppointment, and its RRULE through SetAppointentRecurrence. EXDATEs then become
        /// deleted occurrences, and override VEVENTs are written onto their occurrences. A null
        /// apptItem creates a new appointment in the folder.
        /// </summary>
        private void WriteOutlookEvent(_AppointmentItem apptItem, MAPIFolder folder, Calendar vCalendar,
                                      CalendarFeedMapping feedMapping, bool newEntry)
        {
            // Only the master is written here. Overrides are applied after the recurrence pattern
            // exists.
            var vEvent = vCalendar.Events.FirstOrDefault(x=>x.RecurrenceId == null);

            if (apptItem == null)
            {
                apptItem = (_AppointmentItem)folder.Items.Add("IPM.Appointment");
                apptItem.ReminderSet = false;
            }

            // An item never saved starts with its reminder off unless the mapping keeps Outlook's
            // default reminder. Server alarms can switch it back on.
            if (apptItem.EntryID == null && !feedMapping.UseOutlookDefaultReminder)
            {
                apptItem.ReminderSet = false;
            }

            if (EventToAppointment(folder, vEvent, apptItem, feedMapping, newEntry) == null)
            {
                return;
            }

            #region Recurrences

            // Recurrence is applied only when the master has a rule. Only the first rule is used,
            // passed as text together with the item's current start and end.
            if (vEvent.Recurrences != null && vEvent.Recurrences.Any())
            {
                // The item is saved after the pattern is set, so GetOccurrence can find
                // occurrences for EXDATEs and overrides.
                apptItem = SetAppointentRecurrence(apptItem, vEvent.Recurrences.First().ToString(), apptItem.Start,apptItem.End);
                apptItem.Save();

                var recurrencePattern = apptItem.GetRecurrencePattern();

                // Each EXDATE deletes its occurrence. A failure for one date is logged, and the
                // rest continue.
                foreach (var ed in vEvent.ExceptionDate)
                {
                    try
                    {
                        if (ed.Date.HasValue)
                        {
                            // A UTC EXDATE is moved to local time. Other kinds are used as parsed.
                            var d = (ed.Date.Value.Kind == DateTimeKind.Utc) ? ed.Date.Value.ToLocalTime() : ed.Date.Value;
                        
                            var exception = recurrencePattern.GetOccurrence(d);
                            exception.Delete();
                        }
                    }
                    catch (System.Exception eInner)
                    {
                        EventLogger.TraceError(eInner.Message, eInner);
                    }
                }

                foreach (var ex in vCalendar.Events.Where(x => x.RecurrenceId != null))
                {
                    try
                    {
                        if (ex.RecurrenceId != null && ex.RecurrenceId.Date.HasValue) 
                        {
                            var d = ex.RecurrenceId.Date.Value;
                            if (d.Kind == DateTimeKind.Utc)
                            {
                                // UTC RECURRENCE-IDs are moved to local time to match how
                                // Outlook keys its occurrences; wall times keep their clock time.
                                d = d.ToLocalTime();
                            }


                            var exception = recurrencePattern.GetOccurrence(d);
                            if (exception != null)
                            {
                                // An override reuses EventToAppointment with the occurrence as
                                // target and the same newEntry flag. Only that occurrence is
                                // saved.
                                EventToAppointment(folder, ex, exception, feedMapping, newEntry);
                                exception.Save();
                            }
                        }
                    }
                    catch (System.Exception eInner)
                    {
                        EventLogger.TraceError(eInner.Message, eInner);
                    }
                }
            }

            #endregion
        }

        /// <summary>
        /// This reads TZIDs from DTSTART and DTEND lines in the text. Both lines must match, or
        /// both outputs are null.
        /// </summary>
        private static void GetEventTimeZone(string pattern, out string tzStartId, out string tzEndId)
        {
            // Without a multiline option, "." stops at a line break, so the group runs to the last
            // colon on the DTSTART line. For example, "DTSTART;TZID=Europe/Berlin:20300501T090000"
            // gives Europe/Berlin.
            var matchStart = System.Text.RegularExpressions.Regex.Match(pattern, "DTSTART;TZID=(.*):");
            var matchEnd = System.Text.RegularExpressions.Regex.Match(pattern, "DTEND;TZID=(.*):");
            if (matchStart.Success && matchEnd.Success)
            {
                tzStartId = matchStart.Groups[1].Value;
                tzEndId = matchEnd.Groups[1].Value;
                if (tzStartId != null && tzEndId != null)
                {
                    return;
                }
            }
            tzStartId = null;
            tzEndId = null;
        }

        ///<summary>
        ///Set appointment recurrence
        ///</summary>
        ///<param name="apptItem">Appointment to apply recurrence</param>
        ///<param name="pattern">Rrule for recurrence pattern</param>
        ///<param name="dtStart">Start time for recurrence pattern</param>
        ///<param name="dtEnd">End time for recurrence pattern</param>
        public _AppointmentItem SetAppointentRecurrence(_AppointmentItem apptItem, string pattern, DateTime dtStart,
                                                       DateTime dtEnd)
        {
            EventLogger.Trace("RRULE: {0}", pattern);
            // The replacement unfolds lines that iCalendar continues with CRLF and a space.
            pattern = pattern.Replace("\r\n ", "");

            // The pattern object is taken before the service clears the old pattern, and every
            // field below is written to this object.
            var recurrencePattern = apptItem.GetRecurrencePattern();
            _outlookService.ClearRecurrencePattern(apptItem);
            // NoEndDate starts as true. Only a usable UNTIL below sets an end date.
            recurrencePattern.NoEndDate = true;
            // StringDictionary lookups ignore case and return null for a missing key, so the null
            // checks below mean "part not present".
            var parts = ParseRRule(pattern.Replace("\r", ""));

            // A FREQ value other than these four sets no recurrence type here.
            if (parts["FREQ"] == "DAILY")
            {
                recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursDaily;
            }
            else if (parts["FREQ"] == "MONTHLY")
            {
                recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursMonthly;
            }
            else if (parts["FREQ"] == "WEEKLY")
            {
                recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
            }
            else if (parts["FREQ"] == "YEARLY")
            {
                recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursYearly;
            }

            // Outlook 11 and older have no per-item zone, so times are converted to local time
            // from the TZIDs found in the text.
            if (_outlookService.GetOutlookMajorVersion() < 12)
            {
                string tzStartId = null;
                string tzEndId = null;

                GetEventTimeZone(pattern, out tzStartId, out tzEndId);
                if (tzStartId != null && tzEndId != null)
                {
                    dtStart = (torralia.core.utility.TimeZoneUtil.GetUniversalTime(tzStartId, dtStart).ToLocalTime());

                    dtEnd = (torralia.core.utility.TimeZoneUtil.GetUniversalTime(tzEndId, dtEnd).ToLocalTime());

                }
             }

             // A midnight start with exactly 1440 minutes of span marks the series as all-day.
             var allDayEvent = dtStart.TimeOfDay.TotalMilliseconds == 0 && (dtEnd - dtStart).TotalMinutes == 1440;
             if (apptItem.AllDayEvent != allDayEvent)
             {
                 apptItem.AllDayEvent = allDayEvent;
             }

             // Start and end are set now so that the BYMONTHDAY step can read the start's year and
             // month. They are set again after the interval.
             recurrencePattern.StartTime = dtStart;
             recurrencePattern.EndTime = dtEnd;

             // BYDAY turns yearly into year-nth and monthly into month-nth, sets the instance when
             // a position is given, and builds the day mask.
             if (parts["BYDAY"] != null)
             {
                 if (recurrencePattern.RecurrenceType == OlRecurrenceType.olRecursYearly)
                 {
                     recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursYearNth;
                 }
                 else if (recurrencePattern.RecurrenceType == OlRecurrenceType.olRecursMonthly)
                 {
                     recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursMonthNth;
                 }


                 // A numeric BYDAY prefix or BYSETPOS sets the instance. A leading minus means the
                 // last occurrence, which Outlook stores as instance 5. For example, "2TU" gives
                 // instance 2.
                 if (char.IsDigit(parts["BYDAY"][0]) || parts["BYDAY"][0] == '-' || parts["BYSETPOS"] != null)
                 {
                     // The instance defaults to 1, and BYSETPOS takes precedence over any prefix.
                     // For example, "BYDAY=TU;BYSETPOS=-1" gives -1, which is stored as 5.
                     var instance = 1;
                     if (parts["BYSETPOS"] != null)
                     {
                         instance = int.Parse(parts["BYSETPOS"]);
                     }
                     else if (parts["BYDAY"][0] == '-')
                     {
                         instance = 5;
                     }
                     else
                     {
                         // Only the first character is read, so only prefixes from 1 to 9 are
                         // parsed.
                         instance = Convert.ToInt32(parts["BYDAY"][0].ToString());
                     }
                     if (instance == -1)
                     {
                         recurrencePattern.Instance = 5;
                     }
                     else
                     {
                         recurrencePattern.Instance = instance;
                     }
                 }
                 // Day codes are found by substring, so "2TU" and "TU" both select Tuesday.
                 OlDaysOfWeek dayofWeek = 0;

                 if (parts["BYDAY"].Contains("MO"))
                 {
                     // A single day replaces the mask. A comma-separated list ORs all of its days
                     // together.
                     if (parts["BYDAY"].Contains(","))
                     {
                         dayofWeek = dayofWeek | OlDaysOfWeek.olMonday;
                     }
                     else
                     {
                         dayofWeek = OlDaysOfWeek.olMonday;
                     }
                 }
                 if (parts["BYDAY"].Contains("TU"))
                 {
                     if (parts["BYDAY"].Contains(","))
                     {
                         dayofWeek = dayofWeek | OlDaysOfWeek.olTuesday;
                     }
                     else
                     {
                         dayofWeek = OlDaysOfWeek.olTuesday;
                     }
                 }
                 if (parts["BYDAY"].Contains("WE"))
                 {
                     if (parts["BYDAY"].Contains(","))
                     {
                         dayofWeek = dayofWeek | OlDaysOfWeek.olWednesday;
                     }
                     else
                     {
                         dayofWeek = OlDaysOfWeek.olWednesday;
                     }
                 }
                 if (parts["BYDAY"].Contains("TH"))
                 {
                     if (parts["BYDAY"].Contains(","))
                     {
                         dayofWeek = dayofWeek | OlDaysOfWeek.olThursday;
                     }
                     else
                     {
                         dayofWeek = OlDaysOfWeek.olThursday;
                     }
                 }
                 if (parts["BYDAY"].Contains("FR"))
                 {
                     if (parts["BYDAY"].Contains(","))
                     {
                         dayofWeek = dayofWeek | OlDaysOfWeek.olFriday;
                     }
                     else
                     {
                         dayofWeek = OlDaysOfWeek.olFriday;
                     }
                 }
                 if (parts["BYDAY"].Contains("SA"))
                 {
                     if (parts["BYDAY"].Contains(","))
                     {
                         dayofWeek = dayofWeek | OlDaysOfWeek.olSaturday;
                     }
                     else
                     {
                         dayofWeek = OlDaysOfWeek.olSaturday;
                     }
                 }
                 if (parts["BYDAY"].Contains("SU"))
                 {
                     if (parts["BYDAY"].Contains(","))
                     {
                         dayofWeek = dayofWeek | OlDaysOfWeek.olSunday;
                     }
                     else
                     {
                         dayofWeek = OlDaysOfWeek.olSunday;
                     }
                 }
                 // Daily on Monday to Friday is stored as weekly, because Outlook's daily type
                 // takes no day mask.
                 if (recurrencePattern.RecurrenceType == OlRecurrenceType.olRecursDaily && dayofWeek == (OlDaysOfWeek.olMonday | OlDaysOfWeek.olTuesday | OlDaysOfWeek.olWednesday | OlDaysOfWeek.olThursday | OlDaysOfWeek.olFriday))
                 {
                     recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
                 }
                 recurrencePattern.DayOfWeekMask = dayofWeek;
             }

             // BYMONTH is parsed as one integer. A value Outlook refuses is logged, and the write
             // continues.
             if (parts["BYMONTH"] != null)
             {
                 var monthOfYear = int.Parse(parts["BYMONTH"]);
                 try
                 {
                     if (recurrencePattern.MonthOfYear != monthOfYear)
                     {
                         recurrencePattern.MonthOfYear = monthOfYear;
                     }
                 }
                 catch (System.Exception e)
                 {
                     EventLogger.Trace("monthOfYear: {0}, {1}", monthOfYear, e.Message);
                 }
             }

             if (parts["BYMONTHDAY"] != null)
             {
                 var daysInMonth = DateTime.DaysInMonth(recurrencePattern.StartTime.Year, recurrencePattern.StartTime.Month);
                 // Only the first BYMONTHDAY value is used.
                 var dayOfMonth = int.Parse(parts["BYMONTHDAY"].Split(new[] {','})[0]);
                 try
                 {
                     if (recurrencePattern.DayOfMonth != dayOfMonth)
                     {
                         recurrencePattern.DayOfMonth = dayOfMonth;
                     }
                 }
                 catch (System.Exception e)
                 {
                     EventLogger.Trace("daysInMonth: {0}, dayOfMonth: {1}, {2}", dayOfMonth, daysInMonth, e.Message);
                 }
             }

             // COUNT sets the pattern's occurrence count.
             if (parts["COUNT"] != null)
             {
                 recurrencePattern.Occurrences = int.Parse(parts["COUNT"]);
             }

             if (recurrencePattern.RecurrenceType != OlRecurrenceType.olRecursYearly &&
                 recurrencePattern.RecurrenceType != OlRecurrenceType.olRecursYearNth)
             {
                 // For daily, weekly and monthly types, a positive INTERVAL is copied when it
                 // differs from the current one.
                 if (parts["INTERVAL"] != null && int.Parse(parts["INTERVAL"]) > 0)
                 {
                     if (recurrencePattern.Interval != int.Parse(parts["INTERVAL"]))
                         recurrencePattern.Interval = int.Parse(parts["INTERVAL"]);
                 }
             }

             // The yearly interval is converted to months: INTERVAL=2 becomes 24. Intervals of 11
             // or more are not applied.
             if ((recurrencePattern.RecurrenceType == OlRecurrenceType.olRecursYearly || recurrencePattern.RecurrenceType == OlRecurrenceType.olRecursYearNth) &&
                 parts["INTERVAL"] != null && int.Parse(parts["INTERVAL"]) > 0 &&
                 int.Parse(parts["INTERVAL"]) < 11)
             {
                 recurrencePattern.Interval = int.Parse(parts["INTERVAL"])*12;
             }

             // The span is the length of the first occurrence. For example, 09:00 to 10:30 gives a
             // Duration of 90.
             var span = dtEnd - dtStart;

             // The pattern starts on the date of dtStart, with the time of day dropped.
             recurrencePattern.PatternStartDate = dtStart.Date;

             // Reset start time and endtime to the current spans.
             recurrencePattern.StartTime = dtStart;
             recurrencePattern.EndTime = dtEnd;

             if (span.TotalMinutes > 0)
             {
                 recurrencePattern.Duration = (int) span.TotalMinutes;
             }

             if (parts["UNTIL"] != null)
             {
                 // UNTIL is parsed with ParseUtil.ParseDateTime and compared with dtStart.
                 var patternEndDate = ParseUtil.ParseDateTime(parts["UNTIL"]);
                 // An UNTIL before the start, or in the year 4500 or later, means the series never
                 // ends.
                 if (patternEndDate < dtStart || patternEndDate.Year >= 4500)
                 {
                     recurrencePattern.NoEndDate = true;
                 }
                 else
                 {
                     // When the UNTIL time is earlier than the series start time, the last valid
                     // day is the day before. For example, a start at 09:00 and UNTIL at 08:00
                     // gives the previous day.
                     if (patternEndDate.TimeOfDay > TimeSpan.Zero &&
                         patternEndDate.TimeOfDay < dtStart.TimeOfDay)
                     {
                         patternEndDate = patternEndDate.Date.AddSeconds(-1);
                     }
                     recurrencePattern.NoEndDate = false;
                     recurrencePattern.PatternEndDate = patternEndDate.Date;
                 }
             }

             //Set all day event
             if (!apptItem.AllDayEvent && apptItem.EntryID == null)
             {
                 // An unsaved timed item becomes all-day when the pattern starts at midnight and
                 // lasts exactly 1440 minutes.
                 if (recurrencePattern.StartTime.TimeOfDay.TotalMinutes == 0 && recurrencePattern.Duration == (60 * 24))
                 {
                     apptItem.AllDayEvent = true;
                 }
             }
             return apptItem;
         }

         ///<summary>
         ///Parse the Reccurrence pattern
         ///</summary>
         ///<param name="rrule">Rrule for recurrence pattern</param> 
       
         public static StringDictionary ParseRRule(string rrule)
         {
             EventLogger.Trace("RRULE: {0}", rrule);
             var dictionary = new StringDictionary();
             // The text is split on ';' and each part on '='. The first value for a name wins. For
             // example, "FREQ=WEEKLY;BYDAY=MO,WE" gives FREQ mapped to WEEKLY and BYDAY mapped to
             // MO,WE.
             var splitParts = rrule.Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries);
             foreach (var part in splitParts)
             {
                 var nameAndVal = part.Split(new[] {'='});
                 if (!dictionary.ContainsKey(nameAndVal[0]))
                 {
                     dictionary.Add(nameAndVal[0], nameAndVal[1]);
                 }
             }
             return dictionary;
         }

         /// <summary>
         /// Quotes are stripped, so quoted and unquoted forms of the same ETag compare equal.
         /// </summary>
         private bool IsModified(SyncEntry syncEntry, EventElement entry)
         {

             // A missing pairing or element counts as unchanged.
             if (syncEntry == null || entry == null)
             {
                 return false;
             }

             EventLogger.Trace("IsModified(CalDav) => LastSync [{0} / {1}]", syncEntry.EXTERNAL_SYNC_TAG, entry.eTag);

             string syncEtag = syncEntry.EXTERNAL_SYNC_TAG.Replace("\"", "");
             string entryEtag = entry.eTag.Replace("\"", "");

             return (syncEtag != entryEtag);
         }

         /// <summary>
         /// Times are compared to the second, so sub-second differences do not count as changes.
         /// </summary>
         private bool IsModified(SyncEntry syncEntry, _AppointmentItem apptItem)
         {
             if (syncEntry == null || apptItem == null)
             {
                 return false;
             }
             // Both times are in UTC, and the "s" format drops fractions. For example, 10:00:00.4
             // and 10:00:00.9 compare as equal.
             DateTime d1 = syncEntry.OUTLOOK_LASTUPDATE;
             DateTime d2 = apptItem.LastModificationTime.ToUniversalTime();

             EventLogger.Trace("IsModified(Outlook) => LastSync [{0}] CurrentSync [{1}]", d1.ToString("s"), d2.ToString("s"));

             {
                 if (d2.ToString("s") == d1.ToString("s"))
                 {
                     return false;
                 }
             }
             return true;
         }

         #endregion

         #region ICalendarController Members


         /// <summary>
         /// Pushes the Outlook appointments in a window to the server for one mapping. Occurrences
         /// are folded into their masters, items with an unchanged modification time are skipped,
         /// and the filters are applied. Each remaining item is saved as a rebuilt calendar.
         /// Leftover pairings are offered for deletion on the server. Returns false on abort or
         /// when an item error is not cleared by OnError.
         /// </summary>
         public bool UpdateServerEvents(System.DateTime startTime, System.DateTime endTime, SyncTable syncTable,
                                        CalendarFeedMapping feedMapping, UserSettings userSettings)
         {
             EventLogger.Trace("UpdateServerEvents()");

             if (!Controller.IsRegistered())
             {
                 feedMapping.AllowDeletes = false;
             }

             _abortSync = false;

             var folder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

             if (folder == null)
             {
                 throw new Exception(string.Format(
                                         "The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync " +
                                         "mapping and reselect the Outlook folder to sync with.", "CalDav Calendar"));
             }


             if (OnStatus != null)
             {
                 OnStatus("Reading Outlook Calendar ...", "...", 0, 0);
             }
             // The Outlook items come from GetOutlookEvents over the window. Occurrences found
             // here are mapped back to their masters below.
             var items = _outlookService.GetOutlookEvents(folder, startTime, endTime, true);
             long itemCount = items.Count;

             // A count this large is not trusted, so the items are counted by enumerating them.
             if (itemCount > 20000000)
             {
                 itemCount = 0;

                 foreach (object o in items)
                 {
                     itemCount = itemCount + 1;
                 }
             }

             // The server list is read over the whole calendar, not the window, and is counted for
             // the trace below.
             var entries = _calendarService.GetEventElements(new Uri(_calendarService.EndpointUri));
             var mySyncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);
             // Pairings handled in this run. Later occurrences that lead to a master already
             // listed here are skipped.
             var myOutlookSyncEntries = new List<SyncEntry>();

             EventLogger.Trace("=================================================================");
             EventLogger.Trace("CalDav Calendar Path   = [{0}] [{1}] [{2}]", feedMapping.GoogleAccountType,
                               feedMapping.GoogleFeedName, _calendarService.EndpointUri);
             EventLogger.Trace("Outlook Calendar Path  = [{0}]", folder.FolderPath);
             EventLogger.Trace("Sync Entries           = [{0}]", mySyncEntries.Count);
             EventLogger.Trace("CalDav Elements        = [{0}]", entries.Count());
             EventLogger.Trace("Outlook Calendar       = [{0}]", itemCount);
             EventLogger.Trace("=================================================================");

             var granCount = 0;
             var nagCounter = 0;

             #region Loop through outlook events

             foreach (var item in items)
             {
                 var apptItem = item as _AppointmentItem;

                 // Items that are not appointments are skipped before they are counted.
                 if (apptItem == null) continue;

                 if (_abortSync)
                 {
                     return false;
                 }

                 granCount++;

                 if (OnStatus != null)
                 {
                     OnStatus("Syncing Outlook Events ...", apptItem?.Subject, granCount, itemCount);
                 }

                 ActiveSubject = apptItem.Subject;

                 if (Controller.NaggTime(ref nagCounter))
                 {
                     break;
                 }

                 #region Don't sync phantom/bogus deleted occurrences.

                 try
                 {
                     // An occurrence is replaced by its master, so a series syncs once as a whole.
                     if (_outlookService.IsRecurringEventException(apptItem))
                     {
                         apptItem = apptItem.Parent as _AppointmentItem;
                         if (apptItem != null)
                         {
                             // The master taken from Parent is reopened by EntryID through the
                             // service.
                             apptItem = _outlookService.GetOutlookAppointment(folder, apptItem.EntryID);
                         }

                         if (apptItem == null)
                         {
                             EventLogger.TraceError("Error retrieving recurring event parent/master item.");
                             continue;
                         }
                     }
                     EventLogger.Trace("ENTRY ID: [{0}]", apptItem.EntryID);

                 }
                 catch (Exception eInner)
                 {
                     EventLogger.TraceError(eInner.Message);

                     // An error naming an instance that no longer exists marks a phantom
                     // occurrence, which is skipped.
                     if (eInner.Message.Contains("and this instance no longer exists"))
                     {
                         continue;
                     }

                     try
                     {
                         // A canceled meeting that fails to read is skipped. Any other read
                         // failure ends the run with an exception that names the subject.
                         if (apptItem.MeetingStatus == OlMeetingStatus.olMeetingCanceled)
                         {
                             continue;
                         }
                     }
                     catch (Exception e)
                     {
                         EventLogger.TraceError(e.Message);
                         continue;
                     }
                     throw new Exception("Error encountered while reading Outlook event [" + ActiveSubject + "]. " + eInner.Message, eInner);
                 }

                 #endregion

                 // Masters already handled in this run are skipped. Several occurrences of one
                 // series lead to the same master.
                 var items2 = myOutlookSyncEntries.Where(x => x.OUTLOOK_ENTRYID == apptItem.EntryID);
                 if (items2.Any())
                 {
                     continue;
                 }

                 // A paired master is recorded at once, so later occurrences of the same series
                 // stop at the check above.
                 var syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, apptItem.EntryID);
                 if (syncEntry != null)
                 {
                     myOutlookSyncEntries.Add(syncEntry);
                 }
                 EventLogger.Trace("EVENT: [{0}] [{1}] [{2}] [{3}] [{4}] NEW: [{5}]", granCount, apptItem.EntryID,
                                   apptItem.Start, apptItem.LastModificationTime, apptItem.Subject, syncEntry == null);

                 #region Don't sync entries that haven't been accepted.

                 // An unchanged item is removed from the delete candidates and skipped.
                 if (syncEntry != null && !IsModified(syncEntry, apptItem))
                 {
                     mySyncEntries.Remove(syncEntry);
                     continue;
                 }
                 else if (feedMapping.OnlySyncAcceptedMeetings &&
                     apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting &&
                     apptItem.ResponseRequested &&
                     apptItem.ResponseStatus != OlResponseStatus.olResponseAccepted &&
                     apptItem.ResponseStatus != OlResponseStatus.olResponseOrganized &&
                     apptItem.ResponseStatus != OlResponseStatus.olResponseTentative)
                 {
                     // A meeting that needs a response is skipped unless it was accepted,
                     // organized or tentative. Its entry is struck, so the server copy is neither
                     // updated nor deleted.
                     EventLogger.Trace("Skipping Entry - User has not accepted appointment request. MeetingStatus = " + apptItem.MeetingStatus.ToString() + ", ResponseStatus " + apptItem.ResponseStatus.ToString());
                     if (syncEntry != null)
                     {
                         mySyncEntries.Remove(syncEntry);
                     }
                     continue;
                 }
                 #endregion
                 #region Don't Sync Private or Public or (Private&Public) or (Confidential&Public) or (Confidential&Private&Public) appointments if user tick off the option
                 //Make sure to ignore private or public appointments, else move on

                 if ((!feedMapping.SyncPrivateAppointments && _outlookService.IsPrivateConfidential(apptItem)) || (!feedMapping.SyncPublicAppointments && _outlookService.IsPublic(apptItem)))
                 {
                     // The entry of a filtered item stays in the candidate list, so its server
                     // copy can be offered for deletion.
                     EventLogger.Trace("Skipping Entry - Private/Confidential/Public Item.");
                     continue;
                 }

                 #endregion

                 #region Evaluate keyword filters

                 if (feedMapping.EnableKeywordFilter && feedMapping.KeywordConditions != null &&
                     feedMapping.KeywordConditions.Any())
                 {
                     // Visibility and availability are matched against the enums' friendly names.
                     var sens = apptItem.Sensitivity.FriendlyName();
                     var busy = apptItem.BusyStatus.FriendlyName();

                     var checks = new List<bool>();
                     checks.Add(Controller.ContainsFilteredKeyword(sens, feedMapping.KeywordConditions.Where(x => x.FieldName == "visibility")));
                     checks.Add(Controller.ContainsFilteredKeyword(busy, feedMapping.KeywordConditions.Where(x => x.FieldName == "availability")));
                     checks.Add(Controller.ContainsFilteredKeyword(apptItem.Subject, feedMapping.KeywordConditions.Where(x => x.FieldName == "subject")));
                     // The body is read through the service instead of the Body property.
                     var body = _outlookService.GetAppointmentBody(apptItem);
                     checks.Add(Controller.ContainsFilteredKeyword(body,
                                          feedMapping.KeywordConditions.Where(x => x.FieldName == "body")));
                     checks.Add(Controller.ContainsFilteredKeyword(apptItem.Location, feedMapping.KeywordConditions.Where(x => x.FieldName == "location")));

                     if ((feedMapping.KeywordAction == KeywordAction.Include && checks.All(x => x == false)) ||
                         (feedMapping.KeywordAction == KeywordAction.Exclude && checks.Any(x => x == true)))
                     {
                         EventLogger.Trace("Skipping Entry - Excluded based on keyword filter.");
                         continue;
                     }
                 }

                 #endregion

                 // With OnlySyncUncategorizedItems, a categorized item is skipped and its entry
                 // stays a delete candidate.
                 if (!feedMapping.OnlySyncUncategorizedItems || string.IsNullOrEmpty(apptItem.Categories))
                 {
                     EventLogger.Trace("Loading event ...");
                     // The paired server calendar is fetched by entry Id and calendar Id. It is
                     // null for unpaired items.
                     var vCalendar = syncEntry != null
                                         ? _calendarService.GetCalendar(syncEntry.GOOGLE_ENTRYID, syncEntry.GOOGLE_SOURCE)
                                         : null;

                     #region Category Filters
                     // FilterByCategory requires one of the listed categories, and
                     // RestrictByCategory excludes items that have one.
                     if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
                     {
                         var hasCategory = _outlookService.ContainsFilteredCategory(apptItem.Categories, feedMapping.Categories);
                         var skip = false;
                         if (!hasCategory && feedMapping.FilterByCategory)
                         {
                             skip = true;
                             EventLogger.Trace("Skipping Entry - FILTER BY: No Matching Categories.");
                         }
                         else if (hasCategory && feedMapping.RestrictByCategory)
                         {
                             skip = true;
                             EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                         }

                         if (skip)
                         {
                             if (syncEntry != null)
                             {
                                 // With deletes allowed, the pairing is kept. Its entry stays a
                                 // candidate, so the server copy is offered for deletion.
                                 if (feedMapping.AllowDeletes && vCalendar != null)
                                 {
                                     EventLogger.Trace("(Delete) vCalendar.ID = {0}", vCalendar.ID);
                                 }
                                 else
                                 {
                                     syncTable.RemoveEntry(syncEntry);
                                 }
                             }
                             continue;
                         }
                     }
                     #endregion

                     #region Sync to/from recipients 

                     // The server is searched for an unpaired event with the same subject and
                     // start before a new one is created.
                     if (vCalendar == null)
                     {
                         // An adopted server event is overwritten from Outlook below and paired
                         // with this item.
                         vCalendar =
                             FindServerEvent(apptItem.Subject, apptItem.IsRecurring, apptItem.Start, feedMapping,
                                             syncTable, apptItem.GlobalAppointmentID);
                     }
                     #endregion

                     #region New or updated ...

                     try
                     {
                         // A new calendar gets one empty event whose UID the service derives from
                         // the appointment, and a null ID.
                         if (vCalendar == null)
                         {
                             //Create new ical event.
                             vCalendar = new CalDav.Calendar();
                             vCalendar.AddItem(new CalDav.Event());
                             vCalendar.Events.First().UID = _outlookService.GetAppointmentCalDavUID(apptItem);
                             vCalendar.ID = null;
                         }

                         // Here newEntry only controls the time-zone reset in WriteServerEvent.
                         // AppointmentToEvent decides newness from the event's Url.
                         vCalendar = WriteServerEvent(vCalendar, apptItem, feedMapping, folder, (syncEntry == null));

                         var entry = new EventElement();

                         if (userSettings.LOG_LEVEL == System.Diagnostics.TraceLevel.Verbose)
                         {
                             EventLogger.TraceDebug(vCalendar.ToString());
                         }
                         var uid = vCalendar.Items.First().UID;
                         EventLogger.Trace(string.Format("Saving event ... UID [{0}]", uid));

                         try
                         {
                             // Save returns the stored element, whose Id, Url and eTag go into the
                             // pairing below.
                             entry = _calendarService.Save(new Uri(_calendarService.EndpointUri), vCalendar, null);
                         }

                         #region Handle PreconditionFailed throw when newly created CalDav event fails to add on initial attempt.

                         catch (Exception e)
                         {
                             EventLogger.TraceError(e.Message, e);
                             if (feedMapping.PrimarySyncDirection == SyncDirection.Outlook2Google)
                             {
                                 // A precondition failure or conflict is retried once, and only
                                 // when Outlook is primary. Otherwise the error goes to OnError.
                                 if (e.Message.Contains("PreconditionFailed") || e.Message.Contains("Conflict"))
                                 {
                                     entry = _calendarService.Save(new Uri(_calendarService.EndpointUri), vCalendar, null);
                                 }
                                 else
                                 {
                                     throw;
                                 }
                             }
                             else
                             {
                                 throw;
                             }
                         }

                         #endregion

                         #region Sync Attachments

                         if (feedMapping.SyncAttachments && AllowManagedAttachments)
                         {
                             var vEvent = vCalendar.Events.FirstOrDefault(x => x.RecurrenceId == null);
                             if (vEvent != null)
                             {
                                 // Attachments are synced after the save, because they are
                                 // uploaded and removed under the event's UID.
                                 SyncAttachments(apptItem, vEvent);
                                 EventLogger.Trace("Refreshing event ...");
                                 // The event is refreshed so the stored ETag includes the
                                 // attachment changes.
                                 entry = _calendarService.Refresh(new Uri(_calendarService.EndpointUri), entry);
                             }
                         }

                         #endregion

                         // The pairing stores the ETag and the modification time seen now. The
                         // next run in either direction skips this item unless one side changes.
                         if (syncEntry == null)
                         {
                             syncEntry = new SyncEntry();
                         }

                         syncEntry.GOOGLE_ENTRYID = entry.Id;
                         syncEntry.GOOGLE_ENTRYURI = entry.Url.ToString();
                         syncEntry.GOOGLE_SOURCE = entry.CalendarId;
                         syncEntry.GOOGLE_LASTUPDATE = DateTime.UtcNow;
                         syncEntry.EXTERNAL_SYNC_TAG = entry.eTag;
                         syncEntry.OUTLOOK_ENTRYID = apptItem.EntryID;
                         syncEntry.OUTLOOK_LASTUPDATE = apptItem.LastModificationTime.ToUniversalTime();
                         syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                         syncEntry.FEEDID = feedMapping.FeedId;
                         syncTable.Set(syncEntry, true);
                     }
                     catch (Exception eInner)
                     {
                         if (_abortSync)
                         {
                             return false;
                         }

                         var showError = true;
                         if (OnError != null) OnError(eInner, feedMapping, ActiveSubject, ref showError);
                         if (showError)
                         {
                             return false;
                         }
                     }

                     // This is reached also after OnError lets the loop go on, so a failed item's
                     // server copy is not offered for deletion.
                     if (syncEntry != null)
                     {
                         mySyncEntries.Remove(syncEntry);
                     }

                     if (syncEntry != null)
                     {
                         myOutlookSyncEntries.Add(syncEntry);
                     }
                     #endregion
                 }
             }
             #endregion
             #region Perform deletes.

             // Server deletion runs only when deletes are allowed, candidates remain and no abort
             // is pending.
             if (feedMapping.AllowDeletes && mySyncEntries.Count > 0 && !_abortSync)
             {
                 var deleteDialog = new frmDeleteItems(frmDeleteItems.DeleteType.CalDav,
                                                       frmDeleteItems.DeleteItemType.Event,
                                                       "(" + feedMapping.Username + ") " + feedMapping.GoogleFeedName);
                 for (var x = 0; x < mySyncEntries.Count && mySyncEntries.Count > 0; x++)
                 {
                     var syncEntry = mySyncEntries[x];
                     // Each candidate's server event is reread. When it is missing, the pairing is
                     // dropped below.
                     var cd = _calendarService.GetCalendar(syncEntry.GOOGLE_ENTRYID, syncEntry.GOOGLE_SOURCE);
                     var vEvent = cd != null ? cd.Events.FirstOrDefault() : null;

                     // Outside "all items" mode, an event whose occurrences fall outside the
                     // window is only unlinked, not deleted.
                     if (vEvent != null && !feedMapping.SyncUseAllItems)
                     {
                         var towDaysBefore = startTime.ToUniversalTime();
                         var towdaysAfter = endTime.ToUniversalTime();

                         var exists = false;
                         var appt = _outlookService.GetOutlookAppointment(folder, syncEntry.OUTLOOK_ENTRYID);
                         if (appt != null && appt.RecurrenceState == OlRecurrenceState.olApptMaster && appt.IsRecurring)
                         {
                             // Here exists is true when the Outlook series has no occurrence in
                             // the window.
                             exists = !_outlookService.RecurrenceOcurrsWithin(appt, startTime, endTime);
                         }
                         EventLogger.Trace("EXISTS: {0}", exists);

                         // Outside SyncUseAllItems, a candidate is unlinked instead of offered
                         // when the server event has no occurrence in the window, or when the
                         // Outlook series has none.
                         if ((syncEntry != null && !_calendarService.OccursWithin(vEvent, towDaysBefore, towdaysAfter)) || exists)
                         {
                             syncTable.RemoveEntry(syncEntry);
                             continue;
                         }
                     }
                     if (vEvent != null)
                     {
                         EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", x, syncEntry.ID,
                                           syncEntry.OUTLOOK_ENTRYID);
                         // The Type column shows "[Occurrence]" only when the first server event
                         // carries a RECURRENCE-ID.
                         var recurring = (vEvent.RecurrenceId != null) ? "[Occurrence]" : "[Event]";
                         var columns = new List<System.Windows.Forms.ColumnHeader>();
                         columns.Add(new System.Windows.Forms.ColumnHeader() { Text = "Start", Width = 135 });
                         columns.Add(new System.Windows.Forms.ColumnHeader() { Text = "Subject", Width = 250 });
                         columns.Add(new System.Windows.Forms.ColumnHeader() { Text = "Type", Width = 100 });
                         columns.Add(new System.Windows.Forms.ColumnHeader() { Text = "Organizer", Width = 150 });

                         var values = new List<string>();
                         values.Add(vEvent.Start.Date.Value.ToString("yyyy-MM-dd") + " " +
                                    vEvent.Start.Date.Value.ToString("t"));
                         values.Add(vEvent.Summary);
                         values.Add(recurring);
                         values.Add((vEvent.Organizer != null && !string.IsNullOrEmpty(vEvent.Organizer.Email)) ? vEvent.Organizer.Email : feedMapping.Username);

                         // Each row gets the entry, the value false, and the four column headers
                         // with their cell values.
                         deleteDialog.AddSelection(syncEntry, false, columns, values);
                     }
                     else
                     {
                         // A server event that no longer exists just loses its pairing.
                         syncTable.RemoveEntry(syncEntry);
                     }
                 }

                 var deleteList = deleteDialog.GetSelection();

                 if (feedMapping.ConfirmDeletes && deleteList.Count > 0)
                 {
                     var result = deleteDialog.ShowDialog();
                     if (result == DialogResult.OK)
                     {
                         deleteList = deleteDialog.GetSelection();
                     }
                     else
                     {
                         deleteList.Clear();
                     }
                 }

                 if (deleteList.Count > 0)
                 {
                     // The progress total is the dialog's item count, not the number of items
                     // checked for deletion.
                     var itemCounter = deleteDialog.GetItemCount();
                     var itemCount2 = 0;
                     foreach (var deleteItem in deleteList)
                     {
                         try
                         {
                             var syncEntry = deleteItem.Object as SyncEntry;
                             // The server event is reread so its subject can appear in the
                             // progress text.
                             var cd = _calendarService.GetCalendar(syncEntry.GOOGLE_ENTRYID, syncEntry.GOOGLE_SOURCE);
                             var vEvent = cd != null ? cd.Events.FirstOrDefault() : null;

                             if (_abortSync)
                             {
                                 return false;
                             }

                             // An unchecked row loses its pairing, so the server event is kept and
                             // no longer tracked.
                             if (!deleteItem.Delete)
                             {
                                 if (syncEntry != null)
                                 {
                                     syncTable.RemoveEntry(syncEntry);
                                 }
                                 continue;
                             }

                             if (OnStatus != null)
                             {
                                 OnStatus("Deleting CalDav Event ...", vEvent.Summary, ++itemCount2, itemCounter);
                             }

                             //Delete on CalDav only ...
                             if (syncEntry != null)
                             {
                                 // Only the server copy is deleted here, and its pairing goes with
                                 // it.
                                 _calendarService.Delete(syncEntry.GOOGLE_SOURCE, syncEntry.GOOGLE_ENTRYID);
                                 syncTable.RemoveEntry(syncEntry);
                             }
                         }
                         catch (System.Exception eInner)
                         {
                             EventLogger.TraceError("Failure while deleting CalDav event. ", eInner);
                         }
                     }
                 }
             }
             #endregion
             return true;
         }
         #endregion

         #region Methods
         /// <summary>
         /// A VTIMEZONE is added once per TZID. An empty name adds nothing.
         /// </summary>
         private void addEventTimeZone(Calendar vCalendar, string timezoneName, int year)
         {
             if (string.IsNullOrWhiteSpace(timezoneName))
             {
                 return;
             }

             EventLogger.Trace("addEventTimeZone {0}", timezoneName);

             // GetVTimeZone builds the block with the rules for the given year, for example the
             // year of the appointment's start.
             var vTimezone = WebDavLib.Utils.TimeZoneUtil.GetVTimeZone(timezoneName, year);
             if (vTimezone != null && vTimezone.Any() && !vCalendar.TimeZones.Any(x => x.Any() && x[0].TZID == vTimezone[0].TZID))
             {
                 vCalendar.TimeZones.Add(vTimezone);
             }
         }

         /// <summary>
         /// Uploads the appointment's by-value attachments to the server event and removes the
         /// server attachments that Outlook no longer has. Each attachment is saved to a temp file
         /// and matched by name and size against the event's list. Unmatched ones are uploaded, and
         /// the temp file is deleted in every case.
         /// </summary>
         private void SyncAttachments(_AppointmentItem apptItem, Event vEvent)
         {
             var existingAttach = vEvent.Attachments;

             var nAttachment = 0;
             foreach (Attachment attachedFile in apptItem.Attachments)
             {
                 string fileName = null;
                 try
                 {
                     nAttachment++;
                     // Linked attachments are neither uploaded nor kept from removal on the
                     // server.
                     if (attachedFile.Type == OlAttachmentType.olByValue)
                     {
                         fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(attachedFile.FileName));
                         EventLogger.TraceError(string.Format("Saving attachment ... {0}", fileName));
                         attachedFile.SaveAsFile(fileName);
                         var fileLength = new FileInfo(fileName).Length;
                         // An existing attachment with the same name and size counts as unchanged.
                         // Attachments left in existingAttach at the end are removed from the
                         // server.
                         var m = existingAttach.FirstOrDefault(x => x.Filename == Path.GetFileName(fileName) && fileLength == x.Size);

                         EventLogger.TraceError(string.Format("File [{0}], Length [{1}]", fileName, fileLength));
                         // Empty files are never uploaded.
                         if (m != null || new FileInfo(fileName).Length == 0)
                         {
                             //All attachments that have not been removed will be removed at the end.
                             if (m != null)
                             {
                                 existingAttach.Remove(m);
                             }

                             continue;
                         }

                         _calendarService.UpsertAttachment(new Uri(_calendarService.EndpointUri),
                                                                              vEvent.UID, fileName, null,
                                                                              (written, length) =>
                                                                              {
                                                                                  // Progress is reported only at whole multiples of 10
                                                                                  // percent.
                                                                                  long progress = written*100/length;

                                                                                  if (OnStatus != null && (progress%10 == 0))
                                                                                  {
                                                                                      OnStatus(
                                                                                          string.Format(
                                                                                              "Uploading attachment ({0:##0}%) ...", progress),
                                                                                          fileName,
                                                                                          nAttachment,
                                                                                          apptItem.Attachments.Count);
                                                                                  }
                                                                              });
                     }
                 }
                 catch (System.Exception e)
                 {
                     throw e;
                 }
                 finally
                 {
                     if (fileName != null)
                     {
                         File.Delete(fileName);
                     }
                 }
             }

             foreach (var attachment in existingAttach)
             {
                 if (OnStatus != null)
                 {
                     OnStatus("Removing attachment ...", attachment.Filename, -1, -1);
                 }

                 // Removal uses the attachment's ManagedId under the event's UID.
                 _calendarService.RemoveAttachment(new Uri(_calendarService.EndpointUri), vEvent.UID, attachment.ManagedId);
             }
         }

         /// <summary>
         /// This returns the first server event that matches the recurring flag and subject
         /// (case-insensitive, trimmed) with the same start, and that is not yet paired. Otherwise
         /// it returns null.
         /// </summary>
         public Calendar FindServerEvent(string subject, bool recurring, DateTime startDate,
                                         CalendarFeedMapping feedMapping, SyncTable syncTable, string globalId)
         {
             // For each server element the calendar is fetched, and only its master event is
             // compared.
             foreach (var entry in _calendarService.GetEventElements(new Uri(_calendarService.EndpointUri)))
             {
                 var vCalendar = _calendarService.GetCalendar(entry);

                 if (vCalendar.Events != null && vCalendar.Events.Any())
                 {
                     var vEvent = vCalendar.Events.FirstOrDefault(x=>x.RecurrenceId==null);

                     #region Event matches subject and recurring flag, look for match.

                     if (vEvent != null && vEvent.Recurrences.Any() == recurring)
                     {
                         if (vEvent.Start != null && vEvent.Start.Date.HasValue)
                         {
                             if (vEvent.Summary == null)
                             {
                                 vEvent.Summary = "";
                             }
                             if (subject == null)
                             {
                                 subject = "";
                             }

                             if (string.Compare(vEvent.Summary.Trim(), subject.Trim(), true) == 0)
                             {
                                 // The start is first compared exactly in UTC.
                                 var dt = (vEvent.Start.Date.HasValue &&
                                           vEvent.Start.Date.Value.ToUniversalTime() == startDate.ToUniversalTime());
                                 if (!dt)
                                 {
                                         var t = _GetLocalEventDate(_outlookService.Instance, vEvent, vEvent.Start);
                                         // As a fallback, the start is compared with the local
                                         // date of the server start at midnight, which covers
                                         // all-day events.
                                         dt = (startDate.ToUniversalTime() == t.Date.ToUniversalTime());
                                 }

                                 if (dt)
                                 {
                                     // A server event already paired in this feed is never
                                     // adopted.
                                     var duplicateSyncEntry =
                                         syncTable.FindByGoogleID(feedMapping.FeedId, entry.Id);

                                     if (duplicateSyncEntry == null)
                                     {
                                         return vCalendar;
                                     }
                                 }
                             }
                         }
                     }
                     #endregion
                 }
             }
             return null;
         }

         /// <summary>
         /// Searches the folder for an unpaired appointment that matches a new server event, so
         /// that it can be adopted. Candidates come from a Restrict over a date window. Each one is
         /// checked for an existing pairing, then for the blank-subject shortcut, then for an equal
         /// start and subject. Any exception gives null, and the caller then creates a new
         /// appointment.
         /// </summary>
         private _AppointmentItem FindOutlookEvent(MAPIFolder folder, Event vEvent, EventElement eventEntry, CalendarFeedMapping feedMapping, SyncTable syncTable)
         {
             try
             {
                 var filter = "";
                 var startTime = _GetLocalEventDate(_outlookService.Instance, vEvent, vEvent.Start);

                 // All-day events search one day either side of the start. Timed events search the
                 // dates around the local start day.
                 if (vEvent.IsAllDay)
                 {
                     // For example, an all-day start on the 10th searches from the 9th to the 11th
                     // inclusive, with dates written in the current culture's "g" format.
                     filter = string.Format("[Start] >= '{0}' and [Start] <= '{1}'",
                                                startTime.AddDays(-1).ToString("g"), startTime.AddDays(1).ToString("g"));
                 }
                 else
                 {
                     // For example, a timed start on the 10th searches after the 9th at 00:00 and
                     // before the 11th at 00:00, with dates in the short date format.
                     filter = string.Format("[Start] > '{0}' and [Start] < '{1}'",
                                            startTime.ToLocalTime().Date.AddDays(-1).ToString("d"),
                                            startTime.ToLocalTime().Date.AddDays(1).ToString("d"));
                 }

                 EventLogger.Trace("Criteria: Folder [" + folder.FolderPath + "] Filter [" + filter + "]");
                 // Occurrences of recurring series are included in the search.
                 folder.Items.IncludeRecurrences = true;

                 var oItems = folder.Items.Restrict(filter);

                 if (oItems.Count == 0)
                 {
                     EventLogger.Trace("Match not found (no search results found).");
                     return null;
                 }

                 EventLogger.Trace("Tentative Matches: (" + oItems.Count + ")");
                 _AppointmentItem oEvent = null;

                 // Restrict results are 1-based.
                 for (var ndx = 1; ndx <= oItems.Count; ndx++)
                 {
                     oEvent = oItems[ndx] as _AppointmentItem;

                     // A pairing is looked up by the Outlook EntryID together with the calendar
                     // Id, the folder and the feed.
                     var syncEntry = syncTable.FindByOutlookGoogleID(oEvent.EntryID, eventEntry.CalendarId, folder.EntryID, feedMapping.FeedId);

                     // Appointments already paired with this calendar are never reused.
                     if (syncEntry != null)
                     {
                         oEvent = null;
                         continue;
                     }



                     // An item with a blank subject matches at once when the event's subject is
                     // also empty, or when its Transparency is "PRIVATE".
                     if (((vEvent.Transparency == "PRIVATE") &&
                          ((oEvent.Subject == null) || (oEvent.Subject.Trim() == ""))) ||
                         (((string.IsNullOrEmpty(oEvent.Subject)) &&
                           ((vEvent.Summary == null) || string.IsNullOrEmpty(vEvent.Summary)))))
                     {
                         break;
                     }


                     // GetApptStartUTC gives the candidate's start in UTC, which is compared with
                     // the event's local start converted to UTC.
                     var startDateTimeInCentralTimezone = _outlookService.GetApptStartUTC(oEvent);

                     if ((vEvent.IsAllDay && startTime.Date == oEvent.Start.Date) ||
                         ((startTime.ToUniversalTime() == startDateTimeInCentralTimezone)))
                     {
                         // Subjects are compared trimmed and upper-cased. Both being null also
                         // counts as a match.
                         if ((((oEvent.Subject != null) && (vEvent.Summary != null)) &&
                              ((oEvent.Subject.Trim().ToUpper() == vEvent.Summary.ToUpper().Trim()))) ||
                             ((oEvent.Subject == null && vEvent.Summary == null)))
                         {
                             break;
                         }
                     }
                     // A candidate that does not match is cleared, so after the loop oEvent holds
                     // a value only if a break kept it.
                     oEvent = null;
                 }

                 if (oEvent == null)
                 {
                     EventLogger.Trace("Match not found (no items matched).");
                     return null;
                 }

                 // A series can only match an Outlook master. A single event can match any item.
                 if (vEvent.Recurrences == null || !vEvent.Recurrences.Any() ||
                     oEvent.RecurrenceState == OlRecurrenceState.olApptNotRecurring ||
                     ((oEvent.RecurrenceState == OlRecurrenceState.olApptMaster &&
                       vEvent.Recurrences != null &&
                       vEvent.Recurrences.Any())))
                 {
                     EventLogger.Trace("Match found.");
                     return oEvent;
                 }

                 EventLogger.Trace("Match not found (does not match recurrence state).");
                 return null;
             }
             catch (Exception ex)
             {
                 EventLogger.TraceError("Failure searching for Outlook event", ex);
                 return null;
             }
         }
         #endregion
     }
}
