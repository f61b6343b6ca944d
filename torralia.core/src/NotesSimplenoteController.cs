/*
 * Keeps an Outlook notes folder and a tagged set of Simplenote notes in step through two one-way
 * passes: UpdateOutlookNotes copies Simplenote notes into Outlook, and UpdateSimplenoteNotes
 * copies Outlook notes to Simplenote. Each pass pairs items through SyncTable records, which hold
 * both ids and both last-update times in UTC, and falls back to a title match when no record
 * exists. Unchanged items are skipped, collisions go to the caller, changed items are upserted,
 * and the record is rewritten. Record ids left unvisited at the end of a pass become deletion
 * candidates shown through frmDeleteItems. CreateContext must run first, and its Context is handed
 * to the constructor; the abort flag and ActiveSubject are shared by both passes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using torralia.core.configuration;
using SharpNoteLib;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.Net;
using torralia.core.utility;
using Evernote.EDAM.Error;
using ToodledoLib;
using SimpleNoteLib;

namespace torralia.core
{
    /// <summary>
    /// Reports progress, errors, collisions and delete confirmations only through its events, so
    /// the caller decides what the user sees. A null OnStatus, OnError or OnDelete is skipped, but
    /// OnCollision is invoked without a null check.
    /// </summary>
    public class NotesSimplenoteController : IController
    {
        public event OnDeleteItemHandler OnDelete;
        public event OnNoteErrorHandler OnError;
        public event OnStatusEventHandler OnStatus;
        public event OnNoteGenericCollisionHandler OnCollision;

        /// <summary>
        /// Holds the Outlook application and the Simplenote service that CreateContext built; every
        /// Simplenote read, save and delete in both passes goes through it.
        /// </summary>
        private Context m_context;
        /// <summary>
        /// Both passes test this at the top of each item, in their catch blocks, before the delete
        /// phase and before each deletion, and return false as soon as it is set. Each pass also
        /// resets it to false when it starts, so an abort requested before a run begins is
        /// discarded.
        /// </summary>
        private bool m_bAbortSync;

        /// <summary>
        /// Holds the title of the item being processed, so the status events and the OnError
        /// handler can name it; it keeps the last value after a pass ends.
        /// </summary>
        public string ActiveSubject
        {
            get { return m_activeSubject; }
            set { m_activeSubject = value; }
        }
        private string m_activeSubject = null;

        /// <summary>
        /// Only raises the flag; the running pass notices it at its next check, so the item
        /// currently being processed still finishes.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            m_bAbortSync = true;
        }

        private OutlookService _outlookService = null;

        /// <summary>
        /// Fails at once when Outlook is null, before any service is built. The service gets the
        /// controller-wide working directory and proxy, and it gets credentials taken from the
        /// mapping's username and password.
        /// </summary>
        public static Context CreateContext(Microsoft.Office.Interop.Outlook._Application outlook, UserSettings userSettings, NotesFeedMapping feedMapping)
        {
            //-------------------------------------------------------------
            // Initializes Simplenote sync context.
            // This maintains state between requests.
            //-------------------------------------------------------------
            if (outlook == null)
            {
                throw new Exception("Unable to access Outlook. Please restart Outlook.");
            }

            Context context = null;

            context = new Context(outlook);

            context.SimplenoteService = new SimpleNoteService(Controller.WorkingDir);
            context.SimplenoteService.Proxy = Controller.Proxy;
            context.SimplenoteService.Credentials = new System.Net.NetworkCredential(feedMapping.Username, feedMapping.Password);

            return context;
        }

        /// <summary>
        /// The Outlook helper is built here from the context's Outlook instance, so the context
        /// must already hold a live Outlook application.
        /// </summary>
        public NotesSimplenoteController(Context context)
        {
            m_bAbortSync = false;

            m_context = context;
            _outlookService = new OutlookService(context.Outlook);
        }

        /// <summary>
        /// Builds a throwaway context, sets the credentials again, calls ResetToken and then
        /// Authenticate. Any failure along the way, the null-Outlook check included, is rethrown as
        /// a plain Exception that carries the original message in parentheses, so the caller sees
        /// one exception type.
        /// </summary>
        public static void ValidateAccount(Microsoft.Office.Interop.Outlook._Application outlook, UserSettings userSettings, NotesFeedMapping feedMapping)
        {
            //-------------------------------------------------------------
            // This method is used to check whether or not the Simplenote
            // login credentials are valid and active.  
            //
            //-------------------------------------------------------------
            try
            {
                Context context = CreateContext(outlook, userSettings, feedMapping);

                context.SimplenoteService.Credentials = new System.Net.NetworkCredential(feedMapping.Username, feedMapping.Password);
                context.SimplenoteService.ResetToken();
                context.SimplenoteService.Authenticate();
            }
            catch (Exception ex)
            {
                throw new Exception("Operation failed (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Passes straight through to the Simplenote service of the stored context.
        /// </summary>
        public List<string> GetTags()
        {
            return m_context.SimplenoteService.getTags();
        }

        /// <summary>
        /// Pulls Simplenote into Outlook: each note under the mapping's tag is matched to an
        /// Outlook note and overwritten or created. Outlook notes whose records were not visited
        /// are then offered for deletion. Returns false when the pass is aborted or stopped by the
        /// error path, and true otherwise.
        /// </summary>
        public bool UpdateOutlookNotes(SyncTable syncTable, NotesFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            // This method is used to sync
            // Simplenote notes with the Outlook notes file.
            //-------------------------------------------------------------
            if (!Controller.IsRegistered())
            {
                // Unregistered installs never delete in this pass; the flag is switched off on the
                // mapping object itself, so the change also holds for anyone else who reads that
                // mapping.
                feedMapping.AllowDeletes = false;
            }

            if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
            {
                throw new Exception("No Outlook notes folder selected for mapping.");
            }

            if (m_context == null)
            {
                throw new Exception("Context undefined");
            }

            m_bAbortSync = false;

            // Needs both the folder id and the store id of the mapping. A missing folder stops the
            // pass before Simplenote is read, so nothing is written.
            Microsoft.Office.Interop.Outlook.MAPIFolder olFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (olFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Simplenote"));
            }

            // Every record id of this feed starts here. Each visited note removes its id, and
            // whatever is left after the loop names Outlook notes whose Simplenote side was not
            // seen this time.
            IList<long> syncEntryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Simplenote Tag   = " + feedMapping.DocumentFolderName);
            EventLogger.Trace("Outlook Folder   = " + olFolder.FolderPath);
            EventLogger.Trace("Sync Entries     = " + syncEntryIds.Count.ToString());
            EventLogger.Trace("=================================================================");

            //--- start sync
            if (OnStatus != null)
            {
                OnStatus("Reading Simplenote notes ...", "...", 0, 0);
            }

            //--- get the result back from the server.
            List<Sharpnote.Note> noteFeed;
            string tag = feedMapping.DocumentFolderUri;

            try
            {
                // The whole note list for the tag is read up front. A read failure is traced and
                // rethrown, so the pass ends before any Outlook item is touched.
                noteFeed = m_context.SimplenoteService.GetNotes(feedMapping.DocumentFolderUri);
            }
            catch (Exception ex)
            {
                EventLogger.Trace("Error reading Simplenote notes. " + ex.Message);
                throw;
            }

            Microsoft.Office.Interop.Outlook._NoteItem noteItem = null;
            int iCount = 0;
            int iHitCount = 0;
            int noteCount = noteFeed.Count;

            foreach (Sharpnote.Note noteEntry in noteFeed)
            {
                if (m_bAbortSync == true)
                    return false;

                SyncEntry syncEntry = null;

                try
                {
                    // The title is the first line of the note's content, so a note with empty
                    // content gives a null ActiveSubject.
                    ActiveSubject = GetNoteTitle(noteEntry);
                    iCount++;
                    // When NaggTime returns true the loop is left with break, not return, so the
                    // delete phase still runs on the ids that remain.
                    if (Controller.NaggTime(ref iHitCount))
                        break;

                    if (OnStatus != null)
                    {
                        OnStatus("Syncing Simplenote note ...", ActiveSubject, iCount, noteCount);
                    }

                    noteItem = null;

                    //--- special code to see if this has already been synced.
                    EventLogger.Trace("Reading sync entry ...");
                    // Looks up the record by the Simplenote id together with the feed, tag and
                    // Outlook folder, so the same note mapped to a second folder has its own
                    // record.
                    syncEntry = syncTable.FindByGoogleID(
                        feedMapping.FeedId,
                        noteEntry.Id,
                        feedMapping.DocumentFolderUri,
                        feedMapping.OutlookFolderId);

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Note EntryId   : " + noteEntry.Id);
                    EventLogger.Trace("Note Name      : " + ActiveSubject);
                    EventLogger.Trace("=================================================================");

                    // An unchanged note is only ticked off the list, which keeps its Outlook
                    // partner safe from the delete phase. Modification is judged at one-second
                    // precision.
                    if (syncEntry != null && !IsModified(syncEntry, noteEntry))
                    {
                        syncEntryIds.Remove(syncEntry.ID);
                        continue;
                    }

                    noteItem = null;

                    if (syncEntry != null)
                    {
                        try
                        {
                            // When the stored Outlook id can no longer be read, the note is ticked
                            // off and skipped. The Outlook side is neither recreated nor deleted
                            // on this run.
                            noteItem = _outlookService.GetOutlookNote(olFolder, syncEntry.OUTLOOK_ENTRYID);
                        }
                        catch (Exception ex)
                        {
                            EventLogger.TraceError("Failure reading Outlook note.", ex);

                            if (syncEntry != null)
                            {
                                syncEntryIds.Remove(syncEntry.ID);
                            }

                            continue;
                        }
                    }

                    if (noteItem == null)
                    {
                        if (OnStatus != null)
                        {
                            OnStatus("Searching Outlook note ...", null, iCount, noteCount);
                        }

                        // A note with no record, or one whose stored Outlook item came back null,
                        // is matched by title against untracked Outlook notes. A null result means
                        // a new Outlook note will be created.
                        noteItem = FindOutlookNote(olFolder, noteEntry, feedMapping, syncTable);
                    }

                    //-------------------------------------------------------------
                    // Collision Detection - both sides were modified since the
                    // previous sync.
                    //-------------------------------------------------------------
                    if (noteItem != null &&
                        syncEntry != null && IsCollision(noteEntry, noteItem, syncEntry))
                    {
                        // With OverwriteOlderEntries set, the newer side wins without asking: the
                        // Outlook note is replaced only when the Simplenote time is strictly
                        // later, so equal times keep Outlook as it is.
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            if (!IsSimplenoteNoteNewer(noteEntry, noteItem))
                            {
                                syncEntryIds.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                        else
                        {
                            // The handler may change resolve, which starts as SkipOver. KeepOther
                            // and SkipOver both leave Outlook untouched, and any other value falls
                            // through to the overwrite below.
                            ConflictResolve resolve = ConflictResolve.SkipOver;
                            OnCollision(
                                noteItem,
                                noteEntry,
                                ref resolve);

                            if (resolve == ConflictResolve.KeepOther || resolve == ConflictResolve.SkipOver)
                            {
                                if (resolve == ConflictResolve.KeepOther && syncEntry != null)
                                {
                                    // Recording the current Simplenote time makes IsModified see
                                    // this note as unchanged next run, so the same collision is
                                    // not raised again until Simplenote changes once more.
                                    syncEntry.GOOGLE_LASTUPDATE = GetSimplenoteModifiedDate(noteEntry);
                                    syncTable.Set(syncEntry, true);
                                }

                                if (syncEntry != null)
                                {
                                    syncEntryIds.Remove(syncEntry.ID);
                                }
                                continue;
                            }
                        }
                    }

                    if (OnStatus != null)
                    {
                        OnStatus("Saving Outlook note ...", null, iCount, noteCount);
                    }

                    // Tells UpsertOutlookNote that the item is new, which is the only case in
                    // which AssignCategoresToNewItems applies.
                    bool bNewEntry = (noteItem == null);

                    noteItem = UpsertOutlookNote(noteEntry, olFolder, noteItem, feedMapping, bNewEntry);

                    //-------------------------------------------------------------
                    // Update internal state table (stash entry id information)
                    //-------------------------------------------------------------
                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    syncEntry.GOOGLE_ENTRYID = noteEntry.Id;
                    syncEntry.GOOGLE_ENTRYURI = noteEntry.Id;
                    // The Outlook id is read after the save, since a newly added item is saved
                    // inside UpsertOutlookNote before this line runs.
                    syncEntry.OUTLOOK_ENTRYID = noteItem.EntryID;
                    syncEntry.GOOGLE_SOURCE = feedMapping.DocumentFolderUri;
                    syncEntry.GOOGLE_LASTUPDATE = GetSimplenoteModifiedDate(noteEntry);
                    syncEntry.OUTLOOK_FOLDERID = olFolder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;
                    // The Outlook time is taken after this pass's own save, so the reverse pass
                    // does not treat that write as a user edit.
                    syncEntry.OUTLOOK_LASTUPDATE = noteItem.LastModificationTime.ToUniversalTime();

                    // Both ids hold the Simplenote id; the URI field is what later GetNote calls
                    // read back.
                    syncTable.Set(syncEntry, true);

                    //--- this will remove it from this list in the case of an update.
                    syncEntryIds.Remove(syncEntry.ID);
                }
                catch (Exception ex)
                {
                    // Once the abort flag is set, an exception is not reported; the pass just
                    // returns false.
                    if (m_bAbortSync == true)
                        return false;

                    if (ex is ToodledoLib.InvalidCredentialsException)
                    {
                        throw ex;
                    }

                    // bContinue starts true and the handler may change it. While it stays true the
                    // pass returns false at this point; once the handler clears it, the loop moves
                    // on to the next note.
                    bool bContinue = true;
                    if (OnError != null)
                    {
                        OnError(ex, feedMapping, ActiveSubject, ref bContinue);
                    }

                    if (bContinue)
                        return false;
                }

                // Reached after a normal save and after a failure the handler let pass. In both
                // cases the record, when one was found, is kept away from the delete phase.
                if (syncEntry != null)
                {
                    syncEntryIds.Remove(syncEntry.ID);
                }
            }

            //-------------------------------------------------------------
            // Delete any entries that didn't synchronize - anything in the list at this
            // point since all items are removed after each iteration where the
            // entry is synchronized or no longer exists (loss of modification).
            //-------------------------------------------------------------
            if (feedMapping.AllowDeletes &&
                syncEntryIds.Count > 0 &&
                !m_bAbortSync)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + syncEntryIds.Count.ToString() + "] Outlook note(s)");
                EventLogger.Trace("=================================================================");

                frmDeleteItems frmDel = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Note, olFolder.FullFolderPath);
                // Each leftover id is looked up again. An Outlook note that can still be read
                // becomes a candidate, while a record whose note can no longer be read is dropped
                // from the table without asking.
                for (int idx = 0; idx < syncEntryIds.Count && syncEntryIds.Count > 0; idx++)
                {
                    SyncEntry entry = syncTable.GetEntry(syncEntryIds[idx], feedMapping.FeedId);
                    noteItem = null;
                    try
                    {
                        if (OnStatus != null)
                        {
                            OnStatus("Reading Outlook note ...", null, 1 + idx, syncEntryIds.Count);
                        }

                        noteItem = _outlookService.GetOutlookNote(olFolder, entry.OUTLOOK_ENTRYID);
                    }
                    catch (Exception ex)
                    {
                        EventLogger.TraceError("Failure while reading Outlook note. ", ex);
                    }

                    if (noteItem != null)
                    {
                        // The duplicate flag from Controller.IsDuplicate is passed along with the
                        // subject and the item itself, which the deletion loop later casts back to
                        // a note.
                        frmDel.AddSelection(noteItem.Subject, noteItem, Controller.IsDuplicate(syncTable, entry));
                    }
                    else
                    {
                        if (entry != null)
                            syncTable.RemoveEntry(entry);
                    }
                }

                //--- selection list so select
                List<frmDeleteItems.DeleteEntry> deleteList = frmDel.GetSelection();
                if (feedMapping.ConfirmDeletes && deleteList.Count > 0)
                {
                    DialogResult res = frmDel.ShowDialog();
                    if (res == DialogResult.OK)
                    {
                        deleteList = frmDel.GetSelection();
                    }
                    else
                    {
                        // Cancelling the dialog empties the list, so nothing is deleted and no
                        // records are removed on this run.
                        deleteList.Clear();
                    }
                }

                if (deleteList.Count > 0)
                {
                    // The progress total comes from the form's item count, so it can be larger
                    // than the number actually deleted.
                    int itemCount = frmDel.GetItemCount();

                    //--- we can delete stuff.
                    int iProgress = 0;
                    foreach (frmDeleteItems.DeleteEntry delEntry in deleteList)
                    {
                        try
                        {
                            noteItem = delEntry.Object as Microsoft.Office.Interop.Outlook._NoteItem;

                            if (m_bAbortSync == true)
                                return false;

                            // The record is looked up again by Outlook id, tag, folder and feed,
                            // because the form hands back only the Outlook item.
                            SyncEntry entry = syncTable.FindByOutlookGoogleID(
                                noteItem.EntryID,
                                feedMapping.DocumentFolderUri,
                                olFolder.EntryID,
                                feedMapping.FeedId);

                            // An unticked candidate keeps its Outlook note, but its record is
                            // dropped, so the pair stops being tracked and is not offered again.
                            if (delEntry.Delete == false)
                            {
                                //--- remove
                                if (entry != null)
                                    syncTable.RemoveEntry(entry);

                                continue;
                            }

                            if (OnStatus != null)
                            {
                                OnStatus("Deleting Outlook note ...", noteItem.Subject, ++iProgress, itemCount);
                            }

                            if (entry != null)
                            {
                                // Passing false skips the OnDelete prompt, so the delete always
                                // goes ahead and the record is removed only after it.
                                if (DeleteNote(noteItem, false))
                                    syncTable.RemoveEntry(entry);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed deletion is traced, and the loop goes on to the next
                            // candidate.
                            EventLogger.TraceError("Failure while deleting note. ", ex);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Pushes Outlook into Simplenote: each note item in the folder is filtered by category,
        /// matched to a Simplenote note, then saved there. Leftover records name Simplenote notes
        /// that are then offered for deletion. It returns values the same way as
        /// UpdateOutlookNotes.
        /// </summary>
        public bool UpdateSimplenoteNotes(SyncTable syncTable, NotesFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            //-------------------------------------------------------------
            // This method is used to sync Outlook with Simplenote
            //-------------------------------------------------------------
            if (!Controller.IsRegistered())
            {
                // As in the pull pass, an unregistered install gets deletes switched off on the
                // shared mapping object.
                feedMapping.AllowDeletes = false;
            }

            if (String.IsNullOrEmpty(feedMapping.OutlookFolderId))
            {
                throw new Exception("No Outlook note folder selected for mapping.");
            }

            m_bAbortSync = false;

            Microsoft.Office.Interop.Outlook.MAPIFolder olFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (olFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Simplenote"));
            }

            IList<long> syncEntryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId);
            Microsoft.Office.Interop.Outlook.Items olItems = olFolder.Items;

            int noteCount;

            //--- get the count.
            if (OnStatus != null)
            {
                OnStatus("Searching Outlook Notes ...", null, 0, 0);
            }

            //--- get all the outlook items listed here.
            olItems = olFolder.Items;
            // The count is taken once and used only as the progress total, so it also counts items
            // that are not notes.
            noteCount = olItems.Count;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Simplenote List   = " + feedMapping.DocumentFolderName);
            EventLogger.Trace("Outlook Folder    = " + olFolder.FolderPath);
            EventLogger.Trace("Sync Entries      = " + syncEntryIds.Count.ToString());
            EventLogger.Trace("=================================================================");

            Microsoft.Office.Interop.Outlook._NoteItem NoteItem = null;

            int iCount = 0;
            int iHitCount = 0;

            foreach (Object item in olItems)
            {
                if (m_bAbortSync == true)
                    return false;

                Sharpnote.Note matchingEntry = null;
                SyncEntry syncEntry = null;
                iCount++;

                try
                {
                    if (Controller.NaggTime(ref iHitCount))
                        break;

                    // The folder can hold other item types; these are skipped before any record
                    // lookup, and iCount still goes up for them.
                    NoteItem = item as Microsoft.Office.Interop.Outlook._NoteItem;

                    if (NoteItem == null)
                    {
                        EventLogger.Trace("Folder contains an unsupported object type");
                        continue;
                    }

                    if (OnStatus != null)
                    {
                        OnStatus("Reading Outlook note ...", NoteItem != null ? NoteItem.Subject : "", iCount, noteCount);
                    }

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Note EntryId   : " + NoteItem.Subject);
                    EventLogger.Trace("Note EntryID   : " + NoteItem.EntryID);
                    EventLogger.Trace("=================================================================");

                    //--- holder - to get a display name
                    ActiveSubject = NoteItem.Subject;

                    //--- special code to see if this has already been synced.
                    syncEntry = syncTable.FindByOutlookGoogleID(
                        NoteItem.EntryID,
                        feedMapping.DocumentFolderUri,
                        olFolder.EntryID,
                        feedMapping.FeedId
                        );

                    // Skip over those items that have not changed
                    if (syncEntry != null &&
                        !IsModified(syncEntry, NoteItem))
                    {
                        //--- we already synced
                        syncEntryIds.Remove(syncEntry.ID);
                        continue;
                    }

                    // Items without a category can be optionally skipped, since
                    // they are part of the Triage folder.  Once they are classified,
                    // we'll sync them back to SimpleNote if desired.
                    if (feedMapping.OnlySyncUncategorizedItems &&
                        !string.IsNullOrEmpty(NoteItem.Categories))
                    {
                        continue;
                    }

                    // Items that don't match the custom filter category list are not sync'd
                    if (feedMapping.FilterByCategory ||
                        feedMapping.RestrictByCategory)
                    {
                        //--- check the category - & there is some filter data available
                        bool hasCategory = _outlookService.ContainsFilteredCategory(NoteItem.Categories, feedMapping.Categories);

                        //--- we skip entries when it is set to filter by category 
                        //--- and the note does not contain the category. 
                        if (hasCategory == false && feedMapping.FilterByCategory)
                        {
                            if (feedMapping.FilterByCategory == true)
                                continue;
                        }

                        //--- we skip the entry when it is set to restrict by category or
                        //--- remove when it is set to filter by category
                        if (hasCategory == true && feedMapping.RestrictByCategory)
                        {
                            //--- if it has sync data, this means that we need to now remove it.
                            //--- this removes the entry if we previously synced it.
                            if (syncEntry != null)
                            {
                                if (feedMapping.AllowDeletes)
                                {
                                    //--- -- false because this flags the issue that we should
                                    //--- remove this because it no longer matches my criteria
                                    //--- for my sync filter by category
                                    if (syncEntry != null &&
                                        syncEntry.GOOGLE_ENTRYID.Length > 0)
                                    {
                                        if (OnStatus != null)
                                        {
                                            OnStatus("Reading Simplenote ...", null, iCount, noteCount);
                                        }

                                        matchingEntry = m_context.SimplenoteService.GetNote(syncEntry.GOOGLE_ENTRYURI);
                                    }

                                    if (matchingEntry != null)
                                    {
                                        if (OnStatus != null)
                                        {
                                            OnStatus("Removing Simplenote file ...", null, iCount, noteCount);
                                        }

                                        DeleteNote(matchingEntry, true);
                                    }
                                }

                                syncTable.RemoveEntry(syncEntry);
                                syncEntryIds.Remove(syncEntry.ID);
                            }

                            EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                            continue;
                        }
                    }

                    //--- look into the sync entries and pull the simplenote entry as needed.
                    if (syncEntry != null)
                    {
                        // The note is fetched by the stored id; a null result falls through to the
                        // subject search.
                        matchingEntry = m_context.SimplenoteService.GetNote(syncEntry.GOOGLE_ENTRYURI);
                    }

                    // Couldn't find by just object, see if we can utilize the metadata
                    // from the outlook item to locate it.
                    if (matchingEntry == null)
                    {
                        //--- no match, find the actual subject
                        if (NoteItem.Subject == null)
                        {
                            continue;
                        }

                        if (OnStatus != null)
                        {
                            OnStatus("Searching Simplenote ...", null, iCount, noteCount);
                        }

                        //--- try looking it up by subject
                        matchingEntry = FindSimplenoteFile(NoteItem.Subject, feedMapping, syncTable);
                    }

                    //-------------------------------------------------------------
                    // Collision Detection - both sides were modified since the
                    // previous sync.
                    //-------------------------------------------------------------
                    if (NoteItem != null &&
                        syncEntry != null && IsCollision(matchingEntry, NoteItem, syncEntry))
                    {
                        // The reverse of the pull rule: Simplenote is overwritten only when the
                        // Outlook time is strictly later.
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            if (!IsOutlookEntryNewer(matchingEntry, NoteItem))
                            {
                                syncEntryIds.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                        else
                        {
                            ConflictResolve resolve = ConflictResolve.SkipOver;
                            OnCollision(
                                NoteItem,
                                matchingEntry,
                                ref resolve);

                            if (resolve == ConflictResolve.KeepOther || resolve == ConflictResolve.SkipOver)
                            {
                                if (resolve == ConflictResolve.KeepOther && syncEntry != null)
                                {
                                    // Recording the current Outlook time marks the item as
                                    // unchanged for the next pass, so the collision is not raised
                                    // again.
                                    syncEntry.OUTLOOK_LASTUPDATE = NoteItem.LastModificationTime.ToUniversalTime();
                                    syncTable.Set(syncEntry, true);
                                }

                                if (syncEntry != null)
                                {
                                    syncEntryIds.Remove(syncEntry.ID);
                                }

                                continue;
                            }
                        }
                    }

                    if (OnStatus != null)
                    {
                        OnStatus("Updating Simplenote file ...", null, iCount, noteCount);
                    }

                    // Save returns the stored note, and its id and modified time are what the
                    // record keeps.
                    matchingEntry = UpsertSimplenoteNote(matchingEntry, NoteItem, feedMapping);

                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    syncEntry.GOOGLE_ENTRYID = matchingEntry.Id;
                    syncEntry.GOOGLE_ENTRYURI = matchingEntry.Id;
                    syncEntry.OUTLOOK_ENTRYID = NoteItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = NoteItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.DocumentFolderUri;
                    // The Simplenote time comes from the note that Save returned, so the pull pass
                    // does not treat this write as a remote edit.
                    syncEntry.GOOGLE_LASTUPDATE = GetSimplenoteModifiedDate(matchingEntry);
                    syncEntry.OUTLOOK_FOLDERID = olFolder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;

                    syncTable.Set(syncEntry, true);
                }
                catch (Exception ex)
                {
                    if (m_bAbortSync == true)
                        return false;

                    // Only an EDAMUserException with INVALID_AUTH is rethrown; every other
                    // exception goes to OnError.
                    if (ex is Evernote.EDAM.Error.EDAMUserException && ((EDAMUserException)ex).ErrorCode == EDAMErrorCode.INVALID_AUTH)
                    {
                        throw ex;
                    }

                    bool bContinue = true;
                    if (OnError != null)
                    {
                        OnError(ex, feedMapping, ActiveSubject, ref bContinue);
                    }

                    if (bContinue)
                        return false;
                }

                // Ticked off on success and on a tolerated failure, so neither case reaches the
                // delete phase.
                if (syncEntry != null)
                    syncEntryIds.Remove(syncEntry.ID);
            }

            //-------------------------------------------------------------
            // Delete entries that didn't find data.
            //-------------------------------------------------------------
            if (feedMapping.AllowDeletes &&
                syncEntryIds.Count > 0 &&
                !m_bAbortSync)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + syncEntryIds.Count.ToString() + "] Simplenote Note(s)");
                EventLogger.Trace("=================================================================");

                frmDeleteItems frmDel = new frmDeleteItems(frmDeleteItems.DeleteType.Simplenote, frmDeleteItems.DeleteItemType.Note, "(" + feedMapping.Username + ") " + feedMapping.DocumentFolderName);
                // Each leftover record is checked against Simplenote. A note that still exists
                // becomes a candidate, and a record with no note behind it is dropped without
                // asking.
                for (int idx = 0; idx < syncEntryIds.Count && syncEntryIds.Count > 0; idx++)
                {
                    Sharpnote.Note matchingEntry = null;

                    SyncEntry entry = syncTable.GetEntry(syncEntryIds[idx], feedMapping.FeedId);
                    if (OnStatus != null)
                    {
                        OnStatus("Reading Simplenote note ...", null, idx + 1, syncEntryIds.Count);
                    }

                    if (entry != null)
                    {
                        // A record with no entry is skipped here; no note is fetched for it and
                        // nothing is removed.
                        matchingEntry = m_context.SimplenoteService.GetNote(entry.GOOGLE_ENTRYURI);
                    }

                    if (matchingEntry != null)
                    {
                        frmDel.AddSelection(GetNoteTitle(matchingEntry), matchingEntry, Controller.IsDuplicate(syncTable, entry));
                    }
                    else
                    {
                        if (entry != null)
                            syncTable.RemoveEntry(entry);
                    }
                }

                //--- selection list so select
                List<frmDeleteItems.DeleteEntry> deleteList = frmDel.GetSelection();
                if (feedMapping.ConfirmDeletes && deleteList.Count > 0)
                {
                    DialogResult res = frmDel.ShowDialog();
                    if (res == DialogResult.OK)
                    {
                        deleteList = frmDel.GetSelection();
                    }
                    else
                    {
                        deleteList.Clear();
                    }
                }

                if (deleteList.Count > 0)
                {
                    int itemCount = frmDel.GetItemCount();

                    //--- we can delete stuff.
                    int iProgress = 0;
                    foreach (frmDeleteItems.DeleteEntry delEntry in deleteList)
                    {
                        try
                        {
                            // The form gives back the Simplenote note, so the record is found by
                            // its Simplenote id together with the feed, tag and folder.
                            Sharpnote.Note matchingEntry = delEntry.Object as Sharpnote.Note;

                            if (m_bAbortSync == true)
                                return false;

                            SyncEntry entry = syncTable.FindByGoogleID(
                                feedMapping.FeedId,
                                matchingEntry.Id,
                                feedMapping.DocumentFolderUri,
                                feedMapping.OutlookFolderId);

                            if (delEntry.Delete == false)
                            {
                                //--- remove
                                if (entry != null)
                                    syncTable.RemoveEntry(entry);

                                continue;
                            }

                            if (OnStatus != null)
                            {
                                OnStatus("Deleting Simplenote note ...", GetNoteTitle(matchingEntry), ++iProgress, itemCount);
                            }

                            if (entry != null)
                            {
                                // Without confirmation the delete always runs, and the record is
                                // removed afterwards whether or not the service call succeeded,
                                // since no result comes back.
                                DeleteNote(matchingEntry, false);
                                syncTable.RemoveEntry(entry);
                            }
                        }
                        catch (Exception ex)
                        {
                            EventLogger.TraceError("Failure while deleting note. ", ex);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Modified is nullable, and reading Value on a note that has no modified time throws, so
        /// every caller needs notes that the service has stamped. The result is in UTC to match the
        /// stored times.
        /// </summary>
        private DateTime GetSimplenoteModifiedDate(Sharpnote.Note noteEntry)
        {
            return noteEntry.Modified.Value.UtcDateTime;
        }

        /// <summary>
        /// Formats both times with the sortable "s" pattern, which keeps whole seconds only. A
        /// stored 10:15:30.2 and a current 10:15:30.9 count as unchanged, while 10:15:30.9 against
        /// 10:15:31.0 counts as changed.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, Sharpnote.Note noteEntry)
        {
            DateTime outlookDate = syncEntry.GOOGLE_LASTUPDATE;

            DateTime dt = GetSimplenoteModifiedDate(noteEntry);

            EventLogger.Trace("IsModified(Simplenote) => LastSync [{0}] CurrentSync [{1}]", outlookDate.ToString("s"), dt.ToString("s"));
            if (outlookDate.ToString("s") != dt.ToString("s"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A missing record or item counts as unchanged. Outlook's local modification time is
        /// turned into UTC before the seconds-level comparison against the stored UTC time.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, Microsoft.Office.Interop.Outlook._NoteItem noteItem)
        {
            if (syncEntry == null || noteItem == null)
            {
                return false;
            }

            DateTime outlookDate = syncEntry.OUTLOOK_LASTUPDATE;
            DateTime dt = noteItem.LastModificationTime.ToUniversalTime();

            EventLogger.Trace("IsModified(Outlook) => LastSync [{0}] CurrentSync [{1}]", outlookDate.ToString("s"), dt.ToString("s"));
            if (dt.ToString("s") == outlookDate.ToString("s"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// The non-short-circuit &amp; still raises OnDelete only when a handler exists and
        /// confirmation was asked for. The handler can clear bValue to cancel, and the return value
        /// tells the caller whether the item was deleted.
        /// </summary>
        private bool DeleteNote(Microsoft.Office.Interop.Outlook._NoteItem noteItem, bool confirmDelete)
        {
            bool bValue = true;

            if (OnDelete != null & confirmDelete)
                OnDelete(noteItem.Subject, "Outlook", ref bValue, System.DateTime.Now);

            if (bValue)
            {
                noteItem.Delete();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Like the Outlook overload, but it passes the note's own modified time to the handler,
        /// not the current time, and it returns nothing, so callers cannot tell a cancel from a
        /// delete.
        /// </summary>
        private void DeleteNote(Sharpnote.Note entry, bool confirmDelete)
        {
            EventLogger.Trace("Simplenote Entry [" + GetNoteTitle(entry) + "] [" + entry.Id + "]");

            bool bValue = true;
            if (OnDelete != null & confirmDelete)
                OnDelete(GetNoteTitle(entry), "Simplenote", ref bValue, GetSimplenoteModifiedDate(entry));

            if (bValue)
            {
                m_context.SimplenoteService.Delete(entry);
            }
        }

        /// <summary>
        /// Scans every item in the folder, so the cost grows with folder size. The first untracked
        /// note whose subject matches the note's title wins.
        /// </summary>
        private Microsoft.Office.Interop.Outlook._NoteItem FindOutlookNote(
            Microsoft.Office.Interop.Outlook.MAPIFolder olFolder,
            Sharpnote.Note noteEntry,
            NotesFeedMapping feedMapping,
            SyncTable syncTable)
        {
            //--- no match byEntry, byProperity is not supported - must implement here
            //---- contact the item, comparing useful criteria to each object?
            EventLogger.Trace("Criteria = Title [" + GetNoteTitle(noteEntry) + "]");

            foreach (Object item in olFolder.Items)
            {
                Microsoft.Office.Interop.Outlook._NoteItem noteItem = item as Microsoft.Office.Interop.Outlook._NoteItem;

                if (noteItem == null)
                {
                    continue;
                }

                // Items with a null subject are skipped. An empty subject still reaches the
                // empty-title match below.
                if (noteItem.Subject == null)
                {
                    continue;
                }

                //--- skip these items since we know about them
                SyncEntry testEntry = syncTable.FindByOutlookGoogleID(
                    noteItem.EntryID,
                    feedMapping.DocumentFolderUri,
                    olFolder.EntryID,
                    feedMapping.FeedId);

                // Items tracked by this mapping are skipped, and so are items whose Outlook id
                // appears in any record, even another feed's. This stops one Outlook note from
                // being claimed twice.
                if (testEntry == null)
                {
                    IList<long> entries = syncTable.FindByEntryID(noteItem.EntryID);
                    if (entries.Count > 0)
                    {
                        continue;
                    }

                    //--- no match for the actual sync entry, just check for the title.
                    if (string.IsNullOrEmpty(noteItem.Subject) == true && string.IsNullOrEmpty(GetNoteTitle(noteEntry)) == true)
                    {
                        return noteItem;
                    }

                    // The comparison ignores case and surrounding spaces, so a subject of "
                    // Groceries " matches a note that starts with "groceries".
                    if (string.IsNullOrEmpty(GetNoteTitle(noteEntry)) == false &&
                        noteItem.Subject.ToLower().Trim() == GetNoteTitle(noteEntry).ToLower().Trim())
                    {
                        return noteItem;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// A collision needs both sides to have changed since the last sync. Callers pass a
        /// non-null record, and a record with an empty id on either side never collides.
        /// </summary>
        public bool IsCollision(Sharpnote.Note entry, Microsoft.Office.Interop.Outlook._NoteItem noteItem, SyncEntry syncEntry)
        {
            bool bCollision = false;
            if (entry == null || noteItem == null)
            {
                return false;
            }

            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
                return false;

            if (IsModified(syncEntry, noteItem) == true)
            {
                if (IsModified(syncEntry, entry) == true)
                {
                    //--- collision detected
                    bCollision = true;
                }
            }

            if (bCollision)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Outlook Item Modified    = " + noteItem.LastModificationTime.ToString("s"));
                EventLogger.Trace("Outlook Item Sync        = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));

                EventLogger.Trace("Simplenote Item Modified = " + GetSimplenoteModifiedDate(entry).ToString("s"));
                EventLogger.Trace("Simplenote Item Sync     = " + syncEntry.GOOGLE_LASTUPDATE.ToString("s"));
                EventLogger.Trace("=================================================================");
            }

            EventLogger.Trace("IsCollision() => {0}", bCollision);

            return bCollision;
        }

        /// <summary>
        /// The comparison is strict and done in UTC, so equal times return false. The trace prints
        /// Outlook's local time next to Simplenote's UTC time.
        /// </summary>
        public bool IsOutlookEntryNewer(Sharpnote.Note entry, Microsoft.Office.Interop.Outlook._NoteItem noteItem)
        {
            EventLogger.Trace(string.Format("Criteria: Simplenote [{0}] Outlook [{1}]",
                GetSimplenoteModifiedDate(entry).ToString("s"),
                noteItem.LastModificationTime.ToString("s")));

            return noteItem.LastModificationTime.ToUniversalTime() > GetSimplenoteModifiedDate(entry);
        }

        /// <summary>
        /// The mirror of IsOutlookEntryNewer: true only when the Simplenote time is strictly later,
        /// so equal times again favour keeping Outlook.
        /// </summary>
        public bool IsSimplenoteNoteNewer(Sharpnote.Note entry, Microsoft.Office.Interop.Outlook._NoteItem noteItem)
        {
            EventLogger.Trace(string.Format("Criteria: Simplenote [{0}] Outlook [{1}]",
            GetSimplenoteModifiedDate(entry).ToString("s"),
            noteItem.LastModificationTime.ToString("s")));

            return noteItem.LastModificationTime.ToUniversalTime() < GetSimplenoteModifiedDate(entry);
        }



        /// <summary>
        /// Creates a sticky-note item when no Outlook note is given. It then sets categories and
        /// the body from the Simplenote note, saves through the Outlook service and returns the
        /// item, so the caller can read its id and time.
        /// </summary>
        private Microsoft.Office.Interop.Outlook._NoteItem UpsertOutlookNote(Sharpnote.Note entry, Microsoft.Office.Interop.Outlook.MAPIFolder folder, Microsoft.Office.Interop.Outlook._NoteItem noteItem, NotesFeedMapping feedMapping, bool newEntry)
        {
            if (noteItem == null)
            {
                noteItem = (Microsoft.Office.Interop.Outlook._NoteItem)folder.Items.Add("IPM.StickyNote");
            }

            //--- this section updates the categories - if possible.
            if ((feedMapping.AssignCategoresToNewItems & newEntry) == true || (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory))
            {
                //--- the categories are set via the filters _or_ the default categories are not set.
                if (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores)
                {
                    //--- in this case we don't add them anywhere when there is no category data
                    if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                    {
                        // Merges without duplicates: existing "Work" with configured Work and Home
                        // gives "Work" and "Home", joined by the current culture's list separator,
                        // which is "," or ";" depending on locale.
                        StringCollection categories = ParseUtil.SplitString(noteItem.Categories);
                        for (int idx = 0; idx < feedMapping.Categories.Length; idx++)
                        {
                            if (!ParseUtil.Contains(categories, feedMapping.Categories[idx]))
                            {
                                categories.Add(feedMapping.Categories[idx]);
                            }
                        }

                        string newCategories = null;

                        foreach (string str in categories)
                        {
                            if (newCategories != null)
                            {
                                newCategories += System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                            }

                            newCategories += str;
                        }

                        noteItem.Categories = newCategories;
                    }
                }
            }

            //--- this section gets categories from the note's tags.
            if (feedMapping.AutoSyncCategoryWithTags)
            {
                StringBuilder categories = new StringBuilder();
                //--- no tags - remove items.
                foreach (string tag in entry.Tags)
                {
                    if (categories.Length > 0)
                    {
                        categories.Append(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                    }

                    categories.Append(tag.Replace("_", " "));
                }

                noteItem.Categories = categories.ToString();
            }

            // The whole Simplenote content becomes the body, first line included, which is also
            // the line that serves as the title.
            noteItem.Body = entry.Content;
            noteItem.Body = noteItem.Body;

            _outlookService.SaveOutlookNote(noteItem, folder);

            return noteItem;
        }

        /// <summary>
        /// Builds or updates the Simplenote note from an Outlook note, then saves it and returns
        /// what the service gave back. A null entry means a new note is created.
        /// </summary>
        private Sharpnote.Note UpsertSimplenoteNote(Sharpnote.Note entry, Microsoft.Office.Interop.Outlook._NoteItem noteItem, NotesFeedMapping feedMapping)
        {
            // A blank or whitespace-only subject stops the item with an exception, which the
            // caller then sends to OnError.
            if (string.IsNullOrWhiteSpace(noteItem.Subject))
            {
                throw new Exception("Problem encountered syncing note. Outlook note missing required subject.");
            }

            if (entry == null)
            {
                entry = new Sharpnote.Note();
            }

            if (entry.Tags == null)
            {
                entry.Tags = new System.Collections.Generic.List<string>();
            }

            // The trimmed body is written back to the Outlook item as well as to the note, so both
            // sides hold the same text.
            noteItem.Body = ParseUtil.TrimNewLinesAndClearNotes(noteItem.Body);
            entry.Content = noteItem.Body;

            // The tag named by the mapping is added once, so the note shows up in the tag-scoped
            // GetNotes call of the pull pass.
            if (!string.IsNullOrEmpty(feedMapping.DocumentFolderUri) &&
                !string.IsNullOrEmpty(feedMapping.DocumentFolderName) &&
                !entry.Tags.Contains(feedMapping.DocumentFolderName))
            {
                entry.Tags.Add(feedMapping.DocumentFolderName);
            }

            // Tag sync rebuilds the list from the categories with spaces turned into underscores,
            // so "to do" becomes "to_do". Because the list is cleared first, the mapping tag added
            // above is dropped unless a category supplies it.
            if (feedMapping.AutoSyncCategoryWithTags)
            {
                entry.Tags.Clear();
                var split = ParseUtil.SplitString(noteItem.Categories);
                foreach (string tag in split)
                {
                    entry.Tags.Add(tag.Replace(" ", "_"));
                }
            }
            return m_context.SimplenoteService.Save(entry);
        }

        /// <summary>
        /// FindNote is limited to the mapping's tag, and a note is returned only when no record of
        /// this feed names its id. When every candidate is already claimed, the result is null, and
        /// the caller creates a new note.
        /// </summary>
        public Sharpnote.Note FindSimplenoteFile(string subject, NotesFeedMapping feedMapping, SyncTable syncTable)
        {
            //-------------------------------------------------------------
            // This method is used to search for the note in Simplenote
            // when it is not yet known to the sync table.
            // Its a protection against sequence of sync problems
            // that can cause a duplicate note.
            //-------------------------------------------------------------
            EventLogger.Trace("Criteria: Subject [" + subject + "]");
            var notes = m_context.SimplenoteService.FindNote(subject, feedMapping.DocumentFolderUri);

            return notes.FirstOrDefault(note => syncTable.FindByGoogleID(feedMapping.FeedId, note.Id) == null);
        }

        /// <summary>
        /// Returns the first line of the content: "Shopping\nmilk" gives "Shopping", and empty
        /// content gives null. Null content throws, because StringReader does not accept null.
        /// </summary>
        public static string GetNoteTitle(Sharpnote.Note note)
        {
            return new System.IO.StringReader(note.Content).ReadLine();
        }
    }
}
