/*
 * Two-way synchronisation between one Outlook task folder, plus any follow-up folders, and one
 * Pocket Informant task list, with a SyncTable recording which Outlook item goes with which Pocket
 * Informant task and when each side was last updated. UpdateOutlookTasks copies Pocket Informant
 * tasks into Outlook one item at a time. UpdatePocketInformantTasks copies Outlook tasks the other
 * way and sends the writes in batches of 25 after its scan. Both runs start from every sync-entry
 * ID of the feed and strike each one a live item accounts for; IDs left over are treated as
 * deleted on the other side and offered for deletion through frmDeleteItems. Each run resets
 * m_bAbortSync, AbortCurrentSync sets it, and the run checks it once per item; progress, errors,
 * collisions and delete prompts go out through the four events.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Office.Interop;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Globalization;
using System.Management;
using System.Net;
using PocketInformantLib;

namespace torralia.core {
    /// <summary>
    /// Each instance works against the single Context given to its constructor, so CreateContext
    /// must run first. A controller keeps per-run state in m_bAbortSync and ActiveSubject, so two
    /// syncs should not run at the same time on one instance.
    /// </summary>
    public class TaskPocketInformantController : IController
    {
        public static ApplicationTraceListener s_traceFile;
        /// <summary>
        /// Raised only when a delete helper is called with its confirm flag set and a handler is
        /// attached. The handler gets the item title, the side name ("Outlook" or "Pocket
        /// Informant"), a ref flag that starts true, and a date. Setting the flag to false keeps
        /// the item.
        /// </summary>
        public event OnDeleteItemHandler OnDelete;
        /// <summary>
        /// Raised from the per-item catch of both runs. The handler gets a ref abort flag that
        /// starts true; leaving it true ends the run with false, and setting it false moves on to
        /// the next item.
        /// </summary>
        public event OnTaskErrorHandler OnError;
        /// <summary>
        /// Arguments are a message, the subject (null or "..." when none), the current position and
        /// the total. Callers pass 0,0 when no count is known, such as while the whole list is
        /// being read.
        /// </summary>
        public event OnStatusEventHandler OnStatus;
        /// <summary>
        /// The third argument is true when raised from UpdateOutlookTasks and false from
        /// UpdatePocketInformantTasks. In the missing-item case, leaving the ref flag true only
        /// drops the link, and false deletes the surviving item. In the both-changed case, true
        /// lets the overwrite go ahead and false skips the item.
        /// </summary>
        public event OnTaskGenericCollisionHandler2 OnCollision;

        private Context m_context;
        /// <summary>
        /// Read at the top of each item loop, in each per-item catch and in the Outlook delete
        /// loop; the batch phases at the end of UpdatePocketInformantTasks never check it.
        /// </summary>
        private bool m_bAbortSync = false;
        /// <summary>
        /// Holds the title of the item being processed so that OnError can name it; it keeps the
        /// last value after a run ends.
        /// </summary>
        private string m_activeSubject;

        #region public methods
        /// ----------------------------------------------------------------------------------- 
        /// <summary> 
        /// Constructor for TaskPocketInformantController object. 
        /// </summary> 
        /// <param name="context"></param>
        /// ----------------------------------------------------------------------------------- 
        public TaskPocketInformantController(Context context)
        {
            // Every Outlook and Pocket Informant call in this class goes through this context: its
            // Outlook application and its PIService.
            m_context = context;
        }
        #endregion

        public string ActiveSubject
        {
            get { return m_activeSubject; }
            set { m_activeSubject = value; }
        }

        /// ----------------------------------------------------------------------------------- 
        /// <summary> 
        /// Request that torralia abort its current sync process.
        /// </summary> 
        /// ----------------------------------------------------------------------------------- 
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            // Only raises a request. A loop that is inside a service call sees it the next time it
            // reaches a check, and the run then returns false.
            m_bAbortSync = true;
        }

        /// <summary>
        /// Throws before anything else when there is no Outlook instance. The service gets its
        /// proxy and cache path from Controller and its credentials from the mapping; it does not
        /// authenticate here, so a bad password only shows up on the first service call.
        /// </summary>
        public static Context CreateContext(Outlook._Application outlook, UserSettings userSettings, TaskFeedMapping feedMapping)
        {
            if (outlook == null)
            {
                throw new Exception("Unable to access Outlook. Please restart Outlook.");
            }
            Context context = null;
            context = new Context(outlook, null);

            //Create Pocket Informant Service
            context.PIService = new torralia.core.services.PocketInformant.PocketInformantService();
           
            context.PIService.Proxy = Controller.Proxy; 
            context.PIService.CachePath = Controller.WorkingDir;

            context.PIService.Credentials = new NetworkCredential(feedMapping.Username, feedMapping.Password);
            return context;
        }

        /// <summary>
        /// Builds a throwaway context and forces an authentication round trip. Any failure,
        /// including the Outlook check in CreateContext, is rethrown as a plain Exception whose
        /// message wraps the original one, so callers cannot tell failure kinds apart by type.
        /// </summary>
        public static void ValidateAccount(Outlook._Application outlook, UserSettings userSettings, TaskFeedMapping feedMapping)
        {
            try
            {
                Context context = CreateContext(outlook, userSettings, feedMapping);
                context.PIService.Credentials = new NetworkCredential(feedMapping.Username, feedMapping.Password);
                context.PIService.Authenticate(false);
                
            }
            catch (Exception ex)
            {
                throw new Exception("Operation failed (" + ex.Message + ")");
            }
        }

        public List<PIFolder> GetFolders()
        {
            try
            {
                // Refreshes the service cache before reading so that the folder list reflects the
                // server. The finally block ends the service session even when the refresh or the
                // read throws.
                m_context.PIService.RefreshCache(false, false, false);
                return m_context.PIService.getFolders();
                
            }
            finally
            {
                m_context.PIService.SessionEnd();
            }
        }
  
        /// <summary>
        /// Pulls one Pocket Informant list into the mapped Outlook folder. For each task it finds
        /// the linked or matching Outlook task, handles completed, vanished and conflicting items,
        /// then creates or updates the Outlook item and rewrites the link. Afterwards it moves
        /// completed tasks and offers the leftover linked Outlook tasks for deletion. It returns
        /// true on completion, when reading fails under ContinueOnError2, or when NaggTime stops
        /// it. It returns false when aborted or when an error handler leaves abort set.
        /// </summary>
        public bool UpdateOutlookTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            if (!Controller.IsRegistered())
            {
                // Changes the caller's mapping object, not a copy, so AllowDeletes stays false
                // after this run as well.
                feedMapping.AllowDeletes = false;
            }

            if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
            {
                throw new Exception("No Outlook task folder selected for mapping.");
            }
            
            if ( m_context == null )
            {
                throw new Exception( "Context undefined" );
            }
            if (m_context.Outlook == null)
            {
                throw new Exception("Outlook instance undefined in Context");
            }

            // Cleared here so that an abort requested during an earlier run does not stop this one
            // at once.
            m_bAbortSync = false;
            
            Outlook.NameSpace oNS = m_context.Outlook.GetNamespace("MAPI");
            if (oNS == null)
            {
                throw new Exception("Unable to access Outlook");
            }

            Outlook.MAPIFolder folder = null;
            folder = Controller.GetOutlookFolder(m_context.Outlook, feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if ( folder == null )
            {
                throw new Exception(String.Format("The Outlook folder for your {0} sync mapping could not be opened. Please check your settings.", "Pocket Informant tasks"));
            }

            // The working set for deletes. Each ID removed during the scan belongs to a task still
            // present in Pocket Informant. Every ID still here after the loop is a link whose
            // Pocket Informant task was not seen, and its Outlook copy becomes a delete candidate.
            IList<long> entryIDs = syncTable.GetSyncEntryIds( feedMapping.FeedId );

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Pocket Informant Task List  = "+feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Folder      = "+folder.FolderPath);
            EventLogger.Trace("Sync Entries        = "+entryIDs.Count);
            EventLogger.Trace("=================================================================");

            if (OnStatus != null)
            {
                OnStatus("Reading Pocket Informant tasks ...","...",0,0);
            }

            IList<PITask> taskEntries;
            string taskFeedPath = feedMapping.GoogleFeedPath;
            try
            {
                // Completed is a bool, so the descending order puts completed tasks first and open
                // tasks after them; within each group the service order is kept.
                taskEntries = m_context.PIService.GetTasks(taskFeedPath).OrderByDescending(x=>x.Completed).ToList();
            }
            catch (Exception ex)
            {
                EventLogger.Trace("Error reading Pocket Informant tasks. " + ex.Message);
                // With ContinueOnError2, a failed read ends this mapping with success and no
                // changes, leaving the sync table untouched. Without it the original exception
                // propagates to the caller.
                if ( feedMapping.ContinueOnError2 )
                {
                    return true;
                }
                throw;
            }

           
            TaskItemEx taskItem = null;
            int itemsRead = 0;
            int itemsRemained = 0;
            int itemsScanned = 0;
            int itemsDeleted = 0;
            int itemsAdded = 0;
            int itemsUpdated = 0;
                
            foreach (PITask taskEntry in taskEntries)
            {
                if ( m_bAbortSync )
                {
                    return false;
                }
                
                SyncEntry syncEntry = null;
                try
                {
                    ActiveSubject = taskEntry.title;
                    itemsRead++;
                    itemsScanned++;
                    
                   if ( OnStatus != null )
                   {
                       OnStatus("Reading Pocket Informant task ...",ActiveSubject,itemsRead,taskEntries.Count);
                   }
                    taskItem = null;

                    EventLogger.Trace("Reading sync entry ...");
                    // Looks up the link by Pocket Informant uid within this feed, list and Outlook
                    // folder; null means the task has never been paired.
                    syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, taskEntry.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Task EntryId   : "  + taskEntry.uid);
                    EventLogger.Trace("Task Name      : " + ActiveSubject);
                    EventLogger.Trace("=================================================================");

                    // NaggTime advances itemsRemained by ref. When it reports true the whole run
                    // returns true at once, skipping the move and delete phases, so the leftover
                    // IDs are not acted on.
                    if ( Controller.NaggTime(ref itemsRemained) )
                    {
                        return true;
                    }
                    
                    // Item has not changed check next sync entry
                    if (syncEntry != null && !IsModified(syncEntry, taskEntry) )
                    {
                        // Only the Pocket Informant timestamp is compared, so a task changed in
                        // Outlook alone is skipped in this direction. Striking the ID keeps its
                        // Outlook copy out of the delete list.
                        entryIDs.Remove(syncEntry.ID);
                        continue;
                    }

                    taskItem = null;
                    if ( syncEntry != null )
                    {
                        try
                        {
                            // Any exception while opening the linked Outlook item counts as the
                            // item having been deleted or moved. The ID is struck so the item is
                            // not offered for deletion, but the sync entry itself is kept.
                            // GetOutlookTask can also return null without throwing, which falls
                            // through to the subject search below.
                            taskItem = GetOutlookTask( m_context.Outlook, feedMapping, syncEntry.OUTLOOK_ENTRYID );
                        }
                        catch( Exception ex )
                        {
                            EventLogger.TraceError("Failure reading Outlook task.",ex);

                            // task entry was deleted or moved
                            if ( syncEntry != null )
                            {
                                entryIDs.Remove(syncEntry.ID);
                            }
                            continue;
                        }
                    }

                    // If Pocket Informant entry is completed, delete the sync entry and copy of outlook task
                    if (feedMapping.DoNotSyncCompletedTasks)
                    {
                        // With DoNotSyncCompletedTasks, a pair completed on both sides loses its
                        // link and is left alone. An unlinked task that is completed in Pocket
                        // Informant is never copied to Outlook.
                        if (syncEntry != null && taskItem != null && taskEntry.Completed && taskItem.Complete)
                        {
                            syncTable.RemoveEntry(syncEntry);
                            entryIDs.Remove(syncEntry.ID);
                            continue;
                        }
                        else if (syncEntry == null && taskEntry.Completed)
                        {
                            continue;
                        }
                    }

                    // No sync entry or no existing Outlook task to compare is found
                    if (taskItem == null)
                    {
                        if (OnStatus != null)
                        {
                            OnStatus("Searching Outlook tasks ...", null, itemsRead, taskEntries.Count);
                        }
                        // search for Outlook task
                        taskItem = FindOutlookTask(folder, taskEntry, feedMapping, syncTable);
                        // Only reached when no linked Outlook item was opened. The main folder is
                        // searched by subject and dates first; each follow-up folder is tried in
                        // order only while nothing has matched, and the first hit wins.
                        if (taskItem == null && feedMapping.FollowupFolderId != null)
                        {   
                            foreach (string followupFolderId in feedMapping.FollowupFolderId)
                            {
                                Outlook.MAPIFolder followupFolder = m_context.Outlook.Session.GetFolderFromID(followupFolderId, feedMapping.OutlookStoreId);
                                taskItem = FindOutlookTask(followupFolder, taskEntry, feedMapping, syncTable);
                                if (taskItem != null)
                                {
                                    break;
                                }
                            }
                        }

                    }

					
					// at this point we have updated or removed data.
					// remove task in store if there is no outlook entry
					if (feedMapping.Sync2Google && syncEntry != null && taskItem == null)
					{
						// The task is linked but its Outlook item is gone. The handler is
						// consulted except when older entries are overwritten and Outlook is the
						// primary direction; in that case the flag stays true. Flag true drops the
						// link, and the code below then recreates the task in Outlook. Flag false
						// deletes the Pocket Informant task when deletes are allowed, then drops
						// the link.
						bool bNoAction = true;
                        if ( !feedMapping.OverwriteOlderEntries || feedMapping.PrimarySyncDirection != Controller.SyncDirection.Outlook_2_Pocket_Informant )
						{
							if ( OnCollision != null ) {
								OnCollision ( null, taskEntry, true, ref bNoAction);
							}
						}
						if ( bNoAction )
						{
							syncTable.RemoveEntry(syncEntry);
                            entryIDs.Remove(syncEntry.ID);
							syncEntry = null;
						}
						else
						{
                            if ( feedMapping.AllowDeletes )
                            {
                                if (OnStatus != null)
                                {
                                    OnStatus("Removing Pocket Informant task ...", null, itemsRead, taskEntries.Count);
                                }
                                DeleteTask(taskEntry, feedMapping.ConfirmDeletes);
                                itemsDeleted++;
                            }
                            if ( syncEntry != null )
                            {
                                syncTable.RemoveEntry(syncEntry);
                                entryIDs.Remove(syncEntry.ID);
                            }
							continue;					
						}
					}
                    
					// IsCollision means both sides changed since the last sync. With
					// OverwriteOlderEntries the Outlook item is overwritten only when the Pocket
					// Informant task is strictly newer; a tie keeps Outlook as it is. Otherwise
					// the handler decides. With no handler attached, the update goes ahead.
					if ( taskItem != null && syncEntry != null && IsCollision(taskEntry, taskItem, syncEntry) )
					{
                        // possible collission
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            if (!IsPITaskNewer(taskEntry, taskItem))
                            {
                                entryIDs.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                        else
                        {
                            if (OnCollision != null)
                            {
                                bool noAction = true;
                                OnCollision(taskItem, taskEntry, true, ref noAction);
                                if (!noAction)
                                {
                                    if (syncEntry != null)
                                    {
                                        entryIDs.Remove(syncEntry.ID);
                                    }
                                    continue;
                                }
                            }
                        }
					}
					
                    if (OnStatus != null)
                    {
                        OnStatus("Saving Outlook task ...", null, itemsRead, taskEntries.Count);
                    }
					
					// Decided before the upsert, because UpsertOutlookTask always returns a
					// non-null item; the flag selects whether the item counts as added or updated.
					bool newEntry = (taskItem == null);

					// The returned item can differ from the one passed in, because saving a
					// recurring task re-reads it from the folder. For that reason the link below
					// uses the returned item's EntryID.
					taskItem = UpsertOutlookTask(taskEntry, folder, taskItem, feedMapping, newEntry);
                    if ( newEntry )
                    {
                        itemsAdded++;
                    }
                    else
                    {
                        itemsUpdated++;
                    }

                    // The link is rebuilt from the saved items: both Pocket Informant ID fields
                    // hold the task uid, and the Outlook stamp is stored in UTC. With those values
                    // the next run's IsModified checks see no change on either side. For example,
                    // an item saved at local 10:15:30 in a UTC+2 zone is stored as 08:15:30 UTC.
                    if ( syncEntry == null )
                    {
                        syncEntry = new SyncEntry();
                    }
                    syncEntry.GOOGLE_ENTRYID = taskEntry.uid;
                    syncEntry.GOOGLE_ENTRYURI = taskEntry.uid;
                    syncEntry.OUTLOOK_ENTRYID = taskItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                    syncEntry.GOOGLE_LASTUPDATE = taskEntry.lastUpdated;
                    syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;

                    syncTable.Set(syncEntry, true);
               
                    entryIDs.Remove(syncEntry.ID);
                }
                catch ( Exception ex )
                {
                    // An abort requested while the item failed ends the run quietly. Invalid
                    // credentials are rethrown unless ContinueOnError2 is set, because every
                    // following item would fail the same way. Other errors go to OnError, and with
                    // no handler the run stops.
                    if ( m_bAbortSync)
                    {
                        return false;
                    }
	                if ( !feedMapping.ContinueOnError2  && ex is services.PocketInformant.PocketInformantInvalidCredException )
		            {
			            throw ex;
		            }
                    bool bAbort = true;
                    if ( OnError != null )
                    {
                        OnError( ex ,feedMapping, ActiveSubject, ref bAbort);
                    }
                    if ( bAbort )
                    {
                        return false;
                    }
                }
                // Reached after a normal finish and after an error the handler chose to continue
                // from. Branches that end in continue skip this line and strike their own IDs when
                // needed.
                if ( syncEntry != null )
                {
                    entryIDs.Remove(syncEntry.ID);
                }
            }

            // Move tasks
            if (feedMapping.MoveCompletedTasksToFolder && !string.IsNullOrEmpty(feedMapping.MoveToFolderId))
            {
                // Runs after the scan over every sync entry of the feed, not only the leftovers.
                // It therefore also moves completed tasks that were just written.
                MoveCompletedOutlookTasks(feedMapping, syncTable, folder);
            }
            
            // delete remaining Outlook tasks referenced by sync entries
            if ( feedMapping.AllowDeletes && entryIDs.Count > 0 )
            {
                // Leftover IDs belong to links whose Pocket Informant task was not returned this
                // run. Each linked Outlook task that can still be opened is listed in the dialog,
                // and links whose Outlook item is also gone are dropped quietly.
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + entryIDs.Count + "] Outlook task(s)");
                EventLogger.Trace("=================================================================");
                frmDeleteItems selectDlg = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Task,folder.FullFolderPath);
                for (int ii = 0; ii < entryIDs.Count && entryIDs.Count > 0; ii++)
                {
                    SyncEntry entry = syncTable.GetEntry(entryIDs[ii], feedMapping.FeedId);
                    taskItem = null;
                    try
                    {
                        if (OnStatus != null)
                        {
                            OnStatus("Reading Outlook task ...", null, ii + 1, entryIDs.Count);
                        }
                        // A failure here is only logged; taskItem stays null and the entry's link
                        // is removed in the branch below.
                        taskItem = GetOutlookTask(m_context.Outlook, feedMapping, entry.OUTLOOK_ENTRYID);
                    }
                    catch ( Exception ex )
                    {
                        EventLogger.TraceError("Failure while reading Outlook task. ", ex );
                    }
                    if (taskItem != null)
                    {
                        string dueDate = "NoDueDate ";
                        // The code's own comment elsewhere calls year 4501 the "none" value. The
                        // dialog label therefore shows the start date when one is set, else the
                        // due date, and otherwise the literal "NoDueDate". A task with only a due
                        // date shows that date in yyyy-MM-dd form.
                        if ((taskItem.StartDate).Year != 4501)
                        {
                            dueDate = (taskItem.StartDate).ToString("yyyy-MM-dd");
                        }
                        else if ((taskItem.DueDate).Year != 4501)
                        {
                            dueDate = (taskItem.DueDate).ToString("yyyy-MM-dd");
                        }
                        selectDlg.AddSelection(
                            "[" + dueDate + "] " + taskItem.Subject + " " +
                            (taskItem.IsRecurring ? "[Recurring]" : ""),
                            taskItem, false);
                    }
                    else if ( entry != null )
                    {
                        syncTable.RemoveEntry(entry);
                    }
                }

                // The list is read before any dialog is shown. Without ConfirmDeletes it is used
                // as it stands; with ConfirmDeletes the dialog runs, OK re-reads the list, and any
                // other result empties it so nothing is touched.
                List<frmDeleteItems.DeleteEntry> selections = selectDlg.GetSelection();
                if (feedMapping.ConfirmDeletes && selections.Count > 0)
                {
                    DialogResult result = selectDlg.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        selections = selectDlg.GetSelection();
                    }
                    else
                    {
                        selections.Clear();
                    }
                }

                if (selections.Count > 0)
                {
                    // delete selected tasks from store
                    int itemCount = selectDlg.GetItemCount();
                    // itemCount is the dialog's total, so progress reads "n of all listed items"
                    // even when some rows are unticked.
                    int itemsRemoved = 0;
                    foreach (frmDeleteItems.DeleteEntry entry in selections)
                    {
                        try
                        {
                            taskItem = entry.Object as TaskItemEx;
                            if ( m_bAbortSync )
                            {
                                return false;
                            }
                            // Each listed item is matched back to its link by EntryID. An unticked
                            // row only drops the link and keeps the Outlook task. A ticked row
                            // deletes the task without raising OnDelete, because the dialog
                            // already served as confirmation, and drops the link only when the
                            // delete succeeded.
                            SyncEntry syncEntry = syncTable.FindByOutlookGoogleID(taskItem.EntryID,
                                feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId);
                            if (!entry.Delete)
                            {
                                if (syncEntry != null)
                                {
                                    syncTable.RemoveEntry(syncEntry);
                                }
                                continue;
                            }
                            if (OnStatus != null)
                            {
                                OnStatus("Deleting Outlook task ...", taskItem.Subject,
                                    ++itemsRemoved, itemCount);
                            }
                            if (syncEntry != null && DeleteTask(taskItem, false))
                            {
                                itemsDeleted++;
                                syncTable.RemoveEntry(syncEntry);
                            }
                        }
                        catch(Exception ex) {
                            EventLogger.TraceError("Failure while deleting task. ",ex);
                        }
                    }
                }
            }
            // Items Read counts every Pocket Informant task looked at, including ones skipped as
            // unchanged.
            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Items Read    = " + itemsScanned);
            EventLogger.Trace("Items Deleted = " + itemsDeleted);
            EventLogger.Trace("Items Added   = " + itemsAdded);
            EventLogger.Trace("Items Updated = " + itemsUpdated);
            EventLogger.Trace("=================================================================");
            return true;
        }
      
        /// <summary>
        /// Pushes the mapped Outlook folder, plus the follow-up items, into one Pocket Informant
        /// list. The scan only prepares tasks and queues them as adds or updates. The service is
        /// called in batches of 25 afterwards, and links for new tasks are created only once the
        /// insert results arrive. Leftover links are then offered for deletion on the Pocket
        /// Informant side. Return values follow the same rules as UpdateOutlookTasks, except that
        /// NaggTime ends only the scan.
        /// </summary>
        public bool UpdatePocketInformantTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (feedMapping.OutlookFolderId == null || feedMapping.OutlookFolderId.Length < 1)
            {
                throw new Exception("No Outlook task folder selected for mapping.");
            }

            m_bAbortSync = false;

            Outlook.NameSpace oNS = m_context.Outlook.GetNamespace("MAPI");
            if (oNS == null)
            {
                throw new Exception("Unable to access Outlook");
            }

            Outlook.MAPIFolder folder = null;
            folder = Controller.GetOutlookFolder(m_context.Outlook, feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if ( folder == null )
            {
                throw new Exception(String.Format("The Outlook folder for your {0} sync mapping could not be opened. Please check your settings.", "Pocket Informant tasks"));
            }

            // Same working set as in the other direction: IDs struck during the scan belong to
            // live Outlook tasks, and leftovers point at Pocket Informant tasks whose Outlook item
            // is gone.
            IList<long> entryIDs = syncTable.GetSyncEntryIds( feedMapping.FeedId );

            //
            // Get Outlook items
            //
            Outlook.Items olItems = folder.Items;
            // Outlook collections are 1-based, hence the ii+1 indexing below. Only real task items
            // are wrapped, so mail items in the folder are skipped in this list.
            int olItemCount = 0;
            if (OnStatus != null)
            {
                OnStatus("Searching Outlook Tasks ...", null, 0, 0);
            }
            olItems = folder.Items;

            olItems.Sort("[IsRecurring] AND [Ordinal]", true);
            olItemCount = olItems.Count;

            List<TaskItemEx> olTasks = new List<TaskItemEx>();
            // Follow-up items from the follow-up folders go into the list first, then the folder's
            // own tasks.
            olTasks.AddRange(Controller.GetFollowupItems(m_context.Outlook, feedMapping.FollowupFolderId, feedMapping.OutlookStoreId));

            for ( int ii = 0; ii < olItemCount ; ii++ )
            {
                Outlook._TaskItem outlookTask = olItems[ii+1] as Outlook._TaskItem;
                if ( outlookTask != null )
                {
                    olTasks.Add(new TaskItemEx( outlookTask ));
                }
            }
            // Recounted after merging, so progress totals include follow-up items.
            olItemCount = olTasks.Count;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Pocket Informant Task List  = " + feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Folder      = "+folder.FolderPath);
            EventLogger.Trace("Sync Entries        = "+entryIDs.Count);
            EventLogger.Trace("=================================================================");

            TaskItemEx olTask = null;
            // Kept across iterations and passed by ref to OnCollision, which reads and writes it.
            bool bNoAction = false;
            int itemsScanned = 0;
            int itemsRemained = 0;
            int itemsRead = 0;
            int piItemsUpdated = 0;
            int itemsDeleted = 0;
            int piItemsAdded = 0;
            // Two queues fill during the scan: tasks without a uid go to the add queue, and tasks
            // that already exist go to the update queue. Both are sent after the scan.
            List<PITask> piTaskAddEntries2 = new List<PITask>();
            List<PITask> piTaskUpdateEntries2 = new List<PITask>();
            foreach ( TaskItemEx entry in olTasks )
            {
                if ( m_bAbortSync )
                {
                    return false;
                }
                PITask taskEntry = null;
                SyncEntry syncEntry = null;
                itemsScanned++;
                itemsRead++;
                try
                {
                    if ( olTask != null )
                    {
                        // The wrapper from the previous iteration is disposed before the next one
                        // is taken. The batch phases reuse olTask for fresh lookups afterwards.
                        olTask.Dispose();
                        olTask = null;
                    }
                    olTask = entry;
                    if ( olTask == null )
                    {
                        EventLogger.Trace("Folder contains an unsupported object type");
                        continue;
                    }
                    if (OnStatus != null)
                    {
                        OnStatus("Reading Outlook task ...", olTask != null ? olTask.Subject : "", itemsScanned, olItemCount);
                    }

                    ActiveSubject = olTask.Subject;
                    //
                    // read sync entry
                    //
                    syncEntry = syncTable.FindByOutlookGoogleID(olTask.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId);
                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Task EntryId   : " + olTask.Subject );
                    EventLogger.Trace("Task DueDate   : " + olTask.DueDate );
                    EventLogger.Trace("Task Name      : " + olTask.ConversationIndex);
                    EventLogger.Trace("Task EntryID   : "+olTask.EntryID);
                    if ( syncEntry != null )
                    {
                        EventLogger.Trace("Pocket Informant ID    : " + syncEntry.GOOGLE_ENTRYID);
                    }
                    EventLogger.Trace("=================================================================");
                    // An unlinked Outlook task with an empty subject is never sent. A linked one
                    // is still processed so its changes reach Pocket Informant.
                    if ( syncEntry == null && string.IsNullOrEmpty(olTask.Subject) )
                    {
                        continue;
                    }

                    // Unlike the other direction, a true result only leaves the scan. The batches
                    // queued so far are still sent and the delete phase still runs.
                    if (Controller.NaggTime(ref itemsRemained))
                    {
                        break;
                    }

                    if ( feedMapping.OnlySyncSpecificOutlookTaskPriority )
                    {
                        // Maps the mapping's priority choice onto Outlook importance: Low and High
                        // map directly, and any other value means Normal. A task with any other
                        // importance is skipped without striking its ID, so under AllowDeletes its
                        // linked Pocket Informant task becomes a delete candidate.
                        Outlook.OlImportance oltPri = Outlook.OlImportance.olImportanceNormal;
                        if (feedMapping.SyncSpecificOutlookTaskPriority == TaskFeedMapping.TaskPriority.Low)
                        {
                            oltPri = Outlook.OlImportance.olImportanceLow;
                        }
                        else if (feedMapping.SyncSpecificOutlookTaskPriority == TaskFeedMapping.TaskPriority.High)
                        {
                            oltPri = Outlook.OlImportance.olImportanceHigh;
                        }
                        if (oltPri != entry.Importance)
                        {
                            EventLogger.Trace("Skipping entry - Item does not contain specified task importance level.");
                            continue;
                        }
                    }

                    // if only uncategorized items skip otherwise
                    // add or update item
                    if ( syncEntry != null && !IsModified(syncEntry,entry) )
                    {
                        // Unchanged means the Outlook modification time matches the stored one to
                        // the second; see IsModified.
                        entryIDs.Remove(syncEntry.ID);
                        continue;
                    }
                    // With OnlySyncUncategorizedItems, any item carrying a category is skipped
                    // without striking its ID.
                    if (feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(olTask.Categories))
                    {
                        continue;
                    }

                    // if only specified category
                    // save Outlook entry then delete Pocket Informant entry
                    if ( feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
                    {
                        // FilterByCategory lets through only items that carry a listed category.
                        // RestrictByCategory excludes items that carry one. An excluded item that
                        // was linked loses its link and, when deletes are allowed, its Pocket
                        // Informant task, which is deleted through the prompt path with
                        // confirmation on.
                        bool passFilter = ContainsFilteredCategory(olTask, feedMapping);
                        if ( !passFilter && feedMapping.FilterByCategory )
                        {
                            if ( feedMapping.FilterByCategory )
                            {
                                continue;
                            }
                        }
                        else if ( passFilter && feedMapping.RestrictByCategory )
                        {
                            // delete Pocket Informant item
                            if (syncEntry != null)
                            {
                                // if allowed to delete
                                if (feedMapping.AllowDeletes)
                                {
                                    
                                    // delete Pocket Informant entry
                                    if (syncEntry != null && syncEntry.GOOGLE_ENTRYID.Length > 0)
                                    {
                                        if (OnStatus != null)
                                        {
                                            OnStatus("Reading Pocket Informant task ...", null, itemsScanned, olItemCount);
                                        }
                                        taskEntry = m_context.PIService.GetTask(syncEntry.GOOGLE_ENTRYURI);
                                    }
                                    if ( taskEntry != null )
                                    {
                                        if ( OnStatus != null )
                                        {
                                            OnStatus("Removing Pocket Informant task ...", null, itemsScanned, olItemCount);
                                        }
                                        DeleteTask( taskEntry, true );
                                        itemsDeleted++;
                                    }
                                }
                                // remove sync entry
                                syncTable.RemoveEntry(syncEntry);
                                entryIDs.Remove(syncEntry.ID);
                            }

                            EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                            continue;
                        }
                    }

                    //
                    // find corresponding Pocket Informant task
                    //
                    if ( syncEntry != null )
                    {
                        // The link gives the task uid directly; a null result means the task was
                        // deleted on the service.
                        taskEntry = m_context.PIService.GetTask( syncEntry.GOOGLE_ENTRYURI );
                    }
                    // nope, search for existing Pocket Informant task
                    if ( taskEntry == null )
                    {
                        if (OnStatus != null)
                        {
                            OnStatus("Searching Pocket Informant tasks ...", null, itemsScanned, olItemCount);
                        }
                        // No linked task, so the list is searched by subject and dates. With
                        // reminder-based syncing and a reminder set, the reminder's date stands in
                        // for the due date, mirroring how UpsertOutlookTask writes due dates in
                        // that mode. A match found this way is then looked up in the sync table by
                        // its uid.
                        taskEntry = FindPITask(olTask.Subject, olTask.IsRecurring,
                            feedMapping.SyncTasksByReminderDateTime && olTask.ReminderSet ? olTask.ReminderTime.Date : olTask.DueDate,
                            olTask.StartDate,
                            feedMapping,syncTable);
                        if (taskEntry != null)
                        {
                            syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, taskEntry.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
                        }
                    }

                    //
                    // If Pocket Informant entry is completed, delete the sync entry and copy of outlook task
                    //
                    if ( feedMapping.DoNotSyncCompletedTasks )
                    {
                        // With DoNotSyncCompletedTasks, a pair completed on both sides loses its
                        // link. An unlinked Outlook task that is complete is never sent.
                        if (syncEntry != null && taskEntry != null && taskEntry.Completed && olTask.Complete)
                        {
                            syncTable.RemoveEntry(syncEntry);
                            entryIDs.Remove(syncEntry.ID);
                            EventLogger.Trace("Skipping Entry - Item marked as completed.");
                            continue;
                        }
                        else if (syncEntry == null && olTask.Complete)
                        {
                            EventLogger.Trace("Skipping Entry - Item marked as completed.");
                            continue;
                        }
                    }

					//
					// at this point we have updated or removed data.
					// remove task in store if there is no outlook entry
					//
					if (feedMapping.Sync2Google && syncEntry != null && taskEntry == null && entry != null )
					{
						// The Outlook item is linked but its Pocket Informant task is gone. The
						// rules match the other direction: with the flag true the link is dropped
						// and the task is re-sent below as new; with it false the Outlook task is
						// deleted when deletes are allowed, and the link is dropped.
						bNoAction = true;
                        if ( !feedMapping.OverwriteOlderEntries || feedMapping.PrimarySyncDirection != Controller.SyncDirection.Outlook_2_Pocket_Informant )
						{
							if ( OnCollision != null ) {
								OnCollision ( entry, taskEntry, false, ref bNoAction);
							}
						}
						if ( bNoAction )
						{
							syncTable.RemoveEntry(syncEntry);
                            entryIDs.Remove(syncEntry.ID);
							syncEntry = null;
						}
						else
						{
                            if ( feedMapping.AllowDeletes )
                            {
                                if (OnStatus != null)
                                {
                                    OnStatus("Removing Outlook task ...", null, itemsScanned, olItemCount);
                                }
                                DeleteTask(entry, feedMapping.ConfirmDeletes);
                                itemsDeleted++;
                            }
                            if ( syncEntry != null)
                            {
                                syncTable.RemoveEntry(syncEntry);
                                entryIDs.Remove(syncEntry.ID);
                            }
							continue;					
						}
					}

					// Both sides changed since the last sync. With OverwriteOlderEntries the
					// Pocket Informant task is overwritten only when the Outlook item is strictly
					// newer. Otherwise the handler's answer in bNoAction decides, and false skips
					// the item.
					if ( entry != null && syncEntry != null && IsCollision(taskEntry,olTask,syncEntry) )
					{
					    // possible collission
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            if (!IsOutlookEntryNewer(taskEntry, entry))
                            {
                                entryIDs.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                        else
                        {
                            if (OnCollision != null)
                            {
                                OnCollision(entry, taskEntry, false, ref bNoAction);
                            }
                            if (!bNoAction)
                            {
                                if (syncEntry != null)
                                {
                                    entryIDs.Remove(syncEntry.ID);
                                }
                                continue;
                            }
                        }
					}

					// A null task or a null uid marks a task the service has not stored yet. Such
					// tasks are inserted, and all others are updated.
					bool isNewRecord = (taskEntry == null || taskEntry.uid == null);
                    //
                    // save task 
                    //
                    taskEntry = UpsertPocketInformantTask(taskEntry, olTask, feedMapping);
                    // refid carries the Outlook EntryID through the insert call, so each returned
                    // task can be matched back to its Outlook item when its link is created.
                    taskEntry.refid = olTask.EntryID;

                    // Removes any earlier queued update for the same uid, so each task is sent
                    // once, carrying its most recent content.
                    piTaskUpdateEntries2 = piTaskUpdateEntries2.Where(x => x.uid != taskEntry.uid).ToList();
                    if ( isNewRecord )
                    {
                        piTaskAddEntries2.Add(taskEntry);
                    }
                    else
                    {
                        piTaskUpdateEntries2.Add(taskEntry);
                    }

                    //
                    // save sync entry
                    //
                    if ( !isNewRecord )
                    {
                        // Only existing tasks are linked here. New tasks have no uid until the
                        // insert batch returns, and they are linked in that phase.
                        if ( syncEntry == null )
                        {
                            syncEntry = new SyncEntry();
                        }
                        syncEntry.GOOGLE_ENTRYID = taskEntry.uid;
                        syncEntry.GOOGLE_ENTRYURI = taskEntry.uid;
                        syncEntry.OUTLOOK_ENTRYID = olTask.EntryID;
                        syncEntry.OUTLOOK_LASTUPDATE = olTask.LastModificationTime.ToUniversalTime();
                        syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                        syncEntry.GOOGLE_LASTUPDATE = taskEntry.lastUpdated;
                        syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                        syncEntry.FEEDID = feedMapping.FeedId;
                        syncTable.Set(syncEntry, false);
                    }
                }
                catch  (Exception ex) {
                    // The same error policy as UpdateOutlookTasks: abort ends the run quietly,
                    // invalid credentials are rethrown unless ContinueOnError2 is set, and
                    // everything else goes to OnError, which aborts by default.
                    if ( m_bAbortSync )
                    {
                        return false;
                    }
	                if ( !feedMapping.ContinueOnError2 && ex is services.PocketInformant.PocketInformantInvalidCredException  )
		            {
			            throw ex;
		            }
                    bool abort = true;
                    if ( OnError != null )
                    {
                        OnError( ex ,feedMapping, ActiveSubject, ref abort);
                    }
                    if ( abort )
                    {
                        return false;
                    }
                }
                
                // this is a good item
                if ( syncEntry != null )
                {
                    // Striking the ID here keeps the linked Pocket Informant task out of the
                    // delete list.
                    entryIDs.Remove(syncEntry.ID);
                }
            }
            //
            // batches must be 25 or less
            // 
            int batchTotal = 25;
            // Batches hold at most 25 tasks. The loop runs Count/25 + 1 times and stops at the
            // first empty batch. With 60 updates the batches are 25, 25 and 10; with exactly 50
            // the third pass finds 0 and breaks.
            if ( piTaskUpdateEntries2 != null && piTaskUpdateEntries2.Count > 0 )
            {
                if (OnStatus != null)
                {
                    OnStatus("Updating Pocket Informant tasks ...", null, 0, 0);
                }
                for ( int ii=0; ii < (piTaskUpdateEntries2.Count/batchTotal)+1; ii ++ )
		        {
			        int batchCount = piTaskUpdateEntries2.Count - (ii*batchTotal);
			        batchCount = batchCount < batchTotal ? batchCount : batchTotal;
			        if ( batchCount == 0 )
			        {
				        break;
			        }
			        PITask[] batchAdds = new PITask[batchCount];
			        piTaskUpdateEntries2.CopyTo(ii * batchTotal,batchAdds,0,batchCount);
			        // Each returned task is matched to its link by uid. The Outlook item is then
			        // re-read so that the stored Outlook stamp matches its current modification
			        // time, keeping IsModified quiet on the next run. Results without a link or an
			        // Outlook item are counted but not linked.
			        List<PITask> results = m_context.PIService.Update(batchAdds.ToArray<PITask>());
			        foreach ( PITask result in results )
			        {
				        piItemsUpdated++;
				        SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, result.uid, feedMapping.GoogleFeedPath, folder.EntryID);
						if ( syncEntry == null )
						{
							continue;
						}
						olTask = GetOutlookTask(m_context.Outlook, feedMapping, syncEntry.OUTLOOK_ENTRYID);
						if ( olTask == null )
						{
							continue;
						}
				        syncEntry.GOOGLE_ENTRYID = result.uid;
				        syncEntry.GOOGLE_ENTRYURI = result.uid;
				        syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
				        syncEntry.GOOGLE_LASTUPDATE = result.lastUpdated;
				        syncEntry.OUTLOOK_LASTUPDATE = olTask.LastModificationTime.ToUniversalTime();
				        syncEntry.OUTLOOK_ENTRYID = olTask.EntryID;
				        syncTable.Set( syncEntry, true );
				        entryIDs.Remove( syncEntry.ID );
				        olTask = null;
			        }
		        }
            }
            if (piTaskAddEntries2 != null && piTaskAddEntries2.Count > 0)
            {
                if (OnStatus != null)
                {
                    OnStatus("Inserting Pocket Informant tasks ...", null, 0, 0);
                }
                for (int ii = 0; ii < (piTaskAddEntries2.Count / batchTotal) + 1; ii++)
                {
                    int batchCount = piTaskAddEntries2.Count - (ii * batchTotal);
                    batchCount = batchCount < batchTotal ? batchCount : batchTotal;
                    if (batchCount == 0)
                    {
                        break;
                    }
                    PITask[] batchAdds = new PITask[batchCount];
                    piTaskAddEntries2.CopyTo(ii * batchTotal, batchAdds, 0, batchCount);
                    // Insert results carry the refid set during the scan, so each new task is
                    // linked to the Outlook item it came from. A result whose Outlook item can no
                    // longer be opened is counted as added but gets no link, so the next run can
                    // send it again.
                    List<PITask> results = m_context.PIService.Insert(batchAdds.ToArray<PITask>());
                    foreach (PITask result in results)
                    {
                        piItemsAdded++;
						olTask = GetOutlookTask(m_context.Outlook, feedMapping, result.refid);
                        if ( olTask == null )
                        {
                            EventLogger.Trace("Entry [" + result.refid + " not found");
                            continue;
                        }
                        SyncEntry syncEntry = new SyncEntry();
                        syncEntry.GOOGLE_ENTRYID = result.uid;
                        syncEntry.GOOGLE_ENTRYURI = result.uid;
                        syncEntry.OUTLOOK_ENTRYID = olTask.EntryID;
                        syncEntry.OUTLOOK_LASTUPDATE = olTask.LastModificationTime.ToUniversalTime();
                        syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                        syncEntry.GOOGLE_LASTUPDATE = result.lastUpdated;
                        syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                        syncEntry.FEEDID = feedMapping.FeedId;
                        syncTable.Set(syncEntry, true);
                        entryIDs.Remove(syncEntry.ID);
                        olTask = null;
                    }
                }
            }
            // Move tasks
            if (feedMapping.MoveCompletedTasksToFolder && !string.IsNullOrEmpty( feedMapping.MoveToFolderId ))
            {
                // Runs after both batch phases, so the links created there are included in the
                // scan for completed tasks.
                MoveCompletedOutlookTasks(feedMapping, syncTable, folder);
            }

			//
			// delete remaining Pocket Informant entries referenced by sync entries
			//
			if ( feedMapping.AllowDeletes && entryIDs.Count > 0 ) 
			{
                // Leftover IDs are links whose Outlook item was not seen in this scan, either
                // because it was deleted or because a filter skipped it. Each Pocket Informant
                // task that still exists is listed in the dialog, and links whose task is also
                // gone are dropped.
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + entryIDs.Count + "] Pocket Informant Task(s)");
                EventLogger.Trace("=================================================================");
				frmDeleteItems selectDlg = new frmDeleteItems(frmDeleteItems.DeleteType.PocketInformant, frmDeleteItems.DeleteItemType.Task, "(" + feedMapping.Username  +") " + feedMapping.GoogleFeedName);
				List<string> deleteEntries = new List<string>();
				for ( int ii = 0; ii < entryIDs.Count && entryIDs.Count > 0; ii++ )
				{
					PITask taskEntry = null;
					SyncEntry entry = syncTable.GetEntry(entryIDs[ii], feedMapping.FeedId);
                    if (OnStatus != null)
                    {
                        OnStatus("Reading Pocket Informant task ...", null, ii+1, entryIDs.Count);
                    }
                    if (entry != null)
                    {
                        taskEntry = m_context.PIService.GetTask(entry.GOOGLE_ENTRYURI);
                    }
                    if (taskEntry != null && taskEntry.uid != null)
					{
                        string dueDate = "NoDueDate ";
						// The label uses local dates: the start date if set, else the due date,
						// else "NoDueDate".
						if ( taskEntry.HasStartDate )
						{
							dueDate = taskEntry.StartDate.ToLocalTime().ToString("yyyy-MM-dd");
						}
                        else if (taskEntry.HasDueDate)
                        {
                            dueDate = taskEntry.DueDate.ToLocalTime().ToString("yyyy-MM-dd");
                        }
						selectDlg.AddSelection(
                            "[" + dueDate + "] " + taskEntry.title + " " +
                            (taskEntry.IsRepeating ? "[Recurring]" : ""),
                            taskEntry, false);
					}
					else if ( entry != null )
					{
						syncTable.RemoveEntry(entry);
					}
				}
				List<frmDeleteItems.DeleteEntry> selections = selectDlg.GetSelection();
			    if ( feedMapping.ConfirmDeletes && selections.Count > 0)
			    {
				    DialogResult result = selectDlg.ShowDialog();
				    if ( result == DialogResult.OK )
				    {
					    selections = selectDlg.GetSelection();
				    }
				    else
				    {
					    selections.Clear();
				    }
			    }
				// Ticked rows queue the task uid for deletion. Unticked rows only drop the link,
				// so the task stays on the service unlinked.
				foreach (  frmDeleteItems.DeleteEntry entry in selections )
				{
					string entryID = ((PITask)entry.Object).uid;
					if ( entry.Delete )
					{
						deleteEntries.Add(entryID);
					}
					else
					{
						SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId , entryID, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
						if ( syncEntry != null )
						{
							syncTable.RemoveEntry(syncEntry);
						}
					}
				}

                if (deleteEntries.Count > 0)
                {
                    if (OnStatus != null)
                    {
                        OnStatus("Deleting Pocket Informant tasks ...", "...", 0, 0);
                    }
                    // The same 25-per-call batching as the updates, so 30 deletions go out as one
                    // call of 25 and one of 5. Only tasks the service returns lose their link and
                    // count as deleted.
                    for (int ii = 0; ii < (deleteEntries.Count / batchTotal) + 1; ii++)
                    {
                        int batchCount = deleteEntries.Count - (ii * batchTotal);
                        batchCount = batchCount < batchTotal ? batchCount : batchTotal;
                        string[] batchDeletes = new string[batchCount];
                        deleteEntries.CopyTo(ii * batchTotal, batchDeletes, 0, batchCount);
                        // The delete call gets bare tasks that carry only a uid, which is all the
                        // service is given to identify them.
                        List<PITask> results = m_context.PIService.Delete(batchDeletes.Select(id => new PITask { uid = id }).ToArray<PITask>());
                        foreach (PITask result in results)
                        {
                            SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, result.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId );
                            if ( syncEntry != null )
                            {
                                itemsDeleted++;
                                syncTable.RemoveEntry(syncEntry);
                            }
                        }
                    }
                }
            }
			EventLogger.Trace("=================================================================");
			EventLogger.Trace("Items Read    = " + itemsRead );
			EventLogger.Trace("Items Deleted = " + itemsDeleted );
			EventLogger.Trace("Items Added   = " + piItemsAdded );
			EventLogger.Trace("Items Updated = " + piItemsUpdated );
			EventLogger.Trace("=================================================================");
			return true;           
        }

        #region private methods
        
        /// <summary>
        /// Opens the target folder and returns false when it cannot. Otherwise it walks every sync
        /// entry of the feed and moves each completed Outlook task into the target. Lookup and move
        /// failures are only logged, so one bad item does not stop the rest. The sync entries are
        /// not changed by a move.
        /// </summary>
        private bool MoveCompletedOutlookTasks(TaskFeedMapping feedMapping, SyncTable syncTable,Outlook.MAPIFolder taskFolder)
        {
            if (OnStatus != null)
            {
                OnStatus("Moving completed tasks ...", null, 0, 0);
            }
            Outlook.MAPIFolder targetFolder = Controller.GetOutlookFolder(m_context.Outlook,feedMapping.MoveToFolderId, feedMapping.MoveToFolderStoreId);
            if (targetFolder == null)
            {
                return false;
            }
            IList<long> entryIDs = syncTable.GetSyncEntryIds(feedMapping.FeedId);
            foreach (long id in entryIDs)
            {
                SyncEntry entry = syncTable.GetEntry(id, feedMapping.FeedId);
                if (entry != null)
                {
                    TaskItemEx taskItem = null;
                    try
                    {
                        taskItem = GetOutlookTask(m_context.Outlook, feedMapping, entry.OUTLOOK_ENTRYID);
                    }
                    catch {
                        taskItem = null;
                    }
                    if (taskItem != null && taskItem.Complete)
                    {
                        if (OnStatus != null)
                        {
                            OnStatus("Moving completed tasks ...", taskItem.Subject, 0, 0);
                        }

                        try
                        {
                            taskItem.Move(targetFolder);
                        }
                        catch (Exception ex)
                        {
                            EventLogger.TraceError("Failed to move item", ex);
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Checks if the Pocket Informant last update time differs from the sync table
        /// </summary>
        /// <param name="syncEntry"></param>
        /// <param name="taskEntry"></param>
        /// <returns></returns>
        private bool IsModified(SyncEntry syncEntry, PITask taskEntry)
        {
            // Exact DateTime inequality: any difference, even below a second, counts as a change.
            return syncEntry.GOOGLE_LASTUPDATE != taskEntry.lastUpdated;
        }
        
        /// <summary>
        /// Checks if outlook last update time differs from the one in the sync table
        /// </summary>
        /// <param name="syncEntry"></param>
        /// <param name="taskItem"></param>
        /// <returns></returns>
        private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem)
        {
            // A missing item or link counts as unchanged. Both stamps are compared to the second
            // in the "s" format, first after converting the item time to UTC and then as raw local
            // time; a match either way means unchanged. For example, stored 08:15:30 and an item
            // at UTC 08:15:30.4 compare equal, because the fractions are dropped.
            if ( syncEntry == null || taskItem == null )
            {
                return false;
            }
            if (taskItem.LastModificationTime.ToUniversalTime().ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
            {
                return false;
            }
            if (taskItem.LastModificationTime.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
            {
                return false;
            }
            return true;
        }

        private bool DeleteTask(TaskItemEx taskItem, bool confirmDeletes )
        {
            // The prompt is raised only with confirmDeletes set and a handler attached; otherwise
            // the item is deleted outright. The result is true only when the delete call
            // succeeded, and callers use it to decide whether to drop the link.
            bool bDelete = true;
            if (OnDelete != null)
            {
				if ( confirmDeletes )
				{
					OnDelete(taskItem.Subject, "Outlook", ref bDelete, taskItem.StartDate);
				}
			}
			if(bDelete) 
			{
                try
                {
                    EventLogger.Trace("Outlook Entry [" + taskItem.Subject + "] [" + taskItem.EntryID + "]");
                    taskItem.Delete();
                    return true;
                }
                catch (Exception ex)
                {
                    EventLogger.TraceError("Failure while deleting Outlook event", ex);
                    return false;
                }
			}
			else 
			{
				return false;
			}
        }

        /// <summary>
        /// The same confirmation rule as the Outlook overload, but the prompt shows the task's
        /// last-update time. Service errors are logged and turned into false.
        /// </summary>
        private bool DeleteTask(PITask entry, bool confirmDelete)
        {
            EventLogger.Trace("Pocket Informant Entry [" + entry.title + "] [" + entry.uid + "]");
            bool bDelete = true;
            if (OnDelete != null)
            {
				if ( confirmDelete ) {
					OnDelete(entry.title, "Pocket Informant",ref bDelete, entry.lastUpdated);
				}
			}
			if(bDelete) {
                try
                {
                    m_context.PIService.Delete(entry);
                    return true;
                }
                catch ( Exception ex )
                {
                	EventLogger.TraceError("Failure deleting Pocket Informant entry.",ex);
                    return false;
                }
			}
			else {
				return false;
			}
        }
        /// <summary>
        /// Searches for specific Outlook entry
		/// </summary>
        /// <param name="outlook"></param>
        /// <param name="feedMapping"></param>
        /// <param name="entryId"></param>
        /// <returns></returns>
        private TaskItemEx GetOutlookTask(Outlook._Application outlook, TaskFeedMapping feedMapping, string entryId)
        {
            // The mapped folder is tried first, then each follow-up folder in order, stopping at
            // the first hit. Exceptions from opening a folder or an item are not caught here and
            // reach the caller.
            TaskItemEx taskItem = null;
            Outlook.MAPIFolder folder = null;
            folder = outlook.Session.GetFolderFromID(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId );
            taskItem = _GetOutlookTask(folder, entryId);
            if ( taskItem == null && feedMapping.FollowupFolderId != null && feedMapping.FollowupFolderId.Length > 0 )
            {
                foreach ( string followFolderId in feedMapping.FollowupFolderId )
                {
                    folder = m_context.Outlook.Session.GetFolderFromID(followFolderId, feedMapping.OutlookStoreId);
                    taskItem = _GetOutlookTask(folder, entryId);
                    if ( taskItem != null )
                    {
                        break;
                    }
                }
            }
            return taskItem;
        }

        private TaskItemEx _GetOutlookTask(Outlook.MAPIFolder folder, string entryId)
        {
            // Mail items are wrapped as well as tasks, since flagged mail can appear among the
            // follow-up items. The parent check then makes the result depend on the folder: an
            // item that now lives in another folder yields null, so callers treat it as not found
            // rather than as an error.
            EventLogger.Trace("Criteria: EntryId = ["+entryId+"]");
            TaskItemEx taskItem = null;

            // lookup the store entry
            if ( entryId != null && entryId.Length > 0 )
            {
               object o = folder.Application.Session.GetItemFromID(entryId, folder.StoreID);
               if ( o is Outlook._TaskItem )
               {
                   taskItem = new TaskItemEx(o as Outlook._TaskItem);
               }
               if ( o is Outlook._MailItem )
               {
                   taskItem = new TaskItemEx(o as Outlook._MailItem);
               }
            }
            // double check
            Outlook.MAPIFolder parentFolder = null;
			if ( taskItem != null )
			{
	            try
	            {
		            parentFolder = taskItem.Parent as Outlook.MAPIFolder;
		            if ( taskItem != null && parentFolder != null && parentFolder.EntryID == folder.EntryID )
		            {
			            return taskItem;
		            }
	            }
	            catch ( Exception ex )
	            {
				  EventLogger.TraceError("Failure searching for Outlook task",ex);
		          return null;
	            }
			}
			return null;
        }

        /// <summary>
        /// Searches the folder for an Outlook task matching the Pocket Informant task
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="taskEntry"></param>
        /// <param name="feedMapping"></param>
        /// <param name="syncTable"></param>
        /// <returns></returns>
        private TaskItemEx FindOutlookTask(Outlook.MAPIFolder folder, PITask taskEntry, TaskFeedMapping feedMapping, SyncTable syncTable)
        {
            // Tries three subject filters in turn, a DASL subject match, a DASL named-property
            // match and a Jet subject match, moving on only when the previous one found nothing.
            // Single quotes are doubled for the filter, so "it's" becomes "it''s". Each candidate
            // must then match on dates and recurrence, must not be linked already, and must have
            // the same trimmed subject ignoring case. Any exception is logged and yields null.
            try
            {
                string subject = taskEntry.title;
                String filter = "@SQL=\"urn:schemas:httpmail:subject\" = \'" + subject.Replace("'", "''") + "\'";

                EventLogger.Trace("Criteria: Folder [" + folder.FolderPath + "] Filter [" + filter + "]");
                // Use the Find method to locate the first item that satisfies the filter.

                Outlook.Items items = folder.Items.Restrict(filter);
                if (items == null || items.Count == 0)
                {
                    filter = "@SQL=\"http://schemas.microsoft.com/mapi/id/{00062008-0000-0000-C000-000000000046}/85A4001F\" = \'" + subject.Replace("'", "''") + "\'";
                    EventLogger.Trace("Criteria: Folder [" + folder.FolderPath + "] Filter [" + filter + "]");
                    items = folder.Items.Restrict(filter);
                }
                if (items == null || items.Count == 0)
                {
                    filter = "[subject] = \'"+subject.Replace("'","''")+"\'";
                    EventLogger.Trace("Criteria: Folder [" + folder.FolderPath + "] Filter [" + filter + "]");
                    items = folder.Items.Restrict(filter);
                }

                if (items.Count == 0)
                {
                    EventLogger.Trace("Existing task not found.");
                    return null;
                }

                TaskItemEx taskItem = null;
                for (int ii = 1; ii <= items.Count; ii++)
                {
                    taskItem = new TaskItemEx(items[ii]);

                    // Start date ood some extra logic here because when we need to 
                    // search on a blank starting date, the date is time is still 12:00 AM 
                    // when converted.
                    bool sameDueDate = taskItem.DueDate == (!taskEntry.HasDueDate ? new DateTime(4501,1,1) : !taskEntry.dueDateHasTime ? taskEntry.DueDate.Date : taskEntry.DueDate.ToLocalTime().Date)  ;
                    // An absent Pocket Informant date is compared against the 4501-01-01 value
                    // Outlook uses for "none". A date-only value is compared as it stands, and a
                    // timed value is compared by its local date, so a timed task stored in UTC can
                    // still match the Outlook day.
                    bool sameStartDate = taskItem.StartDate == (!taskEntry.HasStartDate ? new DateTime(4501,1,1) : !taskEntry.startDateHasTime ? taskEntry.StartDate.Date : taskEntry.StartDate.ToLocalTime().Date);

                    // For tasks that repeat from their completion date, the Outlook start may hold
                    // what Pocket Informant has as its due date, so the start is compared against
                    // the due date as a second chance.
                    if (!sameStartDate && taskEntry.recurrenceType == PIRecurrenceEnum.complete_date_dependent)
                    {
                        sameStartDate = taskItem.StartDate == (!taskEntry.HasDueDate ? new DateTime(4501, 1, 1) : !taskEntry.dueDateHasTime ? taskEntry.DueDate.Date : taskEntry.DueDate.ToLocalTime().Date);
                    }

                    if (sameDueDate || sameStartDate)
                    {
                        if ( taskEntry.IsRepeating == taskItem.IsRecurring )
                        {
                            // An item already linked to some task in this list is passed over, so
                            // two Pocket Informant tasks with the same subject and dates pair with
                            // two different Outlook items.
                            if ( syncTable.FindByOutlookGoogleID(taskItem.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId) != null )
                            {
                                taskItem = null;
                                continue;
                            }

                            if ((taskItem.Subject != null && subject != null && string.Compare(taskItem.Subject.Trim(), subject.Trim(), true) == 0) ||
                                (taskItem.Subject == null && subject == null))
                            {
                                break;
                            }
                        }
                    }
                    taskItem = null;
                }

                if (taskItem == null)
                {
                    EventLogger.Trace("Existing task not found.");
                }
                else 
                {
                    EventLogger.Trace("Existing task found.");
                }

                if (taskItem == null)
                {
                    return null;
                }
                return taskItem;
            }
            catch (Exception ex)
            {
                EventLogger.TraceError("Failure searching for Outlook task", ex);
                return null;
            }
        }
        
        /// <summary>
        /// Collision occurs when we have old syncEntry
        /// and both Pocket Informant and outlook entry are modified.
        /// Its like a conflict.
        /// </summary>
        /// <param name="entry"></param>
        /// <param name="taskItem"></param>
        /// <param name="syncEntry"></param>
        /// <returns></returns>
        public bool IsCollision(PITask entry, TaskItemEx taskItem, SyncEntry syncEntry)
        {
            //
            // Outlook entries do not have ID unless they are saved.  
            // All Outlook tasks passed in here are fetched from Outlook so there is no collison
            //
            bool collide = false;
            // An empty ID on either side of the link means no collision is possible. Otherwise it
            // is a collision only when both sides changed since the last sync. When only one side
            // changed, the run simply copies that side over.
            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
            {
                return false;
            }
            DateTimeFormatInfo dtFormat = (new CultureInfo("en-US", false)).DateTimeFormat;

            if ( IsModified( syncEntry, taskItem) && IsModified( syncEntry, entry) )
            {
                collide = true;
            }
            
            if ( collide )
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Outlook Item Modified  = " + taskItem.LastModificationTime.ToString("s") );
                EventLogger.Trace("Outlook Item Sync      = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));
                EventLogger.Trace("Pocket Informant Item Modified = " + entry.lastUpdated.ToString("s"));
                EventLogger.Trace("Pocket Informant Item Sync     = " + syncEntry.GOOGLE_LASTUPDATE.ToString("s"));
                EventLogger.Trace("=================================================================");
            }
            EventLogger.Trace("Results = " + collide);
            return collide;
        }

        public bool IsOutlookEntryNewer(PITask entry, TaskItemEx taskItem)
        {
            EventLogger.Trace(string.Format("Criteria: Pocket Informant [{0}] Outlook [{1}]",
                entry.lastUpdated.ToString("s"), taskItem.LastModificationTime.ToUniversalTime().ToString("s")));
            // A strict UTC comparison, so equal times return false.
            return taskItem.LastModificationTime.ToUniversalTime() > entry.lastUpdated;
        }

        public bool IsPITaskNewer(PITask entry, TaskItemEx taskItem)
        {
            EventLogger.Trace(string.Format("Criteria: Pocket Informant [{0}] Outlook [{1}]",
                entry.lastUpdated.ToString("s"), taskItem.LastModificationTime.ToUniversalTime().ToString("s")));
            // A strict comparison as well. On a tie neither this nor IsOutlookEntryNewer is true,
            // so with OverwriteOlderEntries the collision branches in both directions skip the
            // item.
            return taskItem.LastModificationTime.ToUniversalTime() < entry.lastUpdated;
        }

        /// <summary>
        /// Inserting new or updating Outlook entry
        /// </summary> 
        /// <param name="entry"></param>
        /// <param name="folder"></param>
        /// <param name="taskItem"></param>
        /// <param name="feedMapping"></param>
        /// <param name="newEntry"></param>
        /// <returns></returns>
        private TaskItemEx UpsertOutlookTask(PITask entry, Outlook.MAPIFolder folder, TaskItemEx taskItem, TaskFeedMapping feedMapping, bool newEntry)
        {
            // Creates or updates an Outlook task from a Pocket Informant task, in this order:
            // subject, categories, dates, recurrence, category mappings, dates for non-recurring
            // tasks, reminders, importance, progress and status, sensitivity, body, user-defined
            // fields, then save. It mutates entry in places: recurrence days and the note are
            // rewritten. The returned item can be a new object when the task recurs.
            EventLogger.Trace("Updating Task [" + entry.title + "]");
            if (taskItem == null)
            {
                taskItem = new TaskItemEx((Outlook._TaskItem)folder.Items.Add("IPM.Task"));
                // A fresh item starts with its reminder off; the reminder rules further down turn
                // it on when they apply.
                taskItem.ReminderSet = false;
            }
            //
            // setup subject    
            //
            if ( !string.IsNullOrEmpty(entry.fcPriority))
            {
                // A Pocket Informant priority code is written as a subject prefix, so code "A1"
                // and title "Call" give "A1:Call". UpsertPocketInformantTask strips the prefix
                // again with its regex when sending back.
                taskItem.Subject = string.Format("{0}:{1}", entry.fcPriority, entry.title);
            }
            else
            {
                taskItem.Subject = entry.title;
            }
            //
            // Setup category
            //
            if ( ( feedMapping.AssignCategoresToNewItems && newEntry == true ) || 
                 ( feedMapping.FilterByCategory && !feedMapping.RestrictByCategory ) )
            {
				// Applies for new items when AssignCategoresToNewItems is set, or in filter mode
				// without restrict mode. The mapping's categories are merged into the item's
				// without duplicates and joined with the current culture's list separator; under
				// en-US, "Work" plus {"Work","Sync"} gives "Work,Sync".
				if ( feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores )
				{
                    if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                    {
                        StringCollection cats = Controller.SplitString(taskItem.Categories);
                        for (int ii = 0; ii < feedMapping.Categories.Length; ii++)
                        {
                            if (!Controller.Contains(cats, feedMapping.Categories[ii]))
                            {
                                cats.Add(feedMapping.Categories[ii]);
                            }
                        }
                        string newCat = null;
                        foreach (string cat in cats)
                        {
                            if (newCat != null)
                            {
                                newCat += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                            }
                            newCat += cat;
                        }
                        taskItem.Categories = newCat;
                    }
				}
            }
            //
            // setup start date
            //
            if (entry.HasStartDate)
            {
                // A date-only start keeps its date as stored; a timed start is converted to local
                // time. Without a start, the Outlook value is reset to the 4501 "none" date, and
                // only when it is not already that.
                taskItem.StartDate = (!entry.startDateHasTime ? entry.StartDate.Date : entry.StartDate.ToLocalTime());
            }
            else if ( taskItem.StartDate.Year != 4501 )
            {
                taskItem.StartDate = new DateTime(4501, 1, 1);
            }

            //
            // setup duedate
            //
            if (entry.HasDueDate && (!entry.HasStartDate || entry.DueDate >= entry.StartDate))
            {
                // A due date earlier than the start is not written; it is cleared only when there
                // is no start either.
                taskItem.DueDate = (!entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime());
            }
            else if (taskItem.DueDate.Year != 4501 && !entry.HasStartDate)
            {
                taskItem.DueDate = new DateTime(4501, 1, 1);
            }

            if ( entry.Completed )
            {
                // A completed task loses its recurrence in Outlook, and the pattern block below is
                // skipped.
                taskItem.ClearRecurrencePattern();
            }

            if ( entry.IsRepeating && !entry.Completed )
            {
                Outlook.RecurrencePattern outlookRecurrence = taskItem.GetRecurrencePattern();
                // Regenerate, meaning the next occurrence is counted from completion, is set from
                // the Pocket Informant recurrence kind; it is set again further down after the
                // other pattern fields change.
                outlookRecurrence.Regenerate = entry.recurrenceType == PIRecurrenceEnum.complete_date_dependent;
                if ( entry.recurrence.type == PIRecurrenceRuleEnum.daily )
                {
                    outlookRecurrence.RecurrenceType = Outlook.OlRecurrenceType.olRecursDaily;
                }
                else if (entry.recurrence.type == PIRecurrenceRuleEnum.weekly)
                {
                    outlookRecurrence.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                }
                else if (entry.recurrence.type == PIRecurrenceRuleEnum.monthly)
                {
                    outlookRecurrence.RecurrenceType = Outlook.OlRecurrenceType.olRecursMonthly;
                }
                else if (entry.recurrence.type == PIRecurrenceRuleEnum.yearly)
                {
                    outlookRecurrence.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearly;
                }
                //Outlook months are calculated differently than PIM
                if (entry.recurrence.type == PIRecurrenceRuleEnum.daily ||
                    entry.recurrence.type == PIRecurrenceRuleEnum.weekly ||
                    entry.recurrence.type == PIRecurrenceRuleEnum.monthly ||
                    outlookRecurrence.Regenerate)
                {
                    // Daily, weekly and monthly intervals carry over as they stand. A yearly
                    // interval is written in months for non-regenerating tasks: interval 1 becomes
                    // 12. UpsertPocketInformantTask divides by 12 again when reading back.
                    outlookRecurrence.Interval = entry.recurrence.interval;
                }
                else if (entry.recurrence.type == PIRecurrenceRuleEnum.yearly)
                {
                    outlookRecurrence.Interval = entry.recurrence.interval * 12;
                }
				if ( entry.recurrence.nthWeekDays != null && entry.recurrence.nthWeekDays.Length > 0 )
				{
                    if (entry.recurrence.type == PIRecurrenceRuleEnum.monthly)
                    {
                        outlookRecurrence.RecurrenceType = Outlook.OlRecurrenceType.olRecursMonthNth;
                    }
					if ( entry.recurrence.type == PIRecurrenceRuleEnum.yearly )
					{
                        outlookRecurrence.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearNth;
					}
                    // Nth-weekday rules become MonthNth or YearNth, taking the week number from
                    // the first entry, with -1 written as instance 5. The entry's daysOfWeek is
                    // rebuilt from the nth entries so the mask code below sees their weekdays.
                    outlookRecurrence.Instance = entry.recurrence.nthWeekDays[0].weekNumber == -1 ? 5 : entry.recurrence.nthWeekDays[0].weekNumber;
					entry.recurrence.daysOfWeek = new int[entry.recurrence.nthWeekDays.Length];
                    for (int d = 0; d < entry.recurrence.nthWeekDays.Length; d++)
                    {
                        entry.recurrence.daysOfWeek[d] = entry.recurrence.nthWeekDays[d].dayOfWeek;
                    }
                }
				if ( entry.recurrence.daysOfWeek != null )
				{
	                // Day numbers 1 to 7 stand for Sunday to Saturday. For nth-weekday rules only
	                // one day survives: the last listed match in Sunday-to-Saturday order.
	                // Otherwise the days are ORed into the existing mask, so {2,4} adds Monday and
	                // Wednesday.
	                Outlook.OlDaysOfWeek pimDayOfWeek = outlookRecurrence.DayOfWeekMask;
                    if ( entry.recurrence.nthWeekDays != null && entry.recurrence.nthWeekDays.Length > 0 )
                    {                                
                        if (entry.recurrence.daysOfWeek.Contains(1))
                        {
                            pimDayOfWeek = Outlook.OlDaysOfWeek.olSunday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(2))
                        {
                            pimDayOfWeek = Outlook.OlDaysOfWeek.olMonday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(3))
                        {
                            pimDayOfWeek = Outlook.OlDaysOfWeek.olTuesday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(4))
                        {
                            pimDayOfWeek = Outlook.OlDaysOfWeek.olWednesday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(5))
                        {
                            pimDayOfWeek = Outlook.OlDaysOfWeek.olThursday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(6))
                        {
                            pimDayOfWeek = Outlook.OlDaysOfWeek.olFriday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(7))
                        {
                            pimDayOfWeek = Outlook.OlDaysOfWeek.olSaturday;
                        }
                    }
                    else
                    {
                        if (entry.recurrence.daysOfWeek.Contains(1))
                        {
                            pimDayOfWeek |= Outlook.OlDaysOfWeek.olSunday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(2))
                        {
                            pimDayOfWeek |= Outlook.OlDaysOfWeek.olMonday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(3))
                        {
                            pimDayOfWeek |= Outlook.OlDaysOfWeek.olTuesday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(4))
                        {
                            pimDayOfWeek |= Outlook.OlDaysOfWeek.olWednesday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(5))
                        {
                            pimDayOfWeek |= Outlook.OlDaysOfWeek.olThursday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(6))
                        {
                            pimDayOfWeek |= Outlook.OlDaysOfWeek.olFriday;
                        }
                        if (entry.recurrence.daysOfWeek.Contains(7))
                        {
                            pimDayOfWeek |= Outlook.OlDaysOfWeek.olSaturday;
                        }
                    }
                    outlookRecurrence.DayOfWeekMask = pimDayOfWeek;
                }
                if (entry.recurrence.type == PIRecurrenceRuleEnum.yearly && entry.recurrence.monthsOfYear != null && entry.recurrence.monthsOfYear.Length > 0 && entry.recurrence.monthsOfYear[0] > 0 )
                {
                    // Only the first month is used, and a zero or negative value is ignored.
                    outlookRecurrence.MonthOfYear = entry.recurrence.monthsOfYear[0];
                }
                if (entry.recurrence.type == PIRecurrenceRuleEnum.monthly || entry.recurrence.type == PIRecurrenceRuleEnum.daily)
                {
                    // A day of month is written only when no weekdays are set, so a weekday rule
                    // always takes precedence.
                    if (entry.recurrence.daysOfMonth != null && entry.recurrence.daysOfMonth.Length > 0 && entry.recurrence.daysOfMonth[0] > 0 )
                    {
                        if (entry.recurrence.daysOfWeek == null || entry.recurrence.daysOfWeek.Length == 0)
                        {
                            outlookRecurrence.DayOfMonth = entry.recurrence.daysOfMonth[0];
                        }
                    }
                }
				
				// 4501/1/1 = NONE
				// 4500/1/1 = Undated
				if ( entry.HasStartDate  )
				{
					// The pattern starts on the local start date, or on the due date when there is
					// no start.
					outlookRecurrence.PatternStartDate = !entry.startDateHasTime ? entry.StartDate.Date : entry.StartDate.ToLocalTime().Date;
				}
                else if ( entry.HasDueDate )
                {
                    outlookRecurrence.PatternStartDate = (!entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime().Date);
                }

                // Year 1 is DateTime's default value and means no end date was given.
                if (entry.recurrence.EndDate.Year != 1)
                {
                    outlookRecurrence.PatternEndDate = entry.recurrence.EndDate;
                }

                outlookRecurrence.Regenerate = entry.recurrenceType == PIRecurrenceEnum.complete_date_dependent;
                if (outlookRecurrence.Regenerate)
                {
                    if (entry.recurrence.type == PIRecurrenceRuleEnum.daily || 
                        entry.recurrence.type == PIRecurrenceRuleEnum.weekly ||
                        entry.recurrence.type == PIRecurrenceRuleEnum.monthly ||
                        outlookRecurrence.Regenerate)
                    {
                        outlookRecurrence.Interval = entry.recurrence.interval;
                    }
                    else if (entry.recurrence.type == PIRecurrenceRuleEnum.yearly)
                    {
                        outlookRecurrence.Interval = entry.recurrence.interval * 12;
                    }
                }
            }
            //
            // tag CATEGORY
            //
            taskItem.Categories = CategoryCustomFilter(taskItem.Categories, feedMapping, TaskFeedMapping.ToodledoMappedField.Tag, m_context.PIService.getTags(entry.tags));

            //
            // folder
            //
            taskItem.Categories = CategoryCustomFilter(taskItem.Categories, feedMapping, TaskFeedMapping.ToodledoMappedField.Folder, entry.project);

            //
            // context
            //
            taskItem.Categories = CategoryCustomFilter(taskItem.Categories, feedMapping, TaskFeedMapping.ToodledoMappedField.Context, entry.context);

            //
            // location
            //
            taskItem.Categories = CategoryCustomFilter(taskItem.Categories, feedMapping, TaskFeedMapping.ToodledoMappedField.Location, entry.location);
            
            // These replacements run after the four CategoryCustomFilter passes above, so with
            // AutoSyncCategoryWith the whole category string becomes the folder title, the context
            // title or the tag names. It becomes empty when the folder or context lookup finds
            // nothing.
            if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Folder)
            {
                PIFolder folderInfo = m_context.PIService.getFolder(entry.project);
                if (folderInfo != null)
                {
                    taskItem.Categories = folderInfo.title;
                }
                else
                {
                    taskItem.Categories = "";
                }
            }
            if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Context)
            {
                PIContext contextInfo = m_context.PIService.getContext(entry.context);
                if (contextInfo != null)
                {
                    taskItem.Categories = contextInfo.title;
                }
                else
                {
                    taskItem.Categories = "";
                }
            }
            if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Tag)
            {
                taskItem.Categories = m_context.PIService.getTags(entry.tags);
            }

            if (!entry.IsRepeating)
            {

                // Start date ood some extra logic here because when we need to 
                // search on a blank starting date, the date is time is still 12:00 AM 
                // when converted.
                if (entry.HasDueDate)
                {
                    // For non-recurring tasks the dates are applied again after the recurrence and
                    // category steps. The due date is written before and after the start date, so
                    // its final value is the Pocket Informant due date whenever it is not earlier
                    // than the start.
                    if (!entry.HasStartDate || entry.DueDate >= entry.StartDate)
                    { 
                        taskItem.DueDate = (!entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime());
                    }
                    else if (taskItem.DueDate.Year != 4501)
                    {
                        taskItem.DueDate = new DateTime(4501,1,1);
                    }
                }
                else if (taskItem.DueDate.Year != 4501)
                {
                    taskItem.DueDate = new DateTime(4501, 1, 1);
                }

                if (entry.HasStartDate && entry.DueDate >= entry.StartDate)
                { 
                    // The start is written only when it is not after the due date; otherwise it is
                    // reset to the 4501 "none" date.
                    taskItem.StartDate = (!entry.startDateHasTime ? entry.StartDate : entry.StartDate.ToLocalTime());
                }
                else if (taskItem.StartDate.Year != 4501)
                {
                    taskItem.StartDate = new DateTime(4501, 1, 1);
                }

                if (entry.HasDueDate  )
                {
                    if (!entry.HasStartDate || entry.DueDate >= entry.StartDate) {
                        taskItem.DueDate = (!entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime());
                    }
                }
            }

            if (entry.HasStartDate && !entry.HasDueDate)
            {
                // A task with a start but no due date gets the 4500 value, which the code's
                // comment calls "Undated". UpsertPocketInformantTask turns 4500 back into 4501
                // when a start date is present.
                taskItem.DueDate = new DateTime(4500,1,1);
            }
            
            //
            // setup reminder
            //
            List<PIAlarm> alarms = m_context.PIService.GetAlarmsForEntity(entry.uid);
            // By default the reminder is on whenever the service has an alarm for the task. In
            // reminder-date mode it is moved to the due date, or off when there is none. With
            // SyncReminders a relative alarm is placed its offset plus one minute before the due
            // time: a 15-minute alarm on a 09:00 due time gives 08:44. An absolute alarm uses its
            // trigger time.
            taskItem.ReminderSet =  (alarms != null && alarms.Count > 0);
            if ( feedMapping.SyncTasksByReminderDateTime )
            {
                if (entry.HasDueDate)
                {
                    taskItem.ReminderTime = (!entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime());
                    taskItem.ReminderSet = true;
                }
                else
                {
                    taskItem.ReminderSet = false;
                }
            }
            if ( !feedMapping.SyncTasksByReminderDateTime && feedMapping.SyncReminders )
            {
                if (alarms != null && alarms.Count > 0)
                {
                    if (alarms[0].ReminderType == PIAlarm.ReminderTypeEnum.relative)
                    {
                        taskItem.ReminderTime = (!entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime()).Subtract(alarms[0].TimeSpanBefore.Add(TimeSpan.FromMinutes(1)));
                    }
                    else
                    {
                        taskItem.ReminderTime = alarms[0].TriggerDate.ToLocalTime();
                    }
                    taskItem.ReminderSet = true;
                }
                else
                {
                    taskItem.ReminderTime = new DateTime(4501, 1, 1);
                    taskItem.ReminderSet = false;
                }
            }

            if (entry.priority == PIPriorityEnum.high)
            {
                // High, normal and low carry over; "none" is shown as Normal in Outlook.
                taskItem.Importance = Outlook.OlImportance.olImportanceHigh;
            }
            else if (entry.priority == PIPriorityEnum.normal || entry.priority == PIPriorityEnum.none)
            {
                taskItem.Importance = Outlook.OlImportance.olImportanceNormal;
            }
            else if (entry.priority == PIPriorityEnum.low)
            {
                taskItem.Importance = Outlook.OlImportance.olImportanceLow;
            }
            
            if ( !taskItem.Complete )
            {
                // Percent complete is copied only while the Outlook item is still open, so a
                // completed item keeps its own value.
                taskItem.PercentComplete = entry.complete;
            }
            if (entry.Completed)
            {
                // Completion fields are written only when Outlook does not already show the task
                // as complete, so an existing completion date is kept.
                if (taskItem.Status != Outlook.OlTaskStatus.olTaskComplete)
                {
                    taskItem.Status = Outlook.OlTaskStatus.olTaskComplete;
                    taskItem.Complete = entry.Completed;
                    taskItem.DateCompleted = entry.CompletionDate.ToLocalTime();
                }
            }
            else if (entry.action == PIActionEnum.NA )
            {
                // Other actions map as NA to not started, Delegated and Waiting to waiting,
                // Started and Idea to in progress, and Deferred to deferred. Any action not listed
                // leaves the Outlook status unchanged.
                taskItem.Status = Outlook.OlTaskStatus.olTaskNotStarted;
            }
            else if (entry.action == PIActionEnum.Delegated || entry.action == PIActionEnum.Waiting)
            {
                taskItem.Status = Outlook.OlTaskStatus.olTaskWaiting;
            }
            else if (entry.action == PIActionEnum.Started )
            {
                taskItem.Status = Outlook.OlTaskStatus.olTaskInProgress;
            }
            else if (entry.action == PIActionEnum.Deferred)
            {
                taskItem.Status = Outlook.OlTaskStatus.olTaskDeferred;
            }
            else if (entry.action == PIActionEnum.Idea )
            {
                taskItem.Status = Outlook.OlTaskStatus.olTaskInProgress;
            }
			if ( entry.sensitivity == PISensitivityEnum.Confidential )
			{
                // Each sensitivity is checked separately; a value outside these four leaves the
                // Outlook setting unchanged.
                taskItem.Sensitivity = Outlook.OlSensitivity.olConfidential;
			}
			if ( entry.sensitivity == PISensitivityEnum.Normal )
			{
                taskItem.Sensitivity = Outlook.OlSensitivity.olNormal;
			}
			if ( entry.sensitivity == PISensitivityEnum.Personal )
			{
                taskItem.Sensitivity = Outlook.OlSensitivity.olPersonal;
			}
			if ( entry.sensitivity == PISensitivityEnum.Private )
			{
                taskItem.Sensitivity = Outlook.OlSensitivity.olPrivate;
			}
			//
			// Save outlook item
			//
            if (feedMapping.AllowOutlookNoteUpdates )
            {
                // Turns the HTML note into plain text for the Outlook body. A non-breaking space
                // becomes a space, each line-break or div form becomes CRLF, and any other tag is
                // removed, so "a<div>b</div>" becomes "a\r\nb". The cleaned text is also written
                // back into the entry.
                entry.note = entry.note != null ? entry.note : "";
                entry.note = entry.note.Replace("&nbsp;", " ");
                entry.note = entry.note.Replace("<div><br></div>", "\r\n");
                entry.note = entry.note.Replace("<br>", "\r\n");
                entry.note = entry.note.Replace("<div>", "\r\n");
                entry.note = System.Text.RegularExpressions.Regex.Replace(entry.note, "<.*?>", string.Empty);
                taskItem.Body = entry.note != null ? entry.note : "";
            }            

			//
			// Sync User Properties
			//
			if ( feedMapping.SyncOutlookUserDefinedFields )
			{
				// Each mapped field is written into the Outlook user property named in the
				// mapping: status and priority as enum names, the flag as a yes/no value, and
				// tags, folder, context and location as their titles. A missing folder, context or
				// location writes an empty string, which deletes an existing user property.
				if ( ContainsFieldMapping( feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Status ))
				{
					SetTaskItemUserPropertyValue(
						folder,
						taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Status),
						entry.action.ToString(),
						typeof(string));
				}
				if ( ContainsFieldMapping( feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Priority ))
				{
					SetTaskItemUserPropertyValue(
						folder,
						taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Priority),
						entry.priority.ToString(),
						typeof(string)
            );
				}
				if ( ContainsFieldMapping( feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star ))
				{
					SetTaskItemUserPropertyValue(
						folder,
						taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star),
						entry.flagged.ToString(),
						typeof(bool));
				}
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Tag))
                {
                    SetTaskItemUserPropertyValue(
                        folder,
                        taskItem,
                        GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Tag),
                        m_context.PIService.getTags(entry.tags),
                        typeof(string));
                }
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Folder))
                {
					PIFolder folderInfo = m_context.PIService.getFolder(entry.project);
                    SetTaskItemUserPropertyValue(
                        folder,
                        taskItem,
                        GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Folder),
                        folderInfo != null ? folderInfo.title : "",
                        typeof(string));
                }
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Context))
                {
					PIContext contextInfo = m_context.PIService.getContext(entry.context);
                    SetTaskItemUserPropertyValue(
                        folder,
                        taskItem,
                        GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Context),
                        contextInfo != null ? contextInfo.title : "",
                        typeof(string));
                }
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Location))
                {
					PILocation locationInfo = m_context.PIService.GetLocationForEntity(entry.uid);
                    SetTaskItemUserPropertyValue(
                        folder,
                        taskItem,
                        GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Location),
                        locationInfo != null ? locationInfo.title : "",
                        typeof(string));
                }
            }

            // Saving new recurring items will delay adding the item to the exceptions. 
            // For example, when a new task is added and ressurect as new is used.  
            // The item will fail later when it attempts to save turning into a copy of the 
            // item that was saved.  Fixed by saving the item again the way it works in the UI.        
            SaveOutlookItem(ref taskItem, folder);
            // SaveOutlookItem takes taskItem by ref, so for recurring tasks this returns the item
            // re-read after saving rather than the object that was edited.
            return taskItem;
        }

        private PITask UpsertPocketInformantTask(PITask entry, TaskItemEx taskItem, TaskFeedMapping feedMapping)
        {
            EventLogger.Trace("Updating Task [" + taskItem.Subject + "]");
            // Builds or updates the Pocket Informant task from an Outlook item without calling the
            // service to save it; the caller queues the result. The service is still called here
            // to look up or create folders, contexts and tags, and to read alarms. Later steps
            // override earlier ones: the user-defined fields, then the categories, then the
            // Outlook importance and status used as fallbacks.
            bool isNew = false;
            if (entry == null)
            {
                isNew = true;
                entry = new PITask();
            }
            string notes = "";
            // The Outlook body is stripped by Controller before it becomes the note, and it is
            // cleaned again with CleanupNotes further down.
            notes += Controller.StripSpecialChars(taskItem.Body);

            //
            // list
            //
            if (!string.IsNullOrEmpty(feedMapping.GoogleFeedPath))
            {
                // The task's project defaults to the list the mapping points at; user-defined
                // fields and categories may replace it below.
                entry.project = feedMapping.GoogleFeedPath;
            }

            if ( taskItem.Sensitivity == Outlook.OlSensitivity.olConfidential )
            {
                entry.sensitivity = PISensitivityEnum.Confidential;
            }
            else if (taskItem.Sensitivity == Outlook.OlSensitivity.olNormal)
            {
                entry.sensitivity = PISensitivityEnum.Normal;
            }
            else if (taskItem.Sensitivity == Outlook.OlSensitivity.olPersonal)
            {
                entry.sensitivity = PISensitivityEnum.Personal;
            }
            else if (taskItem.Sensitivity == Outlook.OlSensitivity.olPrivate)
            {
                entry.sensitivity = PISensitivityEnum.Private;
            }

            //Defaults
            entry.priority = PIPriorityEnum.none;
            // These defaults mean "not set by a user field"; the importance and status fallbacks
            // near the end only fill them in while they still hold these values.
            entry.action = PIActionEnum.NA;

            //
            // User defined fields
            //
            if (feedMapping.SyncOutlookUserDefinedFields)
            {
                // priority
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Priority))
                {
                    // The property text is parsed as an enum name, so text that is not a
                    // PIPriorityEnum name throws, and the caller's per-item error handling takes
                    // over.
                    string sFieldName = GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Priority);
                    if (!string.IsNullOrEmpty(GetTaskItemUserPropertyValue(taskItem, sFieldName)))
                    {
                        entry.priority = (PIPriorityEnum)Enum.Parse(typeof(PIPriorityEnum), GetTaskItemUserPropertyValue(taskItem,sFieldName));
                    }
                }
                
                // status
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Status))
                {
                    string status = GetTaskItemUserPropertyValue(
                        taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Status)
						);
					
					// The Outlook spelling "Cancelled" is turned into "Canceled" before parsing.
					// An empty value sets the action back to NA.
					if ( string.CompareOrdinal(status,"Cancelled") == 0 )
					{
						status = "Canceled";
					}

					if ( !string.IsNullOrEmpty(status) )
					{
						entry.action = (PIActionEnum)Enum.Parse(typeof(PIActionEnum), status);
					}
					else
					{
						entry.action = PIActionEnum.NA;
					}
                }
                // star
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star))
                {
                    string sFlag = GetTaskItemUserPropertyValue(
                        taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star)
					    );
                    bool flagValue;
                    // "True" or "false" in any letter case parse normally. Any other non-empty
                    // text counts as flagged, and an empty value leaves the flag untouched.
                    if (bool.TryParse(sFlag, out flagValue))
                    {
                        entry.flagged = flagValue;
                    }
                    else if (!string.IsNullOrEmpty(sFlag))
                    {
                        entry.flagged = true;
                    }
                }

                // tag
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Tag))
                {
                    entry.tags = m_context.PIService.getTagIds(GetTaskItemUserPropertyValue(
                        taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Tag)));
                    // this is a kludge.  pocket informant does not allow null for tags as the others so we
                    // "clear" it by passing an empty array
                    if ( entry.tags == null )
                    {
                        entry.tags = new string[0];
                    }
                }
                
                // context
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Context))
                {
                    // A context name with no match on the service is created there on the fly. An
                    // empty property clears the context.
                    string sContext = GetTaskItemUserPropertyValue(
                        taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Context));
                    PIContext contextInfo = null;
                    entry.context = null;
                    if (!string.IsNullOrEmpty(sContext))
                    {
                        contextInfo = m_context.PIService.getContextByName(sContext.Trim());
                        if (contextInfo == null)
                        {
                            EventLogger.Trace("Creating Pocket Informant Context [" + sContext + "]");
                            contextInfo = m_context.PIService.createContext(sContext.Trim());
                        }
                    }
                    if (contextInfo != null)
                    {
                        entry.context = contextInfo.uid;
                    }
                }
                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Location))
                {
                    entry.location = GetTaskItemUserPropertyValue(
                        taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Location));
                }

                if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Folder))
                {
                    // The folder is looked up by name and created when missing; an empty property
                    // clears the project, overriding the list default.
                    string sFolder = GetTaskItemUserPropertyValue(
                        taskItem,
						GetOutlookFieldNameFromPocketInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Folder));
                    PIFolder folderInfo = null;
                    entry.project = null;
                    if (!string.IsNullOrEmpty(sFolder))
                    {
                        folderInfo = m_context.PIService.getFolderByName(sFolder.Trim());
                        if (folderInfo == null)
                        {
                            folderInfo = m_context.PIService.createFolder(sFolder.Trim());
                        }
                    }
                    if (folderInfo != null)
                    {
                        entry.project = folderInfo.uid;
                    }
                }
            }

            // categories
            if (!string.IsNullOrEmpty(taskItem.Categories))
            {
                // Categories override the project when a custom folder mapping or automatic folder
                // syncing is on. Only the first category counts, so "Home,Errands" puts the task
                // in folder "Home", creating it on the service when it does not exist yet.
                if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Folder) ||
                    feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Folder)
                {
                    entry.project = null;
                    // override value from categories
                    StringCollection cats;
                    if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Folder))
                    {
                        cats = Controller.SplitString(taskItem.Categories, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap,TaskFeedMapping.ToodledoMappedField.Folder));
                    }
                    else
                    {
                        cats = Controller.SplitString(taskItem.Categories);
                    }
                    if (cats.Count > 0 && !string.IsNullOrEmpty(cats[0]))
                    {

                        PIFolder folder = m_context.PIService.getFolderByName(cats[0].Trim());
                        if (folder == null)
                        {
                            EventLogger.Trace("Creating Pocket Informant Folder [" + cats[0].Trim() + "]");
                            folder = m_context.PIService.createFolder(cats[0].Trim());
                        }
                        entry.project = folder.uid;
                    }
                }

                // The same rule for the context: the first category names it, and it is created
                // when missing.
                if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Context) ||
                    feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Context)
                {
                    entry.context = null;
                    // override value from categories
                    StringCollection cats;
                    if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Context))
                    {
                        cats = Controller.SplitString(taskItem.Categories, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, TaskFeedMapping.ToodledoMappedField.Context));
                    }
                    else
                    {
                        cats = Controller.SplitString(taskItem.Categories);
                    }
                    if (cats.Count > 0 && !string.IsNullOrEmpty(cats[0]))
                    {

                        PIContext context = m_context.PIService.getContextByName(cats[0].Trim());
                        if (context == null)
                        {
                            EventLogger.Trace("Creating Pocket Informant Context [" + cats[0].Trim() + "]");
                            context = m_context.PIService.createContext(cats[0].Trim());
                        }
                        entry.context = context.uid;
                    }
                }

                // For tags every category is used, and each missing tag is created with the
                // Outlook category's colour. "Home,Errands" therefore becomes two tag ids.
                if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Tag) ||
                    feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Tag)
                {
                    entry.tags = null;
                    // override value from categories
                    List<string> tags = new List<string>();
                    StringCollection cats;
                    if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Tag))
                    {
                        cats = Controller.SplitString(taskItem.Categories, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, TaskFeedMapping.ToodledoMappedField.Tag));
                    }
                    else
                    {
                        cats = Controller.SplitString(taskItem.Categories);
                    }
                    foreach (string category in cats)
                    {
                        PITag id = m_context.PIService.getTagByName(category.Trim());
                        if (id == null)
                        {
                            EventLogger.Trace("Creating Pocket Informant Tag [" + category.Trim() + "]");
                            id = m_context.PIService.createTag(category.Trim(), Controller.GetCategoryColor(m_context.Outlook, category.Trim()));
                        }
                        tags.Add(id.uid);
                    }
                    entry.tags = tags.ToArray();
                }
            }


            // title
            entry.title = taskItem.Subject;
            // The service gets "(no title)" when the Outlook subject is empty.
            if (string.IsNullOrEmpty(entry.title))
            {
                entry.title = "(no title)";
            }

            // due date
            if (feedMapping.SyncTasksByReminderDateTime && taskItem.ReminderSet)
            {
                // In reminder-date mode the reminder time becomes a timed due date in UTC,
                // matching how UpsertOutlookTask writes reminders in that mode.
                entry.dueDateHasTime = true;
                entry.DueDate = taskItem.ReminderTime.ToUniversalTime();
            }
            else
            {
                // UseOutlookDueTime takes the Outlook due date at the configured time of day. A
                // new task takes the date only. An existing timed task keeps its own local time of
                // day on the new Outlook date: a 14:30 task moved one day in Outlook is due at
                // 14:30 on that day, converted to UTC. Otherwise the date is taken as it stands,
                // including the 4501 "none" value.
                if (feedMapping.UseOutlookDueTime && taskItem.DueDate.Year != 4501)
                {
                    entry.dueDateHasTime = true;
                    entry.DueDate = new DateTime(taskItem.DueDate.Year, taskItem.DueDate.Month, taskItem.DueDate.Day, feedMapping.TaskDueTime.Hour, feedMapping.TaskDueTime.Minute, feedMapping.TaskDueTime.Second).ToUniversalTime();
                }
                else if (isNew)
                {
                    entry.dueDateHasTime = false;
                    entry.DueDate = taskItem.DueDate.Date;
                }
                else if (entry.dueDateHasTime)
                {  
                    entry.DueDate = taskItem.DueDate.Date.Add(entry.DueDate.ToLocalTime().TimeOfDay).ToUniversalTime();
                }
                else
                {
                    entry.DueDate = taskItem.DueDate.Date;
                }
            }

            // start date
            if (entry.startDateHasTime)
            {
                // The start date follows the same rule as an existing due date: a timed start
                // keeps its local time of day on the Outlook date.
                entry.StartDate = taskItem.StartDate.Date.Add(entry.StartDate.ToLocalTime().TimeOfDay).ToUniversalTime();
            }
            else
            {
                entry.StartDate = taskItem.StartDate.Date;
            }


            // An open Outlook item gives the 4501 "none" completion date.
            entry.CompletionDate = taskItem.Complete ? taskItem.DateCompleted.ToUniversalTime() : new DateTime(4501,1,1);
            entry.note = Controller.CleanupNotes(notes);
            entry.complete = taskItem.PercentComplete;

            // Reverses the 4500 "Undated" due date that UpsertOutlookTask writes for tasks that
            // have only a start.
            if ( entry.DueDate.Year == 4500 && entry.HasStartDate )
            {
                entry.DueDate = new DateTime(4501, 1, 1);
            }

            if (entry.HasDueDate)
            {
                if (feedMapping.SyncReminders && taskItem.ReminderSet)
                {
                    // Reminders are sent only for tasks with a due date. The placeholder alarm is
                    // replaced by the task's first existing alarm when there is one. An absolute
                    // alarm takes the reminder time in UTC; a relative one takes the minutes from
                    // due time to reminder, so 08:45 against 09:00 gives -15. Without
                    // SyncReminders or an Outlook reminder, the alarm is cleared.
                    entry.Reminder = new PIAlarm() { relativeTrigger = -1 };

                    List<PIAlarm> reminders = m_context.PIService.GetAlarmsForEntity(entry.uid);
                    if (reminders != null && reminders.Count > 0)
                    {
                        entry.Reminder = reminders[0];
                    }
                    if (entry.Reminder.ReminderType == PIAlarm.ReminderTypeEnum.absolute)
                    {
                        entry.Reminder.TriggerDate = taskItem.ReminderTime.ToUniversalTime();
                    }
                    else
                    {
                        entry.Reminder.relativeTrigger = (int)(taskItem.ReminderTime - entry.DueDate.ToLocalTime()).TotalMinutes;
                    }
                }
                else
                {
                    entry.Reminder = null;
                }
            }

            // Outlook importance decides the priority when user-defined fields are off, when none
            // set a priority, or when the project is empty.
            if (!feedMapping.SyncOutlookUserDefinedFields ||
                entry.priority == PIPriorityEnum.none ||
                string.IsNullOrEmpty(entry.project))
            {
                // pri
                if (taskItem.Importance == Outlook.OlImportance.olImportanceHigh)
                {
                    entry.priority = PIPriorityEnum.high;
                }
                else if (taskItem.Importance == Outlook.OlImportance.olImportanceNormal)
                {
                    entry.priority = PIPriorityEnum.normal;
                }
                else if (taskItem.Importance == Outlook.OlImportance.olImportanceLow)
                {
                    entry.priority = PIPriorityEnum.low;
                }
            }

            // Outlook status fills the action only when user-defined fields are off or left it at
            // NA. In progress becomes Started but leaves Idea alone, and complete maps to NA
            // because completion is carried by CompletionDate.
            if (!feedMapping.SyncOutlookUserDefinedFields || entry.action == PIActionEnum.NA)
            {
                // Outlook statuses are currently overridden by Outlook PIM fields
                if (taskItem.Status == Outlook.OlTaskStatus.olTaskNotStarted)
                {
                    entry.action = PIActionEnum.NA;
                }
                else if (taskItem.Status == Outlook.OlTaskStatus.olTaskDeferred)
                {
                    entry.action = PIActionEnum.Deferred;
                }
                else if (taskItem.Status == Outlook.OlTaskStatus.olTaskWaiting)
                {
                    entry.action = PIActionEnum.Waiting;
                }
                else if (taskItem.Status == Outlook.OlTaskStatus.olTaskComplete)
                {
                    entry.action = PIActionEnum.NA;
                }
                else if (taskItem.Status == Outlook.OlTaskStatus.olTaskInProgress)
                {
                    if (entry.action != PIActionEnum.Idea)
                    {
                        entry.action = PIActionEnum.Started;
                    }
                }
            }
            // Recurrence is rebuilt from scratch, and only for recurring items that are still
            // open; completed or non-recurring items go out with none.
            entry.recurrence = null;
            if (taskItem.IsRecurring && !taskItem.Complete )
            {
                Outlook.RecurrencePattern outlookRecurrence;
                outlookRecurrence = taskItem.GetRecurrencePattern();

                // Outlook does not expose the real recurrence type of 'regenerate' tasks
                // (monthly entries show olRecursDaily), so it is read through MAPI below.
                Outlook.OlRecurrenceType outputType = outlookRecurrence.RecurrenceType;
                
                
                // For regenerating tasks the type reported by the recurrence pattern is replaced
                // by the type read through MAPI, as the comment above says. The four codes checked
                // below select daily, weekly, monthly or yearly; any other code keeps the type
                // Outlook reported.
                if (outlookRecurrence.Regenerate)
                {
                    short recurrenceType = 0;

                    // get outlook recurrence type
                    MAPI.GetTaskRecurrence(System.Runtime.InteropServices.Marshal.GetIUnknownForObject(taskItem.MAPIOBJECT), ref recurrenceType);
                    if (recurrenceType == 8202)
                    {
                        outputType = Outlook.OlRecurrenceType.olRecursDaily;
                    }
                    else if (recurrenceType == 8203)
                    {
                        outputType = Outlook.OlRecurrenceType.olRecursWeekly;
                    }
                    else if (recurrenceType == 8204)
                    {
                        outputType = Outlook.OlRecurrenceType.olRecursMonthly;
                    }
                    else if (recurrenceType == 8205)
                    {
                        outputType = Outlook.OlRecurrenceType.olRecursYearly;
                    }
                }

                // Regenerate maps to the completion-dependent kind, and everything else to the
                // start-date kind.
                entry.recurrenceType = outlookRecurrence.Regenerate ? PIRecurrenceEnum.complete_date_dependent : PIRecurrenceEnum.start_date_independent;
                entry.recurrence = new PIRecurrence();
                // The rule is tagged with the iCalendar zone that TimeZoneMap gives for the
                // machine's standard time zone name.
                entry.recurrence.creationTz = TimeZoneMap.ToICalTimeZone(TimeZone.CurrentTimeZone.StandardName);
                
                // An interval of zero or less is sent as 1.
                entry.recurrence.interval = outlookRecurrence.Interval > 0 ? outlookRecurrence.Interval : 1;
                if (outlookRecurrence.MonthOfYear > 0)
                {
                    entry.recurrence.monthsOfYear = new int[] { outlookRecurrence.MonthOfYear };
                        
                }
				if ( outlookRecurrence.DayOfMonth > 0 )
				{
					entry.recurrence.daysOfMonth = new int[] { outlookRecurrence.DayOfMonth };
				}
                if (!outlookRecurrence.NoEndDate)
                {
                    // Both the end date and Outlook's occurrence count are copied whenever the
                    // pattern has an end.
                    entry.recurrence.EndDate = outlookRecurrence.PatternEndDate.ToUniversalTime();
                    entry.recurrence.count = outlookRecurrence.Occurrences;
                }
                if (outputType == Outlook.OlRecurrenceType.olRecursDaily)
                {
                    entry.recurrence.type = PIRecurrenceRuleEnum.daily;
                }
                else if (outputType == Outlook.OlRecurrenceType.olRecursWeekly)
                {
                    entry.recurrence.type = PIRecurrenceRuleEnum.weekly;
                }
                else if (outputType == Outlook.OlRecurrenceType.olRecursMonthly ||
                    outputType == Outlook.OlRecurrenceType.olRecursMonthNth)
                {
                    entry.recurrence.type = PIRecurrenceRuleEnum.monthly;
                }
                else if (outputType == Outlook.OlRecurrenceType.olRecursYearly ||
                    outputType == Outlook.OlRecurrenceType.olRecursYearNth)
                {
                    entry.recurrence.type = PIRecurrenceRuleEnum.yearly;
                    // Reverses the month-based yearly interval written by UpsertOutlookTask: 12
                    // becomes 1 and 24 becomes 2, while values from 1 to 11 are kept as they
                    // stand.
                    if (entry.recurrence.interval > 11)
                    {
                        entry.recurrence.interval = entry.recurrence.interval / 12;
                    }
                }
                if (outputType == Outlook.OlRecurrenceType.olRecursMonthNth ||
                    outputType == Outlook.OlRecurrenceType.olRecursYearNth)
                {
                    // Nth-weekday rules take the first day set in Outlook's mask together with its
                    // instance; all other rules take every masked day as a day list.
                    entry.recurrence.nthWeekDays = new nthWeekDays[]{
                    new nthWeekDays(){dayOfWeek= DayOfWeekToPIDayOfWeek( outlookRecurrence.DayOfWeekMask  )[0],
                    weekNumber = outlookRecurrence.Instance}};
                }
                else
                {
                    entry.recurrence.daysOfWeek = DayOfWeekToPIDayOfWeek(outlookRecurrence.DayOfWeekMask);
                }
            }

            // Splits a leading priority code back off the title. "B2: Buy milk" gives code "B2"
            // and title " Buy milk", with the space after the colon kept. Titles without a
            // letter-digit-colon prefix are left unchanged.
            Match match = Regex.Match(entry.title, @"^([A-z][0-9])\s*:(.*)");
            if (match.Success)
            {
                entry.fcPriority = match.Groups[1].Value;
                entry.title = match.Groups[2].Value;
            }

            if (!isNew && taskItem.IsRecurring && taskItem.Complete)
            {
                entry.recurrence = null;
            }

            return entry;
        }

        /// <summary>
        /// Turns Outlook's weekday bit mask into day numbers 1 to 7 for Sunday to Saturday, in
        /// ascending order, so Monday plus Friday gives {2,6}. An empty mask gives an empty array.
        /// </summary>
        private int[] DayOfWeekToPIDayOfWeek(Outlook.OlDaysOfWeek daysOfWeek)
        {
            List<int> result = new List<int>();
            if ((daysOfWeek & Outlook.OlDaysOfWeek.olSunday) == Outlook.OlDaysOfWeek.olSunday)
            {
                result.Add(1);
            }
            if ((daysOfWeek & Outlook.OlDaysOfWeek.olMonday) == Outlook.OlDaysOfWeek.olMonday)
            {
                result.Add(2);
            }
            if ((daysOfWeek & Outlook.OlDaysOfWeek.olTuesday) == Outlook.OlDaysOfWeek.olTuesday)
            {
                result.Add(3);
            }
            if ((daysOfWeek & Outlook.OlDaysOfWeek.olWednesday) == Outlook.OlDaysOfWeek.olWednesday)
            {
                result.Add(4);
            }
            if ((daysOfWeek & Outlook.OlDaysOfWeek.olThursday) == Outlook.OlDaysOfWeek.olThursday)
            {
                result.Add(5);
            }
            if ((daysOfWeek & Outlook.OlDaysOfWeek.olFriday) == Outlook.OlDaysOfWeek.olFriday)
            {
                result.Add(6);
            }
            if ((daysOfWeek & Outlook.OlDaysOfWeek.olSaturday) == Outlook.OlDaysOfWeek.olSaturday)
            {
                result.Add(7);
            }
            return result.ToArray();
        }

        /// <summary>
        /// Get Outlook fieldname from mapping list
        /// </summary>
        /// <param name="fieldList"></param>
        /// <param name="fieldName"></param>
        /// <returns></returns>
        private string GetOutlookFieldNameFromPocketInformantFieldId(TaskFeedMapping.TaskFieldMap [] fieldList, TaskFeedMapping.ToodledoMappedField fieldName)
        {
            // Returns the Outlook field name of the first mapping entry for the given field, or
            // null when none matches.
            foreach ( TaskFeedMapping.TaskFieldMap field in fieldList )
            {
				if ( field.ToodledoFieldName == fieldName )
				{
					return field.OutlookFieldName;
				}
            }
            return null;
        }

        private bool ContainsFieldMapping(TaskFeedMapping.TaskFieldMap [] fieldList, TaskFeedMapping.ToodledoMappedField fieldName)
        {
            // True as soon as any mapping entry names the field; it is used to guard each
            // user-defined field step.
            foreach ( TaskFeedMapping.TaskFieldMap field in fieldList )
            {
				if ( field.ToodledoFieldName == fieldName )
				{
					return true;
				}
            }
            return false;
        }

        /// <summary>
        /// Determines if we have mapping
        /// </summary>
        /// <param name="feedMapping"></param>
        /// <param name="fieldType"></param>
        /// <returns></returns>
        private bool HasCustomCategoryMappingFor(TaskFeedMapping feedMapping, TaskFeedMapping.ToodledoMappedField fieldType)
        {

            // Custom category maps apply only when all four category modes are off; with any of
            // them on this returns false even for an enabled map. Otherwise it is true when an
            // enabled map exists for the field type.
            if ( feedMapping.FilterByCategory || 
                 feedMapping.RestrictByCategory ||
                 feedMapping.AssignCategoresToNewItems || 
                 feedMapping.AutoSyncCategoryWith )
            {
                return false;
            }
            foreach ( TaskFeedMapping.TaskCategoryCustomMap map in feedMapping.AutoSyncCategoryCustomMap )
            {
                if ( map.enabled && map.fieldType == fieldType )
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Get matching custom category custom char
        /// </summary>
        /// <param name="mapList"></param>
        /// <param name="fieldType"></param>
        /// <returns></returns>
        private string GetCustomCategoryMatchChar(TaskFeedMapping.TaskCategoryCustomMap [] mapList, TaskFeedMapping.ToodledoMappedField fieldType)
        {
            // Returns the match text of the first map for the field type without checking whether
            // it is enabled, or null when none exists.
            foreach ( TaskFeedMapping.TaskCategoryCustomMap map in mapList )
            {
                if ( map.fieldType == fieldType )
                {
                    return map.matchChar;
                }
            }
            return null;
        }

        private void SaveOutlookItem( ref TaskItemEx taskItem, Outlook.MAPIFolder folder)
        {
            // The timestamp is taken before saving so the re-read below can find the item modified
            // by this save.
            DateTime now = DateTime.Now;
            taskItem.Save();
            if ( taskItem.IsRecurring )
            {
                // For recurring items the saved item is replaced by the newest item in the folder
                // modified since that moment. The "g" format drops seconds, so the filter covers
                // the whole starting minute; the list is sorted oldest first, and GetLast takes
                // the newest.
                string filterDates = "[LastModificationTime] >= '" + now.ToString("g") + "'";
                Outlook.Items resultItems = folder.Items.Restrict(filterDates);
                resultItems.Sort("LastModificationTime", false);
                taskItem = new TaskItemEx( resultItems.GetLast() as Outlook.TaskItem);
            }
        }

        private bool ContainsFilteredCategory(TaskItemEx taskItem, TaskFeedMapping feedMapping)
        {
            // Matching ignores case because both sides are upper-cased; it is true for the first
            // mapping category found among the item's categories.
            if (!string.IsNullOrEmpty(taskItem.Categories))
            {
                EventLogger.Trace("Categories: " + taskItem.Categories.ToUpper());
                StringCollection thisItemsCats = Controller.SplitString(taskItem.Categories.ToUpper());
                for (int ii = 0; ii < feedMapping.Categories.Length; ii++)
                {
                    if (thisItemsCats.Contains(feedMapping.Categories[ii].ToUpper()))
                    {
						EventLogger.Trace("Category Match: " + feedMapping.Categories[ii].ToUpper());
                        return true;
                    }
                }
            }
            return false;
            
        }

		public PITask FindPITask(string subject, bool recurring, DateTime dueDate, DateTime startDate, TaskFeedMapping feedMapping, SyncTable syncTable)
		{
			// Asks the service for tasks with this subject in the mapped list, then keeps the
			// first one that matches on recurrence flag, trimmed subject ignoring case, and dates,
			// and that is not linked already. It returns null when none qualifies.
			EventLogger.Trace("Criteria: Subject [" + subject + "] Due Date [" + dueDate.ToString("s")+ "] Start Date ["+startDate.ToString("s")+"]");
			List<PITask> entries = m_context.PIService.FindTasks(subject, feedMapping.GoogleFeedPath);
			foreach (PITask result in entries)
			{
                if (result.IsRepeating == recurring)
                {
                    // Start date ood some extra logic here because when we need to 
                    // search on a blank starting date, the date is time is still 12:00 AM 
                    // when converted.
                    bool sameDueDate = dueDate == ( result.HasDueDate ? ( !result.dueDateHasTime ? result.DueDate.Date : result.DueDate.ToLocalTime().Date) : new DateTime(4501,1,1)  );
                    // Absent dates are compared as 4501-01-01, and timed ones by local date, just
                    // as FindOutlookTask does on the Outlook side.
                    bool sameStartDate = startDate == (result.HasStartDate ? (!result.startDateHasTime ? result.StartDate.Date : result.StartDate.ToLocalTime().Date) : new DateTime(4501, 1, 1));
                    if (string.Compare(result.title.Trim(),subject.Trim(),true) == 0)
                    {  
					    // A matching due date is enough. A matching start date counts only when
					    // the task has no due date, so two undated-due tasks with the same title
					    // are told apart by start.
					    if ( sameDueDate || ( sameStartDate  && !result.HasDueDate ) ) 
					    {
						    if ( syncTable.FindByGoogleID(feedMapping.FeedId ,result.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId) == null )
						    {
							    return result;
						    }
					    }
                    }
                }
			}
			return null;
		}

        /// <summary>
        /// Seach for mapped user property in task item
        /// </summary>
        /// <param name="taskItem"></param>
        /// <param name="propName"></param>
        public Outlook.UserProperty GetTaskItemUserProperty(TaskItemEx taskItem, string propName)
        {
            // Returns the first user property whose trimmed name equals propName ignoring case, or
            // null; a propName of null throws at Trim.
            foreach (Outlook.UserProperty prop in taskItem.UserProperties)
            {
                if (prop != null)
                {
					if ( prop.Name != null && string.Compare(propName.Trim(),prop.Name.Trim(), true) == 0 )
					{
						return prop;
					}
                }
            }
            return null;
        }

        /// <summary>
        /// Seach for mapped item property in task item
        /// </summary>
        /// <param name="taskItem"></param>
        /// <param name="propName"></param>
        public Outlook.ItemProperty GetTaskItemItemProperty(TaskItemEx taskItem, string propName)
        {
            // The same search over the item's full property list, which includes built-in
            // properties as well as user ones.
            foreach (Outlook.ItemProperty prop in taskItem.ItemProperties)
            {
                if (prop != null)
                {
					if ( prop.Name != null && string.Compare(propName.Trim(),prop.Name.Trim(), true) == 0 )
					{
						return prop;
					}
                }
            }
            return null;
        }

        /// <summary>
        /// Sets Task UserProperty
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="item"></param>
        /// <param name="propName"></param>
        /// <param name="value"></param>
        /// <param name="itemType"></param>
        public void SetTaskItemUserProperty(Outlook.MAPIFolder folder, TaskItemEx item, string propName, string value, Type itemType)
        {
            // An empty value removes an existing user property and returns without saving the
            // item. A missing property is created with a folder-level definition when the Outlook
            // major version is above 11, using its type if one exists or else int to integer, bool
            // to yes/no and anything else to text. Integer values parse the text, with empty
            // meaning 0. The item is saved each time a value is written.
            Outlook.UserProperty prop = GetTaskItemUserProperty(item,propName);
            if ( prop != null && string.IsNullOrEmpty(value) && prop.IsUserProperty )
            {
                prop.Delete();
                prop = null;
                return;
            }

            if (prop == null)
            {
                // find property definition
                Outlook.UserDefinedProperty udp = null;
                if ( Controller.GetOutlookMajorVersion(item.Application) > 11 )
                {
                    udp = folder.UserDefinedProperties.Find(propName);
                }
                Outlook.OlUserPropertyType propType = Outlook.OlUserPropertyType.olText;
                if (udp == null)
                {
                    // type of property
                    propType = Outlook.OlUserPropertyType.olText;
                    if (itemType == typeof(int))
                    {
                        propType = Outlook.OlUserPropertyType.olInteger;
                    }
                    else if (itemType == typeof(bool))
                    {
                        propType = Outlook.OlUserPropertyType.olYesNo;
                    }
                    
                    // create property definition
                    if (Controller.GetOutlookMajorVersion(item.Application) > 11)
                    {
                        folder.UserDefinedProperties.Add(propName, propType,
                            System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    }
                }
                else
                {
                    propType = udp.Type;
                }

                // Add to task item
                prop = item.UserProperties.Add(propName, propType,null, null );
            }
            
		    // update value
            if (prop.Type == Outlook.OlUserPropertyType.olInteger)
            {
                prop.Value = string.IsNullOrEmpty(value) ? 0 : int.Parse(value);
            }
            else
            {
                prop.Value = value;
            }

            // save
            item.Save();
        }

        /// <summary>
        /// Sets Task Item Property
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="item"></param>
        /// <param name="propName"></param>
        /// <param name="value"></param>
        /// <param name="itemType"></param>
        public void SetTaskItemItemProperty(Outlook.MAPIFolder folder, TaskItemEx item, string propName, string value, Type itemType)
        {
            // Mirrors SetTaskItemUserProperty but works through the item's property list. The
            // delete path therefore only acts on entries that report being user properties.
            Outlook.ItemProperty prop = GetTaskItemItemProperty(item, propName);
            if (prop != null && string.IsNullOrEmpty(value) && prop.IsUserProperty)
            {
                prop.Delete();
                prop = null;
                return;
            }

            if (prop == null)
            {
                // find property definition
                Outlook.UserDefinedProperty udp = null;
                if (Controller.GetOutlookMajorVersion(item.Application) > 11)
                {
                    udp = folder.UserDefinedProperties.Find(propName);
                }
                Outlook.OlUserPropertyType propType = Outlook.OlUserPropertyType.olText;
                if (udp == null)
                {
                    // type of property
                    propType = Outlook.OlUserPropertyType.olText;
                    if (itemType == typeof(int))
                    {
                        propType = Outlook.OlUserPropertyType.olInteger;
                    }
                    else if (itemType == typeof(bool))
                    {
                        propType = Outlook.OlUserPropertyType.olYesNo;
                    }

                    // create property definition
                    if (Controller.GetOutlookMajorVersion(item.Application) > 11)
                    {
                        folder.UserDefinedProperties.Add(propName, propType,
                            System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    }
                }
                else
                {
                    propType = udp.Type;
                }

                // Add to task item
                prop = item.ItemProperties.Add(propName, propType, null, null);
            }

            // update value
            if (prop.Type == Outlook.OlUserPropertyType.olInteger)
            {
                prop.Value = string.IsNullOrEmpty(value) ? 0 : int.Parse(value);
            }
            else
            {
                prop.Value = value;
            }

            // save
            item.Save();
        }

        /// <summary>
        /// Read UserProperty value.  Some properties are read through a MAPI named property call.
        /// </summary>
        /// <param name="taskItem"></param>
        /// <param name="propName"></param>
        public string GetTaskItemUserPropertyValue(TaskItemEx taskItem, string propName)
        {
            // The named "CC-TopicName" property is read through MAPI first, and a non-empty result
            // wins. Otherwise a user property is used only when its value is non-empty text; a
            // bool or number value falls through to the property-list lookup, which converts
            // whatever it finds. Null means the property is absent.
            string result;
			if ( string.Compare(propName,"CC-TopicName",true) == 0 )
			{
				result = MAPI.GetMessageNamedProperty(taskItem.MAPIOBJECT, 131881, "CC-TopicName");
				if ( !string.IsNullOrEmpty(result ))
				{
					return result;
				}
			}

            Outlook.UserProperty take1 = this.GetTaskItemUserProperty(taskItem, propName);
            if ( take1 != null )
            {
                if (!string.IsNullOrEmpty(take1.Value as string))
                {
                    return Convert.ToString(take1.Value);
                }
            }
            Outlook.ItemProperty take2 = this.GetTaskItemItemProperty(taskItem, propName);
            if (take2 != null)
            {
                return Convert.ToString(take2.Value);
            }
            return null;
        }

        /// <summary>
        /// Find or create user property and assign value.
        /// </summary>
        /// <param name="folder"></param>
        /// <param name="item"></param>
        /// <param name="propName"></param>
        /// <param name="value"></param>
        /// <param name="itemType"></param>
        public void SetTaskItemUserPropertyValue(Outlook.MAPIFolder folder, TaskItemEx item, string propName, string value, Type itemType)
        {
			// "CC-TopicName" is written through MAPI and then also through the normal path below.
			// Properties already on the item go through SetTaskItemItemProperty. New ones go
			// through the user-property path, where any exception is ignored, so a failed write is
			// silent.
			if ( string.Compare(propName,"CC-TopicName",true) == 0 )
			{
				MAPI.SetMessageNamedProperty( item.MAPIOBJECT, 131881, "CC-TopicName", value );
			}

			Outlook.ItemProperty prop = GetTaskItemItemProperty(item, propName);
			if ( prop != null )
			{
				SetTaskItemItemProperty(folder, item, propName, value, itemType);
			}
			else
			{
				try {
					SetTaskItemUserProperty(folder, item, propName, value, itemType);
				} catch {}
			}
        }

        public string AddCategory(Outlook._TaskItem taskItem, string category)
        {
            // Returns the joined category string and does not change the item; under en-US, "Work"
            // plus "Home" gives "Work,Home". Whether an existing category counts as present
            // depends on Controller.Contains.
            StringCollection cats = Controller.SplitString(taskItem.Categories);
            if (!Controller.Contains(cats, category))
            {
                cats.Add(category);
            }
            string newCat = null;
            foreach (string sCat in cats)
            {
                if (newCat != null)
                {
                    newCat += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                }
                newCat += sCat;
            }
            return newCat;
        }

        public string RemoveCategory(Outlook._TaskItem taskItem, string category)
        {
            // find index
            StringCollection cats = Controller.SplitString(taskItem.Categories);
            // StringCollection.Remove drops only the first exact, case-sensitive match. An empty
            // result is returned as null rather than as an empty string.
            cats.Remove(category);
            string newCat = null;
            foreach (string sCat in cats)
            {
                if (newCat != null)
                {
                    newCat += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                }
                newCat += sCat;
            }
            return newCat;
        }

        private string CategoryCustomFilter(string categories, TaskFeedMapping feedMapping, TaskFeedMapping.ToodledoMappedField fieldType, string sourceValue)
        {
            // Works only when a custom map is enabled for the field. Folder, context and location
            // ids are first turned into titles, and tags arrive already as names. Categories
            // starting with the field's match text are removed, the new comma-separated values are
            // appended with that match text, and the list is joined with the first character of
            // the first system separator. Without a custom map the string is returned unchanged.
            if (HasCustomCategoryMappingFor(feedMapping, fieldType))
            {
                if (fieldType == TaskFeedMapping.ToodledoMappedField.Folder)
                {
                    PIFolder folderInfo = m_context.PIService.getFolder(sourceValue);
                    sourceValue = folderInfo != null ? folderInfo.title : "";
                }
                else if (fieldType == TaskFeedMapping.ToodledoMappedField.Context)
                {
                    PIContext contextInfo = m_context.PIService.getContext(sourceValue);
                    sourceValue = contextInfo != null ? contextInfo.title : "";
                }
                else if (fieldType == TaskFeedMapping.ToodledoMappedField.Location)
                {
                    PILocation locationInfo = m_context.PIService.getLocation(sourceValue);
                    sourceValue = locationInfo != null ? locationInfo.title : "";
                }
                StringCollection cats = Controller.SplitString(categories);
                cats = Controller.RemoveItemsThatStartWith(cats, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, fieldType));
                if (!string.IsNullOrEmpty(sourceValue))
                {
                    cats = Controller.AppendItems(cats, sourceValue.Split(new char[] { ',' }), GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, fieldType));
                }
                return Controller.Tokenize(cats, Controller.GetSystemSeparatorList()[0][0]);
            }
            return categories;
        }
        #endregion
    }
}
