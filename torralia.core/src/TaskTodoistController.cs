namespace torralia.core {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Collections.Specialized;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;
    using torralia.core.configuration;
    using utility;

    using Outlook = Microsoft.Office.Interop.Outlook;
    using ObjectCache;
    using TodoistLib;
    using TodoistLib.Models;

    public class TaskTodoistController : IController
    {
        /// <summary>
        /// Each Update method clears this flag when it starts and checks it before each item and in
        /// its error handler, returning false once it is set; a request made before a pass starts
        /// is lost when that pass clears it.
        /// </summary>
        private bool m_bAbortSync = false;

        /// <summary>
        /// Subject or content of the item being processed; this is the text handed to OnError, so a
        /// failure is reported against a named task.
        /// </summary>
        private string m_activeSubject;

        /// <summary>
        /// Raised when an item throws anything other than InvalidCredentialsException; a handler
        /// that sets retry to false lets the pass continue with the next item, otherwise the pass
        /// returns false.
        /// </summary>
        public event OnTaskErrorHandler OnError;
        /// <summary>
        /// Progress callback taking a caption, the current subject or null, and a current and total
        /// count; every call site checks for a subscriber first.
        /// </summary>
        public event OnStatusEventHandler OnStatus;
        public event OnTaskGenericCollisionHandler2 OnCollision;

        /// <summary>
        /// Wraps the Outlook application passed to the constructor; folder lookups, task reads,
        /// saves, moves and deletes all go through it.
        /// </summary>
        private OutlookService _outlookService;
        private TodoistLib.TodoistService _service;

        public string ActiveSubject
        {
            get { return m_activeSubject; }
            set
            {
                m_activeSubject = value;
            }
        }

        /// <summary>
        /// Only sets the flag; the running loop notices it at the top of its next item or when the
        /// current item fails, and a set flag also skips the deletion stage.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            m_bAbortSync = true;
        }

        public TaskTodoistController(Outlook._Application outlook, TodoistService service)
        {
            this._service = service;
            this._outlookService = new OutlookService(outlook);
        }

        /// <summary>
        /// Forces a fresh login for the mapping's username: stored authorization is cleared and
        /// then requested again, with the native browser flow when USE_NATIVE_AUTH_BROWSER7 is set
        /// and the web flow otherwise.
        /// </summary>
        public static void ValidateTodoistAccount(Outlook._Application outlook, UserSettings userSettings, TaskFeedMapping feedMapping)
        {
            using (JsonObjectCache cache = new JsonObjectCache(Path.Combine(Controller.WorkingDir, @"Cache\Todoist", feedMapping.Username), JsonObjectCache.CacheMode.Persistent, "cache"))
            {
                TodoistContext context = new TodoistContext() { Username = feedMapping.Username, Cache = cache };

                AuthMode authMode = (userSettings.USE_NATIVE_AUTH_BROWSER7) ? AuthMode.Native : AuthMode.Web;

                TodoistService service = new TodoistService(Controller.WorkingDir, context, authMode);
                // Unauthorize runs first so Authorize cannot reuse an earlier token and has to
                // authorize again.
                service.Unauthorize();
                service.Authorize();
            }
        }
        public bool UpdateOutlookTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            // Without registration, deletes are turned off on the mapping object itself, so the
            // change is visible to the caller after the pass.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (String.IsNullOrEmpty(feedMapping.OutlookFolderId))
            {
                throw new Exception("No Outlook task folder selected for mapping.");
            }

            // Cleared only after the folder checks, so an earlier abort request does not stop this
            // pass.
            m_bAbortSync = false;
            Outlook.MAPIFolder folder = this._outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (folder == null)
            {
                throw new Exception(String.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Todoist tasks"));
            }

            // build list to detect possible deletes.
            IList<long> syncList = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            // Holds the value passed to the service to select one project's items; it is also
            // stored as the source of each sync entry and used in the sync-table lookups.
            string feedPath = feedMapping.GoogleFeedPath;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Todoist Task List     = " + feedPath);
            EventLogger.Trace("Outlook Folder        = " + folder.FolderPath);
            EventLogger.Trace("Sync Entries          = " + syncList.Count);
            EventLogger.Trace("=================================================================");

            if (OnStatus != null)
                OnStatus("Reading Todoist tasks ...", "...", 0, 0);

            IEnumerable<TodoistItem> items;
            try
            {
                // With AutoSyncCategoryWithFolder every item in the account is read regardless of
                // project; otherwise only the items selected by feedPath.
                items = (feedMapping.AutoSyncCategoryWithFolder) ? this._service.GetItems(false) : this._service.GetItems(feedPath, false);
            }
            catch (Exception ex)
            {
                // Read failures are logged and rethrown, so the pass ends before any Outlook
                // change is made.
                EventLogger.Trace("Error reading Todoist tasks. " + ex.Message );
                throw;
            }

            TaskItemEx olItem = null;

            // naggCount is passed by reference to Controller.NaggTime on each item; once that call
            // returns true the loop stops, ids of items not yet reached stay in syncList, and the
            // move and deletion stages still run.
            int current = 0, naggCount = 0;
            // Count enumerates the sequence once for the progress total before the foreach
            // enumerates it again.
            int total = items.Count();

            foreach (TodoistItem taskEntry in items)
            {
                // Returning here skips the move and deletion stages, so an aborted pass deletes
                // nothing.
                if (m_bAbortSync)
                    return false;

                SyncEntry syncEntry = null;
                try
                {
                    // Set first so that an exception anywhere below is reported against this
                    // item's content.
                    this.ActiveSubject = taskEntry.content;

                    current++;
                    if (OnStatus != null)
                        OnStatus("Reading Todoist task ...", this.ActiveSubject, current, total);

                    EventLogger.Trace("Reading sync entry ...");
                    syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, taskEntry.id, feedPath, feedMapping.OutlookFolderId);

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Task EntryId   : " + taskEntry.id);
                    EventLogger.Trace("Task Name      : " + ActiveSubject);
                    EventLogger.Trace("=================================================================");

                    if (Controller.NaggTime(ref naggCount))
                        break;

                    if (syncEntry != null)
                    {
                        // Check to see if this item has been updated ...
                        if (!IsModified(syncEntry, taskEntry))
                        {
                            // Unchanged items are struck from syncList so they are not treated as
                            // deleted, and continue skips the Outlook write entirely.
                            syncList.Remove(syncEntry.ID);
                            continue;
                        }
                    }

                    olItem = null;
                    if (syncEntry != null)
                    {
                        try
                        {
                            // The stored Outlook entry id is resolved in the mapped folder, with
                            // the follow-up folder ids passed along for the lookup.
                            olItem = this._outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
                        }
                        catch (Exception ex)
                        {
                            // A linked task that cannot be read is skipped and its id struck, so
                            // this pass neither recreates nor deletes it.
                            EventLogger.TraceError("Failure reading Outlook task.", ex);
                            if (syncEntry != null)
                                syncList.Remove(syncEntry.ID);
                            continue;
                        }
                    }

                    if (feedMapping.DoNotSyncCompletedTasks)
                    {
                        if (syncEntry != null && olItem != null)
                        {
                           if ((taskEntry.CompletionDate.HasValue || taskEntry._checked == true) && olItem.Complete)
                            {
                                // Removing the entry drops the link, so the pair is no longer
                                // tracked on later passes; striking the id keeps the Outlook task
                                // out of the deletion stage.
                                syncTable.RemoveEntry(syncEntry);
                                syncList.Remove(syncEntry.ID);
                                continue;
                            }
                        }

                        if (syncEntry == null)
                        {
                            if (taskEntry.CompletionDate.HasValue || taskEntry._checked == true) continue;
                        }
                    }

                    // Reached for unlinked items and for linked ones whose Outlook read returned
                    // null; the main folder is searched by content and due date first, then each
                    // follow-up folder in order.
                    if (olItem == null)
                    {
                        if (OnStatus != null)
                            OnStatus("Searching Outlook tasks ...", null, current, total);

                        olItem = FindOutlookTask(folder, taskEntry, feedMapping, syncTable);

                        if (olItem == null)
                        {
                            if (feedMapping.FollowupFolderId != null)
                            {
                                foreach (string folderId in feedMapping.FollowupFolderId)
                                {
                                    // Each follow-up folder is resolved in the mapping's store,
                                    // and the first folder that yields a match ends the search.
                                    Outlook.MAPIFolder followupFolder = this._outlookService.GetFolder(folderId, feedMapping.OutlookStoreId);
                                    olItem = FindOutlookTask(followupFolder, taskEntry, feedMapping, syncTable);
                                    if (olItem != null)
                                        break;
                                }
                            }
                        }
                    }

                    // A collision needs a linked pair that changed on both sides since the last
                    // sync, as IsCollision decides.
                    if (olItem != null && syncEntry != null)
                    {
                        // Check for a sync collision ...
                        if (IsCollision(taskEntry, olItem, syncEntry))
                        {
                            // IsTodoistTaskNewer returns false, so with overwrite enabled every
                            // collision here keeps the Outlook version: the id is struck and
                            // nothing is written.
                            if (feedMapping.OverwriteOlderEntries)
                            {
                                if (!IsTodoistTaskNewer(taskEntry, olItem))
                                {
                                    syncList.Remove(syncEntry.ID);
                                    continue;
                                }
                            }
                            else
                            {
                                ConflictResolve resolve = ConflictResolve.SkipOver;
                                OnCollision(olItem, taskEntry, ref resolve);
                                if ((resolve == ConflictResolve.KeepThis) || (resolve == ConflictResolve.SkipOver))
                                {
                                    if (resolve == ConflictResolve.KeepThis && syncEntry != null)
                                    {
                                        syncEntry.EXTERNAL_SYNC_TAG = taskEntry.sync_id;
                                        syncTable.Set(syncEntry, true);
                                    }

                                    if (syncEntry != null)
                                        syncList.Remove(syncEntry.ID);

                                    continue;
                                }
                            }
                        }
                    }

                    if (OnStatus != null)
                        OnStatus("Saving Outlook task ...", null, current, total);

                    // Captured before the call because UpsertOutlookTask replaces a null olItem
                    // with a new task; it decides whether category assignment for new items
                    // applies.
                    bool newEntry = (olItem == null);
                    olItem = UpsertOutlookTask(taskEntry, folder, olItem, feedMapping, newEntry);

                    // A new SyncEntry is created only after the Outlook task exists, because the
                    // link needs its EntryID.
                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    syncEntry.GOOGLE_ENTRYID = taskEntry.id;
                    syncEntry.GOOGLE_ENTRYURI = taskEntry.id;
                    syncEntry.OUTLOOK_ENTRYID = olItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = olItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedPath;
                    syncEntry.EXTERNAL_SYNC_TAG = taskEntry.sync_id;
                    syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;

                    syncTable.Set(syncEntry, true);
                    syncList.Remove(syncEntry.ID);

                }
                catch (Exception ex)
                {
                    // An abort raised while an item failed takes precedence over error reporting.
                    if (m_bAbortSync)
                        return false;

                    // Credential failures always end the pass by propagating to the caller.
                    if (ex is InvalidCredentialsException) throw;

                    // retry starts true, so with no OnError subscriber any item error ends the
                    // pass with false.
                    bool retry = true;
                    if (OnError != null)
                        OnError(ex, feedMapping, ActiveSubject, ref retry);

                    if (retry)
                        return false;
                }

                // Runs for items that finish without a continue, including ones whose error the
                // handler tolerated, so their link is not treated as deleted.
                if (syncEntry != null)
                    syncList.Remove(syncEntry.ID);
            }

            // Runs after the item loop and before deletions whenever the option and a target
            // folder are set, including after a NaggTime break.
            if (feedMapping.MoveCompletedTasksToFolder && !string.IsNullOrEmpty(feedMapping.MoveToFolderId))
            {
                MoveCompletedOutlookTasks(feedMapping, syncTable, folder);
            }

            // Remove the remaining sync entries
            if (feedMapping.AllowDeletes && syncList.Count > 0 && !m_bAbortSync)
            {
                // The ids still in syncList are links whose item was not struck during the loop,
                // so their Outlook tasks are candidates for deletion.
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + syncList.Count + "] Outlook task(s)");
                EventLogger.Trace("=================================================================");

                // The dialog collects the candidates and is shown only when ConfirmDeletes is set;
                // otherwise its selection is used as is.
                frmDeleteItems dlgDelete = new frmDeleteItems(
                                                    frmDeleteItems.DeleteType.Outlook,
                                                    frmDeleteItems.DeleteItemType.Task,
                                                    folder.FullFolderPath);

                // The loop reads syncList by index and does not change it, so each leftover id is
                // visited once.
                for (int i = 0; i < syncList.Count && syncList.Count > 0; i++)
                {
                    SyncEntry syncEntry = syncTable.GetEntry(syncList[i], feedMapping.FeedId);
                    olItem = null;
                    try
                    {
                        if (OnStatus != null)
                            OnStatus("Reading Outlook task ...", null, i + 1, syncList.Count);

                        // A failed read is only logged; olItem stays null and the link is dropped
                        // below.
                        olItem = this._outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
                    }
                    catch (System.Exception ex)
                    {
                        // Item may have been deleted -- ignore error
                        EventLogger.TraceError("Failure while reading Outlook task. ", ex);
                    }

                    if (olItem != null)
                    {
                        // The label prefix is the start date, else the due date, as yyyy-MM-dd;
                        // year 4501 is Outlook's unset date, and a task with neither date gets the
                        // NoDueDate text.
                        string key = "NoDueDate ";
                        if (olItem.StartDate.Year != 4501)
                            key = olItem.StartDate.ToString("yyyy-MM-dd");
                        else if (olItem.DueDate.Year != 4501)
                            key = olItem.DueDate.ToString("yyyy-MM-dd");

                        // The Outlook task itself is attached to the entry, so the chosen entries
                        // can be deleted without another lookup.
                        dlgDelete.AddSelection("[" + key + "] " + olItem.Subject, olItem, false);
                    }
                    else
                    {
                        // Item has probably been deleted as a recurring appointment - remove the syncl entry
                        if (syncEntry != null)
                            syncTable.RemoveEntry(syncEntry);
                    }
                }

                // Read before any dialog appears; when ConfirmDeletes is off this is the final
                // list.
                List<frmDeleteItems.DeleteEntry> entries = dlgDelete.GetSelection();

                if (feedMapping.ConfirmDeletes && entries.Count > 0)
                {
                    // Any result other than OK clears the list, so cancelling deletes nothing and
                    // also leaves the links in place.
                    DialogResult dlgResult = dlgDelete.ShowDialog();
                    if (dlgResult == DialogResult.OK)
                        entries = dlgDelete.GetSelection();
                    else
                        entries.Clear();
                }

                if (entries.Count > 0)
                {
                    // The progress total is the dialog's item count, while the counter advances
                    // only for entries being deleted.
                    int deleteTotal = dlgDelete.GetItemCount();
                    int deleteCurrent = 0;

                    foreach (frmDeleteItems.DeleteEntry entry in entries)
                    {
                        try
                        {
                            olItem = entry.Object as TaskItemEx;
                            if (m_bAbortSync)
                                return false;

                            // The link is found again from the Outlook side, since the dialog
                            // entry carries only the task.
                            SyncEntry syncEntry = syncTable.FindByOutlookGoogleID(olItem.EntryID, feedPath, folder.EntryID, feedMapping.FeedId);

                            // An entry the user chose to keep is unlinked instead, so it is not
                            // offered again and FindOutlookTask can pair it anew on a later pass.
                            if (!entry.Delete)
                            {
                                if (syncEntry != null)
                                    syncTable.RemoveEntry(syncEntry);

                                continue;
                            }

                            if (OnStatus != null) 
                                OnStatus("Deleting Outlook task ...", olItem.Subject, ++deleteCurrent, deleteTotal);

                            // The task is deleted only while a link exists, and the link is
                            // removed right after.
                            if (syncEntry != null)
                            {
                                this._outlookService.DeleteOutlookTask(olItem);
                                syncTable.RemoveEntry(syncEntry);
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failed delete is logged and the loop continues with the next
                            // entry.
                            EventLogger.TraceError("Failure while deleting task. ", ex);
                        }
                    }
                }
            }

            // Also reached after a NaggTime break or when the delete dialog was cancelled.
            return true;
        }

        public bool UpdateTodoistTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (String.IsNullOrEmpty(feedMapping.OutlookFolderId))
            {
                throw new Exception("No Outlook task folder selected for mapping.");
            }

            m_bAbortSync = false;
            Outlook.MAPIFolder folder = this._outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (folder == null)
            {
                throw new Exception(String.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Todoist tasks"));
            }

            // build list to detect possible deletes.
            IList<long> syncList = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            Outlook.Items outlookItems = folder.Items;

            if (OnStatus != null)
                OnStatus("Searching Outlook tasks ...", null, 0, 0);

            // have to pull to an in-memory collection due to OL bug.
            outlookItems = folder.Items;
            // Sorted by IsRecurring and Ordinal, descending, before the items are copied into a
            // list, so the loop below works on that copy and not on the live collection.
            outlookItems.Sort("[IsRecurring] AND [Ordinal]", true);
            var count = outlookItems.Count;

            var olItems = new List<TaskItemEx>();
            // Follow-up folder items come first in the list, ahead of the main folder's tasks.
            olItems.AddRange(this._outlookService.GetFollowupItems(feedMapping.FollowupFolderId, feedMapping.OutlookStoreId));

            for (var i = 0; i < count; i++)
            {
                // Outlook collections are 1-based, hence i + 1; anything that is not a task item
                // fails the cast and is left out.
                Outlook._TaskItem outlookItem = outlookItems[i + 1] as Outlook._TaskItem;
                if (outlookItem != null)
                {
                    olItems.Add(new TaskItemEx(outlookItem));
                }
            }
            // From here count is the in-memory total, follow-ups included, used for progress.
            count = olItems.Count;

            // This check runs after the Outlook read, so a mapping without a project fails only
            // after the folder has been enumerated.
            if (String.IsNullOrEmpty(feedMapping.GoogleFeedPath))
            {
                throw new Exception("Todoist task sync mapping missing task project/folder selection.");
            }

            string feedPath = feedMapping.GoogleFeedPath;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Todoist Task List  = " + feedPath);
            EventLogger.Trace("Outlook Folder        = " + folder.FolderPath);
            EventLogger.Trace("Sync Entries          = " + syncList.Count);
            EventLogger.Trace("=================================================================");

            TaskItemEx olItem = null;

            int current = 0, naggCount = 0;

            List<TodoistItem> newItems = new List<TodoistItem>();
            List<TodoistItem> existingItems = new List<TodoistItem>();
            Dictionary<String, SyncEntry> links = new Dictionary<string, SyncEntry>();

            foreach (TaskItemEx o in olItems)
            {
                if (m_bAbortSync)
                    return false;

                TodoistItem item = null;
                SyncEntry syncEntry = null;
                
                try
                {
                    current++;

                    if (olItem != null)
                    {
                        olItem.Dispose();
                        olItem = null;
                    }
                    olItem = o;

                    if (olItem == null)
                    {
                        EventLogger.Trace("Folder contains an unsupported object type");
                        continue;
                    }

                    if (OnStatus != null)
                        OnStatus("Reading Outlook task ...", (olItem != null) ? olItem.Subject : "", current, count);

                    ActiveSubject = olItem.Subject;

                    // The link is looked up from the Outlook side with the task's EntryID, the
                    // feed path, the folder's EntryID and the feed.
                    syncEntry = syncTable.FindByOutlookGoogleID(olItem.EntryID, feedPath, folder.EntryID, feedMapping.FeedId);

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Task Subject   : " + olItem.Subject);
                    EventLogger.Trace("Task DueDate   : " + olItem.DueDate);
                    EventLogger.Trace("Task Name      : " + olItem.ConversationIndex);
                    EventLogger.Trace("Task EntryID   : " + olItem.EntryID);
                    if (syncEntry != null)
                        EventLogger.Trace("Todoist ID  : " + syncEntry.GOOGLE_ENTRYID);
                    EventLogger.Trace("=================================================================");

                    // An unlinked task with an empty subject is skipped; a linked one with an
                    // empty subject continues.
                    if (syncEntry == null && String.IsNullOrEmpty(olItem.Subject))
                        continue;

                    if (olItem.IsRecurring)
                    {
                        if (syncEntry != null)
                            syncTable.RemoveEntry(syncEntry);

                        EventLogger.Trace("** SKIP ** - Recurring");
                        continue;
                    }

                    if (Controller.NaggTime(ref naggCount))
                        break;

                    // With AutoSyncCategoryWithFolder only tasks that carry at least one category
                    // are pushed.
                    if (feedMapping.AutoSyncCategoryWithFolder && String.IsNullOrEmpty(olItem.Categories))
                        continue;

                    if (syncEntry != null)
                    {
                        // Check to see if the item has any changes to it
                        if (!IsModified(syncEntry, olItem))
                        {
                            // Unchanged means Outlook's modification time still equals the stored
                            // one at second precision; neither side is touched.
                            syncList.Remove(syncEntry.ID);
                            continue;
                        }
                    }

                    // Excluded by category?
                    if (!feedMapping.AutoSyncCategoryWithFolder && feedMapping.OnlySyncUncategorizedItems)
                    {
                        // Only when folder auto-sync is off and OnlySyncUncategorizedItems is set
                        // does any category exclude the task.
                        if (!String.IsNullOrEmpty(olItem.Categories)) continue;
                    }

                    // FilterByCategory keeps only tasks carrying a listed category;
                    // RestrictByCategory excludes tasks carrying one. Both apply only when folder
                    // auto-sync is off.
                    if (!feedMapping.AutoSyncCategoryWithFolder && (feedMapping.FilterByCategory || feedMapping.RestrictByCategory))
                    {
                        bool hasCategory = this._outlookService.ContainsFilteredCategory(olItem.Categories, feedMapping.Categories);
                        if (!hasCategory)
                        {
                            // Skip over any items that don't match the categories;
                            if (feedMapping.FilterByCategory)
                                continue;
                        }
                        else
                        {
                            if (feedMapping.RestrictByCategory)
                            {
                                // Item is excluded, delete it from Todoist?
                                if (syncEntry != null)
                                {
                                    if (feedMapping.AllowDeletes)
                                    {
                                        syncList.Add(syncEntry.ID);
                                        continue;
                                    }
                                    else
                                    {
                                        syncTable.RemoveEntry(syncEntry);
                                        syncList.Remove(syncEntry.ID);
                                    }
                                }

                                EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                                continue;
                            }
                        }
                    }

                    if (syncEntry != null)
                    {
                        item = this._service.GetItem(syncEntry.GOOGLE_ENTRYURI);
                    }

                    if (item == null)
                    {
                        if (OnStatus != null)
                            OnStatus("Searching Todoist tasks ...", null, current, count);

                        item = FindTodoistTask(olItem.Subject, !olItem.Complete && olItem.IsRecurring, olItem.DueDate, olItem.StartDate, feedMapping, syncTable);

                        if (item != null)
                        {
                            syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, item.id, feedPath, feedMapping.OutlookFolderId);
                        }
                    }

                    if (feedMapping.DoNotSyncCompletedTasks && olItem.Complete)
                    {
                        if (syncEntry != null && item != null)
                        {
                            if (item.CompletionDate.HasValue || item._checked == true)
                            {
                                syncTable.RemoveEntry(syncEntry);
                                syncList.Remove(syncEntry.ID);
                                EventLogger.Trace("Skipping Entry - Item marked as completed.");
                                continue;
                            }
                        }
                        
                        if (syncEntry == null)
                        {
                            EventLogger.Trace("Skipping Entry - Item marked as completed.");
                            continue;
                        }
                    }

                    if (olItem != null && syncEntry != null)
                    {
                        // Check for a sync collision ...
                        if (IsCollision(item, olItem, syncEntry))
                        {
                            if (feedMapping.OverwriteOlderEntries)
                            {
                                // Outlook "always" wins ...
                                if (!IsOutlookEntryNewer(item, olItem))
                                {
                                    syncList.Remove(syncEntry.ID);
                                    continue;
                                }
                            }
                            else
                            {
                                ConflictResolve resolve = ConflictResolve.SkipOver;
                                OnCollision(olItem, item, ref resolve);
                                if ((resolve == ConflictResolve.KeepOther) || (resolve == ConflictResolve.SkipOver))
                                {
                                    if (resolve == ConflictResolve.KeepOther && syncEntry != null)
                                    {
                                        syncEntry.OUTLOOK_LASTUPDATE = olItem.LastModificationTime.ToUniversalTime();
                                        syncTable.Set(syncEntry, true);
                                    }

                                    if (syncEntry != null)
                                        syncList.Remove(syncEntry.ID);

                                    continue;
                                }
                            }
                        }
                    }

                    // Captured before UpsertTodoistTask, which creates the item object when it is
                    // null.
                    bool isNewItem = item == null;

                    item = UpsertTodoistTask(item, olItem, feedMapping); 

                    existingItems = existingItems.Where(x => x.id != item.id || item.id == null).ToList();

                    if (isNewItem) {
                        newItems.Add(item);
                    }
                    else {
                        existingItems.Add(item);
                    }

                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();                       
                    }

                    syncEntry.GOOGLE_ENTRYID = item.id;
                    syncEntry.GOOGLE_ENTRYURI = item.id;
                    syncEntry.OUTLOOK_ENTRYID = olItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = olItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedPath;
                    // GOOGLE_LASTUPDATE takes the Outlook modification time as well.
                    syncEntry.GOOGLE_LASTUPDATE = olItem.LastModificationTime.ToUniversalTime();
                    syncEntry.EXTERNAL_SYNC_TAG = item.sync_id;
                    syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;

                    // Existing items are saved to the table now. A new item gets a fresh GUID as
                    // sync_id and its entry waits in links until the upsert returns an id; its id
                    // is still struck from syncList below.
                    if (!isNewItem) {
                        syncTable.Set(syncEntry, true);
                    }
                    else {
                        item.sync_id = Guid.NewGuid().ToString();
                        links.Add(item.sync_id, syncEntry);
                    }
                }
                catch (Exception ex)
                {
                    if (m_bAbortSync)
                        return false;

                    if (ex is InvalidCredentialsException) throw;

                    bool retry = true;
                    if (OnError != null)
                        OnError(ex, feedMapping, ActiveSubject, ref retry);

                    if (retry)
                        return false;
                }

                if (syncEntry != null)
                    syncList.Remove(syncEntry.ID);
            }

            // Existing items are queued ahead of new ones.
            var entries = new List<TodoistItem>();
            if (existingItems != null && existingItems.Count > 0) {
                existingItems.ForEach(entries.Add);
            }
            if (newItems != null && newItems.Count > 0) {
                newItems.ForEach(entries.Add);
            }

            var items = (List<SyncResultItem>)null;
            if (entries != null && entries.Count > 0) {
                if (OnStatus != null)
                    OnStatus("Updating Todoist tasks ...", null, 0, 0);

                // Batches of 50: with 120 entries the loop runs three times, copying 50, 50 and
                // 20; with exactly 100 the third pass computes length 0 and breaks.
                for (int i = 0; i < (entries.Count / 50) + 1; i++)
                {
                    int length = entries.Count - (50 * i);
                    length = (length < 50) ? length : 50;

                    if (length == 0)
                        break;

                    var subset = new TodoistItem[length];
                    entries.CopyTo(50 * i, subset, 0, length);

                    // Items are split by _checked, with null counted as not completed; the split
                    // is taken over entries.
                    var completeItems = new List<TodoistItem>();
                    var uncompleteItems = new List<TodoistItem>();
                    foreach (var subsetItem in entries) {
                        if (subsetItem._checked.GetValueOrDefault()) {
                            completeItems.Add(subsetItem);
                        }
                        else if (!subsetItem._checked.GetValueOrDefault()) {
                            uncompleteItems.Add(subsetItem);
                        }
                    }

                    items = this._service.Upsert<TodoistItem>(subset);

                    if (completeItems.Any()) {
                        this._service.CompleteItem(completeItems.ToArray());
                    }

                    if (uncompleteItems.Any()) {
                        this._service.UncompleteItem(uncompleteItems.ToArray());
                    }

                    // Only items that already have an id are passed to MoveItem.
                    this._service.MoveItem(entries.Where(x => x.id != null).ToArray());

                    var existingReminders = new List<TodoistReminder>();

                    // Items that bring their own reminders have them bound to the item id with a
                    // new sync_id. When reminders are synced, items without any have their server
                    // reminders collected here for deletion.
                    foreach (var existingItem in subset) {
                        if (existingItem.Reminders != null && existingItem.Reminders.Any()) {
                            foreach (var existingReminder in existingItem.Reminders) {
                                existingReminder.item_id = existingItem.id;
                                existingReminder.sync_id = Guid.NewGuid().ToString();
                            }
                        }
                        else if (feedMapping.SyncReminders) {
                            // remove any reminders that don't currently match the desired set
                            existingReminders.AddRange(this._service.GetReminders(existingItem.id));
                        }
                    }

                    // Only the first reminder of each item is upserted; reminders collected for
                    // deletion are removed before the new ones are sent.
                    var newReminders = from x in subset
                                       where x.Reminders != null && x.Reminders.Any()
                                       select x.Reminders.First();

                    if (newReminders.Any() || existingReminders.Any()) {
                        existingReminders.ForEach(c => this._service.DeleteReminder(c));
                        if (newReminders.Any()) {
                            this._service.Upsert<TodoistReminder>(newReminders.ToArray());
                        }
                    }

                    foreach (var item in items)
                    {
                        if (item.success)
                        {
                            // Each successful result is read back by id; an existing item's link
                            // is found by id, and a new item's through links by the sync_id set
                            // before the upsert.
                            var upsertedItem = this._service.GetItem(item.id);
                            var syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, upsertedItem.id, feedPath, folder.EntryID);
                            if (syncEntry == null && links.ContainsKey(upsertedItem.sync_id)) {
                                syncEntry = links[upsertedItem.sync_id];
                            }

                            if (syncEntry != null)
                            {
                                // The Outlook task is read again so the stored modification time
                                // is current; if it is not found the entry is not saved, but its
                                // id is still struck.
                                olItem = this._outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
                                if (olItem != null)
                                {
                                    syncEntry.GOOGLE_ENTRYID = upsertedItem.id;
                                    syncEntry.GOOGLE_ENTRYURI = upsertedItem.id;
                                    syncEntry.OUTLOOK_ENTRYID = olItem.EntryID;
                                    syncEntry.OUTLOOK_LASTUPDATE = olItem.LastModificationTime.ToUniversalTime();
                                    syncEntry.GOOGLE_SOURCE = feedPath;
                                    // GOOGLE_LASTUPDATE is set to DateTime(0), zero ticks, for
                                    // every refreshed link.
                                    syncEntry.GOOGLE_LASTUPDATE = new DateTime(0);
                                    syncEntry.EXTERNAL_SYNC_TAG = upsertedItem.sync_id;
                                    syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                                    syncEntry.FEEDID = feedMapping.FeedId;

                                    syncTable.Set(syncEntry, true);
                                }

                                syncList.Remove(syncEntry.ID);
                            }
                        }
                    }
                }
            }

            if (feedMapping.MoveCompletedTasksToFolder && !string.IsNullOrEmpty(feedMapping.MoveToFolderId))
            {
                MoveCompletedOutlookTasks(feedMapping, syncTable, folder);
            }

            // Remove the remaining sync entries
            if (feedMapping.AllowDeletes && syncList.Count > 0 && !m_bAbortSync)
            {
                // The leftovers are links not struck during the loop: Outlook tasks no longer in
                // the folder, and tasks skipped by a continue that runs before the strike, such as
                // the category filters.
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + syncList.Count + "] Todoist Task(s)");
                EventLogger.Trace("=================================================================");

                frmDeleteItems dlgDelete = new frmDeleteItems(
                                                    frmDeleteItems.DeleteType.Todoist,
                                                    frmDeleteItems.DeleteItemType.Task,
                                                    "(" + feedMapping.Username + ") " + feedMapping.GoogleFeedName);
                
                List<string> itemsToDelete = new List<string>();

                for (int i = 0; i < syncList.Count && syncList.Count > 0; ++i)
                {
                    TodoistItem item = null;
                    SyncEntry syncEntry = syncTable.GetEntry(syncList[i], feedMapping.FeedId);

                    if (OnStatus != null)
                        OnStatus("Reading Todoist task ...", null, i + 1, syncList.Count);

                    if (syncEntry != null)
                    {
                        item = this._service.GetItem(syncEntry.GOOGLE_ENTRYURI);
                    }

                    if (item != null)
                    {
                        string key = "NoDueDate ";
                        if (item.DueDate != null)
                            key = ((DateTime)item.DueDate).Date.ToString("yyyy-MM-dd");

                        dlgDelete.AddSelection("[" + key + "] " + item.content, item, false);
                    }
                    else if (syncEntry != null)
                    {
                        // Actually deleted in Todoist, remove local references.
                        syncTable.RemoveEntry(syncEntry);
                    }
                }

                List<frmDeleteItems.DeleteEntry> deleteEntries = dlgDelete.GetSelection();

                if (feedMapping.ConfirmDeletes && deleteEntries.Count > 0)
                {
                    DialogResult dlgResult = dlgDelete.ShowDialog();
                    if (dlgResult == DialogResult.OK)
                        deleteEntries = dlgDelete.GetSelection();
                    else
                        deleteEntries.Clear();
                }

                foreach (frmDeleteItems.DeleteEntry entry in deleteEntries)
                {
                    string itemId = ((TodoistItem)entry.Object).id;
                    if (entry.Delete && this._service.GetItem(itemId) != null)
                        itemsToDelete.Add(itemId);
                    else
                    {
                        SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, itemId, feedPath, feedMapping.OutlookFolderId);
                        if (syncEntry != null)
                            syncTable.RemoveEntry(syncEntry);
                    }
                }

                if (itemsToDelete.Count > 0)
                {
                    if (OnStatus != null)
                        OnStatus("Deleting Todoist tasks ...", "...", 0, 0);

                    // Same batching of 50 as the upsert, e.g. 120 ids go out as 50, 50 and 20;
                    // only successful deletions remove their link.
                    for (int i = 0; i < (itemsToDelete.Count / 50) + 1; i++)
                    {
                        int length = itemsToDelete.Count - (50 * i);
                        length = (length < 50) ? length : 50;

                        var subset = new string[length];
                        itemsToDelete.CopyTo(50 * i, subset, 0, length);

                        items = this._service.Delete<TodoistItem>(subset);

                        foreach (var item in items)
                        {
                            if (item.success)
                            {
                                // The link is found with the mapping's feed path and Outlook
                                // folder id.
                                var syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, item.id, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
                                if (syncEntry != null)
                                    syncTable.RemoveEntry(syncEntry);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Collects the Outlook entry id of every sync entry of the feed and hands them, with the
        /// target folder and store, to OutlookService.MoveCompletedOutlookTasks; always returns
        /// true.
        /// </summary>
        private bool MoveCompletedOutlookTasks(TaskFeedMapping feedMapping, SyncTable syncTable, Outlook.MAPIFolder taskFolder)
        {
            if (OnStatus != null)
                OnStatus("Moving completed tasks ...", null, 0, 0);
            
            SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);
            List<string> outlookIds = new List<string>();

            syncEntries.ForEach(delegate(SyncEntry x) { outlookIds.Add(x.OUTLOOK_ENTRYID); });

            this._outlookService.MoveCompletedOutlookTasks(feedMapping.MoveToFolderId, feedMapping.MoveToFolderStoreId, outlookIds, null);
            
            return true;
        }

        #region Mapping/Sync Entry Status Methods

        private bool IsModified(SyncEntry syncEntry, TodoistItem taskEntry)
        {
            EventLogger.Trace("IsModified: SyncTag [{0}] TaskSyncId [{1}]", syncEntry.EXTERNAL_SYNC_TAG, taskEntry.sync_id);
            if (string.IsNullOrWhiteSpace(syncEntry.EXTERNAL_SYNC_TAG) && string.IsNullOrWhiteSpace(taskEntry.sync_id)) {
                return false;
            }

            if (syncEntry.EXTERNAL_SYNC_TAG != taskEntry.sync_id) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Outlook-side change test at whole-second precision, since the "s" format drops
        /// fractions. The modification time is compared both as UTC and as local time, and either
        /// match counts as unchanged; a null argument also counts as unchanged.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem)
        {
            if (syncEntry == null || taskItem == null) return false;

            // hack around sql lite date parsing 2010-08-08T10:06:06.4441334Z
            if (taskItem.LastModificationTime.ToUniversalTime().ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s")) return false;
            if (taskItem.LastModificationTime.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s")) return false;

            return true;
        }

        private TaskItemEx FindOutlookTask(Outlook.MAPIFolder folder, TodoistItem taskEntry, TaskFeedMapping feedMapping, SyncTable syncTable)
        {
            List<TaskItemEx> items = this._outlookService.FindOutlookTask(folder, taskEntry.content);
            foreach (TaskItemEx olTask in items)
            {
                EventLogger.Trace("FindOutlookTask: DUE DATE [{0} == {1}]", taskEntry.DueDate, olTask.DueDate );

                // True for non-recurring tasks and for open recurring ones, false only for
                // completed recurring tasks.
                if ((olTask.IsRecurring && !olTask.Complete) == olTask.IsRecurring)
                {
                    bool tmp = false;
                    tmp = (olTask.DueDate.Date == (taskEntry.DueDate.HasValue ? taskEntry.DueDate.Value.Date : new DateTime( 4501, 1, 1)));

                    if ( tmp && syncTable.FindByOutlookGoogleID( olTask.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId ) == null )
                        return olTask;
                }
            }

            return null;
        }
        public bool IsCollision(TodoistItem entry, TaskItemEx taskItem, SyncEntry syncEntry)
        {
            bool results = false;

            if (entry == null || taskItem == null) return false;
            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "") return false;

            if (IsModified(syncEntry, taskItem) && IsModified(syncEntry, entry))
            {
                results = true;
            }

            if (results == true)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Outlook Item Modified    = " + taskItem.LastModificationTime.ToString("s"));
                EventLogger.Trace("Outlook Item Sync        = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));
                EventLogger.Trace("=================================================================");
            }

            EventLogger.Trace("Results = " + results.ToString());
            return results;
        }

        public bool IsOutlookEntryNewer(TodoistItem entry, TaskItemEx taskItem)
        {
            return true;
        }

        public bool IsTodoistTaskNewer(TodoistItem entry, TaskItemEx taskItem)
        {
            return false;
        }

        #endregion

        #region Sync/Conversion Helper Methods

        private TaskItemEx UpsertOutlookTask(TodoistItem entry, Outlook.MAPIFolder folder, TaskItemEx taskItem, TaskFeedMapping feedMapping, bool newEntry )
        {
            EventLogger.Trace("Updating Task [" + entry.content + "]");

            if (taskItem == null)
            {
                // New tasks start with the reminder off, so only the reminder options below can
                // turn it on.
                taskItem = new TaskItemEx((Outlook._TaskItem)folder.Items.Add( "IPM.Task" ));
                taskItem.ReminderSet = false;
            }

            // When both sides are already complete the task is returned unchanged and not saved.
            if (taskItem.Complete && entry._checked == true) {
                return taskItem;
            }

            taskItem.Subject = entry.content;
            taskItem.Body = entry.description;

            // Priority 4 gives High, 2 gives Low, and 1 or any other value, 3 included, gives
            // Normal.
            taskItem.Importance = Outlook.OlImportance.olImportanceNormal;
            if (entry.priority == 4) {
                taskItem.Importance = Outlook.OlImportance.olImportanceHigh;
            }
            else if (entry.priority == 2) {
                taskItem.Importance = Outlook.OlImportance.olImportanceLow;
            }
            else if (entry.priority == 1) {
                taskItem.Importance = Outlook.OlImportance.olImportanceNormal;
            }

            if (!feedMapping.AutoSyncCategoryWithFolder)
            {
                // Categories are merged only with folder auto-sync off, and only for a new task
                // with AssignCategoresToNewItems or when FilterByCategory is on without
                // RestrictByCategory; one of the two assign options must also be set.
                if ((feedMapping.AssignCategoresToNewItems && newEntry) ||
                    (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory))
                {
                    if (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores)
                    {
                        if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                        {
                            // Existing categories are kept and missing ones appended, e.g. "Work"
                            // plus mapping categories "Work" and "Home" becomes Work and Home
                            // joined by the current culture's list separator.
                            StringCollection categories = ParseUtil.SplitString(taskItem.Categories);
                            
                            for (int i = 0; i < feedMapping.Categories.Length; i++)
                            {
                                if (!ParseUtil.Contains(categories, feedMapping.Categories[i]))
                                {
                                    categories.Add(feedMapping.Categories[i]);
                                }
                            }

                            string catString = null;
                            foreach (string cat in categories)
                            {
                                if (catString != null)
                                    catString += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                                catString += cat;
                            }

                            taskItem.Categories = catString;
                        }
                    }
                }
            }

            // Replaces any categories set above: with Project the category is the item's project
            // name or empty, with Label it is the names of the item's labels found in the account.
            if (feedMapping.AutoSyncCategoryWith)
            {
                // Todoist Project AutoSync
                if (feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Project)
                {
                    TodoistProject parent = this._service.GetProjects().FirstOrDefault(x => x.id == entry.project_id);
                    if (parent != null)
                    {
                        taskItem.Categories = parent.name;
                    }
                    else {
                        taskItem.Categories = "";
                    }
                }

                // Todoist Label AutoSync
                if (feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Label)
                {
                    StringCollection labelList = new StringCollection();
                    if (entry.labels != null) {
                        foreach (string labelId in entry.labels) {
                            // Labels are matched by name, and names not found in the account are
                            // dropped.
                            TodoistLabel label = this._service.GetLabels().FirstOrDefault(x => x.name == labelId);
                            if (label != null) {
                                labelList.Add(label.name);
                            }
                        }
                    }
                    taskItem.Categories = ParseUtil.JoinString(labelList);
                }
            }

            if (entry.DueDate.HasValue) {
                taskItem.DueDate = entry.DueDateTime.Value.Date;
            }
            else if (taskItem.DueDate.Year != 4501) {
                if (!entry.DueDate.HasValue) {
                    taskItem.DueDate = new DateTime(4501, 1, 1);
                }
            }

            if (feedMapping.SyncReminders)
            {
                var reminders = this._service.GetReminders(entry.id);
                var firstReminder = reminders.FirstOrDefault();

                if (firstReminder != null) {
                    taskItem.ReminderTime = firstReminder.DueDate.Value;
                    taskItem.ReminderSet = true;
                }
                else {
                    taskItem.ReminderTime = new DateTime(4501, 1, 1);
                    taskItem.ReminderSet = false;
                }
            }

            // Runs after reminder sync, so when both options are on the due date decides the
            // reminder.
            if (feedMapping.SyncTasksByReminderDateTime)
            {
                if (entry.DueDate.HasValue)
                {
                    taskItem.ReminderTime = entry.DueDate.Value;
                    taskItem.ReminderSet = true;
                }
                else
                {
                    taskItem.ReminderSet = false;
                }
            }

            // Complete when the item has a completion date or _checked is true.
            bool? complete = (entry.CompletionDate.HasValue || entry._checked == true);

            taskItem.Complete = complete.GetValueOrDefault();
            if (complete.GetValueOrDefault())
            {
                taskItem.Save(); // this is to force outlook to update to ensure overtask gets the CompleteDate
                // If the save did not leave the status complete, it is set explicitly and Complete
                // is set again.
                if (taskItem.Status != Outlook.OlTaskStatus.olTaskComplete)
                {
                    taskItem.Status = Outlook.OlTaskStatus.olTaskComplete;
                    taskItem.Complete = complete.GetValueOrDefault();
                }
            }
            else
            {
                if (taskItem.Complete == true)
                {
                    taskItem.Complete = false;
                }
            }

            // Sync any user defined fields ...
            if (feedMapping.SyncOutlookUserDefinedFields)
            {
                // The Outlook property names come from the field map; the project field gets the
                // project name or empty, the label field the joined names of labels found in the
                // account, or null when the item has no labels.
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Project))
                {
                    TodoistProject parent = this._service.GetProjects().FirstOrDefault(x => x.id == entry.project_id);
                    this._outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromTodoistFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Project), parent != null ? parent.name : "", typeof(string));
                }

                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Label))
                {
                    string labelList = null;
                    if (entry.labels != null) {
                        List<string> list = this._service.GetLabels().Where(x => entry.labels.ToList().Contains(x.name)).Select(x => x.name).ToList();
                        labelList = ParseUtil.JoinString(list);
                    }
                    this._outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromTodoistFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Label), labelList, typeof(string));
                }
            }

            // Every path except the both-complete early return ends with this save.
            this._outlookService.SaveOutlookTask(taskItem, folder);
            return taskItem;
        }

        private TodoistItem UpsertTodoistTask(TodoistItem entry, TaskItemEx taskItem, TaskFeedMapping feedMapping) {

            EventLogger.Trace("Updating Task [" + taskItem.Subject + "]");

            if (entry == null) {
                entry = new TodoistItem();
            }

            // The mapping's project is the default; user fields or category auto-sync below can
            // replace it.
            entry.project_id = feedMapping.GoogleFeedPath;
            entry.description = ParseUtil.CleanupNotes(ParseUtil.StripSpecialChars(taskItem.Body));

            // An entry that already has priority 3 keeps it while Outlook shows Normal. Outlook has
            // no matching level, so overwriting it from Normal would lose that value.
            if (entry.priority != 3 || taskItem.Importance != Outlook.OlImportance.olImportanceNormal) {
                // Normal maps to 1, Low to 2 and High to 4.
                if (taskItem.Importance == Outlook.OlImportance.olImportanceNormal) {
                    entry.priority = 1;
                }
                else if (taskItem.Importance == Outlook.OlImportance.olImportanceLow) {
                    entry.priority = 2;
                }
                else if (taskItem.Importance == Outlook.OlImportance.olImportanceHigh) {
                    entry.priority = 4;
                }
            }

            if (feedMapping.SyncOutlookUserDefinedFields)
            {
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Project))
                {
                    string folderName = this._outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromTodoistFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Project));
                    TodoistProject project = null;
                    if (!String.IsNullOrEmpty(folderName)) {
                        // Only a non-deleted project with an id is reused; otherwise a project
                        // with the trimmed name is created. An empty property leaves project_id as
                        // set above.
                        project = this._service.FindProject(folderName.Trim()).FirstOrDefault(x => x.is_deleted.GetValueOrDefault() == false && x.id != null);
                        if (project == null)
                        {
                            project = this._service.UpsertProject(new TodoistProject() { name = folderName.Trim() });
                        }
                    }

                    if (project != null) {
                        entry.project_id = project.id;
                    }
                }

                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Label))
                {
                    string userProperty = this._outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromTodoistFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Label));

                    // Each name is trimmed, looked up among non-deleted labels with an id, created
                    // if absent, and stored by name.
                    StringCollection labelsCollection = ParseUtil.SplitString(userProperty);
                    List<string> labelList = new List<string>();
                    foreach (string labelName in labelsCollection) {
                        TodoistLabel label = this._service.FindLabel(labelName.Trim()).FirstOrDefault(x => x.is_deleted.GetValueOrDefault() == false && x.id != null);
                        if (label == null)
                        {
                            EventLogger.Trace("Creating Todoist Label [" + labelName.Trim() + "]");
                            label = this._service.UpsertLabel(new TodoistLabel() { name = labelName.Trim() });
                        }
                        labelList.Add(label.name);
                    }
                    entry.labels = labelList.ToArray();
                }
            }

            if (feedMapping.AutoSyncCategoryWith)
            {
                // Todoist Project AutoSync
                if (feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Project)
                {
                    // Only the first category names the project, looked up by trimmed name and
                    // created when missing; without categories project_id stays as set above.
                    StringCollection categories = ParseUtil.SplitString(taskItem.Categories);
                    if (categories.Count > 0 && !string.IsNullOrEmpty(categories[0]))
                    {
                        TodoistProject folder = this._service.FindProject(categories[0].Trim()).FirstOrDefault();
                        if (folder == null)
                        {
                            EventLogger.Trace("Creating Todoist Project [" + categories[0].Trim() + "]");
                            folder = this._service.UpsertProject(new TodoistProject() { name = categories[0].Trim() });
                        }
                        entry.project_id = folder.id;
                    }
                }

                if (feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Label)
                {
                    // Every category becomes a label by name, created when missing; this lookup
                    // takes the first match without the deleted and id filter used for user
                    // fields.
                    StringCollection labelsCollection = ParseUtil.SplitString(taskItem.Categories);
                    List<string> labelList = new List<string>();
                    foreach (string labelName in labelsCollection)
                    {
                        TodoistLabel label = this._service.FindLabel(labelName.Trim()).FirstOrDefault();
                        if (label == null)
                        {
                            EventLogger.Trace("Creating Todoist Label [" + labelName.Trim() + "]");
                            label = this._service.UpsertLabel(new TodoistLabel() { name = labelName.Trim() });
                        }
                        labelList.Add(label.name);
                    }

                    entry.labels = labelList.ToArray();
                }
            }

            entry.content = taskItem.Subject;

            if (taskItem.DueDate.Year != 4501) {
                if (entry.DueDate.HasValue && entry.DueDate.Value.TimeOfDay != null) {
                    TimeSpan? t = (TimeSpan?)entry.DueDate.Value.TimeOfDay;
                    if (t.HasValue && (t.Value.Hours != 0 || t.Value.Minutes != 0)) {
                        entry.DueDateTime = taskItem.DueDate.Date.Add(t.Value);
                    }
                    else {
                        entry.DueDate = taskItem.DueDate.Date;
                    }
                }
                else {
                    entry.DueDate = taskItem.DueDate.Date;
                }
            }
            else {
                entry.DueDate = null;
            }

            // Completion follows Outlook, and DateCompleted is copied only for completed tasks.
            entry._checked = taskItem.Complete;
            if (taskItem.Complete) {
                entry.CompletionDate = taskItem.DateCompleted;
            }
            else {
                entry.CompletionDate = null;
            }

            if (feedMapping.SyncReminders)
            {
                // New items with a null id have no reminders to fetch. With none, one empty
                // reminder is added as a placeholder, then either filled from the Outlook reminder
                // as an absolute mobile reminder or cleared; a cleared list makes the batch code
                // fetch and delete the item's server reminders.
                entry.Reminders = entry.id != null ? this._service.GetReminders(entry.id).ToList() : (List<TodoistReminder>)null;
                if (entry.Reminders == null || !entry.Reminders.Any()) {
                    entry.Reminders = new List<TodoistReminder>();
                    entry.Reminders.Add(new TodoistReminder());
                }

                if (feedMapping.SyncReminders && taskItem.ReminderSet) {
                    var reminder = entry.Reminders.First();
                    reminder.service = "mobile";
                    reminder.type = "absolute";
                    reminder.item_id = entry.id;
                    reminder.DueDate = taskItem.ReminderTime;
                }
                else {
                    entry.Reminders.Clear();
                }
            }

            // With this option the due date and time come from the reminder time in UTC and
            // replace the date set above. A year-4501 reminder time means no due date.
            if (feedMapping.SyncTasksByReminderDateTime)
            {
                entry.DueDateTime = taskItem.ReminderTime.Year == 4501 ? null : (DateTime?)taskItem.ReminderTime.ToUniversalTime();
            }

            return entry;
        }

        private string GetOutlookFieldNameFromTodoistFieldId(IEnumerable<TaskFeedMapping.TaskFieldMap> fieldList, TaskFeedMapping.ToodledoMappedField fieldName)
        {
            foreach (TaskFeedMapping.TaskFieldMap f in fieldList)
            {
                if (f.ToodledoFieldName == fieldName)
                {
                    return f.OutlookFieldName;
                }
            }

            return null;
        }

        /// <summary>
        /// True when any entry in the field map targets the given field.
        /// </summary>
        private bool ContainsFieldMapping(IEnumerable<TaskFeedMapping.TaskFieldMap> fieldList, TaskFeedMapping.ToodledoMappedField fieldName)
        {
            foreach (TaskFeedMapping.TaskFieldMap f in fieldList)
            {
                if (f.ToodledoFieldName == fieldName)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the project's items, or all items under folder auto-sync, and returns the first
        /// whose trimmed content equals the subject ignoring case, whose due date matches and which
        /// is not linked; null if none. An Outlook due year of 4501 matches only an item with no
        /// due date, otherwise both must have equal dates.
        /// </summary>
        public TodoistItem FindTodoistTask( string subject, bool recurring, DateTime dueDate, DateTime startDate, TaskFeedMapping feedMapping, SyncTable syncTable )
        {
            EventLogger.Trace("Criteria: Subject [" + subject + "] Due Date [" + dueDate.ToString("s") + "] Start Date [" + startDate.ToString("s") + "]");

            var items = (feedMapping.AutoSyncCategoryWithFolder) ? this._service.GetItems(false) : this._service.GetItems(feedMapping.GoogleFeedPath, false);
            foreach (var i in items)
            {
                bool dateMatch = (dueDate.Year == 4501 && !i.DueDate.HasValue ? true : i.DueDate.HasValue ? dueDate.Date == i.DueDate.Value.Date : false);
                if (string.Compare(i.content.Trim(), subject.Trim(), true) == 0 && dateMatch)
                {
                    if (syncTable.FindByGoogleID(feedMapping.FeedId, i.id, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId) == null)
                        return i;
                }
            }

            return null;
        }

        public Outlook._TaskItem SetTaskRecurrence(Outlook._TaskItem taskItem, string recurrence_type, int? recurrence_count)
        {
            Outlook.RecurrencePattern pattern = taskItem.GetRecurrencePattern();

            taskItem.ClearRecurrencePattern();
            pattern.NoEndDate = true;

            if (recurrence_type == "day")
            {
                pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursDaily;
                pattern.Interval = recurrence_count.Value;
            }
            else if (recurrence_type == "month")
            {
                pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursMonthNth;
                pattern.Interval = recurrence_count.Value;
            }
            else if (recurrence_type == "week")
            {
                pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                pattern.Interval = recurrence_count.Value;
            }
            else if (recurrence_type == "year")
            {
                pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearly;
            }

            return taskItem;
        }
        #endregion
    }
}
