/*
 * Syncs one Outlook task folder, plus optional follow-up folders, with one Google calendar,
 * mirroring each task as an event whose summary carries the mapping's prefix. UpdateOutlookTasks
 * writes and saves each changed event into a task as it goes, while UpdateGoogleCalendar queues
 * inserts, updates and deletes and sends them in batches at the end. Both passes pair Outlook
 * entry IDs with Google event IDs in the SyncTable and treat pairings left unhandled as deletion
 * candidates. IsModified and IsCollision detect changes on each side, and WriteOutlookTask and
 * WriteGoogleEvent use matching formats so fields survive a round trip.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using torralia.core.utility;
using GoogleLib.Service;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Event = Google.Apis.Calendar.v3.Data.Event;
using HttpUtility = System.Web.HttpUtility;

namespace torralia.core
{
    /// <summary>
    /// The controller keeps only the Outlook and Google services and the abort flag between calls.
    /// The SyncTable and TaskFeedMapping arrive with each Update call, and the mapping object
    /// itself can be changed by a pass (AllowDeletes).
    /// </summary>
    public class TaskCalController : IController
    {
        /// <summary>
        /// Raised by AbortCurrentSync. The loops check it once per item, after a failed write and
        /// between deletes, and then return false. Each Update method clears it at its start, so
        /// only an abort raised during a pass has an effect.
        /// </summary>
        private bool _abortSync;
        private _Application _outlook;
        private CalendarService _calendarService;
        /// <summary>
        /// Subject of the item now being processed. It is passed to OnError so a handler can name
        /// the failing item, and it is also reachable through ActiveSubject.
        /// </summary>
        public String _activeSubject = "";
        public string ActiveSubject { get { return _activeSubject; } set { _activeSubject = value; } }
        /// <summary>
        /// OnError receives the exception and a ref cancel flag that starts as true; leaving it
        /// true ends the pass with false. OnStatus takes a message, a subject, a position and a
        /// total, with 0, 0 for phases that have no count. OnCollision takes both items and a ref
        /// ConflictResolve that starts as SkipOver.
        /// </summary>
        public event OnTaskErrorHandler OnError;
        public event OnStatusEventHandler OnStatus;
        public event OnTaskGenericCollisionHandler2 OnCollision;
        private OutlookService _outlookService;

        /// <summary>
        /// The OutlookService is built once here from the same Outlook application and handles all
        /// folder and task access for the lifetime of this controller.
        /// </summary>
        public TaskCalController(_Application outlook, CalendarService calendarService)
        {
            _outlook = outlook;
            _outlookService = new OutlookService(_outlook);
            _calendarService = calendarService;
            _abortSync = false;
        }

        /// <summary>
        /// Only raises the flag. A running loop notices it at its next check, so the write already
        /// in progress for the current item still finishes.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            _abortSync = true;
        }

        /// <summary>
        /// Sync Google -> Outlook
        /// </summary>
        public bool UpdateOutlookTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            EventLogger.Trace("UpdateOutlookTasks()");
            // When the install is not registered, AllowDeletes is switched off on the mapping
            // object itself, so the change also holds for any later use of that mapping.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            // Cleared here so that an abort raised during an earlier pass does not stop this one.
            _abortSync = false;
            // This is the mapping's main task folder. New tasks are always created here, while the
            // follow-up folders are only searched for existing matches.
            MAPIFolder targetFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (targetFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google tasks"));
            }

            // Starts as every sync entry of this feed. Each entry is struck off once its event is
            // handled or deliberately kept. Entries still left after the loop belong to events
            // that did not come back or were cancelled, and their tasks are offered for deletion
            // in Outlook.
            SyncEntryList deleteSyncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            if (OnStatus != null) OnStatus("Reading Google tasks ...", "...", 0, 0);
            // When a feed path is set, that calendar must still appear in the account's calendar
            // list; otherwise the pass stops before anything in Outlook is touched.
            if (!String.IsNullOrEmpty(feedMapping.GoogleFeedPath) && _calendarService.GetCalendarList(false).All(x => x.Id != feedMapping.GoogleFeedPath))
                throw new Exception("Unable to sync with Google calendar that has been removed/deleted. Please check your settings.");

            List<Event> entries = _calendarService.GetEvents(feedMapping.GoogleFeedPath);

            // index counts the processed events for progress reports. naggTimer is handed by ref
            // to Controller.NaggTime, which can end the loop early.
            int index = 0;
            int naggTimer = 0;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Google Calendar Path  = [{0}]", feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Task Path     = [{0}]", targetFolder.FolderPath);
            EventLogger.Trace("Sync Entries          = [{0}]", deleteSyncEntries.Count);
            EventLogger.Trace("Google Events         = [{0}]", entries.Count);
            EventLogger.Trace("Outlook Tasks         = [{0}]", targetFolder.Items.Count);
            EventLogger.Trace("=================================================================");

            IList<SyncEntry> eventsToDelete = new List<SyncEntry>();
            foreach (Event eventEntry in entries)
            {
                if (_abortSync)
                    return false;

                // Instances of recurring events are skipped; only events with no RecurringEventId
                // are mirrored as tasks.
                if (eventEntry.RecurringEventId != null)
                    continue;

                ActiveSubject = eventEntry.Summary;
                index++;

                // A true result breaks out of the loop, so the events after this one are neither
                // written nor struck from deleteSyncEntries.
                if (Controller.NaggTime(ref naggTimer))
                    break;

                if (OnStatus != null) OnStatus("Syncing Google event ...", ActiveSubject, index, entries.Count);

                TaskItemEx taskItem = null;

                // Looks up the existing pairing for this event within this feed. Null means the
                // event was never synced or its pairing was dropped.
                SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, eventEntry.Id);

                EventLogger.Trace("EVENT: [{0}] [{1}] [{2}] [{3}] [{4}] Recur: [{6}] NEW: [{5}]",
                    index, eventEntry.Id, eventEntry.UpdatedDateTimeOffset?.DateTime.ToString(), ActiveSubject,
                    _calendarService.GetDate(eventEntry.Start ?? eventEntry.OriginalStartTime), syncEntry == null,
                    eventEntry.RecurringEventId != null);

                // A new event without a summary is ignored and never paired.
                if (syncEntry == null && String.IsNullOrEmpty(eventEntry.Summary))
                    continue;

                // The event is unchanged since the last sync (same ETag, or same update time to
                // the second). The pairing is kept and no write happens.
                if (syncEntry != null && IsModified(syncEntry, eventEntry) == false)
                {
                    deleteSyncEntries.Remove(deleteSyncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                    continue;
                }

                // A cancelled event is not written to Outlook. Its entry stays in
                // deleteSyncEntries, so the linked Outlook task becomes a deletion candidate after
                // the loop.
                if (eventEntry.Status == "cancelled" && eventEntry.RecurringEventId == null)
                {
                    // canceled event on google, delete Outlook entry.
                    if (syncEntry != null)
                    {
                        eventsToDelete.Add(syncEntry);
                    }

                    continue;
                }

                // Load outlook appointment if it exists.
                if (syncEntry != null)
                {
                    // If the linked task cannot be read, the event is skipped but its entry is
                    // taken out of the deletion candidates, so a read failure never leads to a
                    // delete.
                    try
                    {
                        taskItem = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId,
                                                              feedMapping.OutlookStoreId,
                                                              syncEntry.OUTLOOK_ENTRYID,
                                                              feedMapping.FollowupFolderId);
                    }
                    catch (System.Exception e)
                    {
                        EventLogger.TraceError("Failure reading Outlook task.", e);
                        deleteSyncEntries.Remove(deleteSyncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                        continue;
                    }                    
                }

                // Skip event if visibility filtering enabled.
                if (!String.IsNullOrEmpty(eventEntry.Visibility) && (
                (feedMapping.SyncPrivateAppointments == false && _calendarService.IsPrivateConfidential(eventEntry)) ||
                (feedMapping.SyncPublicAppointments == false && _calendarService.IsPublic(eventEntry))))
                {
                    // The event is excluded by the visibility settings. A synced event loses its
                    // pairing in the table, so its Outlook task stays in place but is no longer
                    // linked. Events with no Visibility value are never filtered here.
                    if (syncEntry != null)
                    {
                        syncTable.RemoveEntry(syncEntry);
                        if (syncEntry != null)
                            deleteSyncEntries.Remove(
                                deleteSyncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                    }
                    if (syncEntry != null)
                        eventsToDelete.Add(syncEntry);
                    EventLogger.Trace("Skipping entry - Private/Confidential/Public Item.");
                    continue;
                }

                // No syncEntry so look for possible match
                if (taskItem == null && syncEntry == null)
                {
                    // Before a new task is created, an unpaired event is matched by subject and
                    // due date against the tasks already in the folder, so an existing task gets
                    // linked instead of duplicated.
                    taskItem = FindOutlookTask(targetFolder, eventEntry, feedMapping, syncTable);

                    // look in followup folder if multiple sources enabled
                    if (taskItem == null && feedMapping.FollowupFolderId != null)
                    {
                        // Follow-up folders are searched in list order, and the first match wins.
                        foreach (String followupId in feedMapping.FollowupFolderId)
                        {
                            MAPIFolder followupFolder = _outlookService.GetFolder(followupId, feedMapping.OutlookStoreId);
                            taskItem = FindOutlookTask(followupFolder, eventEntry, feedMapping, syncTable);
                            if (taskItem != null)
                                break;
                        }
                    }                    
                }
                
                // Handle collided items.
                if (taskItem != null && syncEntry != null && IsCollision(eventEntry, taskItem, syncEntry)) 
                {
                    // Both sides changed since the last sync. With OverwriteOlderEntries, unless
                    // the event's update time is strictly later than the task's modification time,
                    // the event is skipped and its pairing kept.
                    if (feedMapping.OverwriteOlderEntries)
                    {
                        if (IsGoogleEntryNewer(eventEntry, taskItem) == false)
                        {
                            deleteSyncEntries.Remove(deleteSyncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                            continue;
                        }
                    }
                    else
                    {
                        // Without overwrite, the OnCollision handler decides, and SkipOver applies
                        // if it leaves the value unchanged. Any result other than KeepOther or
                        // SkipOver falls through, and the event is written into the task.
                        var resolution = ConflictResolve.SkipOver;

                        OnCollision(taskItem, eventEntry, ref resolution);

                        if (resolution == ConflictResolve.KeepOther || resolution == ConflictResolve.SkipOver)
                        {
                            if (resolution == ConflictResolve.KeepOther && syncEntry != null)
                            {
                                // KeepOther records the event's current update time as synced, so
                                // the next Google to Outlook pass no longer sees this event as
                                // modified.
                                syncEntry.GOOGLE_LASTUPDATE = (eventEntry.UpdatedDateTimeOffset?.UtcDateTime).Value;
                                syncTable.Set(syncEntry, true);
                            }
                            if (syncEntry != null)
                            {
                                deleteSyncEntries.Remove(deleteSyncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                            }
                            continue;
                        }
                    }
                }
                                
                // Every step that writes to Outlook or to the table sits inside this try, so one
                // failing event goes to OnError instead of ending the pass at once.
                try
                {
                    bool isNew = false;
                    if (taskItem == null)
                    {
                        isNew = true;
                        // New tasks are always created in the main task folder, even when
                        // follow-up folders are part of the mapping.
                        taskItem = _outlookService.CreateOutlookTask(targetFolder);
                    }

                    // origDueDate holds the event's raw End date, read before WriteOutlookTask
                    // applies its all-day adjustment. It is only compared below, for recurring
                    // tasks.
                    DateTime? origDueDate = DateTime.MinValue;
                    if (taskItem != null)
                    {
                        origDueDate = _calendarService.GetDate(eventEntry.End).Value;
                    }

                    taskItem = WriteOutlookTask(eventEntry, targetFolder, taskItem, feedMapping, isNew);
                    // The sync entry below reads its EntryID and LastModificationTime from the
                    // task returned by the save, so those values reflect the saved state.
                    taskItem = _outlookService.SaveOutlookTask(taskItem, targetFolder);

                    if (syncEntry == null) syncEntry = new SyncEntry();
                    
                    syncEntry.GOOGLE_ENTRYID = eventEntry.Id;
                    // Events are addressed by ID and calendar path only, so the URI field is
                    // cleared.
                    syncEntry.GOOGLE_ENTRYURI = null;
                    syncEntry.OUTLOOK_ENTRYID = taskItem.EntryID;
                    // Stored in UTC because IsModified compares this value with
                    // LastModificationTime converted to UTC.
                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                    syncEntry.GOOGLE_LASTUPDATE = (eventEntry.UpdatedDateTimeOffset?.UtcDateTime).Value;
                    syncEntry.OUTLOOK_FOLDERID = targetFolder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;
                    syncEntry.EXTERNAL_SYNC_TAG = eventEntry.ETag;

                    // For a recurring task whose due date differs from the event's raw End, the
                    // stored Outlook time is moved back one hour. The entry then no longer matches
                    // the task's modification time to the second, so the next Outlook to Google
                    // pass treats the task as modified.
                    if (taskItem.IsRecurring == true)
                    {
                        if (origDueDate != null && origDueDate != DateTime.MinValue &&
                            origDueDate != taskItem.DueDate)
                        {
                            syncEntry.OUTLOOK_LASTUPDATE = syncEntry.OUTLOOK_LASTUPDATE.AddHours(-1);
                        }
                    }

                    // The new or updated pairing is stored at once, so a failure later in the pass
                    // does not lose it.
                    syncTable.Set(syncEntry, true);
                }
                catch (Exception ex)
                {
                    // An exception that happens during an abort ends the pass without calling
                    // OnError.
                    if (_abortSync)
                        return false;

                    // Unless an OnError handler sets cancelSync to false, any failure ends the
                    // whole pass with false. With no handler attached, the pass always stops.
                    bool cancelSync = true;
                    if (OnError != null)
                        OnError(ex, feedMapping, ActiveSubject, ref cancelSync);

                    if (cancelSync)
                        return false;
                }

                // remove event if this is an update and not a new save.
                if (syncEntry != null)
                {
                    // The event was handled, either written or failed with the error ignored, so
                    // its entry is no longer a deletion candidate.
                    deleteSyncEntries.Remove(deleteSyncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                }
            }

            // Completed tasks are moved after the event loop. In this direction the list of moved
            // entries returned by MoveCompletedOutlookTasks is not used.
            if (feedMapping.MoveCompletedTasksToFolder && !String.IsNullOrEmpty(feedMapping.MoveToFolderId))
            {
                MoveCompletedOutlookTasks(feedMapping, syncTable, targetFolder);
            }

            // process the sync list deletes.
            if (feedMapping.AllowDeletes && deleteSyncEntries.Count > 0 && _abortSync == false)
            {
                // Deletes run only when they are allowed, entries are left over and no abort was
                // requested. Each leftover entry whose task can still be read is listed in the
                // form. Entries whose task cannot be read are dropped from the table at once.
                frmDeleteItems deleteWindow = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Task, targetFolder.FullFolderPath);
                for (int i = 0; i < deleteSyncEntries.Count && deleteSyncEntries.Count > 0; i++)
                {
                    var sourceEntry = deleteSyncEntries[i];
                    EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", i, sourceEntry.ID, sourceEntry.OUTLOOK_ENTRYID);

                    TaskItemEx taskItem = null;
                    try
                    {
                        if (OnStatus != null) OnStatus("Reading Outlook task ...", null, i + 1, deleteSyncEntries.Count);
                        taskItem = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, sourceEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
                    }
                    catch (Exception e)
                    {
                        EventLogger.TraceError("Failure while reading Outlook task. ", e);
                    }

                    if (taskItem != null)
                    {
                        string dueDate = "NoDueDate ";
                        // Outlook marks an unset date with year 4501, so such tasks are labelled
                        // NoDueDate. The date shown is StartDate, not DueDate.
                        if (taskItem.StartDate.Year != 4501) dueDate = taskItem.StartDate.ToString("yyyy-MM-dd");
                        deleteWindow.AddSelection("[" + dueDate + "] " + taskItem.Subject, sourceEntry, false);
                    }
                    else
                    {
                        if (sourceEntry != null) syncTable.RemoveEntry(sourceEntry);
                    }
                }

                // Without ConfirmDeletes the form is never shown, and the selection as built is
                // used. With ConfirmDeletes, the user's choices are read after OK, and any other
                // dialog result clears the list, so nothing is deleted or unlinked.
                var deletes = deleteWindow.GetSelection();
                if (feedMapping.ConfirmDeletes && deletes.Count > 0)
                {
                    var desct = deleteWindow.ShowDialog();
                    if (desct == DialogResult.OK)
                    {
                        deletes = deleteWindow.GetSelection();
                    }
                    else
                    {
                        deletes.Clear();
                    }
                }

                if (deletes.Count > 0)
                {
                    // Entries the user did not mark for deletion are unlinked. The task stays in
                    // Outlook, but the table forgets the pairing, so the task is not offered
                    // again.
                    deletes.ForEach(x =>
                    {
                        if (!x.Delete)
                        {
                            syncTable.RemoveEntry(x.Object as SyncEntry);
                        }
                    });
                    deletes = deletes.Where(x => x.Delete).ToList();

                    int count = 0;
                    foreach (var deleteEntry in deletes)
                    {
                        try
                        {
                            var sourceEntry = deleteEntry.Object as SyncEntry;
                            // An abort stops the deleting between items; tasks already deleted
                            // stay deleted.
                            if (_abortSync)
                                break;

                            // The task is read again by ID because the form holds only the sync
                            // entry. If one task fails, the failure is logged, its entry stays in
                            // the table, and the loop moves on.
                            var taskItem = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, sourceEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
                            if (OnStatus != null) OnStatus("Deleting Outlook event ...", taskItem.Subject, ++count, deletes.Count);

                            _outlookService.DeleteOutlookTask(taskItem);
                            syncTable.RemoveEntry(sourceEntry);
                        }
                        catch (Exception e)
                        {
                            EventLogger.TraceError("Failure while deleting event. ", e);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Sync Outlook -> Google
        /// </summary>
        public bool UpdateGoogleCalendar(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            EventLogger.Trace("UpdateGoogleCalendar()");

            // As in the Google to Outlook direction, deletes are switched off on the mapping
            // itself when the install is not registered.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            _abortSync = false;

            if (OnStatus != null) OnStatus("Reading Outlook Tasks ...", null, 0, 0);
            MAPIFolder sourceFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

            if (sourceFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google tasks"));
            }

            if (!String.IsNullOrEmpty(feedMapping.GoogleFeedPath) && _calendarService.GetCalendarList(false).All(x => x.Id != feedMapping.GoogleFeedPath))
                throw new Exception("Unable to sync with Google calendar list that has been removed/deleted. Please check your settings.");

            // Holds the tasks from the main folder, sorted by StartDate, followed by the items
            // from the follow-up folders. The Google Events count logged below is this combined
            // task count.
            List<TaskItemEx> entries = _outlookService.GetTasks(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, "[StartDate]");
                
            entries.AddRange(_outlookService.GetFollowupItems(feedMapping.FollowupFolderId, feedMapping.OutlookStoreId));

            // Each entry still in this list after the task loop belongs to a task that was not
            // handled, and its Google event becomes a deletion candidate.
            SyncEntryList deleteSyncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Google Calendar Path = [{0}]", feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Task Path    = [{0}]", sourceFolder.FolderPath);
            EventLogger.Trace("Sync Entries         = [{0}]", deleteSyncEntries.Count);
            EventLogger.Trace("Google Events        = [{0}]", entries.Count);
            EventLogger.Trace("Outlook Tasks        = [{0}]", sourceFolder.Items.Count);
            EventLogger.Trace("=================================================================");

            int index = 0;
            int naggTimer = 0;
            // Writes are not sent inside the loop. New and changed events are queued here and sent
            // in batches afterwards, and pendingEntries holds the sync entries that wait for those
            // results.
            List<Event> insertEvents = new List<Event>();
            List<Event> updateEvents = new List<Event>();
            List<Event> deleteEvents = new List<Event>();
            List<SyncEntry> pendingEntries = new List<SyncEntry>();

            foreach (TaskItemEx taskItem in entries)
            {
                if (_abortSync)
                    return false;

                index++;

                if (Controller.NaggTime(ref naggTimer))
                    break;

                if (OnStatus != null) OnStatus("Syncing Outlook task ...", taskItem != null ? taskItem.Subject : "", index, entries.Count);
                
                ActiveSubject = taskItem.Subject;
                SyncEntry syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, taskItem.EntryID);
                EventLogger.Trace("TASK: [{0}] [{1}] [{2}] [{3}] [{4}] NEW: [{5}]", index, taskItem.EntryID, taskItem.DueDate, taskItem.LastModificationTime, taskItem.Subject, syncEntry == null);

                // The task is unchanged to the second since the stored time, so its entry is kept
                // and the task is skipped.
                if (syncEntry != null && IsModified(syncEntry, taskItem) == false)
                {
                    deleteSyncEntries.Remove(syncEntry);
                    continue;
                }

                // Date rules: in reminder mode, a task without a reminder needs a start or due
                // date. In due-date mode, a due date is required. With neither mode, a start or
                // due date is required. Year 4501 marks an unset date.
                if (feedMapping.SyncTasksByReminderDateTime && !taskItem.ReminderSet)
                {
                    if (taskItem.StartDate.Year == 4501 && taskItem.DueDate.Year == 4501)
                    {
                        EventLogger.Trace("Skipping event without due/start date or reminder.");
                        continue;
                    }
                }

                if (feedMapping.SyncTasksByDueDateOnly)
                {
                    if (taskItem.DueDate.Year == 4501)
                    {
                        EventLogger.Trace("Skipping event without due date.");
                        continue;
                    }
                }

                if (!feedMapping.SyncTasksByReminderDateTime && !feedMapping.SyncTasksByDueDateOnly)
                {
                    if (taskItem.StartDate.Year == 4501 && taskItem.DueDate.Year == 4501)
                    {
                        EventLogger.Trace("Skipping event without due/start date.");
                        continue;
                    }
                }

                // Skip entry if visibility filtering enabled.
                if ((feedMapping.SyncPrivateAppointments == false && _outlookService.IsPrivateConfidential(taskItem)) ||
                    (feedMapping.SyncPublicAppointments == false && _outlookService.IsPublic(taskItem)))
                {
                    // Private or public tasks excluded by the mapping are skipped without touching
                    // the Google event. Their entry is not struck off, so it stays a deletion
                    // candidate.
                    EventLogger.Trace("Skipping Entry - Private/Confidential/Public Item.");                    
                    continue;
                }

                // The linked event is fetched only for tasks that are already paired. It can still
                // be null when the event no longer exists in Google.
                Event googleEvent = syncEntry != null ? _calendarService.GetEvent(syncEntry.GOOGLE_ENTRYID, feedMapping.GoogleFeedPath, true) : null;

                // Priority filter: a Low or High setting maps to the matching Outlook importance,
                // and any other setting maps to Normal. A synced task that fails the filter queues
                // its Google event for deletion.
                if (feedMapping.OnlySyncSpecificOutlookTaskPriority)
                {
                    var filterPriority = OlImportance.olImportanceNormal;
                    if (feedMapping.SyncSpecificOutlookTaskPriority == TaskFeedMapping.TaskPriority.Low)
                        filterPriority = OlImportance.olImportanceLow;
                    else if (feedMapping.SyncSpecificOutlookTaskPriority == TaskFeedMapping.TaskPriority.High)
                        filterPriority = OlImportance.olImportanceHigh;

                    if (filterPriority != taskItem.Importance)
                    {
                        EventLogger.Trace("[Filter Rule] Item does not contain specified task importance level.");
                        if (syncEntry != null && googleEvent != null)
                            deleteEvents.Add(googleEvent);
                        continue;
                    }
                }
                
                // Tasks that carry any category are skipped when only uncategorized items are
                // synced. Their entry is not struck off, so a paired event can still be removed by
                // the leftover handling below.
                if (feedMapping.OnlySyncUncategorizedItems && !String.IsNullOrEmpty(taskItem.Categories))
                {
                    EventLogger.Trace("[Filter Rule] Item contains none categorized item.");
                    continue;
                }

                // FilterByCategory keeps only tasks with a listed category, and RestrictByCategory
                // drops tasks that have one. A dropped synced task queues its Google event for
                // deletion when that event could be fetched.
                if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
                {
                    bool filtered = _outlookService.ContainsFilteredCategory(taskItem.Categories, feedMapping.Categories);
                    if (filtered == false && feedMapping.FilterByCategory)
                    {
                        if (syncEntry != null && googleEvent != null) deleteEvents.Add(googleEvent);
                        EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                        continue;
                    }

                    if (filtered && feedMapping.RestrictByCategory)
                    {
                        if (syncEntry != null && googleEvent != null) deleteEvents.Add(googleEvent);
                        EventLogger.Trace("Skipping Entry - Excluded based on restricted filter.");
                        continue;
                    }
                }

                // When no event is linked, an existing Google event with the prefixed subject on
                // the task's date is looked for, so it is adopted instead of duplicated. The date
                // is the reminder date in reminder mode, otherwise the start date, and today when
                // that date is unset.
                if (googleEvent == null)
                {
                    var dateValue = (feedMapping.SyncTasksByReminderDateTime && taskItem.ReminderSet ? taskItem.ReminderTime : taskItem.StartDate).Date;
                    if (dateValue.Year == 4501) dateValue = DateTime.Now;

                    string subject = feedMapping.GoogleEventPrefix + " " + taskItem.Subject;
                    IList<Event> queryByPrefix = _calendarService.FindEvent(feedMapping.GoogleFeedPath, subject, dateValue, false, _outlookService.IsPrivateConfidential(taskItem));

                    // if no matches find then try by due date.
                    if (!queryByPrefix.Any() && feedMapping.SyncTasksByDueDateOnly)
                    {
                        // In due-date mode, a search that finds nothing on the first date is
                        // repeated on the due date.
                        queryByPrefix = _calendarService.FindEvent(feedMapping.GoogleFeedPath, subject, taskItem.DueDate.Date, false, _outlookService.IsPrivateConfidential(taskItem));
                    }

                    // Only an event that is not yet paired in this feed and not already claimed by
                    // an earlier task of this pass can be adopted, so two identical tasks never
                    // share one event.
                    googleEvent = queryByPrefix.FirstOrDefault(x =>
                        syncTable.FindByGoogleID(feedMapping.FeedId, x.Id) == null && pendingEntries.All(y => y.GOOGLE_ENTRYID != x.Id)
                    );
                }

                // A completed task with no pairing and no matching event is moved to the completed
                // folder instead of being sent to Google.
                if (syncEntry == null && googleEvent == null && taskItem.Complete && feedMapping.MoveCompletedTasksToFolder)
                {
                    EventLogger.Trace("Skipping Entry - Moving item to completed folder.");

                    _outlookService.MoveToFolder(taskItem.EntryID, null, feedMapping.MoveToFolderId, feedMapping.MoveToFolderStoreId);
                    continue;
                }

                // Handle collided items.
                if (syncEntry != null && IsCollision(googleEvent, taskItem, syncEntry))
                {
                    // Collision with OverwriteOlderEntries: the task is written only if its
                    // modification time is strictly later than the event's update time. Otherwise
                    // the pairing is kept and the task is skipped.
                    if (feedMapping.OverwriteOlderEntries)
                    {
                        if (IsOutlookEntryNewer(googleEvent, taskItem) == false)
                        {
                            deleteSyncEntries.Remove(syncEntry);
                            continue;
                        }
                    }
                    else
                    {
                        // The OnCollision handler picks the winner. KeepOther records the task's
                        // modification time as synced, so the task is not seen as modified on the
                        // next pass.
                        var resolution = ConflictResolve.SkipOver;
                        OnCollision(taskItem, googleEvent, ref resolution);
                        if (resolution == ConflictResolve.KeepOther || resolution == ConflictResolve.SkipOver)
                        {
                            if (resolution == ConflictResolve.KeepOther && syncEntry != null)
                            {
                                syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                                syncTable.Set(syncEntry, true);
                            }

                            if (syncEntry != null)
                            {
                                deleteSyncEntries.Remove(syncEntry);
                            }
                            continue;
                        }
                    }
                }

                try
                {
                    // WriteGoogleEvent fills the adopted or fetched event, or creates a new one.
                    // An empty Id marks a new event, which goes to the insert batch; any other
                    // event goes to the update batch.
                    googleEvent = WriteGoogleEvent(googleEvent, taskItem, feedMapping);
                    googleEvent.ETag = null; // Reset the eTag

                    if (String.IsNullOrEmpty(googleEvent.Id))
                    {
                        insertEvents.Add(googleEvent);
                    }
                    else
                    {
                        updateEvents.Add(googleEvent);
                    }

                    if (syncEntry == null) syncEntry = new SyncEntry();

                    // A new event has no Id yet, so the hash code of the event object is stored as
                    // its key. The insert results below find the entry by that hash and replace it
                    // with the Id Google assigns.
                    syncEntry.GOOGLE_ENTRYID = String.IsNullOrEmpty(googleEvent.Id)
                        ? googleEvent.GetHashCode().ToString()
                        : googleEvent.Id;
                    syncEntry.OUTLOOK_ENTRYID = taskItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                    syncEntry.OUTLOOK_FOLDERID = sourceFolder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;
                    // The ETag was cleared above, so this value stays null until a batch result
                    // supplies the new tag.
                    syncEntry.EXTERNAL_SYNC_TAG = googleEvent.ETag;
                    
                    // Set is called for this entry only once a batch result below is matched to
                    // it.
                    pendingEntries.Add(syncEntry);
                }
                catch (Exception ex)
                {
                    if (_abortSync)
                        return false;

                    bool cancelSync = true;
                    if (OnError != null)
                        OnError(ex, feedMapping, ActiveSubject, ref cancelSync);

                    if (cancelSync)
                        return false;
                }

                // Handled tasks, including those whose write failed with the error ignored, are no
                // longer deletion candidates.
                if (syncEntry != null)
                {
                    deleteSyncEntries.Remove(syncEntry);
                }
            }

            // remove event eventFeedEntry(s) for deleted appointments.
            if (deleteSyncEntries.Any())
            {
                // For each leftover entry, its event is fetched. An existing event is queued for
                // deletion when deletes are allowed. Otherwise only the pairing is dropped, and
                // this also covers events that are already gone from Google.
                deleteSyncEntries.ForEach(x =>
                {
                    Event filter = _calendarService.GetEvent(x.GOOGLE_ENTRYID, feedMapping.GoogleFeedPath, true);
                    if (filter != null && feedMapping.AllowDeletes)
                    {
                        deleteEvents.Add(filter);
                    }
                    else
                    {
                        syncTable.RemoveEntry(x);
                    }
                });
            }

            #region Write Google

            // Updates are sent first, as one batch. Each Ok result is matched to its pending entry
            // by Ref or by event Id. That entry then gets the event's update time and new ETag and
            // is stored. Results with any other status leave their entries unsaved.
            if (updateEvents.Any())
            {
                if (OnStatus != null) OnStatus("Updating Google events ...", null, 0, 0);
                List<SyncResult<Event>> results = _calendarService.UpdateEvent(updateEvents, feedMapping.GoogleFeedPath);
                foreach (var result in results)
                {
                    EventLogger.Trace("Update Result: [{0}] [{1}] [{2}] [{3}]", result.Index, result.Status, result.Message, result.Error != null ? result.Error.Code : -1);
                    if (result.Status == QueryStatus.Ok)
                    {
                        EventLogger.Trace("Update Result: Ref {0} ID {1}", result.Ref, result.Item.Id);

                        var findSource = pendingEntries.FirstOrDefault(x => x.GOOGLE_ENTRYID == result.Ref || x.GOOGLE_ENTRYID == result.Item.Id);
                        if (findSource == null)
                        {
                            // An Ok result that matches no pending entry is reported in an error
                            // window and skipped.
                            frmError.Show("Failed to match sync item with sync eventEntry.", -1);
                            continue;
                        }

                        if (findSource != null)
                        {
                            findSource.GOOGLE_ENTRYID = result.Item.Id;
                            findSource.GOOGLE_LASTUPDATE = (result.Item.UpdatedDateTimeOffset?.UtcDateTime).Value;
                            findSource.EXTERNAL_SYNC_TAG = result.Item.ETag;
                            syncTable.Set(findSource, true);
                        }
                    }
                }
            }

            if (insertEvents.Any())
            {
                if (OnStatus != null) OnStatus("Inserting Google events ...", null, 0, 0);
                // Inserts are sent as one batch. Results are matched by position: results[i] is
                // read as the answer for insertEvents[i], whose hash code was stored as the
                // entry's key.
                List<SyncResult<Event>> results = _calendarService.InsertEvent(insertEvents, feedMapping.GoogleFeedPath);

                for (int i = 0; i < results.Count; i++)
                {
                    var result = results[i];
                    EventLogger.Trace("Insert Result: [{0}] [{1}] [{2}] [{3}]", result.Index, result.Status, result.Message, result.Error != null ? result.Error.Code : -1);
                    // For inserts, both Ok and Created count as success.
                    if (result.Status == QueryStatus.Ok || result.Status == QueryStatus.Created)
                    {
                        EventLogger.Trace("Update Result: Ref {0} ID {1}", result.Ref, result.Item.Id);
                        var findSource = pendingEntries.FirstOrDefault(x => x.GOOGLE_ENTRYID == (insertEvents[i].GetHashCode().ToString()));
                        if (findSource == null)
                        {
                            frmError.Show("Failed to match sync item with sync eventEntry.", -1);
                            continue;
                        }

                        if (findSource != null )
                        {
                            findSource.GOOGLE_ENTRYID = result.Item.Id;
                            findSource.GOOGLE_LASTUPDATE = (result.Item.UpdatedDateTimeOffset?.UtcDateTime).Value;
                            findSource.EXTERNAL_SYNC_TAG = result.Item.ETag;
                            syncTable.Set(findSource, true);
                        }
                    }
                }
            }

            // Delete confirmation: each queued event that is not already cancelled is listed in
            // the form with start, subject, type and organizer columns.
            if (deleteEvents.Any() && feedMapping.AllowDeletes)
            {
                frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Google,
                    frmDeleteItems.DeleteItemType.Event, "(" + feedMapping.Username + ") " + feedMapping.GoogleFeedName);
                // index is reused here as the progress counter for the preparation step.
                index = 0;
                deleteEvents.ForEach(x =>
                {
                    if (OnStatus != null)
                        OnStatus("Preparing Google event changes (deletes) ...", null, ++index, deleteEvents.Count);

                    if (x.Status != "cancelled")
                    {
                        // An event paired by more than one sync entry is not deleted. Only this
                        // feed's pairing is dropped, and the event stays for the other entries.
                        if (syncTable.GetSyncEntrysByGoogleId(x.Id).Count > 1)
                        {
                            var sharedEntry = syncTable.FindByGoogleID(feedMapping.FeedId, x.Id);
                            if (sharedEntry != null)
                                syncTable.RemoveEntry(sharedEntry);
                            return;
                        }

                        var dateValue = _calendarService.GetDate(x.Start);
                        // Instances of recurring events are labelled Occurrence; all other events
                        // are labelled Event.
                        string type = x.RecurringEventId != null ? "[Occurrence]" : "[Event]";

                        List<ColumnHeader>
                            columns = new List<ColumnHeader>();
                        columns.AddRange(new[]
                        {
                        new ColumnHeader {Text = "Start", Width = 135},
                        new ColumnHeader {Text = "Subject", Width = 250},
                        new ColumnHeader {Text = "Type", Width = 100},
                        new ColumnHeader {Text = "Organizer", Width = 150}
                });

                        // The start is shown as the date plus the short time. When the event has
                        // no organizer email, the mapping's username is shown instead.
                        List<string> data = new List<string>();
                        data.AddRange(
                            new[]
                    {
                                        dateValue.Value.ToString("yyyy-MM-dd") + " " + dateValue.Value.ToString("t"),
                                        x.Summary,
                                        type,
                                        x.Organizer != null && !String.IsNullOrEmpty(x.Organizer.Email) ? x.Organizer.Email : feedMapping.Username
                                    });

                        frmDelItems.AddSelection(x, false, columns, data);
                    }
                });

                // The confirmation rule matches the Outlook direction: without ConfirmDeletes the
                // built selection is used as it is, and a cancelled dialog clears it.
                var deletes = frmDelItems.GetSelection();
                if (feedMapping.ConfirmDeletes && deletes.Count > 0)
                {
                    var desct = frmDelItems.ShowDialog();
                    if (desct == DialogResult.OK)
                    {
                        deletes = frmDelItems.GetSelection();
                    }
                    else
                    {
                        deletes.Clear();
                    }
                }

                if (deletes.Any())
                {
                    // deleteEvents is rebuilt from the selection. Unmarked events lose their
                    // pairing but stay in Google, and marked events are sent to DeleteEvent in one
                    // batch.
                    deleteEvents.Clear();
                    deletes.ForEach(x =>
                    {
                        if (!x.Delete)
                        {
                            syncTable.RemoveEntryByGoogleId(feedMapping.FeedId, (x.Object as Event).Id);
                        }
                        else
                        {
                            deleteEvents.Add(x.Object as Event);
                        }
                    });

                    if (OnStatus != null)
                        OnStatus("Deleting Google events ...", null, 0, 0);
                            
                    List<SyncResult<Event>>
                        results = _calendarService.DeleteEvent(deleteEvents, feedMapping.GoogleFeedPath);
                    foreach (var result in results)
                    {
                        EventLogger.Trace("Insert Result: [{0}] [{1}] [{2}] [{3}] [{3}]", result.Index, result.Status, result.Message, result.Error != null ? result.Error.Code : -1, result.Error != null ? result.Error.Message : null);
                        // A delete that succeeded, or that found the event already NotFound or
                        // Gone, removes the pairing matched by event Id, calendar path and Outlook
                        // folder. Other failures keep the pairing in the table.
                        if (result.Error == null || result.Status == QueryStatus.NotFound || result.Status == QueryStatus.Gone)
                        {
                            var findSource =
                                syncTable.FindByGoogleID(feedMapping.FeedId, result.Item.Id,
                                    feedMapping.GoogleFeedPath,
                                    feedMapping.OutlookFolderId);
                            if (findSource != null)
                            {
                                syncTable.RemoveEntry(findSource);
                            }
                        }
                    }
                }
            }

            // Completed tasks are moved only after all Google writes and deletes are done.
            if (feedMapping.MoveCompletedTasksToFolder && !String.IsNullOrEmpty(feedMapping.MoveToFolderId))
            {
                var results = MoveCompletedOutlookTasks(feedMapping, syncTable, sourceFolder);
                results.ToList().ForEach((x) => deleteSyncEntries.Add(x));
            }

            #endregion

            return true;
        }

        #region Methods

        /// <summary>
        /// Copies one Google event into an Outlook task: categories, importance, subject, dates,
        /// reminder, the property block in the description, body and sensitivity. It does not save
        /// the task; UpdateOutlookTasks saves the returned item.
        /// </summary>
        private TaskItemEx WriteOutlookTask(Event eventEntry, MAPIFolder folder, TaskItemEx taskItem, TaskFeedMapping feedMapping, bool newEntry)
        {
            EventLogger.Trace("WriteOutlookTask()");

            // Categories are merged when a new item should get them, or when FilterByCategory is
            // on without RestrictByCategory, and in either case only if one of the Assign flags is
            // set. Existing task categories are kept, and each missing mapping category is
            // appended with the culture's list separator, so "A" plus mapping A and B gives "A,B"
            // under en-US.
            if ((feedMapping.AssignCategoresToNewItems && newEntry || (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory)))
            {
                if (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores)
                {
                    if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                    {
                        StringCollection catList = ParseUtil.SplitString(taskItem.Categories);
                        for (int i = 0; i < feedMapping.Categories.Length; i++)
                        {
                            if (ParseUtil.Contains(catList, feedMapping.Categories[i]) == false)
                            {
                                catList.Add(feedMapping.Categories[i]);
                            }
                        }

                        string cat = null;
                        foreach (string j in catList)
                        {
                            if (cat != null)
                                cat += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                            cat += j;
                        }

                        taskItem.Categories = cat;
                    }
                }
            }
            
            // The event's Location carries the importance that WriteGoogleEvent writes: High, Low
            // or Normal, compared ignoring case and surrounding spaces. A match also removes any
            // Importance line from eventEntry.Description, which is copied into desc only further
            // down.
            if (!String.IsNullOrEmpty(eventEntry.Location))
            {
                string priority = eventEntry.Location;
                if (!String.IsNullOrEmpty(priority))
                {
                    priority = priority.Trim();
                    if (String.Compare(priority, "high", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Importance = OlImportance.olImportanceHigh;
                        eventEntry.Description = ParseUtil.RemoveEntry(eventEntry.Description, "Importance:");
                    }
                    else if (String.Compare(priority, "low", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Importance = OlImportance.olImportanceLow;
                        eventEntry.Description = ParseUtil.RemoveEntry(eventEntry.Description, "Importance:");
                    }
                    else if (String.Compare(priority, "normal", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Importance = OlImportance.olImportanceNormal;
                        eventEntry.Description = ParseUtil.RemoveEntry(eventEntry.Description, "Importance:");
                    }
                }
            }
            
            // The mapping prefix and the space after it are stripped, and a summary without the
            // prefix is used as it is. With the prefix "Task", "Task Call back" becomes "Call
            // back".
            taskItem.Subject = eventEntry.Summary != null && eventEntry.Summary.StartsWith(feedMapping.GoogleEventPrefix) ? eventEntry.Summary.Substring(feedMapping.GoogleEventPrefix.Length).Trim() : eventEntry.Summary;
            taskItem.StartDate = _calendarService.GetDate(eventEntry.Start).Value.Date;
            taskItem.DueDate = _calendarService.GetDate(eventEntry.End).Value.Date;

            // all day events should substract 1 day since they are added +1.
            if (eventEntry.End.Date != null)
            {
                // Google's all-day End is the day after the last day. Example: Start on the 10th
                // and End on the 12th gives days = 2, so DueDate becomes the 11th. A one-day event
                // ending on the 11th gives DueDate = StartDate.
                var days = taskItem.DueDate - taskItem.StartDate;
                taskItem.DueDate = taskItem.StartDate.AddDays(days.Days -1).Date;
            }
            
            // In reminder mode only timed events become reminders, and only when their start is
            // still in the future. A start in the past leaves the task's reminder as it was.
            if (feedMapping.SyncTasksByReminderDateTime && eventEntry.Start.Date == null)
            {
                if (_calendarService.GetDate(eventEntry.Start).Value > DateTime.Now)
                {
                    taskItem.ReminderTime = _calendarService.GetDate(eventEntry.Start).Value;
                    taskItem.ReminderSet = true;
                }
            }

            var desc = eventEntry.Description;
            // The property block is parsed and stripped only with SyncTaskPropInDesc. Otherwise
            // the whole description becomes the body.
            if (feedMapping.SyncTaskPropInDesc && !String.IsNullOrEmpty(desc))
            {
                // The patterns need a carriage return after the value, which matches the "\r\n"
                // lines WriteGoogleEvent writes. Complete is instead matched after a line feed, so
                // that PercentComplete is not taken for it.
                if (ParseUtil.ContainsStringPart(desc, @"Priority:(.*)\r"))
                {
                    taskItem.SchedulePlusPriority = ParseUtil.GetStringPart(desc, @"Priority:(.*)\r", 1);
                }

                if (ParseUtil.ContainsStringPart(desc, @"(\n)Complete: *([A-Z][a-z]*)"))
                {
                    string complete = ParseUtil.GetStringPart(desc, @"(\n)Complete: *([A-Z][a-z]*)", 2);
                    // WriteGoogleEvent writes True or False through bool.ToString, and
                    // Convert.ToBoolean reads that value back.
                    taskItem.Complete = Convert.ToBoolean(complete);
                }

                if (ParseUtil.ContainsStringPart(desc, @"Importance:(.*)\r"))
                {
                    string self = ParseUtil.GetStringPart(desc, @"Importance:(.*)\r", 1);
                    if (String.Compare(self, "high", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Importance = OlImportance.olImportanceHigh;
                    }
                    else if (String.Compare(self, "low", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Importance = OlImportance.olImportanceLow;
                    }
                    else if (String.Compare(self, "normal", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Importance = OlImportance.olImportanceNormal;
                    }
                }

                if (ParseUtil.ContainsStringPart(desc, @"PercentComplete:(.*)\r"))
                {
                    // Convert.ToInt16 throws on text that is not a whole number. The exception
                    // reaches the caller's try block and from there OnError.
                    taskItem.PercentComplete = Convert.ToInt16(ParseUtil.GetStringPart(desc, @"PercentComplete:(.*)\r", 1));
                }

                if (ParseUtil.ContainsStringPart(desc, @"ActualWork:(.*)\r"))
                {
                    taskItem.ActualWork = Convert.ToInt16(ParseUtil.GetStringPart(desc, @"ActualWork:(.*)\r", 1));
                }

                if (ParseUtil.ContainsStringPart(desc, @"TotalWork:(.*)\r"))
                {
                    taskItem.TotalWork = Convert.ToInt16(ParseUtil.GetStringPart(desc, @"TotalWork:(.*)\r", 1));
                }

                if (ParseUtil.ContainsStringPart(desc, @"Status:(.*)\r"))
                {
                    string pos = ParseUtil.GetStringPart(desc, @"Status:(.*)\r", 1);
                    // Any status that begins with complete counts as complete. Unknown values
                    // leave Status unchanged.
                    if (pos.StartsWith("complete", true, null))
                    {
                        taskItem.Status = OlTaskStatus.olTaskComplete;
                    }
                    else if (String.Compare(pos, "deferred", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Status = OlTaskStatus.olTaskDeferred;
                    }
                    else if (String.Compare(pos, "inprogress", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Status = OlTaskStatus.olTaskInProgress;
                    }
                    else if (String.Compare(pos, "notstarted", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Status = OlTaskStatus.olTaskNotStarted;
                    }
                    else if (String.Compare(pos, "waiting", StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        taskItem.Status = OlTaskStatus.olTaskWaiting;
                    }
                }

                if (ParseUtil.ContainsStringPart(desc, @"Companies:(.*)\r"))
                {
                    taskItem.Companies = ParseUtil.GetStringPart(desc, @"Companies:(.*)\r", 1);
                }

                if (ParseUtil.ContainsStringPart(desc, @"Mileage:(.*)\r"))
                {
                    taskItem.Mileage = ParseUtil.GetStringPart(desc, @"Mileage:(.*)\r", 1);
                }

                if (ParseUtil.ContainsStringPart(desc, @"BillingInformation:(.*)\r"))
                {
                    taskItem.BillingInformation = ParseUtil.GetStringPart(desc, @"BillingInformation:(.*)\r", 1);
                }

                if (ParseUtil.ContainsStringPart(desc, @"DateCompleted:(.*)\r"))
                {
                    // A DateCompleted value that cannot be parsed is ignored.
                    string date = ParseUtil.GetStringPart(desc, @"DateCompleted:(.*)\r", 1);
                    DateTime val;
                    if (DateTime.TryParse(date, out val))
                    {
                        taskItem.DateCompleted = val.Date;
                    }
                }

                // Every property line is removed after parsing, whether or not it was present, so
                // only the free text reaches the task body.
                desc = ParseUtil.RemoveEntry(desc, "DateCompleted:");
                desc = ParseUtil.RemoveEntry(desc, "Priority:");
                desc = ParseUtil.RemoveEntry(desc, "Complete:");
                desc = ParseUtil.RemoveEntry(desc, "Importance:");
                desc = ParseUtil.RemoveEntry(desc, "Status:");
                desc = ParseUtil.RemoveEntry(desc, "PercentComplete:");
                desc = ParseUtil.RemoveEntry(desc, "ActualWork:");
                desc = ParseUtil.RemoveEntry(desc, "TotalWork:");
                desc = ParseUtil.RemoveEntry(desc, "Companies:");
                desc = ParseUtil.RemoveEntry(desc, "Mileage:");
                desc = ParseUtil.RemoveEntry(desc, "BillingInformation:");
            }

            // Reverses the HTML encoding that WriteGoogleEvent applies to the body.
            taskItem.Body = HttpUtility.HtmlDecode(desc);

            // For new tasks the mapping's default priority is applied last, so it replaces any
            // importance taken from Location or from the description.
            if (newEntry)
            {
                if (feedMapping.DefaultOutlookTaskPriority == TaskFeedMapping.TaskPriority.High)
                {
                    taskItem.Importance = OlImportance.olImportanceHigh;
                }
                else if (feedMapping.DefaultOutlookTaskPriority == TaskFeedMapping.TaskPriority.Low)
                {
                    taskItem.Importance = OlImportance.olImportanceLow;
                }
                else if (feedMapping.DefaultOutlookTaskPriority == TaskFeedMapping.TaskPriority.Normal)
                {
                    taskItem.Importance = OlImportance.olImportanceNormal;
                }
            }

            // Google visibility maps to Outlook sensitivity, with public paired to olPersonal, the
            // inverse of WriteGoogleEvent. A failure to set it is only logged.
            try
            {
                if (eventEntry.Visibility == "private")
                    taskItem.Sensitivity = OlSensitivity.olPrivate;
                else if (eventEntry.Visibility == "confidential")
                    taskItem.Sensitivity = OlSensitivity.olConfidential;
                else if (eventEntry.Visibility == "public")
                    taskItem.Sensitivity = OlSensitivity.olPersonal;
                else
                    taskItem.Sensitivity = OlSensitivity.olNormal;
            }
            catch (System.Exception e)
            {
                EventLogger.TraceError("Error setting googleEvent visibility/sensitivity. ", e);
            }

            return taskItem;
        }

        /// <summary>
        /// Copies one Outlook task into a Google event and creates the event when none is passed
        /// in. It only fills the object; UpdateGoogleCalendar sends it in a batch.
        /// </summary>
        private Event WriteGoogleEvent(Event googleEvent, TaskItemEx taskItem, TaskFeedMapping feedMapping)
        {
            EventLogger.Trace("WriteGoogleEvent()");
            bool isNew = false;
            
            if (googleEvent == null)
            {
                googleEvent = new Event();
                isNew = true;
            }
                
            // Prefix and subject are joined by one space, which WriteOutlookTask and
            // FindOutlookTask strip again. An empty prefix still leaves a leading space.
            googleEvent.Summary = feedMapping.GoogleEventPrefix + " " + taskItem.Subject;

            // Start and End are replaced on every call, so any earlier timed or all-day values are
            // dropped.
            googleEvent.Start = new global::Google.Apis.Calendar.v3.Data.EventDateTime();
            googleEvent.End = new global::Google.Apis.Calendar.v3.Data.EventDateTime();

            // Reminder mode produces a timed event of zero length at the reminder time. The other
            // modes produce all-day events whose exclusive End is one day after the due date.
            if (taskItem.ReminderSet && feedMapping.SyncTasksByReminderDateTime)
            {
                googleEvent.Start.DateTimeDateTimeOffset = new DateTimeOffset(taskItem.ReminderTime);
                googleEvent.End.DateTimeDateTimeOffset = new DateTimeOffset(taskItem.ReminderTime);
            }
            else if (feedMapping.SyncTasksByDueDateOnly)
            {
                // An undated task never gets here: the Outlook to Google pass skips it.
                googleEvent.Start.Date = taskItem.DueDate.ToString("yyyy-MM-dd");
                // Example: a due date on the 11th gives a Start on the 11th and an End.Date on the
                // 12th, a one-day event. WriteOutlookTask turns that back into a due date on the
                // 11th.
                googleEvent.End.Date = taskItem.DueDate.AddDays(1).ToString("yyyy-MM-dd");
            }
            else
            {
                googleEvent.Start.Date = taskItem.StartDate.ToString("yyyy-MM-dd");
                googleEvent.End.Date = taskItem.DueDate.AddDays(1).ToString("yyyy-MM-dd");
            }

            if (feedMapping.SyncOutlookDueDateWithGoogleEndDate)
            {
                // With a due date set, End.Date is always the day after it, also in reminder mode,
                // where End already holds the reminder time.
                if (taskItem.DueDate.Year != 4501)
                {
                    googleEvent.End.Date = taskItem.DueDate.AddDays(1).ToString("yyyy-MM-dd");
                }
            }

            string body = "";
            // Importance always goes into Location as High, Low or Normal, and WriteOutlookTask
            // reads it back from there.
            googleEvent.Location = "";

            if (taskItem.Importance == OlImportance.olImportanceHigh)
                googleEvent.Location = "High";
            else if (taskItem.Importance == OlImportance.olImportanceLow)
                googleEvent.Location = "Low";
            else
                googleEvent.Location = "Normal";

            // The property block has one "Name: value" line per property, each ended by a carriage
            // return and line feed, which is what WriteOutlookTask's patterns expect. Optional
            // properties are written only when set, and a blank line separates the block from the
            // body.
            if (feedMapping.SyncTaskPropInDesc)
            {
                string status = "NotStarted";
                if (taskItem.Status == OlTaskStatus.olTaskComplete)
                    status = "Complete";
                else if (taskItem.Status == OlTaskStatus.olTaskDeferred)
                    status = "Deferred";
                else if (taskItem.Status == OlTaskStatus.olTaskInProgress)
                    status = "InProgress";
                else if (taskItem.Status == OlTaskStatus.olTaskNotStarted)
                    status = "NotStarted";
                else if (taskItem.Status == OlTaskStatus.olTaskWaiting)
                    status = "Waiting";
                body += "Status: " + status + "\r\n";

                string priority = "Normal";
                if (taskItem.Importance == OlImportance.olImportanceHigh)
                    priority = "High";
                else if (taskItem.Importance == OlImportance.olImportanceLow)
                    priority = "Low";
                body += "Importance: " + priority + "\r\n";

                body += "PercentComplete: " + taskItem.PercentComplete.ToString() + "\r\n";
                if (!String.IsNullOrEmpty(taskItem.SchedulePlusPriority))
                {
                    body += "Priority: " + taskItem.SchedulePlusPriority + "\r\n";
                }

                // DateCompleted is written only when it is set, since year 4501 marks an unset
                // date in Outlook.
                if (taskItem.DateCompleted.Year != 4501)
                    body += "DateCompleted: " + taskItem.DateCompleted.ToString() + "\r\n";
                body += "ActualWork: " + taskItem.ActualWork.ToString() + "\r\n";
                body += "TotalWork: " + taskItem.TotalWork.ToString() + "\r\n";
                body += "Complete: " + taskItem.Complete.ToString() + "\r\n";

                if (!String.IsNullOrEmpty(taskItem.Companies))
                {
                    body += "Companies: " + taskItem.Companies + "\r\n";
                }

                if (!String.IsNullOrEmpty(taskItem.Mileage))
                {
                    body += "Mileage: " + taskItem.Mileage + "\r\n";
                }

                if (!String.IsNullOrEmpty(taskItem.BillingInformation))
                {
                    body += "BillingInformation: " + taskItem.BillingInformation + "\r\n";
                }

                if (body.Length > 0)
                {
                    body += "\r\n\r\n";
                }
            }

            // The task body is HTML-encoded after the property block; WriteOutlookTask decodes it.
            body += HttpUtility.HtmlEncode(ParseUtil.StripSpecialChars(taskItem.Body));

            googleEvent.Description = body;

            // Sensitivity becomes visibility. olPersonal is sent as public, and anything not
            // private, confidential or personal is sent as default.
            if (taskItem.Sensitivity == OlSensitivity.olPrivate)
                googleEvent.Visibility = "private";
            else if (taskItem.Sensitivity == OlSensitivity.olConfidential)
                googleEvent.Visibility = "confidential";
            else if (taskItem.Sensitivity == OlSensitivity.olPersonal)
                googleEvent.Visibility = "public";
            else
                googleEvent.Visibility = "default";

            // Reminders are touched only when SyncReminders is on. A task without a reminder
            // clears the event's reminders and sets UseDefault to false.
            if (feedMapping.SyncReminders)
            {
                if (taskItem.ReminderSet)
                {
                    if (googleEvent.Reminders == null)
                    {
                        googleEvent.Reminders = new Event.RemindersData();
                        googleEvent.Reminders.Overrides = new List<global::Google.Apis.Calendar.v3.Data.EventReminder>();
                    }

                    if (googleEvent.Reminders.Overrides == null)
                    {
                        googleEvent.Reminders.Overrides = new List<global::Google.Apis.Calendar.v3.Data.EventReminder>();
                    }

                    // Reminder methods are rebuilt only for new events or for events without
                    // overrides; an existing event keeps its overrides, and only their minutes
                    // change below. DefaultReminderType picks email, sms or popup, while DEFAULT
                    // or an empty value turns on the calendar's default reminders.
                    if (isNew ||
                        (googleEvent.Reminders.Overrides.Any() == false))
                    {
                        googleEvent.Reminders = new Event.RemindersData();
                        googleEvent.Reminders.Overrides = new List<global::Google.Apis.Calendar.v3.Data.EventReminder>();

                        googleEvent.Reminders.UseDefault = false;
                        if (feedMapping.DefaultReminderType.ToUpper() == "EMAIL")
                        {
                            if (googleEvent.Reminders.Overrides.All(x => x.Method != "email"))
                            {
                                googleEvent.Reminders.Overrides.Add(new global::Google.Apis.Calendar.v3.Data.EventReminder { Method = "email" });
                            }
                        }

                        if (feedMapping.DefaultReminderType.ToUpper() == "SMS")
                        {
                            if (googleEvent.Reminders.Overrides.All(x => x.Method != "sms"))
                            {
                                googleEvent.Reminders.Overrides.Add(new global::Google.Apis.Calendar.v3.Data.EventReminder { Method = "sms" });
                            }
                        }

                        if (feedMapping.DefaultReminderType.ToUpper() == "POP-UP")
                        {
                            if (googleEvent.Reminders.Overrides.All(x => x.Method != "popup"))
                            {
                                googleEvent.Reminders.Overrides.Add(new global::Google.Apis.Calendar.v3.Data.EventReminder { Method = "popup" });
                            }
                        }

                        if (feedMapping.DefaultReminderType.ToUpper() == "DEFAULT" ||feedMapping.DefaultReminderType.ToUpper() == "")
                        {
                            googleEvent.Reminders.UseDefault = true;
                        }
                    }

                    // Minutes before the event: 1 in reminder mode. Otherwise it is the gap from
                    // the reminder to the start date, or to the due date when the reminder is not
                    // before the start or the start is unset, and 0 when neither applies. A start
                    // at midnight with a reminder at 22:00 the day before gives 120.
                    int reminderTime = 0;
                    if (taskItem.ReminderSet && feedMapping.SyncTasksByReminderDateTime)
                    {
                        reminderTime = 1;
                    }
                    else
                    {
                        if (taskItem.ReminderTime < taskItem.StartDate &&
                            taskItem.StartDate.Year != 4501)
                        {
                            // The cast drops any fraction of a minute.
                            reminderTime = (int)(taskItem.StartDate - taskItem.ReminderTime).TotalMinutes;
                        }
                        else if (taskItem.ReminderTime < taskItem.DueDate &&
                                 taskItem.DueDate.Year != 4501)
                        {
                            reminderTime = (int)(taskItem.DueDate - taskItem.ReminderTime).TotalMinutes;
                        }
                    }

                    // Minutes are written to every override, but only when the calendar's default
                    // reminders are not in use.
                    if (googleEvent.Reminders.UseDefault == false &&
                        googleEvent.Reminders.Overrides != null && googleEvent.Reminders.Overrides.Any())
                    {
                        foreach (var reminder in googleEvent.Reminders.Overrides)
                        {
                            reminder.Minutes = reminderTime;
                        }
                    }
                }
                else
                {
                    googleEvent.Reminders = new Event.RemindersData();
                    googleEvent.Reminders.Overrides = null;
                    googleEvent.Reminders.UseDefault = false;
                }
            }

            return googleEvent;
        }

        /// <summary>
        /// Finds an unpaired Outlook task in one folder whose subject and due date match the event.
        /// The due date is the event's End date, moved back a day for all-day events because their
        /// End is exclusive, so an End.Date on the 12th searches for the 11th.
        /// </summary>
        private TaskItemEx FindOutlookTask(MAPIFolder folder, Event eventEntry, TaskFeedMapping feedMapping, SyncTable syncTable)
        {
            DateTime dueDate;

            if (eventEntry.End.Date == null)
            {
                dueDate = _calendarService.GetDate(eventEntry.End).Value.Date;
            }
            else
            {
                dueDate = _calendarService.GetDate(eventEntry.End).Value.Date.AddDays(-1);
            }

            EventLogger.Trace("FindOutlookTask() => [{0}] [{1}]", eventEntry.Summary, dueDate);

            // The prefix is stripped from eventEntry.Summary in place, so the later
            // WriteOutlookTask call for this event already sees the stripped subject.
            if (eventEntry.Summary.StartsWith(feedMapping.GoogleEventPrefix))
            {
                eventEntry.Summary = eventEntry.Summary.Substring(feedMapping.GoogleEventPrefix.Length).Trim();
            }

            List<TaskItemEx> entries = _outlookService.FindOutlookTask(folder, eventEntry.Summary, dueDate, dueDate);

            if (entries.Any() == false)
            {
                entries = _outlookService.FindOutlookTask(folder, eventEntry.Summary, dueDate, dueDate);
            }

            // A candidate already paired in the table for this calendar path, folder and feed is
            // passed over, so this search never links one task to two events.
            return entries.FirstOrDefault(x => syncTable.FindByOutlookGoogleID(x.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId) == null);
        }
       
        /// <summary>
        /// A collision means both the task and the event changed since the stored sync times. A
        /// missing item, or an ID equal to the empty string on either side, never counts as a
        /// collision.
        /// </summary>
        public bool IsCollision(Event eventEntry, TaskItemEx taskItem, SyncEntry syncEntry)
        {
            EventLogger.Trace("IsCollision()");
            bool returnValue = false;

            if (eventEntry == null || taskItem == null)
                return false;

            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
                return false;

            DateTimeFormatInfo formatHandler = new CultureInfo("en-US", false).DateTimeFormat;

            if (IsModified(syncEntry, taskItem) && IsModified(syncEntry, eventEntry))
            {
                returnValue = true;
            }

            if (returnValue)
            {
                EventLogger.Trace("Outlook => Sync [{0}] Item [{1}]", syncEntry.OUTLOOK_LASTUPDATE.ToUniversalTime().ToString("s"), taskItem.LastModificationTime.ToUniversalTime().ToString("s"));
                EventLogger.Trace("Google  => Sync [{0}] Item [{1}]", syncEntry.GOOGLE_LASTUPDATE.ToUniversalTime().ToString("s"), eventEntry.UpdatedDateTimeOffset?.DateTime.ToUniversalTime().ToString("s"));
            }

            EventLogger.Trace("IsCollision() => [{0}]", returnValue ? "Yes" : "No");

            return returnValue;
        }

        /// <summary>
        /// True only when the task's modification time in UTC is strictly later than the event's
        /// update time. An event without an update time always gives false, and equal times give
        /// false here and in IsGoogleEntryNewer.
        /// </summary>
        public bool IsOutlookEntryNewer(Event entry, TaskItemEx taskItem)
        {
            EventLogger.Trace("IsOutlookEntryNewer() => Google [{0}] Outlook [{1}]", entry.UpdatedDateTimeOffset?.DateTime.ToString("s"), taskItem.LastModificationTime.ToString("s"));

            DateTime? atomTime = entry.UpdatedDateTimeOffset?.UtcDateTime;
            if (atomTime == null)
                return false;
            return taskItem.LastModificationTime.ToUniversalTime() > atomTime.Value;
        }

        /// <summary>
        /// True only when the event's update time is strictly later than the task's modification
        /// time in UTC. A missing update time gives false.
        /// </summary>
        public bool IsGoogleEntryNewer(Event entry, TaskItemEx taskItem)
        {
            EventLogger.Trace("IsGoogleEntryNewer() => Google [{0}] Outlook [{1}]", entry.UpdatedDateTimeOffset?.DateTime.ToString("s"), taskItem.LastModificationTime.ToString("s"));

            DateTime? atomTime = entry.UpdatedDateTimeOffset?.UtcDateTime;
            if (atomTime == null)
                return false;
            return taskItem.LastModificationTime.ToUniversalTime() < atomTime.Value;
        }

        /// <summary>
        /// A stored ETag that matches the event's means unchanged, whatever the times say.
        /// Otherwise the times are compared as sortable-format text, so only whole seconds count:
        /// 10:15:30.2 and 10:15:30.9 are equal.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, Event evnt)
        {
            if (syncEntry == null || evnt == null)
                return false;

            var previous_time = syncEntry.GOOGLE_LASTUPDATE;
            var current_time = (evnt.UpdatedDateTimeOffset?.UtcDateTime).Value;
            
            EventLogger.Trace("IsModified(Google) => LastSync [{0} / {2}] CurrentSync [{1} / {3}]", previous_time.ToString("s"), current_time.ToString("s"), syncEntry.EXTERNAL_SYNC_TAG, evnt.ETag);

            if (syncEntry.EXTERNAL_SYNC_TAG != null && syncEntry.EXTERNAL_SYNC_TAG == evnt.ETag)
            {
                return false;
            }

            if (current_time.ToString("s") == previous_time.ToString("s"))
                return false;

            return true;
        }

        /// <summary>
        /// Outlook side: the stored UTC time is compared to the second with the task's modification
        /// time converted to UTC. There is no tag check here.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem)
        {
            if (syncEntry == null || taskItem == null)
                return false;

            DateTime previous_time = syncEntry.OUTLOOK_LASTUPDATE;
            DateTime current_time = taskItem.LastModificationTime.ToUniversalTime();
            EventLogger.Trace("IsModified() => LastSync [{0}] CurrentSync [{1}]", previous_time.ToString("s"), current_time.ToString("s"));

            if (current_time.ToString("s") == previous_time.ToString("s"))
                return false;

            return true;
        }

        /// <summary>
        /// Passes the Outlook IDs of all this feed's sync entries to the service, which moves
        /// completed tasks to the completion folder and returns the IDs it moved. The matching sync
        /// entries are returned, and this method leaves them in the table.
        /// </summary>
        private List<SyncEntry> MoveCompletedOutlookTasks(TaskFeedMapping feedMapping, SyncTable syncTable, MAPIFolder taskFolder)
        {
            if (OnStatus != null) OnStatus("Moving completed tasks ...", null, 0, 0);

            var setClone = syncTable.GetSyncEntries(feedMapping.FeedId);
            List<String> outlookIds = new List<string>();
            setClone.ForEach(x => outlookIds.Add(x.OUTLOOK_ENTRYID));

            var movedIds = _outlookService.MoveCompletedOutlookTasks(feedMapping.MoveToFolderId, feedMapping.MoveToFolderStoreId, outlookIds, feedMapping.OutlookStoreId);

            return setClone.Where(x => movedIds.Contains(x.OUTLOOK_ENTRYID)).ToList();
        }
        #endregion

    }
}
