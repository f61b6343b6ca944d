/*
 * Synchronises tasks in both directions between an Outlook task folder and a Google Tasks list,
 * and records each linked pair in a SyncTable under the mapping's FeedId. UpdateOutlookTasks walks
 * the Google tasks and creates or updates Outlook items one at a time. UpdateGoogleTasks walks the
 * Outlook tasks, including follow-up folders, and gathers inserts, updates and deletes that are
 * sent to Google in batches after the loop. Both start from the mapping's sync entries and strike
 * out each entry whose item is seen during the pass; the entries left over are offered for
 * deletion on the other side through frmDeleteItems. Conflicts are found by comparing each side's
 * current modification stamp with the stamp stored in the sync entry, and AbortCurrentSync raises
 * a flag that both loops poll between items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Globalization;

using OL = Microsoft.Office.Interop.Outlook;
using GL = GoogleLib.Service;
using GD = Google.Apis.Tasks.v1.Data;
using System.Collections.Specialized;

using torralia.core.configuration;
using torralia.core.utility;

namespace torralia.core
{
    /// <summary>
    /// Apart from the abort flag and ActiveSubject, no state is carried between sync calls; each
    /// Update method reads the folder, the tasks and the sync entries again from the start.
    /// </summary>
    public class TaskListController2 : IController
    {
        #region Declarations
        /// <summary>
        /// Set by AbortCurrentSync and cleared at the start of each Update method; the loops check
        /// it only between items, so a write that has already started is allowed to finish.
        /// </summary>
        private bool _abortSync = false;
        /// <summary>
        /// The Outlook application object; it is also handed straight to GetTaskBody2 when Google
        /// notes are built from an Outlook task body.
        /// </summary>
        private OL._Application _outlook = null;
        private GL.TaskService _taskService = null;
        /// <summary>
        /// Built once in the constructor around the same application object, and used for every
        /// folder lookup, task read, save, move and delete.
        /// </summary>
        private OutlookService _outlookService = null;
        /// <summary>
        /// Both sync loops set this to the title or subject of the item being processed, so OnError
        /// handlers and status messages can name it.
        /// </summary>
        public string _activeSubject = "";

        public string ActiveSubject
        {
            get { return _activeSubject; }
            set { _activeSubject = value; }
        }

        /// <summary>
        /// The handler gets the exception and a ref flag that starts as true; if the flag is still
        /// true afterwards, the running sync method returns false.
        /// </summary>
        public event OnTaskErrorHandler OnError = null;
        public event OnStatusEventHandler OnStatus = null;
        /// <summary>
        /// Raised only when both sides changed since the last sync and OverwriteOlderEntries is
        /// off; the handler picks the outcome through a ref value that starts at SkipOver.
        /// </summary>
        public event OnTaskGenericCollisionHandler2 OnCollision = null;
        #endregion


        public TaskListController2(OL._Application outlook, GL.TaskService taskService)
        {
            _outlook = outlook;
            _outlookService = new OutlookService(_outlook);
            _taskService = taskService;
            _abortSync = false;
        }

        /// <summary>
        /// Only raises the flag. Each Update method clears it when it starts, so the call has an
        /// effect only while a sync loop is running.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            _abortSync = true;
        }

        /// <summary>
        /// Brings Google changes into Outlook. It returns false after an abort, or after a failed
        /// write whose OnError handler leaves proceed true; in all other cases it returns true,
        /// including when Controller.NaggTime ends the loop early.
        /// </summary>
        public bool UpdateOutlookTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            EventLogger.Trace("UpdateOutlookTasks()");

            // When Controller.IsRegistered returns false, deletes are switched off on the mapping
            // object itself, so the change stays on that object for any later use.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            _abortSync = false;
            
            // A missing folder throws before any sync entry is touched, so the table stays as it
            // was.
            OL.MAPIFolder folder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (folder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google tasks"));
            }

            // The working list of this feed's entries. Every entry whose Google task is met in the
            // loop is removed, so whatever remains afterwards belongs to Google tasks that were
            // not returned and is treated as a deletion candidate.
            SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            if (OnStatus != null) OnStatus("Reading Google tasks ...", "...", 0, 0);

            // The list-existence check runs only when a path is set; an empty GoogleFeedPath is
            // passed to GetTasks unchecked.
            if (!string.IsNullOrEmpty(feedMapping.GoogleFeedPath))
            {
                if (_taskService.GetTaskLists().All(x => x.Id != feedMapping.GoogleFeedPath))
                {
                    throw new Exception("Unable to sync with Google task list that has been removed/deleted. Please check your settings.");
                }
            }

            List<GD.Task> taskEntries = _taskService.GetTasks(feedMapping.GoogleFeedPath, true);
            
            //////////////////////////
            int curIdx = 0;
            // Passed by reference to Controller.NaggTime on each item, so the count persists
            // across the whole loop.
            int naggCount = 0;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Google Task Path   = [{0}]", feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Task Path  = [{0}]", folder.FolderPath);
            EventLogger.Trace("Sync Entries       = [{0}]", syncEntries.Count);
            EventLogger.Trace("Google Tasks       = [{0}]", taskEntries.Count);
            EventLogger.Trace("Outlook Tasks      = [{0}]", folder.Items.Count);
            EventLogger.Trace("=================================================================");

            foreach (GD.Task taskEntry in taskEntries)
            {
                //////////////////////////
                if (_abortSync)
                {
                    // An abort returns at once, so the move and delete phases are skipped and the
                    // leftover entries are not offered for deletion.
                    return false;
                }

                ActiveSubject = taskEntry.Title;

                //////////////////////////
                curIdx++;
                // When Controller.NaggTime returns true the loop ends; unlike an abort, the method
                // then goes on to the move and delete phases.
                if (Controller.NaggTime(ref naggCount))
                {
                    break;
                }
                //////////////////////////

                if (OnStatus != null) OnStatus("Syncing Google task ...", ActiveSubject, curIdx, taskEntries.Count);

                TaskItemEx taskItem = null;

                // The lookup is scoped to this feed, so the same Google ID linked under another
                // mapping does not count here.
                SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, taskEntry.Id);

                EventLogger.Trace("TASK: [{0}] [{1}] [{2}] [{3}] [{4}] NEW: [{5}]", curIdx, taskEntry.Id, taskEntry.Due, taskEntry.Updated, taskEntry.Title, syncEntry == null);

                //////////////////////////////////////////////
                // Look up our task
                //////////////////////////////////////////////
                if (syncEntry != null || !string.IsNullOrEmpty(taskEntry.Title))
                {
                    // A Google task with no sync entry and an empty title never reaches this
                    // point, so it is neither created in Outlook nor recorded. A linked task whose
                    // Google stamp and ETag both match the stored values is only struck from the
                    // working list, which keeps its Outlook item from being treated as deleted.
                    if (syncEntry != null && !IsModified(syncEntry, taskEntry))
                    {
                        syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                    }
                    else
                    {
                        #region ////////////// Grab existing task from Outlook using EntryID
                        taskItem = null;
                        // Only linked tasks are read by EntryID. If the read throws, the entry is
                        // struck from the working list and the task is skipped, so it is neither
                        // recreated nor offered for deletion in this pass.
                        if (syncEntry != null)
                        {
                            try
                            {
                                taskItem = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
                            }
                            catch (Exception ex)
                            {
                                EventLogger.TraceError("Failure reading Outlook entry.", ex);
                                syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                                continue;
                            }
                        }
                        #endregion
                        #region Process and check options
                        // With DoNotSyncCompletedTasks, a linked pair that is complete on both
                        // sides is unlinked from the table and skipped for good. A new Google task
                        // that is already completed is skipped unless MoveCompletedTasksToFolder
                        // is set.
                        if (feedMapping.DoNotSyncCompletedTasks)
                        {
                            if (syncEntry != null && taskItem != null && taskEntry.Completed != null)
                            {
                                if (taskItem.Complete)
                                {
                                    syncTable.RemoveEntry(syncEntry);
                                    syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));

                                    EventLogger.Trace("Skipping Entry - Item marked as completed.");

                                    continue;
                                }
                            }
                            else if (syncEntry == null)
                            {
                                if (taskEntry.Completed != null && !feedMapping.MoveCompletedTasksToFolder)
                                {
                                    EventLogger.Trace("Skipping Entry - Item marked as completed.");

                                    continue;
                                }
                            }
                        }
                        #endregion

                        #region ////////// Check if a task we found based on entry ID
                        // Only a Google task with no sync entry is matched by title and due date.
                        // The main folder is searched first, then each follow-up folder until one
                        // returns a match.
                        if (taskItem == null && syncEntry == null)
                        {
                            taskItem = FindOutlookTask(folder, taskEntry, feedMapping, syncTable);

                            if (taskItem == null && feedMapping.FollowupFolderId != null)
                            {
                                foreach (string folderId in feedMapping.FollowupFolderId)
                                {
                                    OL.MAPIFolder followupFolder = _outlookService.GetFolder(folderId, feedMapping.OutlookStoreId);

                                    taskItem = FindOutlookTask(followupFolder, taskEntry, feedMapping, syncTable);
                                    if (taskItem != null)
                                    {
                                        break;
                                    }
                                }
                            }
                        }
                        #endregion

                        #region ////////// Perform collision detection (both items newer than last sync time)
                        // A collision needs an Outlook item and a sync entry, and IsCollision also
                        // requires both sides to have changed since the last sync.
                        if (taskItem != null && syncEntry != null)
                        {
                            if (IsCollision(taskEntry, taskItem, syncEntry))
                            {
                                if (feedMapping.OverwriteOlderEntries)
                                {
                                    // With OverwriteOlderEntries, Google wins only when its
                                    // Updated stamp is strictly later than Outlook's modification
                                    // time and ConflictResolution is not Outlook. For example,
                                    // Google at 10:05 and Outlook at 10:00 falls through and
                                    // Google is written; equal stamps skip the task.
                                    if (!IsGoogleEntryNewer(taskEntry, taskItem) || feedMapping.ConflictResolution == ConflictResolution.Outlook)
                                    {
                                        syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));

                                        continue;
                                    }
                                }
                                else
                                {
                                    ConflictResolve cr = ConflictResolve.SkipOver;

                                    OnCollision(taskItem, taskEntry, ref cr);

                                    // Any result other than KeepOther or SkipOver falls through,
                                    // and the Google version is written over Outlook.
                                    if (cr == ConflictResolve.KeepOther || cr == ConflictResolve.SkipOver)
                                    {
                                        if (cr == ConflictResolve.KeepOther && syncEntry != null)
                                        {
                                            // KeepOther stores Google's current Updated stamp, so
                                            // the next pass sees Google as unchanged. Outlook's
                                            // edit then stays modified and is pushed by
                                            // UpdateGoogleTasks. SkipOver changes nothing, so the
                                            // same collision comes up again on the next run.
                                            syncEntry.GOOGLE_LASTUPDATE = GL.TaskService.ParseDate(taskEntry.Updated).ToUniversalTime();
                                            syncTable.Set(syncEntry, true);
                                        }

                                        if (syncEntry != null)
                                        {
                                            syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                                        }

                                        continue;
                                    }
                                }
                            }
                        }
                        #endregion

                        //////////////////////////////
                        try
                        {
                            // True only when no existing or matching Outlook item was found.
                            // WriteOutlookTask uses it to decide category assignment, the
                            // start-date reset and the default priority.
                            bool newEntry = (taskItem == null);

                            // Create or update outlook item
                            if (taskItem == null)
                            {
                                taskItem = _outlookService.CreateOutlookTask(folder);
                            }

                            // Starts at DateTime.MinValue to mean that Google has no due date; it
                            // is kept so the recurring-task check after saving can tell whether
                            // the due date moved.
                            DateTime? originalDate = new DateTime?(DateTime.MinValue);
                            if (taskItem != null && taskEntry.Due != null)
                            {
                                originalDate = new DateTime?(GL.TaskService.ParseDate(taskEntry.Due));
                            }

                            taskItem = WriteOutlookTask(taskEntry, folder, taskItem, feedMapping, newEntry);
                            // The item returned by the save is the one whose EntryID and
                            // modification time are recorded below.
                            taskItem = _outlookService.SaveOutlookTask(taskItem, folder);

                            // Update/add our sync entry
                            if (syncEntry == null)
                            {
                                syncEntry = new SyncEntry();
                            }

                            syncEntry.GOOGLE_ENTRYID = taskEntry.Id;
                            syncEntry.GOOGLE_ENTRYURI = null;
                            // The EntryID is stored only after the save, so a newly created
                            // Outlook item is linked by the ID that the save returned.
                            syncEntry.OUTLOOK_ENTRYID = taskItem.EntryID;
                            syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                            syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                            syncEntry.GOOGLE_LASTUPDATE = GL.TaskService.ParseDate(taskEntry.Updated).ToUniversalTime();
                            syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                            syncEntry.FEEDID = feedMapping.FeedId;
                            syncEntry.EXTERNAL_SYNC_TAG = taskEntry.ETag;

                            // This is a bug related to Outlook recurring tasks not allowing the update time to be updated.
                            if (taskItem.IsRecurring)
                            {
                                // Moving OUTLOOK_LASTUPDATE back one hour makes the Outlook side
                                // compare as modified on the next pass, because IsModified
                                // compares stamps to the second. For example, a save at 10:00:00
                                // is stored as 09:00:00.
                                if (originalDate != DateTime.MinValue && originalDate != taskItem.DueDate)
                                {
                                    syncEntry.OUTLOOK_LASTUPDATE = syncEntry.OUTLOOK_LASTUPDATE.AddHours(-1);
                                }
                            }

                            syncTable.Set(syncEntry, true);
                        }
                        catch (Exception ex1)
                        {
                            if (_abortSync) { return (false); }

                            // Proceed starts as true, so with no OnError handler any failed write
                            // ends the sync with false; a handler must set it to false to go on to
                            // the next task.
                            bool proceed = true;
                            if (OnError != null)
                            {
                                OnError(ex1, feedMapping, ActiveSubject, ref proceed);
                            }

                            if (proceed)
                            {
                                return false;
                            }
                        }

                        // The entry is struck from the working list after a successful write and
                        // after a failure the handler chose to skip.
                        if (syncEntry != null)
                        {
                            syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == syncEntry.ID));
                        }
                    }
                }
            }

            // Outlook tasks - usually no need to move these but do it anyway.
            if (feedMapping.MoveCompletedTasksToFolder &&
                !string.IsNullOrEmpty(feedMapping.MoveToFolderId))
            {
                // Runs after the main loop, and its returned list is not used here.
                MoveCompletedOutlookTasks(feedMapping, syncTable, folder);
            }

            //////////////////////////
            // Delete file outlook entries from the sync table
            if (feedMapping.AllowDeletes && syncEntries.Count > 0 && !_abortSync)
            {
                // Deletion runs only with AllowDeletes, only when some entries were left
                // unmatched, and only if no abort was requested. Each leftover becomes a
                // selectable row in frmDeleteItems.
                frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Task, folder.FullFolderPath);

                // An entry whose Outlook item can no longer be read is removed from the table and
                // is not offered for deletion.
                for (int outlookIdx = 0; outlookIdx < syncEntries.Count && syncEntries.Count > 0; outlookIdx++)
                {
                    SyncEntry syncEntry = syncEntries[outlookIdx];

                    EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", outlookIdx, syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);

                    TaskItemEx taskItem = null;
                    try
                    {
                        if (OnStatus != null) OnStatus("Reading Outlook task ...", null, outlookIdx + 1, syncEntries.Count);

                        taskItem = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
                    }
                    catch (Exception ex)
                    {
                        EventLogger.TraceError("Failure while reading Outlook task. ", ex);
                    }
                    if (taskItem != null)
                    {
                        string dt = "NoDueDate ";
                        // The code uses year 4501 for an unset date, so the row label shows
                        // NoDueDate in that case and otherwise the StartDate as yyyy-MM-dd.
                        if (taskItem.StartDate.Year != 4501)
                        {
                            dt = taskItem.StartDate.ToString("yyyy-MM-dd");
                        }
                        frmDelItems.AddSelection("[" + dt + "] " + taskItem.Subject, syncEntry);
                    }
                    else if (syncEntry != null)
                    {
                        syncTable.RemoveEntry(syncEntry);
                    }
                }

                // Without ConfirmDeletes the selection is used as built, with no dialog. With it,
                // a cancelled dialog clears the list, so nothing is deleted and no entry is
                // unlinked.
                var del_items = frmDelItems.GetSelection();
                if (feedMapping.ConfirmDeletes && del_items.Count > 0)
                {
                    if (frmDelItems.ShowDialog() == DialogResult.OK)
                    {
                        del_items = frmDelItems.GetSelection();
                    }
                    else
                    {
                        del_items.Clear();
                    }
                }
                
                if (del_items.Count > 0)
                {
                    // Rows the user did not mark for deletion have their sync entry removed, and
                    // the Outlook item is kept unlinked.
                    del_items.ForEach(x =>
                    {
                        if (!x.Delete)
                        {
                            syncTable.RemoveEntry(x.Object as SyncEntry);
                        }
                    });

                    del_items = del_items.Where(x => x.Delete).ToList();

                    int delCount = 0;
                    foreach (var delEntry in del_items)
                    {
                        try
                        {
                            SyncEntry delSyncEntry = delEntry.Object as SyncEntry;

                            // The abort flag is checked before each deletion, so an abort stops
                            // the rest while keeping deletions already made.
                            if (_abortSync) 
                            {
                                break;                           
                            }

                            // Each item is read again by EntryID before it is deleted. A failed
                            // read or delete is logged, and the loop moves on without removing
                            // that entry.
                            TaskItemEx delTaskItem = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, delSyncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);

                            if (OnStatus != null) OnStatus("Deleting Outlook task ...", delTaskItem.Subject, ++delCount, del_items.Count);

                            _outlookService.DeleteOutlookTask(delTaskItem);
                            syncTable.RemoveEntry(delSyncEntry);
                        }
                        catch (Exception ex)
                        {
                            EventLogger.TraceError("Failure while deleting task. ", ex);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Pushes Outlook changes to Google. Inserts, updates and deletes are gathered during the
        /// loop and sent as batches afterwards; abort and Controller.NaggTime both only break the
        /// loop, so the batch phases still run for what was gathered.
        /// </summary>
        public bool UpdateGoogleTasks(SyncTable syncTable, TaskFeedMapping feedMapping) 
        {
            EventLogger.Trace("UpdateGoogleTasks()");

            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            _abortSync = false;

            if (OnStatus != null) OnStatus("Reading Outlook Tasks ...", null, 0, 0);

            //////////////////////////////////////////////////
            OL.MAPIFolder folder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

            if (folder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google tasks"));
            }

            if (!string.IsNullOrEmpty(feedMapping.GoogleFeedPath))
            {
                if (_taskService.GetTaskLists().All(x => x.Id != feedMapping.GoogleFeedPath))
                {
                    throw new Exception("Unable to sync with Google task list that has been removed/deleted. Please check your settings.");
                }
            }

            // Follow-up items are appended to the folder's tasks, so they go through the same loop
            // and filters.
            List<TaskItemEx> taskItems = _outlookService.GetTasks(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, "[StartDate]");
            taskItems.AddRange(_outlookService.GetFollowupItems(feedMapping.FollowupFolderId, feedMapping.OutlookStoreId));

            SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Google Task Path   = [{0}]", feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Task Path  = [{0}]", folder.FolderPath);
            EventLogger.Trace("Sync Entries       = [{0}]", syncEntries.Count);
            EventLogger.Trace("Google Tasks       = [{0}]", taskItems.Count);
            EventLogger.Trace("Outlook Tasks      = [{0}]", folder.Items.Count);
            EventLogger.Trace("=================================================================");

            //////////////////////////
            int curIdx = 0;
            int naggCount = 0;

            // Tasks written by WriteGoogleTask are sorted by whether they already have a Google
            // Id: without one they go to insertTasks, with one to updateTasks.
            List<GD.Task> insertTasks = new List<GD.Task>();
            List<GD.Task> updateTasks = new List<GD.Task>();
            List<GD.Task> deleteTasks = new List<GD.Task>();

            // Entries built in this pass that are not yet saved to the table. They are saved only
            // when a batch result confirms them, and they also stop two Outlook items from
            // claiming the same Google task during matching.
            List<SyncEntry> pendingEntries = new List<SyncEntry>();

            foreach (TaskItemEx taskItem in taskItems)
            {
                /////////// 
                if (_abortSync)
                {
                    break;
                }

                curIdx++;

                // As in UpdateOutlookTasks, naggCount carries across items through the ref
                // parameter.
                if (Controller.NaggTime(ref naggCount))
                {
                    break;
                }

                if (OnStatus != null) OnStatus("Syncing Outlook task ...", (taskItem != null ? taskItem.Subject : ""), curIdx, taskItems.Count);

                ActiveSubject = taskItem.Subject;

                SyncEntry syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, taskItem.EntryID);

                EventLogger.Trace("TASK: [{0}] [{1}] [{2}] [{3}] [{4}] NEW: [{5}]", curIdx, taskItem.EntryID, taskItem.DueDate, taskItem.LastModificationTime, taskItem.Subject, syncEntry == null);

                #region Process and check options
                // Only the Outlook side's change is checked here; an unchanged linked item is
                // struck from the leftover list and skipped, whatever happened on Google.
                if (syncEntry != null && !this.IsModified(syncEntry, taskItem))
                {
                    syncEntries.Remove(syncEntry);
                    continue;
                }

                // With AutoSyncCategoryWithFolder and no fixed list path, an uncategorised item is
                // skipped, since WriteGoogleTask picks the target list from the first category.
                if (feedMapping.AutoSyncCategoryWithFolder && string.IsNullOrEmpty(taskItem.Categories) && string.IsNullOrEmpty(feedMapping.GoogleFeedPath))
                {
                    EventLogger.Trace("SKIPPING TASKS - NOT ASSIGNED TO CATEGORY");

                    continue;
                }

                // Look up matching task entry (if applicable)
                GD.Task taskEntry = null;
                if (syncEntry != null)
                {
                    // Fetches the linked Google task by its stored ID; the result may be null.
                    taskEntry = _taskService.GetTask(syncEntry.GOOGLE_ENTRYID, feedMapping.GoogleFeedPath, true);
                }

                // Only items whose importance matches the chosen priority are synced; the setting
                // maps to Low or High, and any other setting maps to Normal. A linked item that no
                // longer matches is queued for deletion on Google.
                if (feedMapping.OnlySyncSpecificOutlookTaskPriority)
                {
                    OL.OlImportance syncImportance = OL.OlImportance.olImportanceNormal;
                    if (feedMapping.SyncSpecificOutlookTaskPriority == TaskFeedMapping.TaskPriority.Low)
                    {
                        syncImportance = OL.OlImportance.olImportanceLow;
                    }
                    else if (feedMapping.SyncSpecificOutlookTaskPriority == TaskFeedMapping.TaskPriority.High)
                    {
                        syncImportance = OL.OlImportance.olImportanceHigh;
                    }

                    if (syncImportance != taskItem.Importance)
                    {
                        EventLogger.Trace("[Filter Rule] Item does not contain specified task importance level.");

                        if (syncEntry != null && taskEntry != null)
                        {
                            deleteTasks.Add(taskEntry);
                        }

                        continue;
                    }
                }

                if (feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(taskItem.Categories))
                {
                    continue;
                }

                // FilterByCategory keeps only items whose categories match the mapping's list,
                // while RestrictByCategory keeps only items that do not. A linked item excluded by
                // either rule is queued for deletion on Google.
                if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
                {
                    bool matchesFilter = _outlookService.ContainsFilteredCategory(taskItem.Categories, feedMapping.Categories);

                    if (!matchesFilter && feedMapping.FilterByCategory)
                    {
                        if (syncEntry != null)
                        {
                            deleteTasks.Add(taskEntry);
                        }

                        EventLogger.Trace("Skipping Entry - Excluded based on category filter.");

                        continue;
                    }

                    if (matchesFilter && feedMapping.RestrictByCategory)
                    {
                        if (syncEntry != null)
                        {
                            deleteTasks.Add(taskEntry);
                        }

                        EventLogger.Trace("Skipping Entry - Excluded based on restricted filter.");

                        continue;
                    }
                }
                #endregion

                #region Check if we already have a matching Google task
                // When no linked Google task exists, a match is searched for by subject and date.
                // The first candidate not already linked in the table and not claimed earlier in
                // this pass is taken. For example, two Outlook tasks with the same subject and
                // date and one such Google task: the first claims it, and the second is inserted
                // as new.
                if (taskEntry == null)
                {
                    // Uses the reminder's date part when SyncTasksByReminderDateTime is on and a
                    // reminder is set; otherwise it uses the due date.
                    DateTime? dueTime = new DateTime?(feedMapping.SyncTasksByReminderDateTime && taskItem.ReminderSet ? taskItem.ReminderTime.Date : taskItem.DueDate);
                    // Year 4501 marks an unset date, so the search then runs without a date.
                    if (dueTime.Value.Year == 4501)
                    {
                        dueTime = new DateTime?();
                    }

                    var possibleTasks = _taskService.FindTask(feedMapping.GoogleFeedPath, taskItem.Subject, dueTime, true);

                    taskEntry = possibleTasks.FirstOrDefault(x => 
                                        syncTable.FindByGoogleID(feedMapping.FeedId, x.Id) == null &&
                                        pendingEntries.All(y => y.GOOGLE_ENTRYID != x.Id));
                }
                #endregion

                #region Process and check options
                // A new, unmatched, completed item is moved to MoveToFolderId and not synced when
                // MoveCompletedTasksToFolder is on.
                if (taskEntry == null && syncEntry == null && taskItem.Complete && feedMapping.MoveCompletedTasksToFolder)
                {
                    EventLogger.Trace("Skipping Entry - Moving item to completed folder.");

                    _outlookService.MoveToFolder(taskItem.EntryID, null, feedMapping.MoveToFolderId, feedMapping.MoveToFolderStoreId);
                    continue;
                }
                
                if (feedMapping.DoNotSyncCompletedTasks)
                {
                    // With DoNotSyncCompletedTasks, a completed Outlook item is skipped when it is
                    // new, or when its linked Google task is also completed; in the second case it
                    // is also unlinked in the table.
                    if ((syncEntry != null && taskEntry != null && taskEntry.Completed != null) || syncEntry == null)
                    {
                        if (taskItem.Complete)
                        {
                            if (syncEntry != null)
                            {
                                syncTable.RemoveEntry(syncEntry);
                            }

                            continue;
                        }
                    }
                    else if (syncEntry == null && taskItem.Complete && !feedMapping.MoveCompletedTasksToFolder)
                    {
                        EventLogger.Trace("Skipping Entry - Item marked as completed.");

                        continue;
                    }
                }
                #endregion

                #region Check if we have an existing item and collision
                // This mirrors the collision handling in UpdateOutlookTasks with the sides
                // swapped: Outlook wins only when it is strictly newer and ConflictResolution is
                // not NotOutlook.
                if (taskItem != null && syncEntry != null)
                {
                    if (IsCollision(taskEntry, taskItem, syncEntry))
                    {
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            if (!IsOutlookEntryNewer(taskEntry, taskItem) || feedMapping.ConflictResolution == ConflictResolution.NotOutlook)
                            {
                                syncEntries.Remove(syncEntry);

                                continue;
                            }
                        }
                        else
                        {
                            ConflictResolve cr = ConflictResolve.SkipOver;

                            OnCollision(taskItem, taskEntry, ref cr);

                            if (cr == ConflictResolve.KeepOther || cr == ConflictResolve.SkipOver)
                            {
                                if (cr == ConflictResolve.KeepOther && syncEntry != null)
                                {
                                    // KeepOther stores Outlook's current modification time, so
                                    // Outlook reads as unchanged next pass and the Google version
                                    // flows back through UpdateOutlookTasks.
                                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                                    syncTable.Set(syncEntry, true);
                                }

                                if (syncEntry != null)
                                {
                                    syncEntries.Remove(syncEntry);
                                }

                                continue;
                            }
                        }
                    }
                }
                #endregion

                /////////
                try
                {
                    //////
                    taskEntry = WriteGoogleTask(taskEntry, taskItem, feedMapping);
                    // The ETag is cleared before the task is queued, so the sync tag stored below
                    // is null until a batch result supplies the new ETag.
                    taskEntry.ETag = null;
                    if (string.IsNullOrEmpty(taskEntry.Id))
                    {
                        insertTasks.Add(taskEntry);
                    }
                    else
                    {
                        updateTasks.Add(taskEntry);
                    }

                    if (syncEntry == null)
                    {
						syncEntry = new SyncEntry();
                    }

                    // A new task has no Id yet, so its hash code serves as a placeholder
                    // GOOGLE_ENTRYID. The insert result loop hashes the same object from
                    // insertTasks again to find this entry, so the two strings match as long as
                    // GetHashCode returns the same value for that object both times.
                    syncEntry.GOOGLE_ENTRYID = string.IsNullOrEmpty(taskEntry.Id) ? taskEntry.GetHashCode().ToString() : taskEntry.Id;
                    syncEntry.OUTLOOK_ENTRYID = taskItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                    syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;
                    syncEntry.EXTERNAL_SYNC_TAG = taskEntry.ETag;

                    // The entry is not saved here; a write that never gets a good batch result
                    // leaves no new table entry behind.
                    pendingEntries.Add(syncEntry);
                }
                catch (Exception ex1)
                {
                    if (_abortSync) { return false; }

                    bool proceed = true;
                    if (OnError != null)
                    {
                        OnError(ex1, feedMapping, ActiveSubject, ref proceed);
                    }
                    
                    if (proceed)
                    {
                        return false;
                    }
                }

                //////
                if (syncEntry != null)
                {
                    // Striking the entry means the Outlook item counts as present, so its Google
                    // task is not treated as a deletion candidate.
                    syncEntries.Remove(syncEntry);
                }
            }

            //////////// Process resutls
            if (syncEntries.Any())
            {
                // A leftover entry is one whose Outlook item was not seen in this pass. If its
                // Google task still exists and deletes are allowed, the task is queued for
                // deletion; otherwise the entry is dropped from the table.
                syncEntries.ForEach(x =>
                {
                    GD.Task taskEntry = _taskService.GetTask(x.GOOGLE_ENTRYID, feedMapping.GoogleFeedPath, true);
                    if (taskEntry != null && feedMapping.AllowDeletes)
                    {
                        deleteTasks.Add(taskEntry);
                    }
                    else
                    {
                        syncTable.RemoveEntry(x);
                    }
                });
            }

            /////////
            if (updateTasks.Any())
            {
                if (OnStatus != null) OnStatus("Updating Google tasks ...", null, 0, 0);

                //////
                var results = _taskService.UpdateTask(updateTasks);
                // For each Ok result the pending entry is found and its Google ID, Updated stamp
                // and ETag are refreshed before saving. A result that is not Ok leaves its entry
                // unsaved, so the stamps stored earlier still apply on the next pass.
                foreach (var result in results)
                {
                    EventLogger.Trace("Update Result: [{0}] [{1}] [{2}] [{3}]", result.Index, result.Status, result.Message, result.Error == null ? -1 : result.Error.Code);

                    if (result.Status == GL.QueryStatus.Ok)
                    {
                        EventLogger.Trace("Update Result: Ref {0} ID {1}", result.Ref, result.Item.Id);

                        var syncEntry = pendingEntries.FirstOrDefault(x => x.GOOGLE_ENTRYID == result.Ref || x.GOOGLE_ENTRYID == result.Item.Id); // handle url/hashcode
                        if (syncEntry == null)
                        {
                            frmError.Show("Failed to match sync item with sync entry.");
                        }
                        else
                        {
                            syncEntry.GOOGLE_ENTRYID = result.Item.Id;
                            syncEntry.GOOGLE_LASTUPDATE = GL.TaskService.ParseDate(result.Item.Updated).ToUniversalTime();
                            syncEntry.EXTERNAL_SYNC_TAG = result.Item.ETag;

                            syncTable.Set(syncEntry, true);
                        }
                    }
                }
            }

            if (insertTasks.Any())
            {
                if (OnStatus != null) OnStatus("Inserting Google tasks ...", null, 0, 0);

                //////
                var results = _taskService.InsertTask(insertTasks);
                // results[i] is paired with insertTasks[i], so the batch call has to return one
                // result per task, in the same order.
                for (int i = 0; i < results.Count; ++i)
                {
                    var result = results[i];

                    EventLogger.Trace("Insert Result: [{0}] [{1}] [{2}] [{3}]", result.Index, result.Status, result.Message, result.Error == null ? -1 : result.Error.Code);
                    
                    // Both Ok and Created count as success for an insert; the placeholder hash ID
                    // is then replaced by the real Google Id.
                    if (result.Status == GL.QueryStatus.Ok || result.Status == GL.QueryStatus.Created)
                    {
                        EventLogger.Trace("Update Result: Ref {0} ID {1}", result.Ref, result.Item.Id);

                        var syncEntry = pendingEntries.FirstOrDefault(x => x.GOOGLE_ENTRYID == insertTasks[i].GetHashCode().ToString());
                        if (syncEntry == null)
                        {
                            frmError.Show("Failed to match sync item with sync entry.");
                        }
                        else
                        {
                            syncEntry.GOOGLE_ENTRYID = result.Item.Id;
                            syncEntry.GOOGLE_LASTUPDATE = GL.TaskService.ParseDate(result.Item.Updated).ToUniversalTime();
                            syncEntry.EXTERNAL_SYNC_TAG = result.Item.ETag;

                            syncTable.Set(syncEntry, true);
                        }
                    }
                }
            }

            /////////////////////////////////
            if (deleteTasks.Any() && feedMapping.AllowDeletes)
            {
                //////
                frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Google, frmDeleteItems.DeleteItemType.Task, "(" + feedMapping.Username +") " + feedMapping.GoogleFeedName);
                
                // Tasks already flagged Deleted on Google are not offered; each row shows the due
                // date as yyyy-MM-dd, or NoDueDate.
                deleteTasks.ForEach(x =>
                {
                    if (x.Deleted == null || !x.Deleted.Value)
                    {
                        string dt = x.Due != null ? GL.TaskService.ParseDate(x.Due).ToString("yyyy-MM-dd") : "NoDueDate ";

                        frmDelItems.AddSelection("[" + dt + "] " + x.Title, x);
                    }
                });

                var del_items = frmDelItems.GetSelection();
                // This is the same confirmation flow as for Outlook deletions: with no
                // ConfirmDeletes the full selection is used, and a cancelled dialog deletes and
                // unlinks nothing.
                if (feedMapping.ConfirmDeletes && del_items.Count > 0)
                {
                    if (frmDelItems.ShowDialog() == DialogResult.OK)
                    {
                        del_items = frmDelItems.GetSelection();
                    }
                    else
                    {
                        del_items.Clear();
                    }
                }

                if (del_items.Any())
                {
                    // deleteTasks is rebuilt from the rows marked for deletion; unmarked tasks
                    // keep existing on Google but lose their sync entry.
                    deleteTasks.Clear();
                    del_items.ForEach(x =>
                    {
                        if (!x.Delete)
                        {
                            syncTable.RemoveEntryByGoogleId(feedMapping.FeedId, ((GD.Task)x.Object).Id);
                        }
                        else
                        {
                            deleteTasks.Add((GD.Task)x.Object);
                        }
                    });

                    //////
                    if (OnStatus != null) OnStatus("Deleting Google tasks ...", null, 0, 0);

                    var results = _taskService.DeleteTasks(deleteTasks);
                    foreach (var result in results)
                    {
                        EventLogger.Trace("Delete Result: [{0}] [{1}] [{2}] [{3}]", result.Index, result.Status, result.Message, result.Error == null ? -1 : result.Error.Code);

                        // The entry is removed when the delete succeeded, or when Google reports
                        // NotFound or Gone, since the task no longer exists either way.
                        if (result.Error == null || result.Status == GL.QueryStatus.NotFound || result.Status == GL.QueryStatus.Gone)
                        {
                            SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, result.Item.Id, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
                            if (syncEntry != null)
                            {
                                syncTable.RemoveEntry(syncEntry);
                            }
                        }
                    }
                }
            }

            if (feedMapping.MoveCompletedTasksToFolder &&
                !string.IsNullOrEmpty(feedMapping.MoveToFolderId))
            {
                MoveCompletedOutlookTasks(feedMapping, syncTable, folder).ForEach(syncEntries.Add);
            }

            return true;
        }

        #region Private methods (write entries)
        /// <summary>
        /// Copies a Google task onto an existing or new Outlook item and returns that item unsaved;
        /// the caller saves it. newEntry gates the steps that apply only to a freshly created item.
        /// </summary>
        private TaskItemEx WriteOutlookTask(GD.Task entry, OL.MAPIFolder folder, TaskItemEx taskItem, TaskFeedMapping feedMapping, bool newEntry)
        {
            EventLogger.Trace("WriteOutlookTask()");

            // Assign Categories
            if ((feedMapping.AssignCategoresToNewItems & newEntry) || (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory))
            {
                // Categories are merged only for a new item with AssignCategoresToNewItems, or
                // when FilterByCategory is on without RestrictByCategory, and one of the assign
                // flags must also be set.
                if (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores)
                {
                    if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                    {
                        // Mapping categories are added to the item's existing ones without
                        // duplicates, then joined with the current culture's list separator. For
                        // example, existing Work with mapping Work and Home, and a comma
                        // separator, gives Work,Home.
                        StringCollection cats = ParseUtil.SplitString(taskItem.Categories);
                        for (int i = 0; i < feedMapping.Categories.Length; ++i)
                        {
                            if (!ParseUtil.Contains(cats, feedMapping.Categories[i]))
                                cats.Add(feedMapping.Categories[i]);
                        }

                        string cl = null;
                        foreach (string cat in cats)
                        {
                            // The separator is added only before the second and later categories,
                            // so the list never starts with one.
                            if (cl != null) cl += System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;

                            cl += cat;
                        }

                        taskItem.Categories = cl;
                    }
                }
            }

            // //
            taskItem.Subject = entry.Title;
            // A missing Google due date becomes the 4501-01-01 marker that the code treats as
            // unset; any other due date is parsed and converted to UTC.
            DateTime newDueDate = (entry.Due == null ? new DateTime(4501, 1, 1) : (GL.TaskService.ParseDate(entry.Due)).ToUniversalTime());
            // A start date later than the new due date is pulled back to the due date, unless the
            // start date is the unset marker.
            if (newDueDate < taskItem.StartDate && taskItem.StartDate.Date.Year != 4501)
            {
                taskItem.StartDate = newDueDate;
            }

            // In start-date mode the Google due date goes to StartDate instead, and Outlook's
            // DueDate is left alone.
            if (!feedMapping.SyncOutlookTaskStartDateWithGoogleDueDate)
            {
                taskItem.DueDate = newDueDate;
            }

            //////
            {
                ////////
                if (newEntry)
                {
			        // A new item first gets an unset start date; the start-date mode step below
			        // runs afterwards and so takes precedence.
			        taskItem.StartDate = new DateTime(4501, 1, 1);
                }

                ////////
                if (feedMapping.SyncOutlookTaskStartDateWithGoogleDueDate)
                {
                    taskItem.StartDate = newDueDate;
                }

                ////////
                string notes = entry.Notes;
                // The bracketed X- tags are the ones WriteGoogleTask appends, one per line; they
                // are read back only when SyncTaskPropInNotes is on.
                if (feedMapping.SyncTaskPropInNotes && !string.IsNullOrEmpty(notes))
                {
                    Match m = Regex.Match(notes, @"\[X-REMINDER\:(.*)\]");
                    if (m.Success)
                    {
                        // The reminder is read as UTC because WriteGoogleTask writes it in UTC
                        // with the "s" format.
                        taskItem.ReminderTime = DateTime.Parse(m.Groups[1].Value, null, DateTimeStyles.AssumeUniversal);
                    }
                    m = Regex.Match(notes, @"\[X-REMINDER-SET\:(.*)\]");
                    if (m.Success)
                    {
                        taskItem.ReminderSet = bool.Parse(m.Groups[1].Value);
                    }
                    m = Regex.Match(notes, @"\[X-STATUS\:(.*)\]");
                    if (m.Success)
                    {
                        // Status and importance are written as enum names, so Enum.Parse turns
                        // them back into the same Outlook values.
                        taskItem.Status = (OL.OlTaskStatus)Enum.Parse(typeof(OL.OlTaskStatus), m.Groups[1].Value);
                    }
                    m = Regex.Match(notes, @"\[X-IMPORTANCE\:(.*)\]");
                    if (m.Success)
                    {
                        taskItem.Importance = (OL.OlImportance)Enum.Parse(typeof(OL.OlImportance), m.Groups[1].Value);
                    }
                    m = Regex.Match(notes, @"\[X-PERCENT-COMPLETE\:(.*)\]");
                    if (m.Success)
                    {
                        taskItem.PercentComplete = int.Parse(m.Groups[1].Value);
                    }
                    m = Regex.Match(notes, @"\[X-DATE-COMPLETED\:(.*)\]");
                    if (m.Success)
                    {
                        taskItem.DateCompleted = DateTime.Parse(m.Groups[1].Value);
                    }
                }
                // The tags are stripped whether or not SyncTaskPropInNotes is on, so they never
                // show up in the Outlook body.
                if (!string.IsNullOrEmpty(notes))
                {
                    notes = Regex.Replace(notes, @"\[X-REMINDER\:(.*)\]", "");
                    notes = Regex.Replace(notes, @"\[X-REMINDER-SET\:(.*)\]", "");
                    notes = Regex.Replace(notes, @"\[X-STATUS\:(.*)\]", "");
                    notes = Regex.Replace(notes, @"\[X-IMPORTANCE\:(.*)\]", "");
                    notes = Regex.Replace(notes, @"\[X-PERCENT-COMPLETE\:(.*)\]", "");
                    notes = Regex.Replace(notes, @"\[X-DATE-COMPLETED\:(.*)\]", "");
                }
                taskItem.Body = notes;

                ///////////
                if ((null != entry.Completed) != taskItem.Complete)
                {
                    // This runs only when completion differs between the sides: an open Google
                    // task resets a complete Outlook item to not started, and a completed Google
                    // task sets DateCompleted from Google's completion time.
                    if (entry.Completed == null && taskItem.Complete)
                    {
                        taskItem.Status = OL.OlTaskStatus.olTaskNotStarted;
                    }
                    else if (entry.Completed != null)
                    {
                        taskItem.DateCompleted = GL.TaskService.ParseDate(entry.Completed);
                    }
                }

                //////
                // We always updated just to make sure everythign is as it shoudl be.
                // Could be an uneeded precaution, but still lets keep it in here for
                // the time being.
                if (feedMapping.AutoSyncCategoryWithFolder)
                {
                    // The parent list's title replaces all categories unless it already appears in
                    // them, compared case-insensitively as a substring. For example, with
                    // categories Work and Home, list Home is kept as is, while list Errands
                    // replaces both with Errands.
                    GD.TaskList taskList = _taskService.FindTaskListById(entry.Parent);
                    if (taskList != null)
                    {
                        if (taskItem.Categories == null || !taskItem.Categories.ToLower().Contains(taskList.Title.ToLower()))
                        {
                            taskItem.Categories = taskList.Title;
                        }
                    }
                }

                //////
                // Assign default priority if found.
                if (newEntry)
                {
                    // The default priority applies only to new items, and it runs after the notes
                    // parsing, so it overrides any X-IMPORTANCE value.
                    if (feedMapping.DefaultOutlookTaskPriority == TaskFeedMapping.TaskPriority.High)
                    {
                        taskItem.Importance = OL.OlImportance.olImportanceHigh;
                    }
                    else if (feedMapping.DefaultOutlookTaskPriority == TaskFeedMapping.TaskPriority.Low)
                    {
                        taskItem.Importance = OL.OlImportance.olImportanceLow;
                    }
                    else if (feedMapping.DefaultOutlookTaskPriority == TaskFeedMapping.TaskPriority.Normal)
                    {
                        taskItem.Importance = OL.OlImportance.olImportanceNormal;
                    }
                }
            }

            return (taskItem);
        }

        #endregion


        #region Utility methods
        private string ExtractParam(string def, string src, string match) 
        {
            Match m = Regex.Match(src, match);
            if (m.Success)
                return m.Groups[1].Value;
            return def;
        }

        /// <summary>
        /// Builds or refreshes a Google task from an Outlook item: a new task object is made when
        /// none is given, due and completion are rebuilt from Outlook, optional property tags are
        /// appended to the notes, and with AutoSyncCategoryWithFolder the target list is taken from
        /// the first category.
        /// </summary>
        private GD.Task WriteGoogleTask(GD.Task task, TaskItemEx taskItem, TaskFeedMapping feedMapping)
        {
            EventLogger.Trace("WriteGoogleTask()");

            if (task == null) {
                task = new GD.Task();
            }

            string notes = "";
            notes += ParseUtil.StripSpecialChars(_outlookService.GetTaskBody2(_outlook, taskItem));

            if (string.IsNullOrEmpty(task.Id) && !string.IsNullOrEmpty(feedMapping.GoogleFeedPath))
            {
                task.Parent = feedMapping.GoogleFeedPath;
            }

            // The old due time of day in UTC is captured before Due is cleared below; it is null
            // for a new task or one without a due date.
            TimeSpan? taskTime = task.Due != null ? (TimeSpan?)(GL.TaskService.ParseDate(task.Due).ToUniversalTime().TimeOfDay) : null;

            task.Title = ParseUtil.StripLineBreaks(taskItem.Subject);
            // Due, Completed and Status are reset so that a value cleared in Outlook is also
            // cleared on Google; Status stays needsAction unless the item is complete.
            task.Due = null;
            task.Completed = null;
            task.Status = "needsAction";
            task.Parent = feedMapping.GoogleFeedPath;

            if (!feedMapping.SyncOutlookTaskStartDateWithGoogleDueDate)
            {
                if (taskItem.DueDate.Year != 4501)
                {
                    // DueDate is only labelled UTC, not converted, so its clock value is sent
                    // unchanged with a Z suffix.
                    task.Due = (DateTime.SpecifyKind(taskItem.DueDate, DateTimeKind.Utc)).ToString("yyyy-MM-dd\\THH\\:mm\\:ss.fff\\Z");
                }
            }

            // Start-date mode uses StartDate instead; the unset marker leaves Due null.
            if (feedMapping.SyncOutlookTaskStartDateWithGoogleDueDate)
            {
                if (taskItem.StartDate.Year != 4501)
                {
                    task.Due = (DateTime.SpecifyKind(taskItem.StartDate, DateTimeKind.Utc)).ToString("yyyy-MM-dd\\THH\\:mm\\:ss.fff\\Z");
                }
            }
           
            if (task.Due != null && taskTime != null)
            {
                // This adds the old UTC time of day to the new date, which is read as UTC midnight.
                task.Due = GL.TaskService.ParseDate(task.Due).ToUniversalTime().Add(taskTime.Value).ToString("yyyy-MM-dd\\THH\\:mm\\:ss.fff\\Z");
            }

            if (taskItem.Status == OL.OlTaskStatus.olTaskComplete)
            {
                // Completion time is converted to UTC, and the status string becomes completed.
                task.Completed = taskItem.DateCompleted.ToUniversalTime().ToString("yyyy-MM-dd\\THH\\:mm\\:ss.fff\\Z");
                task.Status = "completed";
            }

            // The tags are appended after the notes are cleaned, so cleanup never touches them.
            task.Notes = ParseUtil.CleanupNotes(notes);

            // Extended properties
            if (feedMapping.SyncTaskPropInNotes)
            {
                // Sync these in the notes field so we can make them consistent operations between
                // tasks and calendars.
                task.Notes += "\n[X-REMINDER:" + (taskItem.ReminderTime.ToUniversalTime()).ToString("s") + "]";
                // Each tag goes on its own line, which matches the single-line regexes that
                // WriteOutlookTask uses to read them back.
                task.Notes += "\n[X-REMINDER-SET:" + taskItem.ReminderSet.ToString() + "]";
                task.Notes += "\n[X-STATUS:" + taskItem.Status.ToString() + "]";
                task.Notes += "\n[X-IMPORTANCE:" + taskItem.Importance.ToString() + "]";
                task.Notes += "\n[X-PERCENT-COMPLETE:" + taskItem.PercentComplete.ToString() + "]";
                task.Notes += "\n[X-DATE-COMPLETED:" + taskItem.DateCompleted.ToString() + "]";
            }

            if (feedMapping.AutoSyncCategoryWithFolder && !string.IsNullOrEmpty(taskItem.Categories))
            {
                // The first category names the target list, which is created when no list has that
                // title; it overrides the mapping's list as the parent.
                StringCollection categories = ParseUtil.SplitString(taskItem.Categories);
                GD.TaskList taskList = _taskService.FindTaskList(categories[0]);
                if (taskList == null)
                {
                    taskList = new GD.TaskList { Title = categories[0] };
                    taskList = _taskService.InserTaskList(taskList);
                }

                task.Parent = taskList.Id;
            }

            return (task);
        }

        /// <summary>
        /// Looks up Outlook items by title and by UTC due date, if there is one. A search failure
        /// is rethrown with the task title. The first item not already linked for this feed, list
        /// and folder is returned, or null.
        /// </summary>
        private TaskItemEx FindOutlookTask(OL.MAPIFolder folder, GD.Task taskEntry, TaskFeedMapping feedMapping, SyncTable syncTable) 
        {
            EventLogger.Trace("FindOutlookTask() => [{0}] [{1}]", taskEntry.Title, taskEntry.Due);

            DateTime? dt = null;
            if (taskEntry.Due != null)
            {
                dt = new DateTime?(GL.TaskService.ParseDate(taskEntry.Due).ToUniversalTime());
            }

            List<TaskItemEx> items = null;
            try 
            {
                items = _outlookService.FindOutlookTask(folder, taskEntry.Title, dt);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Failure while searching for matching Outlook task: {0}. {1}", taskEntry.Title, ex.Message));
            }
            
            //////
            // Had to really expand the logic in order to check for the unique syncmap id and narrow down
            // what we should be looking up.  This way outlook entries are not overlapped any folder for 
            // any mapping (google source, or outlook folder).
            return items.FirstOrDefault(x => 
                    syncTable.FindByOutlookGoogleID(x.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId) == null);
        }

        /// <summary>
        /// Returns true only when both sides changed since the stored stamps. It returns false when
        /// either item is missing or when either stored ID is empty.
        /// </summary>
        public bool IsCollision(GD.Task task, TaskItemEx taskItem, SyncEntry syncEntry)
        {
            EventLogger.Trace("IsCollision()");

            bool collision = false;

            if (task == null || taskItem == null)
            {
                return false;
            }

            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
            {
                return false;
            }

            DateTimeFormatInfo culture = (new CultureInfo("en-US", false).DateTimeFormat);

            ////////////////////////////////////
            // Outlook Edit and Google Edit (conflict), use newer between the two and update local entry.
            if (IsModified(syncEntry, taskItem) && IsModified(syncEntry, task))
            {
                // Ok now we have a conflict...
                //////
                collision = true;
            }

            if (collision)
            {
                EventLogger.Trace("Outlook => Sync [{0}] Item [{1}]", syncEntry.OUTLOOK_LASTUPDATE.ToUniversalTime().ToString("s"), taskItem.LastModificationTime.ToUniversalTime().ToString("s"));
                EventLogger.Trace("Google  => Sync [{0}] Item [{1}]", syncEntry.GOOGLE_LASTUPDATE.ToUniversalTime().ToString("s"), GL.TaskService.ParseDate(task.Updated).ToUniversalTime().ToString("s"));
            }

            EventLogger.Trace("IsCollision() => [{0}]", (collision ? "Yes" : "No"));

            return (collision);
        }

        /// <summary>
        /// The comparison is strict and done in UTC, so equal stamps return false here and in
        /// IsGoogleEntryNewer; on a tie with OverwriteOlderEntries, both directions skip the task.
        /// </summary>
        public bool IsOutlookEntryNewer(GD.Task entry, TaskItemEx taskItem) 
        {
            EventLogger.Trace(string.Format("IsOutlookEntryNewer() => Google [{0}] Outlook [{1}]", GL.TaskService.ParseDate(entry.Updated).ToString("s"), taskItem.LastModificationTime.ToString("s")));

            return taskItem.LastModificationTime.ToUniversalTime() > GL.TaskService.ParseDate(entry.Updated).ToUniversalTime(); 
        }

        public bool IsGoogleEntryNewer(GD.Task entry, TaskItemEx taskItem)
        {
            EventLogger.Trace(string.Format("IsGoogleEntryNewer() => Google [{0}] Outlook [{1}]", GL.TaskService.ParseDate(entry.Updated).ToString("s"), taskItem.LastModificationTime.ToString("s")));

            return (taskItem.LastModificationTime.ToUniversalTime() < GL.TaskService.ParseDate(entry.Updated).ToUniversalTime());
        }

        /// <summary>
        /// The Google side counts as unchanged when its Updated stamp equals the stored one to the
        /// second, or when its ETag equals the stored sync tag. For example, stored 10:00:00.400
        /// against current 10:00:00.900 gives the same "s" string, so it is unchanged.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, GD.Task task) 
        {
            if (syncEntry == null || task == null)
            {
                return (false);
            }

            // The stored stamp is used as it is, and the current one is converted to UTC; both
            // sync loops store stamps after ToUniversalTime, so the two line up.
            DateTime syncDate = syncEntry.GOOGLE_LASTUPDATE;
            DateTime curDate = GL.TaskService.ParseDate(task.Updated).ToUniversalTime();

            EventLogger.Trace("IsModified() => LastSync [{0}] CurrentSync [{1}]", syncDate.ToString("s"), curDate.ToString("s"));

            if (curDate.ToString("s") == syncDate.ToString("s") || syncEntry.EXTERNAL_SYNC_TAG == task.ETag)
            {
                return (false);
            }

            return (true);
        }

        /// <summary>
        /// The Outlook side has no tag, so only its modification time, compared to the second,
        /// decides whether it changed.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem)
        {
            if (syncEntry == null || taskItem == null)
            {
                return (false);
            }

            DateTime syncDate = syncEntry.OUTLOOK_LASTUPDATE;
            DateTime curDate = taskItem.LastModificationTime.ToUniversalTime();

            EventLogger.Trace("IsModified() => LastSync [{0}] CurrentSync [{1}]", syncDate.ToString("s"), curDate.ToString("s"));
            
            if (curDate.ToString("s") == syncDate.ToString("s"))
            {
                return (false);
            }
            
            return (true);
        }

        /// <summary>
        /// Passes the Outlook IDs of all the feed's entries to the service, which moves completed
        /// tasks and returns the IDs it moved. The matching entries are returned; they are not
        /// changed here.
        /// </summary>
        private List<SyncEntry> MoveCompletedOutlookTasks(TaskFeedMapping feedMapping, SyncTable syncTable, OL.MAPIFolder taskFolder)
        {
            if (OnStatus != null) OnStatus("Moving completed tasks ...", null, 0, 0);

            SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            List<string> syncIdsIn = new List<string>();
            syncEntries.ForEach(x => syncIdsIn.Add(x.OUTLOOK_ENTRYID));

            List<string> syncIdsOut = _outlookService.MoveCompletedOutlookTasks(feedMapping.MoveToFolderId, feedMapping.MoveToFolderStoreId, syncIdsIn, feedMapping.OutlookStoreId);

            return ((from x in syncEntries where syncIdsOut.Contains(x.OUTLOOK_ENTRYID) select x).ToList());
        }
        #endregion
    }
}
