/*
 * Synchronizes notes between one Outlook notes folder and one PocketInformant notes folder, in
 * either direction, and keeps a SyncTable of links between the two sides. UpdateOutlookNotes
 * copies Informant notes into Outlook, and UpdateInformantNotes copies Outlook notes to Informant.
 * Both walk the source items, skip those whose stored timestamps show no change, find or search
 * for the counterpart, settle collisions through a setting or the OnCollision event, write the
 * target and refresh the link. Each run starts from all sync entry IDs of the feed and crosses off
 * every item it sees; the leftovers are offered for deletion on the target side. The abort flag
 * and ActiveSubject are state shared between the loops, AbortCurrentSync and error reporting.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;

using torralia.core.configuration;
using torralia.core.utility;
using torralia.core.Utility;
using Outlook = Microsoft.Office.Interop.Outlook;
using PocketInformantLib;

namespace torralia.core
{
    /// <summary>
    /// Holds one Outlook service built around the given Outlook application and one PIService
    /// passed in by the caller. The sync methods use both, and they report progress, errors,
    /// deletions and collisions only through the four events.
    /// </summary>
    public class NotesInformantController : IController
    {
        #region private member

        /// <summary>
        /// Cleared at the start of each Update method and set by AbortCurrentSync. Each loop checks
        /// it once per item and returns false when it is set; the deletion phases are skipped while
        /// it is set.
        /// </summary>
        private bool m_bAbortSync;
        /// <summary>
        /// Title or subject of the item being processed, passed to OnError so the handler can name
        /// the failing item.
        /// </summary>
        private string m_activeSubject;
        private OutlookService _outlookService;
        /// <summary>
        /// Shared by every instance method; GetFolders and the finalizer both call SessionEnd on
        /// it.
        /// </summary>
        private PIService _service = null;

        #endregion

        #region events

        /// <summary>
        /// Raised before a deletion only when DeleteNote is asked to confirm; the handler may clear
        /// its ref flag to keep the item.
        /// </summary>
        public event OnDeleteItemHandler OnDelete;
        /// <summary>
        /// Raised for each failing item with an abort flag that starts true, so without a handler
        /// the first error ends the sync with false.
        /// </summary>
        public event OnNoteErrorHandler OnError;
        /// <summary>
        /// Receives a message, a detail text, a position and a total; zeros are passed when no
        /// count is known.
        /// </summary>
        public event OnStatusEventHandler OnStatus;
        /// <summary>
        /// Raised without a null check when a collision is found and OverwriteOlderEntries is off;
        /// the ref result starts as SkipOver.
        /// </summary>
        public event OnNoteGenericCollisionHandler OnCollision;

        #endregion

        public string ActiveSubject
        {
            set { m_activeSubject = value; }
            get { return m_activeSubject; }
        }

        /// <summary>
        /// Only sets the flag. The running sync sees it at the next item or in its error handler,
        /// so the item in progress keeps running until then.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            m_bAbortSync = true;
        }

        /// <summary>
        /// Ends the PIService session when the object is finalized, if a service was given.
        /// </summary>
        ~NotesInformantController()
        {
            if (_service != null)
            {
                _service.SessionEnd();
            }
        }

        /// <summary>
        /// Starts with the abort flag cleared; the PIService is stored as given, so its session is
        /// shared with the caller.
        /// </summary>
        public NotesInformantController(Microsoft.Office.Interop.Outlook._Application outlook, PIService service)
        {
            m_bAbortSync = false;
            _outlookService = new OutlookService(outlook);
            _service = service;
        }

        /// <summary>
        /// Checks a mapping's credentials by building a separate PIService with its own JSON cache
        /// and calling Authenticate(false). Any failure, including one during cache setup, comes
        /// out as a plain Exception whose message wraps the original message; success returns
        /// nothing.
        /// </summary>
        public static void ValidateAccount(Microsoft.Office.Interop.Outlook._Application outlook, UserSettings userSettings,
            NotesFeedMapping feedMapping)
        {
            try
            {
                ObjectCache.JsonObjectCache cache = null;

                try
                {
                    // The cache path is built from the working directory, a fixed subfolder and
                    // the username, so two mappings with the same login share one cache folder.
                    cache = new ObjectCache.JsonObjectCache(System.IO.Path.Combine(Controller.WorkingDir, "Cache\\PocketInformant", feedMapping.Username), ObjectCache.JsonObjectCache.CacheMode.JsonCache, "cache");
                    PocketInformantLib.PISessionContext context = new PocketInformantLib.PISessionContext();
                    context.Credentials = new System.Net.NetworkCredential(feedMapping.Username, feedMapping.Password);
                    context.Cache = cache;
                    // This local service shadows the _service field, so the controller's own
                    // service is not touched.
                    PIService _service = new PIService(context);
                    _service.Proxy = Controller.Proxy;
                    _service.Authenticate(false);
                }
                finally
                {
                    // Disposed whether or not authentication succeeded.
                    if (cache != null)
                    {
                        cache.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message of the original exception is carried into the new one.
                throw new Exception("Operation failed (" + ex.Message + ")");
            }
        }

        /// <summary>
        /// Refreshes the service cache, then reads the folder list. The session is ended in
        /// finally, whether or not the read succeeds.
        /// </summary>
        public List<PocketInformantLib.PIFolder> GetFolders()
        {
            try
            {
                _service.RefreshCache(false, false, false);
                return _service.getFolders(true);
            }
            finally
            {
                _service.SessionEnd();
            }
        }

        /// <summary>
        /// Copies notes from the Informant folder into the Outlook folder. Returns false when
        /// aborted or when OnError does not override an item error, and true otherwise. Throws
        /// before any work when the mapping has no Outlook folder ID or the folder cannot be
        /// opened.
        /// </summary>
        public bool UpdateOutlookNotes(SyncTable syncTable, NotesFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();
            // Unregistered installs never delete. The flag is cleared on the caller's mapping
            // object itself, so it stays false afterwards.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (String.IsNullOrEmpty(feedMapping.OutlookFolderId))
            {
                throw new Exception("No Outlook notes folder selected for mapping.");
            }

            m_bAbortSync = false;
            Outlook.MAPIFolder outlookNotesFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (outlookNotesFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Informant notes"));
            }

            // Every sync entry ID of this feed starts as an orphan. Each Informant note that is
            // matched crosses its entry off, so what remains after the loop are links whose
            // Informant note did not appear.
            IList<long> orphans = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Informant Notes List = " + feedMapping.DocumentFolderName);
            EventLogger.Trace("Outlook Folder       = " + outlookNotesFolder.FolderPath);
            EventLogger.Trace("Sync Entries         = " + orphans.Count.ToString());
            EventLogger.Trace("=================================================================");

            if (OnStatus != null)
                OnStatus("Reading Informant notes ...", "...", 0, 0);

            List<PocketInformantLib.PINote> notes = null;
            try
            {
                // All notes of the mapped Informant folder are read at once. A read failure is
                // logged and rethrown to the caller instead of being passed to OnError.
                notes = this._service.GetNotes(feedMapping.DocumentFolderUri);
            }
            catch (Exception ex)
            {
                EventLogger.Trace("Error reading Informant notes. " + ex.Message);
                throw;
            }

            Outlook._NoteItem olItem = null;

            int index = 0;
            int debugTotal = 0;
            // Each note is handled inside its own try, so one failure goes to OnError instead of
            // ending the loop outright.
            foreach (PocketInformantLib.PINote piNoteEntry in notes)
            {
                if (m_bAbortSync)
                {
                    return false;
                }

                SyncEntry syncEntry = null;
                try
                {

                    // Set before any work so that OnError gets the title even when the failure
                    // happens early.
                    ActiveSubject = piNoteEntry.title;

                    index++;
                    // When Controller.NaggTime reports true, the note loop ends early with break
                    // instead of returning.
                    if (Controller.NaggTime(ref debugTotal))
                    {
                        break;
                    }

                    if (OnStatus != null)
                        OnStatus("Syncing Informant note ...", ActiveSubject, index, notes.Count);

                    olItem = null;
                    EventLogger.Trace("Reading sync entry ...");
                    // Looks up the link by Informant uid within this feed, Informant folder and
                    // Outlook folder.
                    syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, piNoteEntry.uid,
                        feedMapping.DocumentFolderUri, feedMapping.OutlookFolderId);

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Note EntryId   : " + piNoteEntry.uid);
                    EventLogger.Trace("Note Name      : " + ActiveSubject);
                    EventLogger.Trace("=================================================================");

                    // The Informant note is unchanged because its lastUpdated equals the stored
                    // value. Nothing is written, and the link is kept out of the orphans.
                    if (syncEntry != null && !IsModified(syncEntry, piNoteEntry))
                    {
                        orphans.Remove(syncEntry.ID);
                        continue;
                    }

                    olItem = null;
                    if (syncEntry != null)
                    {
                        // A failure while reading the linked Outlook note skips this note but
                        // still crosses the link off, so its Outlook note is not offered for
                        // deletion.
                        try
                        {
                            olItem = _outlookService.GetOutlookNote(outlookNotesFolder, syncEntry.OUTLOOK_ENTRYID);
                        }
                        catch (Exception ex)
                        {
                            EventLogger.TraceError("Failure reading Outlook note.", ex);
                            if (syncEntry != null)
                            {
                                orphans.Remove(syncEntry.ID);
                            }
                            continue;
                        }
                    }

                    // When there is no link, or the linked Outlook note was not returned, the code
                    // falls back to a title search that accepts only Outlook notes not yet linked
                    // in this mapping.
                    if (olItem == null)
                    {
                        if (OnStatus != null)
                            OnStatus("Searching Outlook note ...", null, index, notes.Count);
                        olItem = FindOutlookNote(outlookNotesFolder, piNoteEntry, feedMapping, syncTable);
                    }

                    // handle a change collision
                    if (olItem != null && syncEntry != null && IsCollision(piNoteEntry, olItem, syncEntry))
                    {
                        // A collision means both sides changed since the stored timestamps. With
                        // OverwriteOlderEntries, the Informant note overwrites only when it is
                        // strictly newer; an equal or older one leaves Outlook as it is and keeps
                        // the link.
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            if (!IsInformantNoteNoteNewer(piNoteEntry, olItem))
                            {
                                orphans.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                        else
                        {
                            // KeepThis and SkipOver both leave the Outlook note untouched.
                            // KeepThis also stores the Informant lastUpdated, so the next run sees
                            // that side as unchanged; SkipOver leaves the collision to be raised
                            // again. Any other result falls through and overwrites the Outlook
                            // note.
                            ConflictResolve resolve = ConflictResolve.SkipOver;
                            OnCollision(olItem, piNoteEntry, ref resolve);

                            if (resolve == ConflictResolve.KeepThis || resolve == ConflictResolve.SkipOver)
                            {
                                if (resolve == ConflictResolve.KeepThis && syncEntry != null)
                                {
                                    syncEntry.GOOGLE_LASTUPDATE = piNoteEntry.lastUpdated;
                                    syncTable.Set(syncEntry, true);
                                }
                                if (syncEntry != null)
                                {
                                    orphans.Remove(syncEntry.ID);
                                }
                                continue;
                            }
                        }
                    }

                    if (OnStatus != null)
                        OnStatus("Saving Outlook note ...", null, index, notes.Count);

                    // newEntry is true only when no Outlook note was found, which lets
                    // UpsertOutlookNote apply new-item categories.
                    bool newEntry = olItem == null;
                    olItem = UpsertOutlookNote(piNoteEntry, outlookNotesFolder, olItem, feedMapping, newEntry);

                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }
                    // Both Informant ID fields get the uid, which is the value the other direction
                    // passes to GetNote. The Outlook time is read after the save, so the next
                    // IsModified check sees the saved note as unchanged.
                    syncEntry.GOOGLE_ENTRYID = piNoteEntry.uid;
                    syncEntry.GOOGLE_ENTRYURI = piNoteEntry.uid;
                    syncEntry.OUTLOOK_ENTRYID = olItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = olItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.DocumentFolderUri;
                    syncEntry.GOOGLE_LASTUPDATE = piNoteEntry.lastUpdated;
                    syncEntry.OUTLOOK_FOLDERID = outlookNotesFolder.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;
                    syncEntry.OUTLOOK_LASTUPDATE = olItem.LastModificationTime.ToUniversalTime();
                    syncTable.Set(syncEntry, true);

                    orphans.Remove(syncEntry.ID);
                }
                catch (Exception ex)
                {
                    // An exception raised while the abort flag is set ends the run at once without
                    // asking OnError.
                    if (m_bAbortSync)
                    {
                        return false;
                    }

                    // Starts true, so with no OnError handler, or one that leaves the flag alone,
                    // the first failing note ends the run with false.
                    bool bAbort = true;
                    if (OnError != null)
                        OnError(ex, feedMapping, ActiveSubject, ref bAbort);
                    if (bAbort)
                        return false;
                }

                // Also reached after a handled error, so a note that failed but had a link is not
                // treated as an orphan.
                if (syncEntry != null)
                {
                    orphans.Remove(syncEntry.ID);
                }
            }

            // Deletion phase, which runs only when deletes are allowed, some links were not
            // crossed off and no abort was requested. Each leftover link is resolved to its
            // Outlook note and listed; a link whose Outlook note cannot be read is dropped from
            // the table.
            if (feedMapping.AllowDeletes && orphans.Count > 0 && !m_bAbortSync)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + orphans.Count.ToString() + "] Outlook note(s)");
                EventLogger.Trace("=================================================================");
                // Collects the candidate notes under the Outlook folder path, using the Outlook
                // variant of DeleteType.
                frmDeleteItems f1 = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook,
                    frmDeleteItems.DeleteItemType.Note, outlookNotesFolder.FullFolderPath);

                for (int index2 = 0; index2 < orphans.Count && orphans.Count > 0; ++index2)
                {
                    SyncEntry syncEntry = syncTable.GetEntry(orphans[index2], feedMapping.FeedId);
                    olItem = null;
                    try
                    {
                        if (OnStatus != null)
                            OnStatus("Reading Outlook note ...", null, index2 + 1, orphans.Count);

                        // A read failure is only logged. olItem stays null, and the link is then
                        // dropped as if the note were gone.
                        olItem = _outlookService.GetOutlookNote(outlookNotesFolder, syncEntry.OUTLOOK_ENTRYID);
                    }
                    catch (Exception ex)
                    {
                        EventLogger.TraceError("Failure while reading Outlook note. ", ex);
                    }
                    if (olItem != null)
                    {
                        // The third argument comes from Controller.IsDuplicate for this link.
                        f1.AddSelection(olItem.Subject, olItem, Controller.IsDuplicate(syncTable, syncEntry));
                    }
                    else if (syncEntry != null)
                    {
                        syncTable.RemoveEntry(syncEntry);
                    }
                }
                // Without ConfirmDeletes, the initial selection is used directly. With it, the
                // dialog is shown only when something is selected, and any result other than OK
                // clears the selection, so nothing is deleted or unlinked.
                List<frmDeleteItems.DeleteEntry> selection = f1.GetSelection();
                if (feedMapping.ConfirmDeletes && selection.Count > 0)
                {
                    System.Windows.Forms.DialogResult dlgResult = f1.ShowDialog();
                    if (dlgResult == System.Windows.Forms.DialogResult.OK)
                        selection = f1.GetSelection();
                    else
                        selection.Clear();
                }

                if (selection.Count > 0)
                {
                    // totalCount is the number of listed items and serves only as the progress
                    // total.
                    int totalCount = f1.GetItemCount();
                    int deletedCount = 0;
                    SyncEntry syncEntry;
                    foreach (frmDeleteItems.DeleteEntry obj in selection)
                    {
                        try
                        {
                            olItem = obj.Object as Microsoft.Office.Interop.Outlook._NoteItem;
                            // The abort check sits inside the try, so returning here leaves the
                            // remaining selected items untouched.
                            if (m_bAbortSync)
                            {
                                return false;
                            }
                            // Looks up the link again from the Outlook EntryID, because the
                            // selection holds only the note objects.
                            syncEntry = syncTable.FindByOutlookGoogleID(olItem.EntryID,
                                feedMapping.DocumentFolderUri, outlookNotesFolder.EntryID, feedMapping.FeedId);
                            // The note is deleted only when its link is found, without raising
                            // OnDelete, and the link is removed only when the delete went through.
                            if (obj.Delete)
                            {
                                if (OnStatus != null)
                                    OnStatus("Deleting Outlook note ...", olItem.Subject, ++deletedCount, totalCount);
                                if (syncEntry != null && DeleteNote(olItem, false))
                                {
                                    syncTable.RemoveEntry(syncEntry);
                                }
                            }
                            else
                            {
                                // For a note that was not selected, the Outlook note is kept but
                                // its link is removed, so later runs treat it as an unlinked note.
                                if (syncEntry != null)
                                {
                                    syncTable.RemoveEntry(syncEntry);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed deletion is logged, and the remaining selected items are
                            // still processed.
                            EventLogger.TraceError("Failure while deleting note. ", ex);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Copies Outlook notes into the Informant folder. Edits and inserts are collected during
        /// the item loop and sent afterwards in batches of 25; links for new notes are written only
        /// after Insert returns their uids. Returns false on abort or on an item error that OnError
        /// does not override, and true otherwise; throws when the Outlook folder is unset or
        /// missing.
        /// </summary>
        public bool UpdateInformantNotes(SyncTable syncTable, NotesFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (String.IsNullOrEmpty(feedMapping.OutlookFolderId))
            {
                throw new Exception("No Outlook note folder selected for mapping.");
            }

            m_bAbortSync = false;
            Outlook.MAPIFolder olFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (olFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Informant notes"));
            }

            // Uses the same orphan scheme as the other direction: the leftovers after the loop are
            // links whose Outlook note was not matched.
            IList<long> orphans = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            Outlook.Items olItems = olFolder.Items;
            int iCount = 0;

            if (OnStatus != null)
                OnStatus("Searching Outlook Notes ...", null, 0, 0);

            olItems = olFolder.Items;
            // iCount includes every item in the folder, not only notes, and serves as the progress
            // total.
            iCount = olItems.Count;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Informant Note List  = " + feedMapping.DocumentFolderName);
            EventLogger.Trace("Outlook Folder       = " + olFolder.FolderPath);
            EventLogger.Trace("Sync Entries         = " + orphans.Count.ToString());
            EventLogger.Trace("=================================================================");

            Outlook._NoteItem olNote = null;

            int index = 0;
            int debugTotal = 0;
            // These counters feed only the summary trace at the end.
            int modifiedCount = 0;
            int reviewedCount = 0;
            int deletedCount = 0;
            int addedCount = 0;
            // New notes and edited notes are held apart so that all edits are sent before any
            // inserts.
            List<PocketInformantLib.PINote> addList = new List<PocketInformantLib.PINote>();
            List<PocketInformantLib.PINote> updateList = new List<PocketInformantLib.PINote>();

            // Each item is handled inside its own try, so one failure goes to OnError instead of
            // ending the loop outright.
            foreach (object item in olItems)
            {
                if (m_bAbortSync)
                {
                    return false;
                }

                PocketInformantLib.PINote entry = null;
                SyncEntry syncEntry = null;

                // Counted before the type check, so items that are not notes are included in the
                // Items Read total.
                index++; reviewedCount++;

                try
                {
                    // A true result from Controller.NaggTime ends the item loop early with break.
                    if (Controller.NaggTime(ref debugTotal))
                    {
                        break;
                    }

                    // Items that are not notes are skipped without touching the sync table.
                    olNote = item as Outlook._NoteItem;
                    if (olNote == null)
                    {
                        EventLogger.Trace("Folder contains an unsupported object type");
                        continue;
                    }

                    if (OnStatus != null)
                        OnStatus("Reading Outlook note ...", olNote != null ? olNote.Subject : "", index, iCount);

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Note EntryId   : " + olNote.Subject);
                    EventLogger.Trace("Note EntryID   : " + olNote.EntryID);
                    EventLogger.Trace("=================================================================");

                    ActiveSubject = olNote.Subject;
                    // Finds the link from the Outlook EntryID within this Informant folder,
                    // Outlook folder and feed.
                    syncEntry = syncTable.FindByOutlookGoogleID(olNote.EntryID,
                        feedMapping.DocumentFolderUri, olFolder.EntryID, feedMapping.FeedId);
                    // The Outlook note is unchanged when compared at one-second precision, so it
                    // is skipped and its link is crossed off.
                    if (syncEntry != null && !IsModified(syncEntry, olNote))
                    {
                        orphans.Remove(syncEntry.ID);
                        continue;
                    }

                    // With OnlySyncUncategorizedItems set, any note that has a category is
                    // skipped.
                    if (feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(olNote.Categories))
                    {
                        continue;
                    }

                    // FilterByCategory keeps only notes with a matching category, and
                    // RestrictByCategory excludes notes that have one. When deletes are allowed,
                    // an excluded note that was linked has its Informant note deleted through
                    // DeleteNote with confirmation, so OnDelete can veto it. Its link is dropped
                    // either way.
                    if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
                    {
                        bool bFilterMatch = _outlookService.ContainsFilteredCategory(olNote.Categories, feedMapping.Categories);
                        if (!bFilterMatch && feedMapping.FilterByCategory)
                        {
                            continue;
                        }
                        if (bFilterMatch && feedMapping.RestrictByCategory)
                        {
                            if (syncEntry != null)
                            {
                                if (feedMapping.AllowDeletes)
                                {
                                    if (syncEntry != null && syncEntry.GOOGLE_ENTRYID.Length > 0)
                                    {
                                        if (OnStatus != null)
                                            OnStatus("Reading Informant note ...", null, index, iCount);
                                        entry = _service.GetNote(syncEntry.GOOGLE_ENTRYURI);
                                    }
                                    if (entry != null)
                                    {
                                        if (OnStatus != null)
                                            OnStatus("Removing Informant note ...", null, index, iCount);
                                        DeleteNote(entry, true);
                                        deletedCount++;
                                    }
                                }
                                syncTable.RemoveEntry(syncEntry);
                                orphans.Remove(syncEntry.ID);
                            }
                            EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                            continue;
                        }
                    }

                    // For a linked note, the Informant counterpart is fetched by the stored uid.
                    if (syncEntry != null)
                    {
                        entry = _service.GetNote(syncEntry.GOOGLE_ENTRYURI);
                    }

                    // When there is no link, or the Informant note was not returned, notes with no
                    // subject are skipped. Others are matched by subject to the first Informant
                    // note found in the folder, whether or not that note is already linked.
                    if (entry == null)
                    {
                        if (olNote.Subject == null)
                        {
                            continue;
                        }

                        if (OnStatus != null)
                            OnStatus("Searching Informant notes ...", null, index, iCount);
                        entry = FindInformantNote(olNote.Subject, feedMapping, syncTable);
                    }

                    // handle a change collision
                    
                    if (olNote != null && syncEntry != null && IsCollision(entry, olNote, syncEntry))
                    {
                        // With OverwriteOlderEntries, the Outlook note is written only when it is
                        // strictly newer than the Informant note; otherwise the link is kept and
                        // the note is skipped.
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            if (!IsOutlookEntryNewer(entry, olNote))
                            {
                                orphans.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                        else 
                        {
                            // KeepOther and SkipOver both leave the Informant note as it is.
                            // KeepOther also stores the current Outlook time, so the next run sees
                            // Outlook as unchanged. Any other result falls through to the upsert.
                            ConflictResolve resolve = ConflictResolve.SkipOver;
                            OnCollision(olNote, entry, ref resolve);

                            if (resolve == ConflictResolve.KeepOther || resolve == ConflictResolve.SkipOver)
                            {
                                if (resolve == ConflictResolve.KeepOther && syncEntry != null)
                                {
                                    syncEntry.OUTLOOK_LASTUPDATE = olNote.LastModificationTime.ToUniversalTime();
                                    syncTable.Set(syncEntry, true);
                                }
                                if (syncEntry != null)
                                {
                                    orphans.Remove(syncEntry.ID);
                                }
                                continue;
                            }
                        }
                    }

                    // A found note without a uid is also treated as new and goes to the insert
                    // batch.
                    bool newEntry = entry == null || entry.uid == null;

                    // The Outlook EntryID stored in refid is how the insert results are matched
                    // back to their Outlook notes.
                    entry = UpsertInformantNote(entry, olNote, feedMapping, olFolder);
                    entry.refid = olNote.EntryID;

                    // Put new entries on hold and insert them in batches after edits

                    if (newEntry)
                    {
                        addList.Add(entry);
                    }
                    else
                    {
                        updateList.Add(entry);
                    }

                    // Links for edited notes are written now with the local lastUpdated, and the
                    // batch update later refreshes both timestamps from the service's results. New
                    // notes have no uid yet, so their links wait for the insert.
                    if (!newEntry)
                    {
                        if (syncEntry == null)
                        {
                            syncEntry = new SyncEntry();
                        }
                        syncEntry.GOOGLE_ENTRYID = entry.uid;
                        syncEntry.GOOGLE_ENTRYURI = entry.uid;
                        syncEntry.OUTLOOK_ENTRYID = olNote.EntryID;
                        syncEntry.GOOGLE_SOURCE = feedMapping.DocumentFolderUri;
                        syncEntry.GOOGLE_LASTUPDATE = entry.lastUpdated;
                        syncEntry.OUTLOOK_FOLDERID = olFolder.EntryID;
                        syncEntry.FEEDID = feedMapping.FeedId;
                        syncTable.Set(syncEntry, true);
                    }
                }
                catch (Exception ex)
                {
                    if (m_bAbortSync)
                    {
                        return false;
                    }

                    // This follows the same error rule as the other direction: unless a handler
                    // clears the flag, the first failing item ends the run with false.
                    bool bAbort = true;
                    if (OnError != null)
                        OnError(ex, feedMapping, ActiveSubject, ref bAbort);
                    if (bAbort)
                        return false;
                }


                // Items that reach this point, including failed ones that were allowed to
                // continue, keep their link out of the orphans.
                if (syncEntry != null)
                {
                    orphans.Remove(syncEntry.ID);
                }
            }


            // Edits, inserts and deletes are sent to the service in slices of this size.
            int iBatchCount = 25;
            if (updateList != null && updateList.Count > 0)  // edits
            {
                if (OnStatus != null)
                    OnStatus("Updating Informant notes ...", null, 0, 0);

                // The loop runs Count/25 + 1 passes. For 60 edits that is 3 passes with 25, 25 and
                // 10 notes; for exactly 50, the third pass computes zero and breaks.
                for (int iLoop = 0; iLoop < ((updateList.Count / iBatchCount) + 1); iLoop++)
                {
                    int iRecordCount = updateList.Count - (iLoop * iBatchCount);
                    iRecordCount = iRecordCount < iBatchCount ? iRecordCount : iBatchCount;

                    if (iRecordCount == 0) break;

                    PocketInformantLib.PINote[] infoArray = new PocketInformantLib.PINote[iRecordCount];

                    updateList.CopyTo((iLoop * iBatchCount), infoArray, 0, iRecordCount);
                    // Each returned note is matched back through its uid. The Outlook note is
                    // reread so that the stored Outlook time matches its current state, and the
                    // link is crossed off.
                    List<PocketInformantLib.PINote> rslts = _service.Update(infoArray);

                    foreach (PocketInformantLib.PINote infoNote in rslts)
                    {
                        modifiedCount++;


                        SyncEntry sync = syncTable.FindByGoogleID(feedMapping.FeedId, infoNote.uid,
                            feedMapping.DocumentFolderUri, olFolder.EntryID);
                        olNote = _outlookService.GetOutlookNote(olFolder, sync.OUTLOOK_ENTRYID);
                        if (olNote != null)
                        {
                            sync.GOOGLE_ENTRYID = infoNote.uid;
                            sync.GOOGLE_ENTRYURI = infoNote.uid;
                            sync.GOOGLE_SOURCE = feedMapping.DocumentFolderUri;
                            sync.GOOGLE_LASTUPDATE = infoNote.lastUpdated;
                            sync.OUTLOOK_LASTUPDATE = olNote.LastModificationTime.ToUniversalTime();
                            syncTable.Set(sync, true);
                            orphans.Remove(sync.ID);
                        }

                        olNote = null;
                    }

                }

            }

            if (addList != null && addList.Count > 0) // additions
            {
                if (OnStatus != null)
                    OnStatus("Inserting Informant notes ...", null, 0, 0);

                // Uses the same slicing as the edits: for 30 new notes, the passes send 25 and
                // then 5.
                for (int iLoop = 0; iLoop < ((addList.Count / iBatchCount) + 1); iLoop++)
                {
                    int iRecordCount = addList.Count - (iLoop * iBatchCount);
                    iRecordCount = iRecordCount < iBatchCount ? iRecordCount : iBatchCount;

                    if (iRecordCount == 0) break;

                    PocketInformantLib.PINote[] infoArray = new PocketInformantLib.PINote[iRecordCount];

                    addList.CopyTo((iLoop * iBatchCount), infoArray, 0, iRecordCount);
                    // Links for inserted notes are created only here, from the uids the service
                    // returns. The refid of each returned note is used to find its Outlook note,
                    // and a returned note whose Outlook note cannot be read gets no link.
                    List<PocketInformantLib.PINote> rslts = _service.Insert(infoArray);

                    foreach (PocketInformantLib.PINote infoNote in rslts)
                    {
                        addedCount++;

                        olNote = _outlookService.GetOutlookNote(olFolder, infoNote.refid);
                        if (olNote != null)
                        {
                            SyncEntry syncEntry = new SyncEntry();
                            syncEntry.GOOGLE_ENTRYID = infoNote.uid;
                            syncEntry.GOOGLE_ENTRYURI = infoNote.uid;
                            syncEntry.OUTLOOK_ENTRYID = olNote.EntryID;
                            syncEntry.OUTLOOK_LASTUPDATE = olNote.LastModificationTime.ToUniversalTime();
                            syncEntry.GOOGLE_SOURCE = feedMapping.DocumentFolderUri;
                            syncEntry.GOOGLE_LASTUPDATE = infoNote.lastUpdated;
                            syncEntry.OUTLOOK_FOLDERID = olFolder.EntryID;
                            syncEntry.FEEDID = feedMapping.FeedId;
                            syncTable.Set(syncEntry, true);
                            orphans.Remove(syncEntry.ID);
                        }

                        olNote = null;
                    }
                }
            }

            // Informant deletion phase. Each leftover link is resolved to its Informant note and
            // listed, and links whose Informant note is not returned are dropped. Selection and
            // confirmation follow the same rules as in the Outlook direction.
            if (feedMapping.AllowDeletes && orphans.Count > 0 && !m_bAbortSync)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Deleting [" + orphans.Count.ToString() + "] Informant Notes(s)");
                EventLogger.Trace("=================================================================");
                frmDeleteItems f1 = new frmDeleteItems(frmDeleteItems.DeleteType.PocketInformant, frmDeleteItems.DeleteItemType.Note, "(" + feedMapping.Username + ") " + feedMapping.DocumentFolderName);

                List<string> deleteList = new List<string>();
                for (int index2 = 0; index2 < orphans.Count && orphans.Count > 0; ++index2)
                {
                    PocketInformantLib.PINote note = null;

                    SyncEntry syncEntry = syncTable.GetEntry(orphans[index2], feedMapping.FeedId);
                    if (OnStatus != null)
                        OnStatus("Reading Informant note ...", null, index2 + 1, orphans.Count);

                    if (syncEntry != null)
                    {
                        note = _service.GetNote(syncEntry.GOOGLE_ENTRYURI);
                    }

                    if (note != null)
                    {
                        f1.AddSelection(note.title, note, Controller.IsDuplicate(syncTable, syncEntry));
                    }
                    else if (syncEntry != null)
                    {
                        syncTable.RemoveEntry(syncEntry);
                    }
                }
                List<frmDeleteItems.DeleteEntry> selection = f1.GetSelection();
                if (feedMapping.ConfirmDeletes && selection.Count > 0)
                {
                    System.Windows.Forms.DialogResult dlgResult = f1.ShowDialog();
                    if (dlgResult == System.Windows.Forms.DialogResult.OK)
                        selection = f1.GetSelection();
                    else
                        selection.Clear();
                }

                // Selected notes are queued by uid; unselected ones keep their Informant note but
                // lose their link.
                foreach (frmDeleteItems.DeleteEntry entry2 in selection)
                {
                    // The cast holds because only Informant notes were added to this selection.
                    string strUid = ((PocketInformantLib.PINote)entry2.Object).uid;
                    if (entry2.Delete)
                    {
                        deleteList.Add(strUid);
                    }
                    else
                    {
                        SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, strUid,
                            feedMapping.DocumentFolderUri, feedMapping.OutlookFolderId);
                        if (syncEntry != null)
                        {
                            syncTable.RemoveEntry(syncEntry);
                        }
                    }
                }

                if (deleteList.Count > 0)
                {
                    if (OnStatus != null)
                        OnStatus("Deleting Informant notes ...", "...", 0L, 0L);

                    // Deletes go out in slices of 25, each as stub notes that carry only a uid;
                    // for 30 queued uids the slices hold 25 and 5.
                    for (int iLoop = 0; iLoop < ((deleteList.Count / iBatchCount) + 1); iLoop++)
                    {
                        int iRecordCount = deleteList.Count - (iLoop * iBatchCount);
                        iRecordCount = iRecordCount < iBatchCount ? iRecordCount : iBatchCount;

                        string[] uidList = new string[iRecordCount];
                        deleteList.CopyTo((iLoop * iBatchCount), uidList, 0, iRecordCount);

                        List<PocketInformantLib.PINote> deleteListNotes = new List<PocketInformantLib.PINote>();
                        foreach (string uid in uidList)
                        {
                            deleteListNotes.Add(new PocketInformantLib.PINote() { uid = uid });
                        }

                        // Only notes returned by Delete have their links removed and are counted
                        // as deleted.
                        List<PINote> notes = _service.Delete(deleteListNotes.ToArray());
                        foreach (PocketInformantLib.PINote infoNote in notes)
                        {
                            SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId,
                                infoNote.uid, feedMapping.DocumentFolderUri, feedMapping.OutlookFolderId);
                            if (syncEntry != null)
                            {
                                deletedCount++;
                                syncTable.RemoveEntry(syncEntry);
                            }
                        }

                    }
                }
            }

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Items Read    = " + reviewedCount.ToString());
            EventLogger.Trace("Items Deleted = " + deletedCount.ToString());
            EventLogger.Trace("Items Added   = " + addedCount.ToString());
            EventLogger.Trace("Items Updated = " + modifiedCount.ToString());
            EventLogger.Trace("=================================================================");

            return true;
        }


        #region helper methods ...

        /// <summary>
        /// An Informant note counts as changed when its lastUpdated differs in any way from the
        /// stored value; no rounding is applied, unlike in the Outlook check.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, PocketInformantLib.PINote piNoteEntry)
        {
            return syncEntry.GOOGLE_LASTUPDATE != piNoteEntry.lastUpdated;
        }

        /// <summary>
        /// Compares the Outlook modification time with the stored time as sortable strings, so
        /// differences below one second are ignored. The stored value is matched against both the
        /// UTC form and the local form, and a match on either counts as unchanged. A null link or
        /// note counts as unchanged.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, Microsoft.Office.Interop.Outlook._NoteItem noteItem)
        {
            if (syncEntry == null || noteItem == null)
            {
                return false;
            }

            if (noteItem.LastModificationTime.ToUniversalTime().ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
            {
                return false;
            }
            if (noteItem.LastModificationTime.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes the Outlook note unless OnDelete clears the flag; the event is raised only when
        /// confirmation is asked and a handler exists. Returns whether the note was deleted, and
        /// passes the current time as the event's time argument.
        /// </summary>
        private bool DeleteNote(Microsoft.Office.Interop.Outlook._NoteItem noteItem, bool confirmDelete)
        {
            bool delete = true;
            if (OnDelete != null & confirmDelete)
            {
                OnDelete(noteItem.Subject, "Outlook", ref delete, DateTime.Now);
            }
            if (delete)
            {
                noteItem.Delete();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The Informant counterpart of the Outlook delete. The event gets the note's lastUpdated,
        /// and the delete goes straight to the service with no result returned to the caller.
        /// </summary>
        private void DeleteNote(PocketInformantLib.PINote piNoteEntry, bool confirmDelete)
        {
            EventLogger.Trace("PocketInformant Entry [" + piNoteEntry.title + "] [" + piNoteEntry.uid + "]");

            bool delete = true;
            if (OnDelete != null & confirmDelete)
            {
                OnDelete(piNoteEntry.title, "PocketInformant", ref delete, piNoteEntry.lastUpdated);
            }
            if (delete)
            {
                _service.Delete(piNoteEntry);
            }
        }

        /// <summary>
        /// Searches the folder by the Informant title and returns the first note that has no link
        /// yet in this mapping, so a note that is already linked is not picked again. Returns null
        /// when no note qualifies.
        /// </summary>
        private Microsoft.Office.Interop.Outlook._NoteItem FindOutlookNote(Microsoft.Office.Interop.Outlook.MAPIFolder olFolder, PocketInformantLib.PINote piNoteEntry,
            NotesFeedMapping feedMapping, SyncTable syncTable)
        {
            EventLogger.Trace("FindOutlookNote() => [{0}]", new object[1]
            {
        piNoteEntry.title
            });
            List<Outlook._NoteItem> appointments = _outlookService.FindOutlookNote(olFolder, piNoteEntry.title);

            return appointments.FirstOrDefault(x => syncTable.FindByOutlookGoogleID(
                x.EntryID,
                feedMapping.DocumentFolderUri,
                olFolder.EntryID,
                feedMapping.FeedId) == null);
        }

        /// <summary>
        /// A collision means both sides changed since the stored timestamps. A missing note on
        /// either side, or an empty stored ID on either side, returns false. The link is read
        /// without a null check, and both callers test it before calling.
        /// </summary>
        public bool IsCollision(PocketInformantLib.PINote entry, Microsoft.Office.Interop.Outlook._NoteItem noteItem, SyncEntry syncEntry)
        {
            bool bCollision = false;

            if ((null == entry || null == noteItem))
            {
                return false;
            }

            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
            {
                return false;
            }

            DateTimeFormatInfo dtInfo = new CultureInfo("en-US", false).DateTimeFormat;

            if (IsModified(syncEntry, noteItem) && IsModified(syncEntry, entry))
            {
                bCollision = true;
            }

            if (bCollision)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Outlook Item Modified    = " + noteItem.LastModificationTime.ToString("s"));
                EventLogger.Trace("Outlook Item Sync        = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));
                EventLogger.Trace("PocketInformant Item Modified = " + entry.lastUpdated.ToString("s"));
                EventLogger.Trace("PocketInformant Item Sync     = " + syncEntry.GOOGLE_LASTUPDATE.ToString("s"));
                EventLogger.Trace("=================================================================");
            }


            EventLogger.Trace("Results = " + bCollision.ToString());

            return bCollision;
        }

        /// <summary>
        /// Converts the Outlook local time to UTC and compares it with lastUpdated as is, so
        /// lastUpdated is taken as UTC; equal times make neither side newer.
        /// </summary>
        public bool IsOutlookEntryNewer(PocketInformantLib.PINote entry, Outlook._NoteItem noteItem)
        {
            EventLogger.Trace(string.Format("Criteria: PocketInformant [{0}] Outlook [{1}]", entry.lastUpdated.ToString("s"), noteItem.LastModificationTime.ToString("s")));
            return noteItem.LastModificationTime.ToUniversalTime() > entry.lastUpdated;
        }

        /// <summary>
        /// Mirrors IsOutlookEntryNewer with the comparison reversed. With equal times both return
        /// false, so the overwrite toward Outlook is skipped.
        /// </summary>
        public bool IsInformantNoteNoteNewer(PocketInformantLib.PINote entry, Outlook._NoteItem noteItem)
        {
            EventLogger.Trace(string.Format("Criteria: PocketInformant [{0}] Outlook [{1}]", entry.lastUpdated.ToString("s"), noteItem.LastModificationTime.ToString("s")));
            return noteItem.LastModificationTime.ToUniversalTime() < entry.lastUpdated;
        }

        /// <summary>
        /// Writes one Informant note into a new or existing Outlook note: categories first, then
        /// the body, then a save through the Outlook service. Returns the saved note so the caller
        /// can read its EntryID and modification time.
        /// </summary>
        private Outlook._NoteItem UpsertOutlookNote(PocketInformantLib.PINote entry, Outlook.MAPIFolder folder, Outlook._NoteItem noteItem,
            NotesFeedMapping feedMapping, bool newEntry)
        {

            if (noteItem == null)
            {
                // A new item is created in the target folder with the sticky-note message class.
                noteItem = folder.Items.Add("IPM.StickyNote") as Outlook._NoteItem;
            }


            // Reads as (AssignCategoresToNewItems and newEntry) or (FilterByCategory and not
            // RestrictByCategory), since & and && bind tighter than ||. The inner test then needs
            // AssignCategoresToNewItems or AssignCategores, so a mapping with only
            // FilterByCategory set adds nothing here.
            if (feedMapping.AssignCategoresToNewItems & newEntry || feedMapping.FilterByCategory &&
                                                                    !feedMapping.RestrictByCategory)
            {
                if (feedMapping.AssignCategoresToNewItems == true || feedMapping.AssignCategores == true)
                {
                    if (feedMapping.Categories != null && feedMapping.Categories.Length > 0)
                    {
                        // Mapping categories are merged into the note's existing ones, skipping
                        // any already present, and rejoined with the current culture's list
                        // separator. For existing categories A and mapping categories A and B, the
                        // result is A and B joined by that separator.
                        StringCollection categories = ParseUtil.SplitString(noteItem.Categories);

                        for (int index = 0; index < feedMapping.Categories.Length; ++index)
                        {
                            if (!ParseUtil.Contains(categories, feedMapping.Categories[index]))
                            {
                                categories.Add(feedMapping.Categories[index]);
                            }
                        }
                        string cats = null;
                        foreach (string cat in categories)
                        {
                            if (cats != null)
                            {
                                cats += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                            }
                            cats += cat;
                        }
                        noteItem.Categories = cats;
                    }

                }
            }

            // These two calls change nothing unless a custom category mapping is active for folder
            // or tag; otherwise they return the categories as given.
            noteItem.Categories = CategoryCustomFilter(noteItem.Categories, feedMapping,
                NotesFeedMapping.MappedField.Folder, entry.folder);

            noteItem.Categories = CategoryCustomFilter(noteItem.Categories, feedMapping,
                NotesFeedMapping.MappedField.Tag, _service.getTags(entry.tags));

            // Auto-sync by folder replaces all categories with the title of the note's folder, or
            // with nothing when the note has no folder.
            if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == NotesFeedMapping.MappedField.Folder)
            {
                if (!string.IsNullOrEmpty(entry.folder))
                {
                    noteItem.Categories = _service.getFolder(entry.folder).title;
                }
                else
                {
                    noteItem.Categories = "";
                }
            }

            // Auto-sync by tag replaces all categories with the titles of the note's tags, in
            // order; tags the service does not return are left out.
            if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == NotesFeedMapping.MappedField.Tag)
            {
                StringBuilder sbTags = new StringBuilder();
                if (entry.tags != null)
                {
                    foreach (string strTag in entry.tags)
                    {
                        if (sbTags.Length > 0)
                        {
                            sbTags.Append(CultureInfo.CurrentCulture.TextInfo.ListSeparator);
                        }
                        PITag tag = _service.getTag(strTag);
                        if (tag != null)
                        {
                            sbTags.Append(tag.title);
                        }
                    }
                }
                noteItem.Categories = sbTags.ToString();
            }

            // A null note body is stored back on the entry as empty text before conversion.
            entry.note = entry.note ?? string.Empty;

            string sBody = new HtmlToText().ConvertHtml(entry.note);
            noteItem.Body = sBody;
            // Outlook derives a note's subject from the first line of its body, so the Informant
            // title is put first unless the body already starts with it.
            if (noteItem.Body != null && !noteItem.Body.StartsWith(entry.title))
            {
                noteItem.Body = noteItem.Body.Insert(0, entry.title + "\n");
            }

            // Fallback for a body that reads back empty: the title alone is used.
            if (String.IsNullOrEmpty(noteItem.Body))
            {
                noteItem.Body = entry.title;
            }

            noteItem.Body = ParseUtil.TrimNewLinesAndClearNotes(noteItem.Body);

            // Saving happens last so that the categories and body set above are stored together.
            _outlookService.SaveOutlookNote(noteItem, folder);

            return noteItem;
        }

        /// <summary>
        /// Builds or updates the Informant note from an Outlook note: the title from the subject,
        /// an HTML body from the lines of the Outlook body, then folder and tags by the mapping's
        /// category rules. Later steps override earlier ones, so a custom folder mapping replaces
        /// the folder set from DocumentFolderUri.
        /// </summary>
        private PocketInformantLib.PINote UpsertInformantNote(PocketInformantLib.PINote entry, Microsoft.Office.Interop.Outlook._NoteItem noteItem,
            NotesFeedMapping feedMapping, Microsoft.Office.Interop.Outlook.MAPIFolder mapiFolder)
        {
            // Throws for a blank subject; the sync loop passes this to OnError like any other item
            // failure.
            if (string.IsNullOrWhiteSpace(noteItem.Subject))
            {
                throw new Exception("Problem encountered syncing note. Outlook note missing required subject.");
            }

            if (entry == null)
            {
                entry = new PocketInformantLib.PINote();
            }

            // The trimmed text is assigned back to the Outlook item itself before it is split into
            // lines.
            noteItem.Body = ParseUtil.TrimNewLinesAndClearNotes(noteItem.Body);

            entry.title = noteItem.Subject;
            entry.note = "";

            // Each line becomes a div of its HTML-encoded text without its carriage return, and a
            // line that was only a carriage return becomes an empty line. Example: "a\r\n\r\nb"
            // gives three divs, the middle one a break.
            foreach (string body in noteItem.Body.Split('\n'))
            {
                if (body == "\r")
                {
                    entry.note += "<div><br/></div>";
                }
                else
                {
                    entry.note += "<div>" + System.Net.WebUtility.HtmlEncode(body.TrimEnd('\r')) + "</div>";
                }
            }

            // The note goes into the mapped folder only when both its URI and its name are set;
            // otherwise any folder already on the entry stays.
            if (!string.IsNullOrEmpty(feedMapping.DocumentFolderUri) && !string.IsNullOrEmpty(feedMapping.DocumentFolderName))
            {
                entry.folder = feedMapping.DocumentFolderUri;
            }

            // With auto-sync by folder, the first Outlook category names the Informant folder,
            // which is created if missing. A note with no category gets no folder, which overrides
            // the mapped one.
            if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == NotesFeedMapping.MappedField.Folder)
            {
                StringCollection categories = ParseUtil.SplitString(noteItem.Categories);
                PIFolder folder = null;

                if (categories.Count > 0)
                {
                    folder = _service.getFolderByName(categories[0]);
                    if (folder == null)
                    {
                        folder = _service.createFolder(categories[0]);
                    }
                }
                entry.folder = folder != null ? folder.uid : null;
            }

            // Guarantees a non-null tag array for the service when no tag rule applies.
            if (entry.tags == null)
            {
                entry.tags = new string[] { };
            }

            // Every category becomes a tag, looked up by name and created with the Outlook
            // category colour if missing. An existing tag whose colour differs is updated only
            // when AllowTagColorUpdates is set, and the tag array keeps the category order.
            if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == NotesFeedMapping.MappedField.Tag)
            {
                StringCollection categories = ParseUtil.SplitString(noteItem.Categories);

                {
                    entry.tags = new string[categories.Count];
                    for (int index = 0; index < categories.Count; ++index)
                    {
                        PITag tag = _service.getTagByName(categories[index]);

                        string strCategoryColor = _outlookService.GetCategoryColor(categories[index], mapiFolder);

                        if (tag == null)
                        {
                            EventLogger.Trace("Creating Informant Tag [" + categories[index] + "] Color [" + strCategoryColor + "]");
                            tag = _service.createTag(categories[index], strCategoryColor);
                        }

                        if (tag.color != strCategoryColor && feedMapping.AllowTagColorUpdates)
                        {
                            tag.color = strCategoryColor;
                            EventLogger.Trace("Updating Informant Tag [" + tag.title + "] Color [" + tag.color + "]");
                            _service.Upsert(tag);
                        }

                        entry.tags[index] = tag.uid;
                    }
                }
            }

            // In a custom folder mapping, ParseUtil.SplitString is given the mapped match
            // character, and the first part names the folder, which is created if missing. The
            // folder is cleared first, so when no part is found the note ends up with no folder.
            if (HasCustomCategoryMappingFor(feedMapping, NotesFeedMapping.MappedField.Folder))
            {
                entry.folder = null;

                StringCollection categories = ParseUtil.SplitString(
                    noteItem.Categories,
                    GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, NotesFeedMapping.MappedField.Folder));

                if (categories.Count > 0 && !string.IsNullOrEmpty(categories[0]))
                {
                    PIFolder folder = _service.getFolderByName(categories[0].Trim());
                    if (folder == null)
                    {
                        EventLogger.Trace("Creating Informant Folder [" + categories[0].Trim() + "]");
                        folder = _service.createFolder(categories[0].Trim());
                    }
                    entry.folder = folder.uid;
                }
            }

            // A custom tag mapping works the same way for tags: it trims each part and builds the
            // tag list from them, and the earlier tag array is discarded.
            if (HasCustomCategoryMappingFor(feedMapping, NotesFeedMapping.MappedField.Tag))
            {
                entry.tags = null;
                StringCollection categories = ParseUtil.SplitString(
                    noteItem.Categories, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, NotesFeedMapping.MappedField.Tag));

                List<string> tagList = new List<string>();
                foreach (string category in categories)
                {
                    PITag tag = _service.getTagByName(category.Trim());

                    string cTagColor = _outlookService.GetCategoryColor(category.Trim(), mapiFolder);

                    if (tag == null)
                    {
                        EventLogger.Trace("Creating Informant Tag [" + category.Trim() + "] Color [" + cTagColor + "]");
                        tag = _service.createTag(category.Trim(), cTagColor);
                    }

                    if (tag.color != cTagColor && feedMapping.AllowTagColorUpdates)
                    {
                        tag.color = cTagColor;
                        EventLogger.Trace("Updating Informant Tag [" + tag.title + "] Color [" + tag.color + "]");
                        _service.Upsert(tag);
                    }

                    tagList.Add(tag.uid);
                }
                entry.tags = tagList.ToArray();
            }

            return entry;
        }

        /// <summary>
        /// Returns the match character of the first custom map entry for the field, whether enabled
        /// or not, or null when there is none.
        /// </summary>
        private string GetCustomCategoryMatchChar(NotesFeedMapping.CategoryCustomMap[] mapList, NotesFeedMapping.MappedField fieldType)
        {
            foreach (NotesFeedMapping.CategoryCustomMap map in mapList)
            {
                if (map.fieldType == fieldType)
                {
                    return map.matchChar;
                }
            }
            return null;
        }

        /// <summary>
        /// A custom mapping counts only when none of the four standard category options is on and
        /// an enabled map entry exists for the field, so custom rules and auto-sync never run
        /// together.
        /// </summary>
        private bool HasCustomCategoryMappingFor(NotesFeedMapping feedMapping, NotesFeedMapping.MappedField fieldType)
        {
            if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory || feedMapping.AssignCategoresToNewItems || feedMapping.AutoSyncCategoryWith)
            {
                return false;
            }

            foreach (NotesFeedMapping.CategoryCustomMap map in feedMapping.AutoSyncCategoryCustomMap)
            {
                if (map.enabled && map.fieldType == fieldType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first note the service finds for the subject in the mapped folder, or null
        /// when the result is null or empty.
        /// </summary>
        public PocketInformantLib.PINote FindInformantNote(string subject,
            NotesFeedMapping feedMapping, SyncTable syncTable)
        {
            EventLogger.Trace("Criteria: Subject [" + subject + "]");

            List<PocketInformantLib.PINote> existingEntries = _service.FindNotes(subject, feedMapping.DocumentFolderUri);
            if (existingEntries != null && existingEntries.Count > 0)
            {
                return existingEntries[0];
            }
            return null;

        }

        /// <summary>
        /// For a field with an active custom mapping, drops every category that starts with the
        /// field's match character, appends the source values split on commas together with that
        /// character, and rejoins them with the first character of the first system separator. For
        /// folders, the folder uid is first turned into its title; an unknown folder yields an
        /// empty value, so old prefixed categories are removed and nothing is added.
        /// </summary>
        private string CategoryCustomFilter(string categories, NotesFeedMapping feedMapping, NotesFeedMapping.MappedField fieldType, string sourceValue)
        {
            if (HasCustomCategoryMappingFor(feedMapping, fieldType))
            {
                if (fieldType == NotesFeedMapping.MappedField.Folder)
                {
                    PIFolder pIFolder = _service.getFolder(sourceValue);
                    sourceValue = (pIFolder != null ? pIFolder.title : "");
                }

                var categoryResults = ParseUtil.SplitString(categories);
                categoryResults = ParseUtil.RemoveItemsThatStartWith(categoryResults,
                    GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, fieldType));

                if (!string.IsNullOrEmpty(sourceValue))
                {
                    categoryResults = ParseUtil.AppendItems(categoryResults, sourceValue.Split(',')
                        , GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, fieldType));
                }

                return ParseUtil.Tokenize(categoryResults,
                    ParseUtil.GetSystemSeparatorList()[0][0]);

            }
            return categories;
        }

        #endregion  

    }
}
