/*
 * Keeps one Outlook task folder, plus its follow-up items, in two-way sync with one Evernote
 * notebook, and records each linked pair in a SyncTable row. UpdateOutlookTasks walks the
 * notebook's notes and creates or updates Outlook tasks. UpdateEvernoteNotes walks the Outlook
 * tasks and creates or updates notes. Each pass loads every sync-entry id for the feed and removes
 * an id once its pair has been handled. Any ids left at the end count as stale, and when deletes
 * are allowed they are offered for deletion through a frmDeleteItems form. Change detection
 * compares stored last-update times and the note's update sequence number with current values, and
 * a pair changed on both sides is a collision. A Context from CreateContext must reach the
 * constructor before any pass runs, and m_bAbortSync is the stop flag shared by both passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using torralia.core.configuration;
using torralia.core.utility;
using ToodledoLib;
using System.Text.RegularExpressions;
using System.Collections.Specialized;
using System.Web;
using System.Globalization;
using System.Net;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using Application = Microsoft.Office.Interop.Outlook.Application;

namespace torralia.core
{
    /// <summary>
    /// Syncs through one Context for its whole life. Both Update passes report progress, errors,
    /// collisions and deletions through the events below.
    /// </summary>
    public class TaskEvernoteController : IController
    {
        /// <summary>
        /// Holds the Outlook application and the Evernote service that every instance method uses.
        /// It is set once, in the constructor.
        /// </summary>
        private Context m_context;
        /// <summary>
        /// Checked at the top of each loop iteration and before each deletion, and set by
        /// AbortCurrentSync. Each Update pass resets it to false at its start, so an abort
        /// requested before a pass begins has no effect on that pass.
        /// </summary>
        private bool m_bAbortSync;
        /// <summary>
        /// Title or subject of the item currently being processed. It is passed to OnError so the
        /// handler can name the failing item.
        /// </summary>
        private string m_activeSubject;
        /// <summary>
        /// Built from the context's Outlook instance in the constructor. Folder lookups, task
        /// searches, saves and deletes all go through it.
        /// </summary>
        OutlookService _outlookService;

        /// <summary>
        /// Raised by DeleteTask and DeleteNote only when their confirmDelete argument is true. The
        /// handler can clear the ref flag to cancel that deletion.
        /// </summary>
        public event OnDeleteItemHandler OnDelete;
        /// <summary>
        /// The handler receives a ref continue flag that starts as true. If the flag is still true
        /// after the call, the pass stops and returns false.
        /// </summary>
        public event OnTaskErrorHandler OnError;
        public event OnStatusEventHandler OnStatus;
        /// <summary>
        /// The handler sets the ref ConflictResolve, which starts as SkipOver. KeepOther and
        /// SkipOver both leave the item unchanged, and any other value lets the item overwrite the
        /// other side.
        /// </summary>
        public event OnTaskGenericCollisionHandler2 OnCollision;
        public string ActiveSubject { get { return m_activeSubject; } set { m_activeSubject = value; } }
        /// <summary>
        /// Only sets the flag. The running loop sees it at its next check and returns false.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            m_bAbortSync = true;
        }

        /// <summary>
        /// Wires a new Evernote service to the mapping's username and password and to the global
        /// proxy and working directory. The outlook argument may be null, as in IsAuthorized, when
        /// only Evernote access is needed.
        /// </summary>
        public static Context CreateContext(Microsoft.Office.Interop.Outlook._Application outlook, UserSettings userSettings, TaskFeedMapping feedMapping)
        {
            Context context = null;

            context = new Context(outlook);
            context.EvernoteService = new EvernoteLib.EverNoteService();
            context.EvernoteService.Proxy = Controller.Proxy;
            context.EvernoteService.DataPath = Controller.WorkingDir;
            context.EvernoteService.Credentials = new NetworkCredential(feedMapping.Username, feedMapping.Password);
            // Business mode is on only when the mapping's account type is exactly "Business".
            context.EvernoteService.Business = (feedMapping.GoogleAccountType == "Business");

            return context;
        }

        public TaskEvernoteController(Context context)
        {

            m_bAbortSync = false;
            m_context = context;
            _outlookService = new OutlookService(context.Outlook);
        }

        /// <summary>
        /// Builds a context without Outlook, purely to ask the Evernote service whether it is
        /// authorized.
        /// </summary>
        public static bool IsAuthorized(UserSettings userSettings, TaskFeedMapping feedMapping)
        {
            Context context = CreateContext(null, userSettings, feedMapping);
            return context.EvernoteService.IsAuthorized();
        }

        /// <summary>
        /// Runs an Authorize(true) call. The account counts as valid only when a result with an
        /// authentication token comes back.
        /// </summary>
        public static bool ValidateEvernoteAccount(Microsoft.Office.Interop.Outlook._Application outlook, UserSettings userSettings,  TaskFeedMapping feedMapping)
        {
            Context context = CreateContext(outlook, userSettings, feedMapping);
            // Sets the same credentials and proxy that CreateContext already assigned.
            context.EvernoteService.Credentials = new NetworkCredential(feedMapping.Username, feedMapping.Password);
            context.EvernoteService.Proxy = Controller.Proxy;
            Evernote.EDAM.UserStore.AuthenticationResult result = context.EvernoteService.Authorize(true);
            return result != null && result.AuthenticationToken != null;
        }

        public List<Evernote.EDAM.Type.Notebook> GetEvernoteNotebooks()
        {
            return m_context.EvernoteService.GetNoteBooks();
        }

        /// <summary>
        /// Evernote-to-Outlook pass. It returns true when the loop and delete stage finish or the
        /// heartbeat check ends the loop early. It returns false on abort, or when the error
        /// handler leaves its continue flag set.
        /// </summary>
        public bool UpdateOutlookTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
        {

            EventLogger.TraceEntry();
            // Changes the caller's mapping object itself, so deletes stay off for unregistered
            // copies after this pass as well.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
                throw new Exception("No Outlook tasks folder selected for mapping.");

            if (m_context == null)
                throw new Exception("Context undefined");

            if (m_context.Outlook == null)
                throw new Exception("Outlook instance undefined in Context");

            // Cleared here so an abort left over from an earlier pass does not end this one.
            m_bAbortSync = false;

            NameSpace nameSpace = m_context.Outlook.GetNamespace("MAPI");
            if (nameSpace == null)
                throw new Exception("Unable to access Outlook");

            Microsoft.Office.Interop.Outlook.MAPIFolder tasksFolder = null;

            // The folder is found by both folder id and store id. A null result means the mapping
            // points at a folder that no longer opens.
            tasksFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

            if (tasksFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Evernote"));
            }


            // Every id still in this list after the loop has no matching note this pass, and the
            // delete stage treats it as stale.
            IList<long> syncEntryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Evernote Notebook   = " + feedMapping.GoogleFeedName);
            EventLogger.Trace("Outlook Folder      = " + tasksFolder.FolderPath);
            EventLogger.Trace("Sync Entries        = " + syncEntryIds.Count.ToString());
            EventLogger.Trace("=================================================================");


            if (OnStatus != null)
                OnStatus("Reading Evernote notes ...", "...", 0, 0);

            Evernote.EDAM.NoteStore.NoteList noteEntries = null;

            // GoogleFeedPath holds the Evernote notebook guid here. UpsertEvernoteNote writes it
            // into Note.NotebookGuid.
            string url = feedMapping.GoogleFeedPath;

            try
            {
                noteEntries = m_context.EvernoteService.GetNotes(url);
            }
            catch (Exception x)
            {
                EventLogger.Trace("Error reading Evernote notes. " + x.Message);
                // Read failures are logged and then rethrown, so the caller sees the original
                // exception.
                throw;
            }

            TaskItemEx taskItem = null;

            int itemCount = 0;

            // Heart-Beat checking
            int heartbeatSubCount = 0;

            int total = noteEntries.Notes.Count;
            foreach (Evernote.EDAM.Type.Note noteEntry in noteEntries.Notes)
            {
                if (m_bAbortSync)
                    return false;

                SyncEntry syncEntry = null;

                try
                {

                    // Set before any other work so OnError can name the note even if a later step
                    // throws.
                    ActiveSubject = noteEntry.Title;
                    itemCount++;

                    // When Controller.NaggTime returns true, the note loop stops and control moves
                    // on to the delete stage.
                    if (Controller.NaggTime(ref heartbeatSubCount))
                    break;

                    if (OnStatus != null)
                        OnStatus("Reading Evernote note ...", ActiveSubject, itemCount, total);

                    EventLogger.Trace("Reading sync entry ...");
                    // Looks up the pair by note guid within this feed, notebook and Outlook
                    // folder. It is null for a note that has never been synced.
                    syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, noteEntry.Guid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Note EntryId   : " + noteEntry.Guid);
                    EventLogger.Trace("Note Name      : " + ActiveSubject);
                    EventLogger.Trace("=================================================================");

                    taskItem = null;

                    if (syncEntry != null)
                    {
                        try
                        {
                            // GetOutlookTask searches the mapped folder and then the follow-up
                            // folders. It can return null without throwing when the item was moved
                            // elsewhere.
                            taskItem = GetOutlookTask(m_context.Outlook, feedMapping, syncEntry.OUTLOOK_ENTRYID);
                        }
                        catch (Exception e)
                        {
                            EventLogger.TraceError("Failure reading Outlook task.", e);
                            // could not find the outlook item so skip this sync entry
                            if (syncEntry != null)
                                syncEntryIds.Remove(syncEntry.ID);
                            continue;
                        }
                    }


                    if (syncEntry != null)
                    {
                        // An unchanged note needs no write. Removing its id keeps the pair out of
                        // the stale list.
                        if (!IsModified(syncEntry, taskItem, noteEntry))
                        {
                            syncEntryIds.Remove(syncEntry.ID);
                            continue;
                        }
                    }

                    // Notes without a reminder are skipped under this option. Their ids are
                    // removed so the linked tasks are not deleted.
                    if (feedMapping.OnlySyncHavingReminder)
                    {
                        if (noteEntry.Attributes == null || noteEntry.Attributes.ReminderTime == 0)
                        {
                            if (syncEntry != null)
                                syncEntryIds.Remove(syncEntry.ID);
                            continue;
                        }
                    }

                    if (taskItem == null)
                    {
                        if (OnStatus != null)
                            OnStatus("Searching Outlook task ...", null, itemCount, total);

                        // With no linked task, an unlinked task with the same title and matching
                        // date is adopted instead of creating a duplicate.
                        taskItem = FindOutlookTask(tasksFolder, noteEntry, feedMapping, syncTable);
                    }

                    // A collision needs an existing pair and a task. A note matched only by
                    // FindOutlookTask goes straight to the upsert.
                    if (taskItem != null && syncEntry != null && IsCollision(noteEntry, taskItem, syncEntry))
                    {
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            // Newer-wins mode. The Outlook side is kept unless the note is
                            // strictly newer, so equal times also skip.
                            if (!IsEvernoteNoteNewer(noteEntry, taskItem))
                            {
                                syncEntryIds.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                        else
                        {
                            // SkipOver is the default result if the handler leaves the value
                            // alone.
                            ConflictResolve conflictResolve = ConflictResolve.SkipOver;
                            OnCollision(taskItem, noteEntry, ref conflictResolve);

                            if (conflictResolve == ConflictResolve.KeepOther || conflictResolve == ConflictResolve.SkipOver)
                            {
                                if (conflictResolve == ConflictResolve.KeepOther && syncEntry != null)
                                {
                                    // KeepOther records the note's current time as already synced.
                                    // The Evernote change then stops counting as modified, while
                                    // the Outlook change still does, so the reverse pass can push
                                    // the task.
                                    syncEntry.GOOGLE_LASTUPDATE = GetEvernoteModifiedDate(noteEntry);
                                    syncTable.Set(syncEntry, true);
                                }

                                if (syncEntry != null)
                                    syncEntryIds.Remove(syncEntry.ID);

                                continue;
                            }
                        }
                    }



                    if (OnStatus != null)
                        OnStatus("Saving Outlook task ...", null, itemCount, total);

                    // True only when no task was linked or found. UpsertOutlookTask uses it to
                    // decide whether new-item categories apply.
                    var newEntry = taskItem == null;

                    // The note is fetched again by guid. That fetched copy supplies the content
                    // written to Outlook and the time and sequence number recorded below.
                    Evernote.EDAM.Type.Note tempEntry = GetEvernoteNote(noteEntry.Guid, url);
                    taskItem = UpsertOutlookTask(tempEntry, tasksFolder, taskItem, feedMapping, newEntry);

                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    // Both the entry id and the URI hold the note guid. GetEvernoteNote is later
                    // called with GOOGLE_ENTRYURI.
                    syncEntry.GOOGLE_ENTRYID = tempEntry.Guid;
                    syncEntry.GOOGLE_ENTRYURI = tempEntry.Guid;
                    syncEntry.OUTLOOK_ENTRYID = taskItem.EntryID;
                    // Assigned again below in UTC form, and that UTC value is the one stored.
                    // IsModified(syncEntry, taskItem) accepts either form.
                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime;
                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                    syncEntry.GOOGLE_LASTUPDATE = GetEvernoteModifiedDate(tempEntry);
                    syncEntry.OUTLOOK_FOLDERID = tasksFolder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;
                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                    // The note's update sequence number is stored as text. IsModified compares it
                    // as a string on the next pass.
                    syncEntry.EXTERNAL_SYNC_TAG = tempEntry.UpdateSequenceNum.ToString();

                    // Set runs for new and existing entries, and a new entry gets its ID from it.
                    // The Remove call that follows depends on that ID.
                    syncTable.Set(syncEntry, true);

                    syncEntryIds.Remove(syncEntry.ID);

                }
                catch (Exception e)
                {
                    if (m_bAbortSync)
                        return false;

                    // This exception type is rethrown so it ends the whole pass instead of
                    // reaching OnError.
                    if (e is ToodledoLib.InvalidCredentialsException)
                        throw e;

                    bool bContinue = true;
                    if (OnError != null)
                        OnError(e, feedMapping, ActiveSubject, ref bContinue);

                    // A continue flag left true by the handler, or with no handler at all, ends
                    // the pass with false.
                    if (bContinue)
                        return false;
                }

                // Reached after normal completion of an item or after an error the handler chose
                // to pass over.
                if (syncEntry != null)
                {
                    syncEntryIds.Remove(syncEntry.ID);
                }
            }

            // Runs only when deletes are allowed, ids are left over and no abort was requested.
            if (feedMapping.AllowDeletes && syncEntryIds.Count > 0 && !m_bAbortSync)
            {
                /***
                 * Delete stale sync entries
                 * Sync tables entries whose source entries (in this case Evernote notes) have been deleted
                 */
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + syncEntryIds.Count.ToString() + "] Outlook task(s)");
                EventLogger.Trace("=================================================================");


                frmDeleteItems frm = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Note, tasksFolder.FullFolderPath);

                // Tasks that still exist are added to the form unselected. Pairs whose task is
                // gone just lose their table entry, because there is nothing left in Outlook to
                // delete.
                for (int index = 0; index < syncEntryIds.Count && syncEntryIds.Count > 0; index++)
                {
                    // GetEntry can return null. The read below then throws inside the try, is
                    // logged, and neither branch after it runs.
                    SyncEntry entry = syncTable.GetEntry(syncEntryIds[index], feedMapping.FeedId);

                    taskItem = null;
                    try
                    {
                        if (OnStatus != null)
                            OnStatus("Reading Outlook task ...", null, index + 1, syncEntryIds.Count);

                        taskItem = GetOutlookTask(m_context.Outlook, feedMapping, entry.OUTLOOK_ENTRYID);
                    }
                    catch (Exception e)
                    {
                        EventLogger.TraceError("Failure while reading Outlook task. ", e);
                    }

                    if (taskItem != null)
                        frm.AddSelection(taskItem.Subject, taskItem, false);
                    else if (entry != null)
                        syncTable.RemoveEntry(entry);
                }

                List<frmDeleteItems.DeleteEntry> itemsTodelete = frm.GetSelection();
                // With confirmation on, the dialog's selection replaces the list. Cancelling
                // clears it, so nothing is deleted.
                if (feedMapping.ConfirmDeletes && itemsTodelete.Count > 0)
                {
                    DialogResult result = frm.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        itemsTodelete = frm.GetSelection();
                    }
                    else
                    {
                        itemsTodelete.Clear();
                    }
                }

                if (itemsTodelete.Count > 0)
                {
                    // Progress is reported against the form's item count, not against the number
                    // selected.
                    int total2 = frm.GetItemCount();
                    int index = 0;

                    foreach (frmDeleteItems.DeleteEntry sub in itemsTodelete)
                    {
                        try
                        {

                            taskItem = sub.Object as TaskItemEx;

                            if (m_bAbortSync)
                                return false;

                            // The pair is found again from the task's entry id, because the form
                            // only carries the task object.
                            SyncEntry entry = syncTable.FindByOutlookGoogleID(taskItem.EntryID, feedMapping.GoogleFeedPath, tasksFolder.EntryID, feedMapping.FeedId);
                            // An item the user chose to keep is unlinked rather than deleted. A
                            // later pass will treat it as unsynced.
                            if (!sub.Delete)
                            {
                                if (entry != null)
                                    syncTable.RemoveEntry(entry);

                                continue;
                            }

                            if (OnStatus != null)
                                OnStatus("Deleting Outlook task ...", taskItem.Subject, ++index, total2);

                            // Passing false means OnDelete is not raised. The table entry is
                            // removed only when the task was actually deleted, and a task with no
                            // entry is left alone.
                            if (entry != null)
                                if (DeleteTask(taskItem, false))
                                    syncTable.RemoveEntry(entry);

                        }
                        catch (Exception e)
                        {
                            EventLogger.TraceError("Failure while deleting note. ", e);
                        }
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Outlook-to-Evernote pass, the mirror of UpdateOutlookTasks. It has the same return
        /// rules, and an INVALID_AUTH Evernote error ends it by exception.
        /// </summary>
        public bool UpdateEvernoteNotes(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
                throw new Exception("No Outlook task folder selected for mapping.");

            m_bAbortSync = false;

            NameSpace nameSpace = m_context.Outlook.GetNamespace("MAPI");
            if (nameSpace == null)
                throw new Exception("Unable to access Outlook");

            Microsoft.Office.Interop.Outlook.MAPIFolder tasksFolder = null;

            tasksFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

            if (tasksFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Evernote"));
            }

            IList<long> syncEntryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            Items items = tasksFolder.Items;
            int itemCount = 0;

            if (OnStatus != null)
                OnStatus("Searching Outlook tasks ...", null, 0, 0);

            items = tasksFolder.Items;
            // The items are sorted descending on the given expression before they are copied out.
            items.Sort("[IsRecurring] AND [Ordinal]", true);
            itemCount = items.Count;

            List<TaskItemEx> allTaskItems = new List<TaskItemEx>();
            // Follow-up items come first in the list, then the task folder's own items.
            allTaskItems.AddRange(_outlookService.GetFollowupItems(m_context.Outlook, feedMapping.FollowupFolderId, feedMapping.OutlookStoreId));

            for (int i = 0; i < itemCount; i++)
            {
                // Outlook collections are 1-based, hence i + 1. Items that are not TaskItem, such
                // as other item types in the folder, are skipped.
                var task = items[i + 1] as TaskItem;
                if (task != null)
                {
                    allTaskItems.Add(new TaskItemEx(task));
                }
            }

            // Recounted so progress includes the follow-up items.
            itemCount = allTaskItems.Count;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Evernote Note List  = " + feedMapping.GoogleFeedName);
            EventLogger.Trace("Outlook Folder      = " + tasksFolder.FolderPath);
            EventLogger.Trace("Sync Entries        = " + syncEntryIds.Count.ToString());
            EventLogger.Trace("=================================================================");

            int index1 = 0;

            // Heart-Beat checking
            int heartbeatSubCount = 0;

            foreach (TaskItemEx taskItem in allTaskItems)
            {
                if (m_bAbortSync)
                    return false;

                Evernote.EDAM.Type.Note note = null;
                SyncEntry syncEntry = null;
                index1++;

                try
                {
                    if (Controller.NaggTime(ref heartbeatSubCount))
                        break;

                    if (OnStatus != null)
                        OnStatus("Reading Outlook task ...", taskItem != null ? taskItem.Subject : "", index1, itemCount);

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Task EntryId   : " + taskItem.Subject);
                    EventLogger.Trace("Task EntryID   : " + taskItem.EntryID);
                    EventLogger.Trace("=================================================================");

                    ActiveSubject = taskItem.Subject;

                    syncEntry = syncTable.FindByOutlookGoogleID(taskItem.EntryID, feedMapping.GoogleFeedPath, tasksFolder.EntryID, feedMapping.FeedId);
                    // A task whose modification time matches the recorded one at second precision
                    // is skipped, and its id is removed.
                    if (syncEntry != null && !IsModified(syncEntry, taskItem))
                    {
                        syncEntryIds.Remove(syncEntry.ID);
                        continue;
                    }

                    // Under this option, any task that has a category is skipped.
                    if (feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(taskItem.Categories))
                    {
                        continue;
                    }

                    if (feedMapping.OnlySyncHavingReminder && !taskItem.ReminderSet)
                    {
                        if (syncEntry != null)
                            syncEntryIds.Remove(syncEntry.ID);
                        continue;
                    }

                    // FilterByCategory keeps only tasks carrying one of the mapping's categories.
                    // RestrictByCategory excludes those tasks instead and removes their existing
                    // pairs.
                    if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
                    {
                        bool hasFilteredCategory = _outlookService.ContainsFilteredCategory(taskItem.Categories, feedMapping.Categories);
                        if (!hasFilteredCategory && feedMapping.FilterByCategory)
                        {
                            continue;
                        }
                        else if (hasFilteredCategory && feedMapping.RestrictByCategory) //Entry with a Excluded Category
                        {
                            if (syncEntry != null)
                            {
                                if (feedMapping.AllowDeletes)
                                {
                                    // The linked note is fetched only when the entry holds a note
                                    // id.
                                    if (syncEntry != null && syncEntry.GOOGLE_ENTRYID.Length > 0)
                                    {
                                        if (OnStatus != null)
                                            OnStatus("Reading Evernote note ...", null, index1, itemCount);

                                        note = GetEvernoteNote(syncEntry.GOOGLE_ENTRYURI, feedMapping.GoogleFeedPath);
                                    }

                                    if (note != null)
                                    {
                                        if (OnStatus != null)
                                            OnStatus("Removing Evernote note ...", null, index1, itemCount);

                                        // Passing true raises OnDelete, so the handler can still
                                        // cancel removing the note of an excluded task.
                                        DeleteNote(note, true);
                                    }
                                }
                                // The pair is unlinked whether or not the note was deleted, so the
                                // excluded task is not processed again.
                                syncTable.RemoveEntry(syncEntry);
                                syncEntryIds.Remove(syncEntry.ID);
                            }

                            EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                            continue;
                        }
                    }

                    if (syncEntry != null)
                    {
                        // A note deleted in Evernote comes back null here. The task then falls
                        // through to the search below, as if it were new.
                        note = GetEvernoteNote(syncEntry.GOOGLE_ENTRYURI, feedMapping.GoogleFeedPath);
                    }

                    if (note == null)
                    {
                        // Tasks without a subject cannot be matched or written, because
                        // UpsertEvernoteNote requires a subject.
                        if (taskItem.Subject == null)
                            continue;

                        if (OnStatus != null)
                            OnStatus("Searching Evernote notes ...", null, index1, itemCount);

                        // In reminder mode the match date is the reminder's day, or 4501-01-01
                        // when no reminder is set; this file uses that date as its no-date value.
                        // Otherwise the due date is used.
                        note = FindEvernoteNote(taskItem.Subject, feedMapping.SyncTasksByReminderDateTime ? (taskItem.ReminderSet ? taskItem.ReminderTime.Date : new DateTime(4501, 1, 1)) : taskItem.DueDate, feedMapping, syncTable);
                    }

                    // The argument order differs from the other pass, but both check that each
                    // side changed since the last sync.
                    if (taskItem != null && syncEntry != null && IsCollision(note, taskItem, syncEntry))
                    {
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            // Newer-wins mode. The note is kept unless the Outlook task is
                            // strictly newer.
                            if (!IsOutlookEntryNewer(note, taskItem))
                            {
                                syncEntryIds.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                        else
                        {
                            ConflictResolve conflictResolve = ConflictResolve.SkipOver;
                            OnCollision(taskItem, note, ref conflictResolve);

                            if (conflictResolve == ConflictResolve.KeepOther || conflictResolve == ConflictResolve.SkipOver)
                            {
                                if (conflictResolve == ConflictResolve.KeepOther && syncEntry != null)
                                {
                                    // KeepOther records the task's current time as synced. The
                                    // Outlook change then stops counting as modified, and the
                                    // note's change can flow back in the other pass.
                                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                                    syncTable.Set(syncEntry, true);
                                }

                                if (syncEntry != null)
                                    syncEntryIds.Remove(syncEntry.ID);

                                continue;
                            }
                        }
                    }

                    if (OnStatus != null)
                        OnStatus("Updating Evernote note ...", null, index1, itemCount);

                    var newEntry = note == null;

                    // With a null note, a new note is inserted. The returned note carries the guid
                    // and sequence number stored below.
                    note = UpsertEvernoteNote(note, taskItem, feedMapping);

                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    syncEntry.GOOGLE_ENTRYID = note.Guid;
                    syncEntry.GOOGLE_ENTRYURI = note.Guid;
                    syncEntry.OUTLOOK_ENTRYID = taskItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                    syncEntry.GOOGLE_LASTUPDATE = GetEvernoteModifiedDate(note);
                    syncEntry.OUTLOOK_FOLDERID = tasksFolder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;
                    // Storing the sequence number lets the next Evernote-to-Outlook pass spot
                    // edits that leave the modified time unchanged.
                    syncEntry.EXTERNAL_SYNC_TAG = note.UpdateSequenceNum.ToString();

                    syncTable.Set(syncEntry, true);
                }
                catch (Exception e)
                {
                    if (m_bAbortSync)
                        return false;

                    // A failed Evernote authentication is rethrown so it ends the pass instead of
                    // being offered to OnError.
                    if (e is Evernote.EDAM.Error.EDAMUserException && (e as Evernote.EDAM.Error.EDAMUserException).ErrorCode == Evernote.EDAM.Error.EDAMErrorCode.INVALID_AUTH)
                        throw e;

                    bool bContinue = true;
                    if (OnError != null)
                        OnError(e, feedMapping, ActiveSubject, ref bContinue);

                    if (bContinue)
                        return false;
                }

                if (syncEntry != null)
                {
                    syncEntryIds.Remove(syncEntry.ID);
                }
            }

            // Ids left over here belong to tasks that no longer appear in the folder or the
            // follow-up list.
            if (feedMapping.AllowDeletes && syncEntryIds.Count > 0 && !m_bAbortSync)
            {
                /***
                 * Delete stale sync entries
                 * Sync tables entries whose source entries (in this case Outlook tasks) have been deleted
                 */
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + syncEntryIds.Count.ToString() + "] Evernote Notes(s)");
                EventLogger.Trace("=================================================================");

                frmDeleteItems frm = new frmDeleteItems(frmDeleteItems.DeleteType.Evernote, frmDeleteItems.DeleteItemType.Note, "(" + feedMapping.Username + ") " + feedMapping.GoogleFeedName);

                for (int index = 0; index < syncEntryIds.Count && syncEntryIds.Count > 0; index++)
                {
                    Evernote.EDAM.Type.Note noteEntry = null;

                    SyncEntry entry = syncTable.GetEntry(syncEntryIds[index], feedMapping.FeedId);

                    if (OnStatus != null)
                        OnStatus("Reading Evernote note ...", null, index + 1, syncEntryIds.Count);

                    // A note that no longer exists cannot be deleted, so only its table entry is
                    // removed.
                    if (entry != null)
                        noteEntry = GetEvernoteNote(entry.GOOGLE_ENTRYURI, feedMapping.GoogleFeedPath);

                    if (noteEntry != null)
                        frm.AddSelection(noteEntry.Title, noteEntry, false);
                    else if (entry != null)
                        syncTable.RemoveEntry(entry);
                }

                List<frmDeleteItems.DeleteEntry> itemsTodelete = frm.GetSelection();
                if (feedMapping.ConfirmDeletes && itemsTodelete.Count > 0)
                {
                    DialogResult result = frm.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        itemsTodelete = frm.GetSelection();
                    }
                    else
                    {
                        itemsTodelete.Clear();
                    }
                }

                if (itemsTodelete.Count > 0)
                {
                    int total = frm.GetItemCount();
                    int index = 0;

                    foreach (frmDeleteItems.DeleteEntry sub in itemsTodelete)
                    {
                        try
                        {
                            Evernote.EDAM.Type.Note noteEntry = sub.Object as Evernote.EDAM.Type.Note;

                            if (m_bAbortSync)
                                return false;

                            // The pair is found again from the note's guid, because the form holds
                            // only the note object.
                            SyncEntry entry = syncTable.FindByGoogleID(feedMapping.FeedId, noteEntry.Guid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
                            if (!sub.Delete)
                            {
                                if (entry != null)
                                    syncTable.RemoveEntry(entry);

                                continue;
                            }

                            if (OnStatus != null)
                                OnStatus("Deleting Evernote note ...", noteEntry.Title, ++index, total);

                            // DeleteNote is called with false, so OnDelete is not raised. The
                            // entry is removed right after the delete call.
                            if (entry != null)
                            {
                                DeleteNote(noteEntry, false);
                                syncTable.RemoveEntry(entry);
                            }
                        }
                        catch (Exception e)
                        {
                            EventLogger.TraceError("Failure while deleting note. ", e);
                        }
                    }
                }

            }

            return true;
        }

        /// <summary>
        /// Note.Updated holds milliseconds since the Unix epoch. The 1970-01-01 base has an
        /// unspecified kind, and ToLocalTime treats that kind as UTC. For example, Updated =
        /// 86,400,000 gives one day after the epoch in UTC, which is then shown in local time.
        /// </summary>
        private DateTime GetEvernoteModifiedDate(Evernote.EDAM.Type.Note noteEntry)
        {
            DateTime dt = new DateTime(1970, 1, 1);
            dt = dt.AddMilliseconds(noteEntry.Updated);
            return dt.ToLocalTime();
        }

        /// <summary>
        /// Tells whether the note changed since the last sync. outlookBase holds the stored note
        /// time here. A differing time means the note changed. When the times match and the Outlook
        /// side is unchanged, a missing or different stored sequence number also counts as changed.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem, Evernote.EDAM.Type.Note noteEntry)
        {
            DateTime outlookBase, evernoteBase;

            outlookBase = syncEntry.GOOGLE_LASTUPDATE;
            evernoteBase = GetEvernoteModifiedDate(noteEntry);

            EventLogger.Trace("IsModified(Evernote) " +
                "=> LastSync [{0} / {1}] Sequence [{2} / {3}]",
            outlookBase.ToString("s"), evernoteBase.ToString("s"), noteEntry.UpdateSequenceNum, syncEntry.EXTERNAL_SYNC_TAG, noteEntry.UpdateSequenceNum);
            
            // Example: a stored 10:00:00 against a note time of 10:05:00 returns true without
            // reading the sequence number.
            if (outlookBase != evernoteBase)
                return true;

            // The sequence check runs only when the task is unchanged. Example: equal times, task
            // unchanged, stored tag "41" and note sequence 42 returns true.
            if (!IsModified(syncEntry, taskItem))
            {
                if (syncEntry.EXTERNAL_SYNC_TAG == null || noteEntry.UpdateSequenceNum.ToString() != syncEntry.EXTERNAL_SYNC_TAG)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Tells whether the Outlook task changed since the last sync, and returns false when
        /// either argument is null. The "s" format drops fractions of a second, so 14:30:05.7 and
        /// 14:30:05.0 compare as equal.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem)
        {
            if (syncEntry == null || taskItem == null) return false;
            DateTime outlookBase;

            outlookBase = taskItem.LastModificationTime;
            outlookBase = outlookBase.ToUniversalTime();

            // The UTC form of the task time is checked first, since the passes store
            // OUTLOOK_LASTUPDATE in UTC.
            if (outlookBase.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
                return false;

            // The local form is checked as a fallback, for entries holding an unconverted time.
            outlookBase = taskItem.LastModificationTime;

            if (outlookBase.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s")) return false;

            return true;
        }

        /// <summary>
        /// Returns true only when the task was handed to the Outlook service for deletion. With
        /// confirmDelete set, an OnDelete handler can veto it.
        /// </summary>
        private bool DeleteTask(TaskItemEx taskItem, bool confirmDelete)
        {
            bool bDelete = true;
            // A non-short-circuit & on two bools gives the same result as &&, so the handler is
            // called only when it exists and confirmation was asked for.
            if (OnDelete != null & confirmDelete)
                OnDelete(taskItem.Subject, "Outlook", ref bDelete, DateTime.Now);

            if (bDelete)
            {
                _outlookService.DeleteOutlookTask(taskItem);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Unlike DeleteTask, gives no result. Callers cannot tell whether OnDelete vetoed the
        /// deletion.
        /// </summary>
        private void DeleteNote(Evernote.EDAM.Type.Note entry, bool confirmDelete)
        {
            EventLogger.Trace("Evernote Entry [" + entry.Title + "] [" + entry.Guid + "]");
            bool bDelete = true;
            if (OnDelete != null & confirmDelete)
                OnDelete(entry.Title, "Evernote", ref bDelete, GetEvernoteModifiedDate(entry));

            if (bDelete)
            {
                m_context.EvernoteService.DeleteNote(false, entry.Guid);
            }
        }

        /// <summary>
        /// Searches the mapped folder, then each follow-up folder in order, and returns the first
        /// match, or null. The first lookup uses the outlook argument and the follow-up lookups use
        /// the context's Outlook.
        /// </summary>
        private TaskItemEx GetOutlookTask(Microsoft.Office.Interop.Outlook._Application outlook, TaskFeedMapping feedMapping, string entryId)
        {
            TaskItemEx taskItem = null;

            Microsoft.Office.Interop.Outlook.MAPIFolder folder = null;

            folder = outlook.Session.GetFolderFromID(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

            taskItem = _GetOutlookTask(folder, entryId);

            if (taskItem == null && feedMapping.FollowupFolderId != null && feedMapping.FollowupFolderId.Length > 0)
            {
                foreach (var followupFolderId in feedMapping.FollowupFolderId)
                {
                    folder = m_context.Outlook.Session.GetFolderFromID(followupFolderId, feedMapping.OutlookStoreId);
                    taskItem = _GetOutlookTask(folder, entryId);
                    if (taskItem != null) break;
                }
            }

            return taskItem;
        }


        /// <summary>
        /// Resolves an entry id within the folder's store and wraps a TaskItem or a MailItem. The
        /// item is returned only if it still lives in that exact folder. A null or empty id gives
        /// null, and errors from GetItemFromID reach the caller.
        /// </summary>
        private TaskItemEx _GetOutlookTask(Microsoft.Office.Interop.Outlook.MAPIFolder folder, string entryId)
        {
            EventLogger.Trace("Criteria: EntryId = [" + entryId + "]");

            TaskItemEx taskItem = null;

            if (entryId != null && entryId.Length > 0)
            {
                Object entry2 = folder.Application.Session.GetItemFromID(entryId, folder.StoreID);
                if (entry2 is TaskItem)
                {
                    taskItem = new TaskItemEx(entry2 as TaskItem);
                }
                if (entry2 is MailItem)
                {
                    taskItem = new TaskItemEx(entry2 as MailItem);
                }
            }

            Microsoft.Office.Interop.Outlook.MAPIFolder entryFolder = null;

            if (taskItem != null)
            {
                // make sure that the task item is stored in the right folder
                // the user may have copied, dragged, or moved the item to another folder

                try
                {
                    // A parent that is not a MAPIFolder, or a different folder EntryID, means the
                    // item was moved. Null is returned, so the caller searches afresh.
                    entryFolder = taskItem.Parent as Microsoft.Office.Interop.Outlook.MAPIFolder;
                    if (taskItem != null && entryFolder != null && entryFolder.EntryID == folder.EntryID)
                    {
                        return taskItem;
                    }

                }
                catch (Exception e)
                {
                    EventLogger.TraceError("Failure searching for Outlook task", e);
                    return null;
                }
            }


            return null;
        }

        /// <summary>
        /// Candidate tasks are matched by title, then must have the same reminder state and time as
        /// the note, or, when the note's reminder is the due date, the same due day. A task already
        /// linked in the sync table is skipped, so one task never pairs with two notes.
        /// </summary>
        private TaskItemEx FindOutlookTask(Microsoft.Office.Interop.Outlook.MAPIFolder folder, Evernote.EDAM.Type.Note noteEntry, TaskFeedMapping feedMapping, SyncTable syncTable)
        {
            // The service's title search gives the candidates. Each one is checked in turn, and
            // the first that is not yet linked wins.
            List<TaskItemEx> tasks = _outlookService.FindOutlookTask(folder, noteEntry.Title);
            foreach (TaskItemEx task in tasks)
            {
                bool bHasReminder = (noteEntry.Attributes != null && noteEntry.Attributes.ReminderTime != 0);
                // Notes without a reminder get 4501-01-01, so in due-date mode they pair only with
                // a task due on that day.
                DateTime reminderDate = !bHasReminder ? new DateTime(4501, 1, 1) : EvernoteLib.EverNoteService.ConvertFromUnixTimestamp((double)noteEntry.Attributes.ReminderTime).ToLocalTime();

                // Example in due-date mode: a note reminder at 09:00 local matches a task due at
                // 00:00 on the same day. In reminder mode the task's ReminderTime must equal the
                // note's time to the tick.
                if (feedMapping.SyncTasksByReminderDateTime ? ((!bHasReminder && !task.ReminderSet) || task.ReminderTime == reminderDate) : task.DueDate.Date == reminderDate.Date)
                {
                    if (syncTable.FindByOutlookGoogleID(task.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId) == null)
                    {
                        return task;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A collision means both sides changed since the last sync. syncEntry must be non-null,
        /// which both callers ensure. Null note or task arguments, or empty stored ids, return
        /// false.
        /// </summary>
        public bool IsCollision(Evernote.EDAM.Type.Note entry, TaskItemEx taskItem, SyncEntry syncEntry)
        {
            bool bCollision = false;
            if (entry == null || taskItem == null) return false;

            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
                return false;

            // When the task changed, the three-argument IsModified skips its sequence check, so
            // the note counts as changed only if its modified time differs from the stored one.
            if (IsModified(syncEntry, taskItem) && IsModified(syncEntry, taskItem, entry))
            {
                bCollision = true;
            }

            if (bCollision)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Outlook Item Modified  = " + taskItem.LastModificationTime.ToString("s"));
                EventLogger.Trace("Outlook Item Sync      = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));
                EventLogger.Trace("Evernote Item Modified = " + GetEvernoteModifiedDate(entry).ToString("s"));
                EventLogger.Trace("Evernote Item Sync     = " + syncEntry.GOOGLE_LASTUPDATE.ToString("s"));
                EventLogger.Trace("=================================================================");
            }

            EventLogger.Trace("Results = " + bCollision.ToString());
            return bCollision;
        }

        /// <summary>
        /// Used by UpdateEvernoteNotes in newer-wins mode to decide whether the Outlook version
        /// overwrites the note.
        /// </summary>
        public bool IsOutlookEntryNewer(Evernote.EDAM.Type.Note entry, TaskItemEx taskItem)
        {
            EventLogger.Trace(string.Format("Criteria: Evernote [{0}] Outlook [{1}]",
           GetEvernoteModifiedDate(entry).ToString("s"),
            taskItem.LastModificationTime.ToString("s")
            ));
            // Compares the UTC forms of the Outlook time and the note's time. If the two times are
            // equal, this and IsEvernoteNoteNewer both return false.
            return taskItem.LastModificationTime.ToUniversalTime() > GetEvernoteModifiedDate(entry).ToUniversalTime();
        }


        /// <summary>
        /// Used by UpdateOutlookTasks in newer-wins mode. The local time from
        /// GetEvernoteModifiedDate is converted back to UTC so both sides compare on the same
        /// basis.
        /// </summary>
        public bool IsEvernoteNoteNewer(Evernote.EDAM.Type.Note entry, TaskItemEx taskItem)
        {
            EventLogger.Trace(string.Format("Criteria: Evernote [{0}] Outlook [{1}]",
           GetEvernoteModifiedDate(entry).ToString("s"),
            taskItem.LastModificationTime.ToString("s")
            ));
            return taskItem.LastModificationTime.ToUniversalTime() < GetEvernoteModifiedDate(entry).ToUniversalTime();
        }


        /// <summary>
        /// Creates a new task in the folder when taskItem is null. It then copies categories, body,
        /// subject, optional link and dates from the note, saves, and returns the task so the
        /// caller can record its EntryID.
        /// </summary>
        private TaskItemEx UpsertOutlookTask(Evernote.EDAM.Type.Note entry, Microsoft.Office.Interop.Outlook.MAPIFolder folder, TaskItemEx taskItem, TaskFeedMapping feedMapping, bool newEntry)
        {
            if (taskItem == null)
            {
                // New tasks start with no reminder. The reminder is set below only in reminder
                // mode.
                taskItem = new TaskItemEx((TaskItem)folder.Items.Add("IPM.Task"));
                //to improve performance mark reminderset as false by default

                taskItem.ReminderSet = false;
            }

            // Categories are merged for new items when AssignCategoresToNewItems is set, or on
            // every write when filtering without restriction. The inner check still needs one of
            // the assign options.
            if ((feedMapping.AssignCategoresToNewItems && newEntry) || (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory))
            {
                if (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores)
                {
                    if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                    {
                        // Mapping categories missing from the task are appended and joined with
                        // the culture's list separator. Example: task "Work", mapping {"Work",
                        // "Evernote"} and separator "," give "Work,Evernote".
                        StringCollection categories = utility.ParseUtil.SplitString(taskItem.Categories);

                        for (int index = 0; index < feedMapping.Categories.Length; index++)
                        {
                            if (!utility.ParseUtil.Contains(categories, feedMapping.Categories[index]))
                                categories.Add(feedMapping.Categories[index]);
                        }

                        string cats = null;
                        foreach (string cat in categories)
                        {
                            if (cats != null) cats += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                            cats += cat;
                        }
                        taskItem.Categories = cats;
                    }
                }
            }

            // The notebook name becomes the category unless the categories already contain it as a
            // case-insensitive substring. For example, "Homework" already counts as containing
            // "work". A note whose notebook cannot be found gets its categories cleared.
            if (feedMapping.AutoSyncCategoryWithFolder)
            {
                Evernote.EDAM.Type.Notebook nb = m_context.EvernoteService.getNotebookById(entry.NotebookGuid);
                if (nb != null)
                {
                    // sync category (only if change)
                    if (string.IsNullOrEmpty(taskItem.Categories) || !taskItem.Categories.ToLower().Contains(nb.Name.ToLower()))
                        taskItem.Categories = nb.Name;
                }
                else
                {
                    taskItem.Categories = "";
                }
            }

            // Tag names replace all categories, and each one is followed by the list separator. A
            // note with no tags ends with empty categories.
            if (feedMapping.AutoSyncCategoryWithTags)
            {
                taskItem.Categories = "";
                string tagCats = "";
                if (entry.TagGuids != null)
                {
                    foreach (string tagGuid in entry.TagGuids)
                    {
                        string name = m_context.EvernoteService.GetTag(tagGuid).Name;
                        tagCats += name + CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                    }
                    taskItem.Categories = tagCats;
                }
            }

            // Removing line feeds lets the non-greedy group below span the whole body.
            // RegexOptions.Multiline does not make "." match a line feed. This also changes
            // entry.Content itself.
            entry.Content = entry.Content.Replace("\n", "");

            // Without an en-note element the group is empty, so the task body is built from
            // nothing.
            Match contentMatch = Regex.Match(entry.Content, @"<en-note[^>]*>(.+?)</en-note>", RegexOptions.Multiline);
            string content = contentMatch.Groups[1].Value;
            content = content.Replace("</p>", "&#11;</p>");
            // This runs before the br and empty-div rules. Otherwise "<div><br/></div>" would
            // become "<div>\r\n</div>", and the empty-div rule would then drop the blank line
            // completely.
            content = Regex.Replace(content, @"<div><br[^/>]*/></div>", "\r\n");
            content = Regex.Replace(content, @"<br[^>]*>", "\r\n");
            content = Regex.Replace(content, @"<div>\s*</div>", "");
            content = content.Replace("</div>", "\r\n");
            // After block ends have been turned into line breaks, every remaining tag is stripped,
            // so only text and entities are left for decoding.
            content = Regex.Replace(content, @"<[^>]*>", "");
            // HtmlDecode is followed by a separate &apos; replacement. This keeps the round trip
            // symmetric with UpsertEvernoteNote, which encodes apostrophes as &apos;.
            taskItem.Body = HttpUtility.HtmlDecode(content).Replace("&apos;", "'");

            /** WEIRD BUG FIX **********/
            taskItem.Body = taskItem.Body;
            // End of fix


            taskItem.Subject = entry.Title;


            if (feedMapping.IncludeEvernoteLink)
            {
                string evernoteLink = "https://www.evernote.com/Home.action#st=p&n=" + entry.Guid;
                // UpsertEvernoteNote removes this line again, so the link is not copied back into
                // the note's text.
                taskItem.Body += "\nEN-LINK: " + evernoteLink;
            }

            // A completion time only comes from the note's reminder-done time. Without one, the
            // task gets the no-date value.
            taskItem.DateCompleted = entry.Attributes == null || entry.Attributes.ReminderDoneTime == 0 ? new DateTime(4501, 1, 1) : EvernoteLib.EverNoteService.ConvertFromUnixTimestamp((double)entry.Attributes.ReminderDoneTime).ToLocalTime();

            if (entry.Attributes != null && entry.Attributes.ReminderTime != 0)
            {
                // The note's creation time becomes the start date only for notes with a reminder.
                taskItem.StartDate = EvernoteLib.EverNoteService.ConvertFromUnixTimestamp((double)entry.Created).ToLocalTime();
            }
            else
            {
                taskItem.StartDate = new DateTime(4501, 1, 1);
            }

            // Reminder mode maps the note reminder to the task reminder, and due-date mode maps it
            // to the due date. The other task field is left untouched.
            if (feedMapping.SyncTasksByReminderDateTime)
            {
                taskItem.ReminderSet = entry.Attributes != null && entry.Attributes.ReminderTime != 0;
                taskItem.ReminderTime = entry.Attributes == null || entry.Attributes.ReminderTime == 0 ? new DateTime(4501, 1, 1) : EvernoteLib.EverNoteService.ConvertFromUnixTimestamp((double)entry.Attributes.ReminderTime).ToLocalTime();
            }
            else
            {
                taskItem.DueDate = entry.Attributes == null || entry.Attributes.ReminderTime == 0 ? new DateTime(4501, 1, 1) : EvernoteLib.EverNoteService.ConvertFromUnixTimestamp((double)entry.Attributes.ReminderTime).ToLocalTime();
            }

            _outlookService.SaveOutlookTask(taskItem, folder);
            return taskItem;
        }

        /// <summary>
        /// Builds or updates a note from a task and sends it to Evernote. A note without a Guid is
        /// inserted, otherwise it is updated. The service's returned note is what the caller
        /// records.
        /// </summary>
        private Evernote.EDAM.Type.Note UpsertEvernoteNote(Evernote.EDAM.Type.Note entry, TaskItemEx taskItem, TaskFeedMapping feedMapping)
        {
            if (String.IsNullOrWhiteSpace(taskItem.Subject))
            {
                throw new Exception("Problem encountered syncing note. Outlook task missing required subject.");
            }

            if (entry == null)
            {
                entry = new Evernote.EDAM.Type.Note();
            }

            // Already known to be non-blank, so the subject is only trimmed.
            entry.Title = !string.IsNullOrEmpty(taskItem.Subject) ? taskItem.Subject.Trim() : "";

            // Starts from the mapping's notebook. Folder-category mode may replace it further
            // down.
            entry.NotebookGuid = string.IsNullOrEmpty(feedMapping.GoogleFeedPath) ? null : feedMapping.GoogleFeedPath;

            if (entry.Attributes == null)
                entry.Attributes = new Evernote.EDAM.Type.NoteAttributes();

            // Only a task marked complete sends a done time. Any other status clears it to 0.
            entry.Attributes.ReminderDoneTime = taskItem.Status == OlTaskStatus.olTaskComplete ? (long)EvernoteLib.EverNoteService.ConvertToUnixTimestamp(taskItem.DateCompleted.ToUniversalTime()) : 0;

            if (feedMapping.SyncTasksByReminderDateTime)
                entry.Attributes.ReminderTime = taskItem.ReminderSet ? (long)EvernoteLib.EverNoteService.ConvertToUnixTimestamp(taskItem.ReminderTime.ToUniversalTime()) : 0;
            else
                entry.Attributes.ReminderTime = taskItem.DueDate.Year != 4501 ? (long)EvernoteLib.EverNoteService.ConvertToUnixTimestamp(taskItem.DueDate.ToUniversalTime()) : 0;

            // This mirrors UpsertOutlookTask, which takes the start date from the note's creation
            // time.
            entry.Created = taskItem.StartDate.Year != 4501 ? (long)EvernoteLib.EverNoteService.ConvertToUnixTimestamp(taskItem.StartDate.ToUniversalTime()) : 0;

            string content = "", body = "";

            body = taskItem.Body ?? "";
            body = utility.ParseUtil.StripSpecialChars(body);
            // Only the EN-LINK line (with the line break before it) is dropped; text the user typed
            // below it stays.
            body = Regex.Replace(body, "(\r?\n)?EN-LINK:[^\r\n]*", "", RegexOptions.IgnoreCase);

            // Splits on carriage returns and removes line feeds from each piece. Example: "Buy
            // milk\r\n\r\nCall back" gives "Buy milk", "\n" and "\nCall back", which become a text
            // div, an empty br div and a second text div.
            string[] lines = body.Split('\r');
            foreach (string line in lines)
            {
                string line1 = line.Replace("\n", "");
                if (string.IsNullOrEmpty(line1.Trim()))
                {
                    // This empty-div form is the one UpsertOutlookTask turns back into a single
                    // line break.
                    content += "<div><br clear=\"none\"/></div>\n";
                }
                else
                {
                    // Text is HTML-encoded and apostrophes become &apos;, which the decode in
                    // UpsertOutlookTask reverses.
                    content +=
                        "<div>"
                        + HttpUtility.HtmlEncode(line1).Replace("'", "&apos;")
                        + "</div>\n";
                }
            }

            System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
            // With no resolver, the DOCTYPE's external DTD is not fetched while loading. LoadXml
            // still throws if the built markup is not well-formed.
            doc.XmlResolver = null;
            doc.LoadXml(string.Format("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<!DOCTYPE en-note SYSTEM \"http://xml.evernote.com/pub/enml2.dtd\">\n<en-note>{0}</en-note>", content));

            // Media elements from the note's previous content are copied to the end of the new
            // body, so attachments survive an update from Outlook.
            if (!string.IsNullOrEmpty(entry.Content))
            {
                try
                {
                    HtmlAgilityPack.HtmlDocument htmlDocument = new HtmlAgilityPack.HtmlDocument();
                    htmlDocument.LoadHtml(entry.Content);
                    var mediaNodes = htmlDocument.DocumentNode.SelectNodes("//en-media");
                    if (mediaNodes != null)
                    {
                        foreach (var node in mediaNodes)
                        {
                            System.Xml.XmlDocument doc2 = new System.Xml.XmlDocument();
                            doc2.XmlResolver = null;
                            // Each media element is parsed on its own and imported into the new
                            // document. A failure here is logged, and the note is saved with
                            // whatever was copied before it.
                            doc2.LoadXml(node.OuterHtml);
                            doc.DocumentElement.AppendChild(doc.ImportNode(doc2.DocumentElement, true));
                        }
                    }
                }
                catch (Exception e)
                {
                    torralia.core.utility.EventLogger.TraceError("Failed to parse content as HTML", e);
                }
            }

            entry.Content = doc.OuterXml;

            // The first task category picks the notebook by name, and a missing notebook is
            // created. This overrides the mapping's notebook.
            if (feedMapping.AutoSyncCategoryWithFolder && !string.IsNullOrEmpty(taskItem.Categories))
            {
                entry.NotebookGuid = null;
                StringCollection categories = utility.ParseUtil.SplitString(taskItem.Categories);

                if (categories.Count > 0)
                {
                    Evernote.EDAM.Type.Notebook nb = m_context.EvernoteService.getNotebookByName(categories[0]);
                    if (nb == null)
                    {
                        nb = m_context.EvernoteService.CreateNotebook(categories[0]);
                    }
                    entry.NotebookGuid = nb.Guid;
                }
            }

            // Every task category becomes a tag name, replacing any tags the note had.
            if (feedMapping.AutoSyncCategoryWithTags)
            {
                entry.TagNames = new List<string>();
                StringCollection categories = utility.ParseUtil.SplitString(taskItem.Categories);
                foreach (string category in categories)
                {
                    entry.TagNames.Add(category);
                }
            }

            // Reached when neither the mapping nor a category supplied a notebook.
            if (string.IsNullOrEmpty(entry.NotebookGuid))
            {
                throw new Exception("Missing expected Evernote NodebookId. Check your sync configuration.");
            }

            if (string.IsNullOrEmpty(entry.Guid))
            {
                return m_context.EvernoteService.InsertNote(entry);
            }
            else
            {
                return m_context.EvernoteService.UpdateNote(entry);
            }
        }
        /// <summary>
        /// The lookup uses the note guid alone, and notebookId only appears in the signature.
        /// </summary>
        public Evernote.EDAM.Type.Note GetEvernoteNote(string evernoteId, string notebookId)
        {
            torralia.core.utility.EventLogger.Trace("Criteria: Evernote ID [" + evernoteId + "]");
            return m_context.EvernoteService.GetNote(evernoteId);
        }

        /// <summary>
        /// Normalizes the subject into space-separated keywords, searches the notebook, and returns
        /// the first unlinked note whose reminder day equals dueDate's day. Example: "Pay
        /// rent\tnow" becomes the keywords "Pay rent now".
        /// </summary>
        public Evernote.EDAM.Type.Note FindEvernoteNote(string subject, DateTime dueDate, TaskFeedMapping feedMapping,  SyncTable syncTable)
        {
            torralia.core.utility.EventLogger.Trace("Criteria: Subject [" + subject + "]");
            subject = subject.Replace("\t", " ");
            string[] strKeywords = subject.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string keywords = "";
            foreach (string keyword in strKeywords)
            {
                keywords += keyword + " ";
            }
            keywords = keywords.Trim();

            torralia.core.utility.EventLogger.Trace("Criteria: Keywords [" + keywords + "]");

            List<Evernote.EDAM.Type.Note> noteEntries = m_context.EvernoteService.FindNote(feedMapping.GoogleFeedPath, keywords);

            foreach (Evernote.EDAM.Type.Note noteEntry in noteEntries)
            {
                bool bHasReminder = (noteEntry.Attributes != null && noteEntry.Attributes.ReminderTime != 0);
                // A note without a reminder gets 4501-01-01. The reminder-mode caller passes that
                // same date for tasks with no reminder, so such pairs can match.
                DateTime reminderDate = !bHasReminder ? new DateTime(4501, 1, 1) : EvernoteLib.EverNoteService.ConvertFromUnixTimestamp((double)noteEntry.Attributes.ReminderTime).ToLocalTime();

                // Skipping notes that are already linked keeps one note from pairing with two
                // tasks.
                if (syncTable.FindByGoogleID(feedMapping.FeedId, noteEntry.Guid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId) == null && dueDate.Date == reminderDate.Date)
                {
                    return noteEntry;
                }
            }

            return null;
        }
    }
}
