/*
 * Converts tasks between Outlook task items and Wunderlist tasks for one feed mapping, and decides
 * which side changed since the last sync. Change detection relies on a SyncTag string kept in each
 * sync entry, which holds the Wunderlist task and reminder revisions, and on the Outlook
 * last-modified time stored in the same entry; a collision is when both sides changed.
 * UpsertOutlookTask copies a remote task into a new or existing Outlook item and saves it.
 * UpsertWunderlistTask fills a Wunderlist task object from an Outlook item and returns it; here it
 * only creates missing lists remotely. Both directions follow the feed mapping's flags for
 * categories, reminders, body and user-defined fields, and treat a due date in year 4501 as no
 * date.
 */
using System;
using System.IO;
using Microsoft.Office.Interop.Outlook;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web;
using System.Globalization;
using WunderlistLib;
using Google.Apis.Tasks.v1.Data;
using Google.Apis.Tasks.v1;
using OutlookException = Microsoft.Office.Interop.Outlook.Exception;
using Outlook = Microsoft.Office.Interop.Outlook;
using torralia.core;
using torralia.core.configuration;
using torralia.core.utility;
using ObjectCache;
using System.Linq;
using System.Collections;
using Task = System.Threading.Tasks.Task;
using HtmlAgilityPack;

namespace torralia.core
{
    public class TaskWunderlistController : IController
    {
        /// <summary>
        /// Revision snapshot stored as text in SyncEntry.EXTERNAL_SYNC_TAG. For example, task
        /// revision 12 with no reminder is stored as "12;-1".
        /// </summary>
        public struct SyncTag
        {
            public long revision;
            public long revision_reminder;

            public SyncTag(WunderlistTask task, WunderlistReminder reminder)
            {
                revision = task.revision;
                // A task without a reminder records -1 as its reminder revision.
                revision_reminder = reminder != null ? reminder.revision : -1;
            }

            /// <summary>
            /// A null value gives a tag with both revisions 0. Any other value must be two
            /// semicolon-separated integers, or long.Parse throws; tokens after the second are
            /// ignored.
            /// </summary>
            public static SyncTag Parse(string val)
            {
                SyncTag result = new SyncTag();
                if (val == null) return result;

                string[] tokens = val.Split(';');
                result.revision = long.Parse(tokens[0]);
                result.revision_reminder = long.Parse(tokens[1]);

                return result;
            }

            public override string ToString()
            {
                return string.Format("{0};{1}", revision, revision_reminder); ;
            }
        }

        bool m_bAbortSync = false;
        string m_activeSubject;

        OutlookService _outlookService;
        WunderlistService _service;

        public event OnTaskErrorHandler OnError;
        public event OnStatusEventHandler OnStatus;
        public event OnTaskGenericCollisionHandler2 OnCollision;

        public string ActiveSubject
        {
            get { return m_activeSubject; }
            set { m_activeSubject = value; }
        }

        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            m_bAbortSync = true;
        }

        /// <summary>
        /// The Wunderlist service comes from the caller, while the Outlook application is wrapped
        /// in a new OutlookService owned by this controller.
        /// </summary>
        public TaskWunderlistController(Microsoft.Office.Interop.Outlook._Application outlook, WunderlistService service)
        {
            _service = service;
            _outlookService = new OutlookService(outlook);
        }

        /// <summary>
        /// Builds a throwaway service for the mapping's username, backed by a file JSON cache under
        /// WorkingDir\Cache\Wunderlist\&lt;username&gt;. It clears any stored authorization and
        /// then authorizes again. The cache is disposed when the using block ends.
        /// </summary>
        public static void ValidateWunderlistAccount(Microsoft.Office.Interop.Outlook._Application outlook, UserSettings userSettings, torralia.core.configuration.TaskFeedMapping feedMapping)
        {

            using (JsonObjectCache cache = new JsonObjectCache(Path.Combine(Controller.WorkingDir, "Cache\\Wunderlist", feedMapping.Username), JsonObjectCache.CacheMode.File_JSON, "cache"))
            {
                WunderlistContext context = new WunderlistContext();
                context.Username = feedMapping.Username;
                context.Cache = cache;
                WunderlistLib.WunderlistService service = new WunderlistService(Controller.WorkingDir, context, WunderlistLib.AuthMode.Account);

                service.Unauthorize();
                service.Authorize();
            }
        }

        /// <summary>
        /// Gathers the Outlook entry ID of every sync entry recorded for this feed and hands them,
        /// with the destination folder and store IDs, to OutlookService. It returns true whatever
        /// happens there.
        /// </summary>
        private bool MoveCompletedOutlookTasks(TaskFeedMapping feedMapping, SyncTable syncTable, MAPIFolder taskFolder)
        {
            if (OnStatus != null)
                OnStatus("Moving completed tasks ...", null, 0, 0);

            SyncEntryList syncEntryList = syncTable.GetSyncEntries(feedMapping.FeedId);
            List<string> outlookIds = new List<string>();
            syncEntryList.ForEach(x => outlookIds.Add(x.OUTLOOK_ENTRYID));
            _outlookService.MoveCompletedOutlookTasks(feedMapping.MoveToFolderId, feedMapping.MoveToFolderStoreId, outlookIds, null);

            return true;
        }

        /// <summary>
        /// Remote side is modified when the task revision differs from the tagged one. If the
        /// revisions match, the task's first reminder is fetched from the service and its revision
        /// is compared with the tagged reminder revision. With no reminder now, only the task
        /// revision counts.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, WunderlistTask taskEntry)
        {
            SyncTag syncTag = SyncTag.Parse(syncEntry.EXTERNAL_SYNC_TAG);

            EventLogger.Trace("IsModified: SyncRev [{0}] TaskRev [{1}]", syncTag.revision, taskEntry.revision);
            if (syncTag.revision != taskEntry.revision)
                return true;

            var wlReminder = _service.GetTaskReminders(taskEntry.list_id, taskEntry.id).FirstOrDefault();
            if (wlReminder != null)
                EventLogger.Trace("IsModified: (Reminder) SyncRev [{0}] TaskRev [{1}]", syncTag.revision_reminder, taskEntry.revision);
            if (wlReminder != null && syncTag.revision_reminder != wlReminder.revision)
                return true;

            return false;
        }

        /// <summary>
        /// Null inputs count as unmodified. Times are compared in the sortable "s" format, so
        /// differences under one second are ignored.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem)
        {
            if (syncEntry == null || taskItem == null)
                return false;

            // The stored time is matched first against the item's time converted to UTC and then
            // against its raw local time, so an entry saved in either form reads as unchanged.
            // Example: local 14:05:30 at UTC+2 matches a stored 12:05:30 in the first check.
            DateTime syncDate = taskItem.LastModificationTime;
            syncDate = syncDate.ToUniversalTime();
            if (syncDate.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
            {
                return false;
            }

            syncDate = taskItem.LastModificationTime;
            if (syncDate.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Looks for an unlinked Outlook task that corresponds to a remote task. Candidates must
        /// have the same title and the same due date. The first such candidate with no sync-table
        /// entry for its entry ID, feed path, folder and feed is returned. Tasks already paired are
        /// skipped, so one Outlook item is never matched to two remote tasks.
        /// </summary>
        private TaskItemEx FindOutlookTask(MAPIFolder folder, WunderlistTask taskEntry, TaskFeedMapping feedMapping, SyncTable syncTable)
        {
            List<TaskItemEx> OutlookRecurringTasks = _outlookService.FindOutlookTask(folder, taskEntry.title);
            foreach (TaskItemEx taskItem in OutlookRecurringTasks)
            {
                EventLogger.Trace("FindOutlookTask: DUE DATE [{0} == {1}]", taskEntry.due_date, taskItem.DueDate);

                // True for any non-recurring task, and for a recurring task only while it is not
                // complete.
                if ((taskItem.IsRecurring && !taskItem.Complete) == taskItem.IsRecurring)
                {
                    bool foundDate = false;
                    // A remote task without a due date is compared against 4501-01-01, the value
                    // this class writes for "no due date".
                    foundDate = taskItem.DueDate.Date == (taskEntry.due_date.HasValue      ? taskEntry.due_date.Value.Date   : new DateTime(4501, 1, 1));

                    if (foundDate)
                    {
                        SyncEntry syncEntry2 = syncTable.FindByOutlookGoogleID(taskItem.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId);

                        if (syncEntry2 == null)
                            return taskItem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Collision means both the Outlook item and the remote task changed since the sync entry
        /// was written. Null items, or a sync entry with an empty Outlook or remote ID, never
        /// collide. The Outlook check runs first, so the remote reminder is fetched only when
        /// Outlook changed.
        /// </summary>
        public bool IsCollision(WunderlistTask entry, TaskItemEx taskItem, SyncEntry syncEntry)
        {
            bool bCollision = false;
            if (entry == null || taskItem == null)
                return false;
            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
                return false;

            if (IsModified(syncEntry, taskItem))
            {
                if (IsModified(syncEntry, entry))
                {
                    bCollision = true;
                }
            }
            if (bCollision)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Outlook Item Modified    = " + taskItem.LastModificationTime.ToString("s"));
                EventLogger.Trace("Outlook Item Sync        = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));
                EventLogger.Trace("Wunderlist Item Revision = " + entry.revision);
                EventLogger.Trace("=================================================================");
            }

            EventLogger.Trace("Results = " + bCollision.ToString());
            return bCollision;
        }

        /// <summary>
        /// Reports the Outlook side as newer for any input; neither argument is read.
        /// </summary>
        public bool IsOutlookEntryNewer(WunderlistTask entry, TaskItemEx taskItem)
        {
            return true;
        }

        /// <summary>
        /// Reports the Wunderlist side as never newer; neither argument is read.
        /// </summary>
        public bool IsWunderlistTaskNewer(WunderlistTask entry, TaskItemEx taskItem)
        {
            return false;
        }

        /// <summary>
        /// Writes a remote task into Outlook. A null taskItem creates a new IPM.Task in the folder
        /// with its reminder off. The item is saved through OutlookService at the end and returned,
        /// so the caller can record the entry ID.
        /// </summary>
        private TaskItemEx UpsertOutlookTask(WunderlistTask entry, MAPIFolder folder, TaskItemEx taskItem, TaskFeedMapping feedMapping, bool newEntry)
        {
            EventLogger.Trace("Updating Task [" + entry.title + "]");
            if (taskItem == null)
            {
                taskItem = new TaskItemEx((_TaskItem)folder.Items.Add("IPM.Task"));
                taskItem.ReminderSet = false;
            }

            taskItem.Subject = entry.title;
            // Starred sets High importance. Unstarring demotes High to Normal, and Low or Normal
            // importance is kept as is.
            taskItem.Importance = entry.starred ? OlImportance.olImportanceHigh : taskItem.Importance == OlImportance.olImportanceHigh ? OlImportance.olImportanceNormal : taskItem.Importance;

            if (!feedMapping.AutoSyncCategoryWithFolder)
            {
                if ((feedMapping.AssignCategoresToNewItems && newEntry) || (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory))
                {
                    if (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores)
                    {
                        if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                        {
                            // Keeps the existing categories and appends each configured one not
                            // already present, joined with the culture's list separator. Example:
                            // existing "Work" plus configured Work and Home becomes "Work,Home"
                            // when the separator is a comma.
                            StringCollection categories = ParseUtil.SplitString(taskItem.Categories);
                            for (int i = 0; i < feedMapping.Categories.Length; i++)
                            {
                                if (!ParseUtil.Contains(categories, feedMapping.Categories[i]))
                                    categories.Add(feedMapping.Categories[i]);
                            }

                            string categoriesStr = null;
                            foreach (string category in categories)
                            {
                                if (categoriesStr != null)
                                    categoriesStr += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                                categoriesStr += category;
                            }
                            taskItem.Categories = categoriesStr;
                        }
                    }
                }
            }

            if (entry.due_date.HasValue)
            {
                taskItem.DueDate = entry.due_date.Value.Date;
            }
            else if (taskItem.DueDate.Year != 4501 && !entry.due_date.HasValue)
            {
                taskItem.DueDate = new DateTime(4501, 1, 1);
            }

            // Rebuilds the Outlook pattern from the remote recurrence type and count, then aligns
            // the pattern start with the remote due date. A completed recurring task is left to
            // the completion step below.
            if (entry.IsRecurring && !entry.completed)
            {
                EventLogger.Trace("RRULE => {0} {1}", entry.recurrence_type, entry.recurrence_count);
                Outlook.RecurrencePattern recurrence = taskItem.GetRecurrencePattern();
                taskItem.ClearRecurrencePattern();

                SetTaskRecurrence(taskItem.OutlookObject as Microsoft.Office.Interop.Outlook.TaskItem, entry.recurrence_type, entry.recurrence_count);

                if (entry.due_date.HasValue)
                    recurrence.PatternStartDate = entry.due_date.Value.Date;
            }

            // With auto-sync on, the item's categories are replaced by the single title of the
            // task's Wunderlist list, or emptied if the list cannot be found.
            if (feedMapping.AutoSyncCategoryWithFolder)
            {
                WunderlistList list = _service.GetList(entry.list_id);
                if (list != null)
                {
                    taskItem.Categories = list.title;
                }
                else
                {
                    taskItem.Categories = "";
                }
            }

            // Non-recurring tasks get their due date applied again after the recurrence and
            // category steps, using the same rules as above.
            if (!entry.IsRecurring)
            {
                if (entry.due_date.HasValue)
                {
                    taskItem.DueDate = entry.due_date.Value.Date;
                }
                else if (taskItem.DueDate.Year != 4501)
                {
                    taskItem.DueDate = new DateTime(4501, 1, 1);
                }
            }

            if (feedMapping.SyncReminders)
            {
                // Only the first remote reminder is used. Its time is converted to local time for
                // Outlook. With none, the reminder is switched off and its time set to the 4501
                // marker.
                entry.Reminders = _service.GetTaskReminders(entry.list_id, entry.id);
                var wlReminder = entry.Reminders.FirstOrDefault();

                if (wlReminder != null)
                {
                    taskItem.ReminderTime = wlReminder.date.Value.ToLocalTime();
                    taskItem.ReminderSet = true;
                }
                else
                {
                    taskItem.ReminderTime = new DateTime(4501, 1, 1);
                    taskItem.ReminderSet = false;
                }
            }

            // A completed remote task loses its Outlook recurrence and is saved before being
            // marked complete. Status and Complete are only written when Outlook does not already
            // show it complete. An incomplete remote task reopens a completed Outlook item.
            if (entry.completed)
            {
                taskItem.ClearRecurrencePattern();
                taskItem.Save();
                if (taskItem.Status != OlTaskStatus.olTaskComplete)
                {
                    taskItem.Status = OlTaskStatus.olTaskComplete;
                    taskItem.Complete = entry.completed;
                }
            }
            else if (taskItem.Complete)
                taskItem.Complete = false;

            if (feedMapping.SyncBody)
            {
                // Only the first remote note is used, HTML-decoded into the body; with no note the
                // body is set to null.
                var noteEntry = _service.GetTaskNotes(entry.id).FirstOrDefault();
                taskItem.Body = noteEntry != null ? HttpUtility.HtmlDecode(noteEntry.content) : null;
            }

            // Mapped user-defined fields receive the list title, or an empty string if the list is
            // not found, and the star flag as the text "true" or "false". UpsertWunderlistTask
            // reads these same fields back.
            if (feedMapping.SyncOutlookUserDefinedFields)
            {
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.List))
                {
                    WunderlistList list = _service.GetList(entry.list_id);
                    _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromWunderlistFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.List),
                        list != null ? list.title : "", typeof(string));
                }

                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star))
                {
                    _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromWunderlistFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star),
                        entry.starred ? "true" : "false", typeof(string));
                }
            }

            _outlookService.SaveOutlookTask(taskItem, folder);
            return taskItem;
        }

        /// <summary>
        /// Fills a remote task from an Outlook item; a null entry starts a new WunderlistTask.
        /// Later steps overwrite earlier ones. The list comes from the feed path, then the List
        /// field, then the first category, each applying only when its feature is on.
        /// </summary>
        private WunderlistTask UpsertWunderlistTask(WunderlistTask entry, TaskItemEx taskItem, TaskFeedMapping feedMapping)
        {
            EventLogger.Trace("Updating Task [" + taskItem.Subject + "]");
            if (entry == null)
            {
                entry = new WunderlistTask();
            }

            // GoogleFeedPath holds the numeric list ID for this mapping; a non-numeric value makes
            // Int64.Parse throw.
            entry.list_id = Int64.Parse(feedMapping.GoogleFeedPath);
            entry.starred = taskItem.Importance == OlImportance.olImportanceHigh;

            if (feedMapping.SyncOutlookUserDefinedFields)
            {
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star))
                {
                    // Text that parses as a bool sets the star directly. Empty text keeps the
                    // value derived from importance.
                    string sv = _outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromWunderlistFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star));
                    bool boolresult;
                    if (bool.TryParse(sv, out boolresult))
                    {
                        entry.starred = boolresult;
                    }
                    else if (!String.IsNullOrEmpty(sv))
                    {
                        // Other text typed in the field, such as a word or a mark, stars the task.
                        entry.starred = true;
                    }
                }

                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.List))
                {
                    string lv = _outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromWunderlistFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.List));
                    WunderlistList list = null;
                    // Once a List field is mapped, the list ID is reset to -1. It stays -1 when
                    // the field is empty; otherwise the list is looked up by its trimmed name and
                    // created if absent.
                    entry.list_id = -1;

                    if (!String.IsNullOrEmpty(lv))
                    {
                        list = _service.FindList(lv.Trim()).FirstOrDefault();
                        if (list == null)
                        {
                            list = _service.InsertList(lv.Trim(), false);
                        }
                    }

                    if (list != null)
                    {
                        entry.list_id = list.id;
                    }
                }
            }

            // The first category names the target list, which is created if missing. This
            // overrides any list chosen from the field mapping.
            if (feedMapping.AutoSyncCategoryWithFolder)
            {
                StringCollection categories = ParseUtil.SplitString(taskItem.Categories);
                if ((categories.Count > 0) && (!string.IsNullOrEmpty(categories[0])))
                {
                    WunderlistList list = _service.FindList(categories[0].Trim()).FirstOrDefault();
                    if (list == null)
                    {
                        EventLogger.Trace("Creating Wunderlist List [" + categories[0].Trim() + "]");
                        list = _service.InsertList(categories[0].Trim(), false);
                    }
                    entry.list_id = list.id;
                }
            }

            entry.title = taskItem.Subject;

            entry.due_date = null;
            // The 4501 marker is sent as no due date; any other date loses its time of day.
            if (taskItem.DueDate.Year != 4501)
            {
                entry.due_date = taskItem.DueDate.Date;
            }

            // Notes are loaded for the task's current ID, and a blank note is added when there are
            // none. Only the first note is filled, so further remote notes stay untouched. The
            // body replaces its content only when SyncBody is on.
            entry.Notes = _service.GetTaskNotes(entry.id);
            if (entry.Notes == null || entry.Notes.Any() == false)
            {
                entry.Notes = new List<WunderlistNote> { new WunderlistNote() };
            }

            var wlNote = entry.Notes.First();

            wlNote.task_id = entry.id;
            if (wlNote.content == null) wlNote.content = "";

            if (feedMapping.SyncBody)
                wlNote.content = ParseUtil.CleanupNotes(ParseUtil.StripSpecialChars(taskItem.Body));

            entry.completed = taskItem.Status == OlTaskStatus.olTaskComplete;

            if (feedMapping.SyncReminders)
            {
                // When SyncReminders is on, a set Outlook reminder fills the first remote
                // reminder, existing or placeholder, with the list, task and UTC time. An unset
                // reminder empties the list so that no reminder is sent.
                entry.Reminders = _service.GetTaskReminders(entry.id);

                if (entry.Reminders == null || entry.Reminders.Any() == false)
                {
                    entry.Reminders = new List<WunderlistReminder> { new WunderlistReminder() };
                }

                if (feedMapping.SyncReminders && taskItem.ReminderSet)
                {
                    WunderlistReminder wlRemider = entry.Reminders.First();

                    wlRemider.list_id = entry.list_id;
                    wlRemider.task_id = entry.id;
                    wlRemider.date = taskItem.ReminderTime.ToUniversalTime();
                }
                else
                {
                    entry.Reminders.Clear();
                }
            }

            // Non-recurring items clear the remote recurrence type. Recurring items that are
            // complete reach neither this step nor the next one, so their earlier type stays until
            // the final step.
            if (!taskItem.IsRecurring)
            {
                entry.recurrence_type = null;
            }

            if (taskItem.IsRecurring && !taskItem.Complete)
            {
                Outlook.RecurrencePattern recurrence = taskItem.GetRecurrencePattern();
                // The count is the Outlook interval, except for two year forms. For YearNth an
                // interval of 12 or more is read as months and divided by 12, so 24 becomes 2.
                // Yearly always gives 1. Weekday and day-of-month details of the pattern are not
                // carried over.
                entry.recurrence_count = recurrence.Interval;
                if (recurrence.RecurrenceType == OlRecurrenceType.olRecursYearNth && recurrence.Interval > 11)
                {
                    entry.recurrence_count = recurrence.Interval / 12;
                }
                if (recurrence.RecurrenceType == OlRecurrenceType.olRecursYearly)
                {
                    entry.recurrence_count = 1;
                }

                if (recurrence.RecurrenceType == OlRecurrenceType.olRecursDaily)
                {
                    entry.recurrence_type = "day";
                }
                if (recurrence.RecurrenceType == OlRecurrenceType.olRecursMonthly || recurrence.RecurrenceType == OlRecurrenceType.olRecursMonthNth)
                {
                    entry.recurrence_type = "month"; 
                }
                if (recurrence.RecurrenceType == OlRecurrenceType.olRecursWeekly)
                {
                    entry.recurrence_type = "week";
                }
                if (recurrence.RecurrenceType == OlRecurrenceType.olRecursYearly || recurrence.RecurrenceType == OlRecurrenceType.olRecursYearNth)
                {
                    entry.recurrence_type = "year";
                }
            }

            // An existing remote task, with an ID above -1, that is recurring and complete in
            // Outlook has its recurrence removed.
            if (entry.id > -1 && taskItem.IsRecurring && taskItem.Complete)
            {
                entry.recurrence_type = null;
            }

            return entry;
        }

        /// <summary>
        /// Returns the Outlook field name of the first mapping entry for the given field, or null
        /// when none matches.
        /// </summary>
        private string GetOutlookFieldNameFromWunderlistFieldId(IEnumerable<TaskFeedMapping.TaskFieldMap> fieldList, TaskFeedMapping.ToodledoMappedField fieldName)
        {
            foreach (TaskFeedMapping.TaskFieldMap fieldMap in fieldList)
            {
                if (fieldMap.ToodledoFieldName == fieldName)
                    return fieldMap.OutlookFieldName;
            }

            return null;
        }

        /// <summary>
        /// Reports whether any mapping entry covers the given field; it pairs with the lookup
        /// above, which is only called after this check succeeds.
        /// </summary>
        private bool ContainsFieldMapping(IEnumerable<TaskFeedMapping.TaskFieldMap> fieldList, TaskFeedMapping.ToodledoMappedField fieldName)
        {
            foreach (TaskFeedMapping.TaskFieldMap fieldMap in fieldList)
            {
                if (fieldMap.ToodledoFieldName == fieldName)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Maps the remote recurrence onto the item's pattern with no end date. For "day", "month"
        /// and "week" the count becomes the interval and must be non-null, or .Value throws. For
        /// "year" the interval is left unchanged. The same item is returned.
        /// </summary>
        public Microsoft.Office.Interop.Outlook._TaskItem SetTaskRecurrence(Microsoft.Office.Interop.Outlook._TaskItem taskItem, string recurrence_type, int? recurrence_count)
        {
            Microsoft.Office.Interop.Outlook.RecurrencePattern recurrence = taskItem.GetRecurrencePattern();
            taskItem.ClearRecurrencePattern();
            recurrence.NoEndDate = true;

            if (recurrence_type == "day")
            {
                recurrence.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursDaily;
                recurrence.Interval = recurrence_count.Value;
            }

            if (recurrence_type == "month")
            {
                // Remote monthly repeats map to the same-date form of monthly recurrence.
                recurrence.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthly;
                recurrence.Interval = recurrence_count.Value;
            }

            if (recurrence_type == "week")
            {
                recurrence.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursWeekly;
                recurrence.Interval = recurrence_count.Value;
            }

            if (recurrence_type == "year")
            {
                recurrence.RecurrenceType = Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearly;
            }

            return taskItem;
        }

    }
}
