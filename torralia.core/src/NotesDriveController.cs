/*
 * Synchronizes Outlook notes in one folder with plain-text files in one Google Drive folder, one
 * direction per call: UpdateOutlookNotes copies Drive files into notes and UpdateGoogleNotes
 * copies notes into files. Both passes walk the items on one side and pair each with an item on
 * the other side through SyncTable entries. Each entry stores both ids, the Drive ETag and both
 * last-update times, and IsModified and IsCollision use these to decide whether to skip an item,
 * write it, or ask the host through OnCollision. Each entry a pass sees is struck from a working
 * list; entries still left at the end count as deleted on the source side, and their counterparts
 * are offered for deletion through frmDeleteItems. AbortCurrentSync sets a flag that both passes
 * clear on entry and check between items, and progress and errors go out through OnStatus and
 * OnError.
 */
using GoogleLib;
using GoogleLib.Service;
using torralia.core.configuration;
using torralia.core.utility;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Google.Apis.Drive.v2.Data;
using Microsoft.Office.Interop.Outlook;
using _Application = Microsoft.Office.Interop.Outlook._Application;
using Exception = System.Exception;
using System.Globalization;

namespace torralia.core
{
    public class NotesDriveController : IController
    {
        /// <summary>
        /// Set by AbortCurrentSync, cleared at the start of each pass, and checked before each
        /// item, in the error handlers and before the deletion phases. Once it is set, the running
        /// pass returns false or stops deleting.
        /// </summary>
        private bool _abortSync = false;
        private Microsoft.Office.Interop.Outlook._Application _outlook  = null;
        private DocumentService   _documentService = null;
        /// <summary>
        /// Built in the constructor from the Outlook application; it does every folder and note
        /// read, write and delete.
        /// </summary>
        private OutlookService    _outlookService = null;
                                    
        /// <summary>
        /// abortSync arrives as true; a handler must set it to false for the pass to skip the
        /// failed item and go on, otherwise the pass returns false.
        /// </summary>
        public delegate void OnNoteErrorHandler(Exception outlookException, NotesFeedMapping feedMapping, string subject, ref Boolean abortSync); 
        public event OnNoteErrorHandler OnError;

        /// <summary>
        /// index and count are the 1-based position and the total for the current phase; both are 0
        /// for the initial reading messages.
        /// </summary>
        public delegate void OnStatusEventHandler(string status, string subject, long index, long count);
        public event OnStatusEventHandler OnStatus;

        /// <summary>
        /// action arrives as SkipOver. UpdateOutlookNotes treats Cancel and SkipOver as skip,
        /// UpdateGoogleNotes treats KeepOther and SkipOver as skip, and any other value lets the
        /// overwrite go ahead.
        /// </summary>
        public delegate void OnNoteGenericCollisionHandler(_NoteItem item, Google.Apis.Drive.v2.Data.File file, ref ConflictResolve action);
        public event OnNoteGenericCollisionHandler OnCollision;

        public string ActiveSubject
        {
            get { return _activeSubject; }
            set { _activeSubject = value; }
        }
        /// <summary>
        /// Public backing field of ActiveSubject; holds the title or subject of the item being
        /// synced so OnError can name it.
        /// </summary>
        public string _activeSubject = "";

        /// <summary>
        /// Keeps the Outlook application for the controller's lifetime and wraps it in an
        /// OutlookService; the Drive service is used as given for every Drive call.
        /// </summary>
        public NotesDriveController(_Application outlook, DocumentService documentService )
        {
            _outlook          = outlook;
            _outlookService   = new OutlookService(_outlook);
            _documentService  = documentService;
            _abortSync        = false;
        }

        /// <summary>
        /// Only raises the flag; the running pass notices it at its next check, so the item in
        /// progress is finished first.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();

            _abortSync = true;
        }

        
        #region Outlook Synchronization

        /// <summary>
        /// Drive-to-Outlook pass. Returns false when aborted or when OnError leaves abortSync true,
        /// and true otherwise. Throws if the mapped Outlook folder cannot be opened.
        /// </summary>
        public bool UpdateOutlookNotes(SyncTable syncTable, NotesFeedMapping feedMapping)
        {
            EventLogger.Trace("UpdateOutlookNotes()");

            // Unregistered copies never delete. This clears AllowDeletes on the mapping object
            // itself, so the change stays visible to the caller and to later passes that use the
            // same mapping.
            if ( !Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            // Cleared here so an abort requested during an earlier pass does not stop this one.
            _abortSync = false;

            MAPIFolder outlookFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (outlookFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google notes"));
            }

            // Working list of every pairing for this feed. Entries are removed as their Drive file
            // is seen, so whatever remains after the loop belongs to files that no longer appear
            // in the Drive folder.
            var syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            if (OnStatus != null)
            {
                OnStatus.Invoke("Reading Google notes ...", "...", 0, 0);
            }

            // Materialized once so documents.Count gives the total for progress messages.
            var documents = _documentService.GetFiles(feedMapping.DocumentFolderUri).ToList();

            var index = 0;
            var naggCounter = 0;

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Google Note Path   = [{0}]", feedMapping.DocumentFolderUri);
            EventLogger.Trace("Outlook Note Path  = [{0}]", outlookFolder.FolderPath);
            EventLogger.Trace("Sync Entries       = [{0}]", syncEntries.Count);
            EventLogger.Trace("Google Files       = [{0}]", documents.Count);
            EventLogger.Trace("Outlook Notes      = [{0}]", outlookFolder.Items.Count);
            EventLogger.Trace("=================================================================");

            foreach (Google.Apis.Drive.v2.Data.File fileEntry in documents )
            {
                if (_abortSync == true)
                {
                    return false;
                }
                ActiveSubject = fileEntry.Title;

                index += 1;
                // Controller.NaggTime can end the loop early; control then continues after the
                // loop, into the deletion phase.
                if (Controller.NaggTime(ref naggCounter) == true)
                {
                    break;
                }

                if (OnStatus != null)
                {
                    OnStatus.Invoke("Syncing Google notes ...", ActiveSubject, index, documents.Count);
                }

                _NoteItem outlookNote = null;

                var syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, fileEntry.Id);

                EventLogger.Trace("NOTE: [{0}] [{1}] [{2}] [{3}] [{4}] NEW: [{5}]", index, fileEntry.Id, fileEntry.ETag, fileEntry.ModifiedDateDateTimeOffset?.DateTime, fileEntry.Title, syncEntry == null);

                // A new file with no title is skipped: the title is what pairs it with an Outlook
                // note and what the note body starts with.
                if (syncEntry == null && string.IsNullOrEmpty(fileEntry.Title))
                {
                    continue;
                }
                // Unchanged since the last sync (same ETag or same modification second): dropped
                // from the leftovers so it is not treated as deleted.
                if (syncEntry != null && IsModified(syncEntry, fileEntry) == false)
                {
                    syncEntries.Remove(syncEntry);
                    continue;
                }

                outlookNote = null;

                if (syncEntry != null)
                {
                    // A stored Outlook id that can no longer be read is logged and skipped; its
                    // entry is also struck from the leftovers, so no deletion is offered for it in
                    // this pass.
                    try
                    {
                        outlookNote = _outlookService.GetOutlookNote( outlookFolder, syncEntry.OUTLOOK_ENTRYID);

                    }
                    catch (Exception outlookException)
                    {
                        EventLogger.TraceError("Failure reading Outlook entry.", outlookException );
                        syncEntries.Remove(syncEntry);
                        continue;
                    }
                }

                if (outlookNote == null && syncEntry == null)
                {
                    // Only an unpaired Drive file looks for an existing note with the same title,
                    // so a first sync pairs with notes already in Outlook instead of adding
                    // duplicates.
                    outlookNote = FindOutlookNote(outlookFolder, fileEntry, feedMapping, syncTable);
                }

                // Checked only for paired items; a note just matched by title is overwritten
                // without asking.
                if (outlookNote != null && syncEntry != null && IsCollision(fileEntry, outlookNote, syncEntry) == true)
                {
                    // Newest wins: with the Drive file newer the update goes ahead, otherwise the
                    // item is skipped and its pairing kept as it was.
                    if (feedMapping.OverwriteOlderEntries == true)
                    {
                        if (IsGoogleEntryNewer(fileEntry, outlookNote) == true)
                        {
                            // Proceed with the update Google has the newer note
                        }
                        else
                        {
                            syncEntries.Remove(syncEntry);
                            continue;
                        }
                    }
                    else
                    {
                        ConflictResolve action = ConflictResolve.SkipOver;

                        // action starts as SkipOver, so a handler that leaves it alone skips the
                        // item.
                        OnCollision(outlookNote, fileEntry, ref action);

                        // Cancel and SkipOver both leave Outlook untouched. Cancel also stores the
                        // file's modification time as GOOGLE_LASTUPDATE, so on the next pass
                        // IsModified sees the Drive side as unchanged and the collision does not
                        // return. SkipOver stores nothing, so the same collision is raised again
                        // next time.
                        if (action == ConflictResolve.Cancel || action == ConflictResolve.SkipOver )
                        {
                            // Acknowledge that we saw the updated timestamp so as to resolve the collision
                            if ( action == ConflictResolve.Cancel && syncEntry != null )
                            {
                                syncEntry.GOOGLE_LASTUPDATE = fileEntry.ModifiedDateDateTimeOffset.Value.UtcDateTime;

                                syncTable.Set(syncEntry, true);
                            }
                            if (syncEntry != null)
                            {
                                syncEntries.Remove(syncEntry);
                            }
                            continue;
                        }
                        // Otherwise proceed with the update it's fine.
                    }
                }

                try
                {
                    // A new note is made when no match was found, and also when a paired note's
                    // read returned null; in that second case the existing entry is repointed to
                    // the new note below.
                    if (outlookNote == null)
                    {
                        outlookNote = _outlookService.CreateOutlookNote(outlookFolder);
                    }

                    if (syncEntry == null || syncEntry.EXTERNAL_SYNC_TAG != fileEntry.ETag )
                    {
                        WriteOutlookNote( ref outlookNote, fileEntry, feedMapping);
                    }

                    // Saved before the entry is filled in, because the note's EntryID and
                    // LastModificationTime are read from it afterwards.
                    _outlookService.SaveOutlookNote(outlookNote, outlookFolder);

                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    // Every field is refreshed from both sides, so the next pass compares against
                    // the state after this write. OUTLOOK_LASTUPDATE is taken after the save, so
                    // the write itself does not count as an Outlook change in UpdateGoogleNotes.
                    syncEntry.GOOGLE_ENTRYID    = fileEntry.Id;
                    syncEntry.GOOGLE_ENTRYURI   = fileEntry.SelfLink;
                    syncEntry.OUTLOOK_ENTRYID   = outlookNote.EntryID;
                    syncEntry.EXTERNAL_SYNC_TAG = fileEntry.ETag;
                    syncEntry.OUTLOOK_LASTUPDATE= outlookNote.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE     = feedMapping.DocumentFolderUri;
                    syncEntry.GOOGLE_LASTUPDATE = fileEntry.ModifiedDateDateTimeOffset.Value.UtcDateTime;
                    syncEntry.OUTLOOK_FOLDERID  = outlookFolder.EntryID;
                    syncEntry.FEEDID            = feedMapping.FeedId;

                    syncTable.Set(syncEntry, true);

                }
                catch (Exception ex)
                {
                    // An exception while an abort is pending returns at once without asking
                    // OnError.
                    if (_abortSync == true)
                    {
                        return false;
                    }

                    // Defaults to aborting; only a handler that sets abortSync to false lets the
                    // pass move on to the next file.
                    bool abortSync = true;
                    if (OnError != null)
                    {
                        OnError.Invoke(ex, feedMapping, ActiveSubject, ref abortSync);
                    }
                    if (abortSync)
                    {
                        return false;
                    }
                }
                // Also reached after a tolerated error, so a failed item is not treated as
                // deleted.
                if (syncEntry != null)
                {
                    syncEntries.Remove(syncEntry);
                }
            }

            // Remove sync entries that are no longer referenced
            if ( feedMapping.AllowDeletes == true && syncEntries.Count > 0 && _abortSync == false)
            {
                // Leftover entries point at notes whose Drive file is gone. Each note that can
                // still be read is listed in the dialog with its entry attached; an entry whose
                // note is missing or unreadable is just removed from the table.
                var delItems = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Note, outlookFolder.FullFolderPath);

                for (int i = 0; i < syncEntries.Count; i++)
                {
                    var syncEntry = syncEntries[i];
                    
                    EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", i, syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);

                    _NoteItem outlookNote = null;

                    try
                    {
                        if (OnStatus != null)
                        {
                            OnStatus.Invoke("Reading Outlook note ...", null, i + 1, syncEntries.Count);
                        }
                        outlookNote = _outlookService.GetOutlookNote(outlookFolder, syncEntry.OUTLOOK_ENTRYID );
                    }
                    catch (Exception ex)
                    {
                        EventLogger.TraceError("Failure while reading Outlook note. ", ex);
                    }

                    if (outlookNote != null)
                    {
                        delItems.AddSelection(outlookNote.Subject, syncEntry, false);
                    }
                    else if ( syncEntry != null  )
                    {
                        syncTable.RemoveEntry(syncEntry);
                    }

                }

                // Without ConfirmDeletes no dialog is shown, and the selection is used exactly as
                // AddSelection built it.
                var selectedItems = delItems.GetSelection();

                if (feedMapping.ConfirmDeletes == true && selectedItems.Count > 0)
                {
                    // throw up the dialog to ask for which items to delete.
                    var result = delItems.ShowDialog();
                    // Cancelling the dialog clears the selection, so nothing is deleted and the
                    // entries of the listed notes stay in the table for the next pass.
                    if (result == DialogResult.OK)
                    {
                        selectedItems = delItems.GetSelection();
                    }
                    else
                    {
                        selectedItems.Clear();
                    }
                }

                if (selectedItems.Count > 0)
                {
                    // Notes the user chose to keep lose their pairing, so they become unpaired
                    // notes instead of being offered for deletion again.
                    selectedItems.ForEach(x =>
                    {
                        if ( x.Delete == false )
                        {
                            syncTable.RemoveEntry(x.Object as SyncEntry);
                        }
                    });

                    selectedItems = selectedItems.Where(x => x.Delete == true).ToList();

                    int x1 = 0;

                    // Each deletion reads the note again by its stored id, deletes it and then
                    // removes its entry. A failure is logged and the loop moves on, leaving that
                    // entry in the table. An abort stops further deletes, but the method still
                    // returns true.
                    foreach (var selectedNote in selectedItems)
                    {
                        try
                        {
                            var syncEntry = selectedNote.Object as SyncEntry;
                            if ( _abortSync == true)
                            {
                                break;
                            }
                            NoteItem deleteOutlook = _outlookService.GetOutlookNote(outlookFolder, syncEntry.OUTLOOK_ENTRYID);

                            if (OnStatus != null)
                            {
                                OnStatus.Invoke("Deleting Outlook note ...", deleteOutlook.Subject, ++x1, selectedItems.Count);
                            }
                            _outlookService.DeleteOutlookNote(deleteOutlook);
                            syncTable.RemoveEntry(syncEntry);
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
        /// Overwrites the note body with the Drive file's plain-text export and, under some filter
        /// settings, adds the mapping's categories. The note is not saved here; UpdateOutlookNotes
        /// saves it afterwards.
        /// </summary>
        public void WriteOutlookNote(ref _NoteItem noteItem, Google.Apis.Drive.v2.Data.File fileEntry, NotesFeedMapping feedMapping)
        {
            EventLogger.Trace("WriteOutlookNote() [" + noteItem.Subject + "]");

            StringBuilder s = new StringBuilder();

            EventLogger.Trace("WriteOutlookNote() Reading Google Document ... ");
            _documentService.ReadFile(fileEntry, ref s, "text/plain");

            noteItem.Body = ParseUtil.TrimNewLinesAndClearNotes(s.ToString());

            // Prefixes the title as a first line when the text does not already start with it;
            // title "Groceries" and body "milk" become "Groceries\nmilk".
            if (noteItem.Body != null && noteItem.Body.StartsWith(fileEntry.Title) == false )
            {
              noteItem.Body = noteItem.Body.Insert(0, fileEntry.Title + "\n");
            }

            // Covers a body left null by the step above, which skips the prefix in that case; the
            // note then holds only the title.
            if (string.IsNullOrEmpty(noteItem.Body))
            {
                noteItem.Body = fileEntry.Title;
            }

            // Categories are merged only in filter mode (FilterByCategory on, RestrictByCategory
            // off) with AssignCategores set. This lets ContainsFilteredCategory find a filter
            // category on the note when UpdateGoogleNotes runs; there, a paired note without one
            // is excluded and its Drive file queued for deletion.
            if ( feedMapping.RestrictByCategory == false && feedMapping.FilterByCategory == true && feedMapping.AssignCategores == true && feedMapping.Categories != null && feedMapping.Categories.Length > 0)
            {
                // Existing categories are kept, and each mapping category not already present is
                // appended.
                StringCollection existingCategories = ParseUtil.SplitString(noteItem.Categories);

                for (int i = 0; i < feedMapping.Categories.Length; i++)
                {
                    if (ParseUtil.Contains(existingCategories, feedMapping.Categories[i]) == false)
                    {
                        existingCategories.Add(feedMapping.Categories[i]);
                    }
                }

                // Now create the comma seperated string

                string catString = null;

                // Joined with the current culture's list separator: existing "Work" plus mapping
                // categories "Work" and "Home" gives "Work,Home" where that separator is a comma.
                foreach (string category in existingCategories)
                {
                    if (catString != null)
                    {
                        catString += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                    }
                    catString += category;
                }
                noteItem.Categories = catString;
            }
        }

        #endregion

        #region Google Synchronization

        /// <summary>
        /// Outlook-to-Drive pass; it returns and throws under the same conditions as
        /// UpdateOutlookNotes. Deletion candidates come from two sources: paired notes that now
        /// fall outside the category filter, and entries whose note no longer appears in the
        /// folder.
        /// </summary>
        public bool UpdateGoogleNotes(SyncTable syncTable, NotesFeedMapping feedMapping)
        {
            EventLogger.Trace("UpdateGoogleNotes()");

            // Same registration rule as the Outlook pass: the mapping's AllowDeletes is turned off
            // in place.
            if ( !Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            _abortSync = false;

            if (OnStatus != null)
            {
                OnStatus.Invoke("Reading Outlook Notes ...", null, 0, 0);
            }

            MAPIFolder outlookFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (outlookFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google notes"));
            }

            var outlookItems = _outlookService.GetNotes(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

            // Working list of pairings; each entry still here after the loop belongs to a note
            // that no longer appears in the Outlook folder.
            var syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Google Note Path   = [{0}]", feedMapping.DocumentFolderUri);
            EventLogger.Trace("Outlook Note Path  = [{0}]", outlookFolder.FolderPath);
            EventLogger.Trace("Sync Entries       = [{0}]", syncEntries.Count);
            EventLogger.Trace("Outlook Notes      = [{0}]", outlookItems.Count);
            EventLogger.Trace("=================================================================");

            var counter = 0;
            var naggCounter = 0;
            // Drive files to offer for deletion, gathered both during the loop and after it.
            var deleteNotes = new List<Google.Apis.Drive.v2.Data.File>();

            foreach (_NoteItem outlookItem in outlookItems)
            {
                if (_abortSync == true)
                {
                    return false;
                }
                counter += 1;
                // As in the Outlook pass, the nag check leaves the loop, but the rest of the
                // method still runs.
                if (Controller.NaggTime(ref naggCounter) == true)
                {
                    break;
                }
               
                if (OnStatus != null)
                {
                    OnStatus.Invoke("Syncing Outlook note ...", outlookItem != null ? outlookItem.Subject : "", counter, outlookItems.Count);
                }

                ActiveSubject = outlookItem.Subject;

                var syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, outlookItem.EntryID);

                EventLogger.Trace("NOTES: [{0}] [{1}] [{2}] [{3}] NEW: [{4}]", counter, outlookItem.EntryID, outlookItem.LastModificationTime, outlookItem.Subject, syncEntry == null);

                // An Outlook change is judged only by LastModificationTime to the second; no tag
                // is kept for notes.
                if (syncEntry != null && IsModified(syncEntry, outlookItem) == false )
                {
                    syncEntries.Remove(syncEntry);
                    continue;
                }

                // Skipped, but a synced note keeps its pairing, so its Drive file is not offered
                // for deletion.
                if (feedMapping.OnlySyncUncategorizedItems == true && string.IsNullOrEmpty(outlookItem.Categories) == false)
                {
                    if (syncEntry != null)
                    {
                        syncEntries.Remove(syncEntry);
                    }
                    continue;
                }

                // A paired note's Drive file is fetched by its stored id. If that returns null,
                // the note is handled like an unpaired one below, and a matching or new file is
                // used instead.
                Google.Apis.Drive.v2.Data.File file = syncEntry != null ? _documentService.GetFile(syncEntry.GOOGLE_ENTRYID) : null; 
 
                // FilterByCategory keeps only notes that have one of the mapping's categories;
                // RestrictByCategory skips notes that have one. A note excluded either way is
                // skipped. If it was paired with a live file, that file is queued for deletion and
                // the entry is taken off the leftovers so the file is not queued twice.
                if (feedMapping.FilterByCategory == true || feedMapping.RestrictByCategory == true)
                {
                    bool containsFilter = _outlookService.ContainsFilteredCategory(outlookItem.Categories, feedMapping.Categories);

                    if ( containsFilter == false && feedMapping.FilterByCategory == true )
                    {
                        // Check and remove...
                        if ( syncEntry != null && file != null )
                        {
                            deleteNotes.Add(file);
                            syncEntries.Remove(syncEntry);
                        }

                        EventLogger.Trace("Skipping Entry - Excluded based on category filter.");

                        continue;
                    }
                    else if (containsFilter == true && feedMapping.RestrictByCategory == true)
                    {
                        // Check and remove...
                        if (syncEntry != null && file != null)
                        {
                            deleteNotes.Add(file);
                            syncEntries.Remove(syncEntry);
                        }

                        EventLogger.Trace("Skipping Entry - Excluded based on restricted filter.");

                        continue;
                    }
                }
                // If we havent synced this item before make sure that we filter out 

                if (file == null)
                {
                    // An unpaired note looks for a file titled with its subject in the Drive
                    // folder and takes the first one no entry of this feed points at. If there is
                    // none, file stays null and WriteGoogleNote inserts a new file.
                    IEnumerable<Google.Apis.Drive.v2.Data.File> foundFiles = _documentService.FindDocument(outlookItem.Subject, feedMapping.DocumentFolderUri);

                    file = foundFiles.FirstOrDefault( x => syncTable.FindByGoogleID(feedMapping.FeedId, x.Id) == null);

                }

                // Only paired notes are checked; IsCollision returns false when file is null, for
                // example when the paired file could not be fetched.
                if (outlookItem != null && syncEntry != null && IsCollision(file, outlookItem, syncEntry) == true)
                {
                    if (feedMapping.OverwriteOlderEntries == true)
                    {
                        // Newest wins: the update goes ahead when Outlook is newer, otherwise the
                        // item is skipped. IsOutlookEntryNewer is false when the file has no
                        // modification date.
                        if (IsOutlookEntryNewer( file, outlookItem) == true)
                        {
                            // Proceed with updating Google, Outlook has the newer note
                        }
                        else
                        {
                            syncEntries.Remove(syncEntry);
                            continue;
                        }
                    }
                    else
                    {
                        ConflictResolve action = ConflictResolve.SkipOver;

                        OnCollision(outlookItem, file, ref action);

                        // KeepOther and SkipOver leave Drive untouched. KeepOther stores the
                        // note's current time as OUTLOOK_LASTUPDATE, so the note counts as
                        // unchanged on the next pass and the collision is settled; SkipOver stores
                        // nothing, so the collision repeats.
                        if (action == ConflictResolve.KeepOther || action == ConflictResolve.SkipOver )
                        {
                            // Acknowledge that we saw the updated timestamp so as to resolve the collision
                            if (action == ConflictResolve.KeepOther && syncEntry != null)
                            {
                                syncEntry.OUTLOOK_LASTUPDATE = outlookItem.LastModificationTime.ToUniversalTime();
                                syncTable.Set(syncEntry, true);
                            }
                            if ( syncEntry != null)
                            {
                                syncEntries.Remove(syncEntry);
                            }
                            continue;
                        }
                        // Otherwise proceed with the update, it's ok.
                    }
                }

                try
                {
                    // WriteGoogleNote returns the file as Drive reports it after the write, so the
                    // entry below stores the new id, ETag and modification time. Storing them
                    // keeps the next UpdateOutlookNotes from treating this write as a Drive
                    // change.
                    file = WriteGoogleNote(file, outlookItem, feedMapping );

                    if ( syncEntry == null )
                    {
                        syncEntry = new SyncEntry();
                    }

                    syncEntry.GOOGLE_ENTRYID    = file.Id;
                    syncEntry.GOOGLE_ENTRYURI   = file.SelfLink;
                    syncEntry.GOOGLE_SOURCE     = feedMapping.DocumentFolderUri;
                    syncEntry.EXTERNAL_SYNC_TAG = file.ETag;
                    syncEntry.GOOGLE_LASTUPDATE = file.ModifiedDateDateTimeOffset.Value.UtcDateTime;
                    syncEntry.OUTLOOK_ENTRYID   = outlookItem.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE= outlookItem.LastModificationTime.ToUniversalTime();
                    syncEntry.OUTLOOK_FOLDERID  = outlookFolder.EntryID;
                    syncEntry.FEEDID            = feedMapping.FeedId;

                   syncTable.Set(syncEntry, true);

                }
                catch (Exception ex)
                {
                    if (_abortSync == true)
                    {
                        return false;
                    }

                    // Same error rule as the Outlook pass: the pass aborts unless OnError sets
                    // abortSync to false.
                    bool abortSync = true;
                    if (OnError != null)
                    {
                        OnError.Invoke(ex, feedMapping, ActiveSubject, ref abortSync);
                    }
                    if (abortSync)
                    {
                        return false;
                    }
                }

                if (syncEntry != null)
                {
                    syncEntries.Remove(syncEntry);
                }

            }

            // Remove sync entries that are no longer referenced
            if (syncEntries.Any() && _abortSync == false)
            {
                // A leftover entry whose file still exists is queued for deletion only if deletes
                // are allowed; otherwise, or when the file is gone, only the pairing is dropped.
                // This block runs even with AllowDeletes off, so those files are no longer
                // tracked.
                syncEntries.ForEach(x =>
                {

                    Google.Apis.Drive.v2.Data.File file = _documentService.GetFile(x.GOOGLE_ENTRYID);

                    if (file != null && feedMapping.AllowDeletes)
                    {
                        deleteNotes.Add(file);
                    }
                    else
                    {
                        syncTable.RemoveEntry(x);
                    }
                });
            }

            if (deleteNotes.Any() && feedMapping.AllowDeletes && _abortSync == false)
            {
                // The dialog caption shows the account name and the folder name, so the user can
                // see which Drive folder the deletes will hit.
                var delItems = new frmDeleteItems(frmDeleteItems.DeleteType.Google, frmDeleteItems.DeleteItemType.Note, "(" + feedMapping.Username + ") " + feedMapping.DocumentFolderName);

                deleteNotes.ForEach( x => delItems.AddSelection(x.Title, x , false) );

                var selectedItems = delItems.GetSelection();

                if (feedMapping.ConfirmDeletes == true && selectedItems.Count > 0)
                {
                    // throw up the dialog to ask for which items to delete.
                    var result = delItems.ShowDialog();
                    if (result == DialogResult.OK)
                    {
                        selectedItems = delItems.GetSelection();
                    }
                    else
                    {
                        selectedItems.Clear();
                    }
                }

                // deleteNotes is rebuilt to hold only the files marked for deletion, while kept
                // files lose their pairing by Google id. counter is reused to number the deletes
                // in status messages.
                if (selectedItems.Any() == true)
                {
                    deleteNotes.Clear();
                    counter = 0;

                    selectedItems.ForEach(x =>
                    {
                        if ( x.Delete == false )
                        {
                            syncTable.RemoveEntryByGoogleId(feedMapping.FeedId, ((Google.Apis.Drive.v2.Data.File)x.Object).Id);
                        }
                        else
                        {
                            deleteNotes.Add((Google.Apis.Drive.v2.Data.File)x.Object);
                        }
                    });

                    // The entry is looked up by the file's Google id before the delete. A
                    // DeleteFile failure is not caught here and propagates out of the method.
                    foreach (var selectedNote in deleteNotes)
                    {
                        var syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, selectedNote.Id);

                        if (OnStatus != null)
                        {
                            OnStatus.Invoke("Deleting Google document ...", selectedNote.Title, ++counter, selectedItems.Count);
                        }
                        _documentService.DeleteFile(selectedNote);
                        if (syncEntry != null)
                        {
                            syncTable.RemoveEntry(syncEntry);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the note to Drive as plain text through a temporary file and returns the file
        /// object that DocumentService hands back. A file with an Id is updated in place; a null or
        /// id-less file is inserted into the mapping's folder with the note subject as its title.
        /// </summary>
        private Google.Apis.Drive.v2.Data.File WriteGoogleNote(Google.Apis.Drive.v2.Data.File googleNote, _NoteItem noteItem, NotesFeedMapping feedMapping)
        {
            EventLogger.Trace("WriteGoogleNote()");

            if (googleNote == null)
            {
                googleNote = new Google.Apis.Drive.v2.Data.File();
            }
             
            // Path.GetTempFileName creates an empty file on disk; the finally block removes it
            // whether or not the upload succeeds.
            string tempFile = Path.GetTempFileName();

            try
            {
                    // Write content to temporary storage after replacing newlines with \n instead of \r\n 
                    string bodyText = (noteItem.Body != null ? noteItem.Body.Trim() : "");

                    bodyText = bodyText.Replace("\r\n", "\n");
                    bodyText = ParseUtil.TrimNewLinesAndClearNotes(bodyText);

                    using (var oStream = new StreamWriter(tempFile))
                    {
                        oStream.Write(bodyText);
                    }

                    // The Drive title follows the note subject, which is also the value
                    // FindDocument uses to match unpaired notes.
                    googleNote.Title = noteItem.Subject;

                    if (googleNote.Id != null)
                    {
                        googleNote = _documentService.UpdateFile(googleNote, feedMapping.DocumentFolderUri, "text/plain" ,tempFile, true);
                    }
                    else
                    {
                        googleNote = _documentService.InsertFile(googleNote.Title,"", feedMapping.DocumentFolderUri, "text/plain", tempFile, feedMapping.AllowConversion);
                    }

                    EventLogger.Trace("WriteGoogleNote() ETAG = {0}, LastModified = {1}", googleNote.ETag, googleNote.ModifiedDateDateTimeOffset?.DateTime.ToString("s"));
                
                return googleNote;
            }
            finally
            {
                if ( System.IO.File.Exists(tempFile ) )
                {
                    System.IO.File.Delete(tempFile);
                }
            }
        }

        #endregion

        #region Collision Handling

        /// <summary>
        /// Compares both sides in UTC. The lifted comparison against a nullable date is false when
        /// the file has no modification date, and equal times also give false, so Google wins only
        /// when strictly later.
        /// </summary>
        public bool IsGoogleEntryNewer(Google.Apis.Drive.v2.Data.File entry, _NoteItem noteItem)
        {
            EventLogger.Trace(String.Format("IsGoogleEntryNewer() => Google [{0}] [{1}] Outlook [{2}]", entry.ETag, entry.ModifiedDateDateTimeOffset?.DateTime.ToString("s"), noteItem.LastModificationTime.ToString("s")));

            return noteItem.LastModificationTime.ToUniversalTime() < entry.ModifiedDateDateTimeOffset?.UtcDateTime;
        }

        /// <summary>
        /// Returns the first note titled like the file that no entry of this feed and folder
        /// already pairs with, or null, so one note is never claimed by two files.
        /// </summary>
        private _NoteItem FindOutlookNote(MAPIFolder folder, Google.Apis.Drive.v2.Data.File fileEntry, NotesFeedMapping feedMapping, SyncTable syncTable)
        {
            EventLogger.Trace("FindOutlookNote() => [{0}]", fileEntry.Title);

            var outlookItems = _outlookService.FindOutlookNote(folder, fileEntry.Title);

            // Now make sure that the found note is one we havent already synced up 
            return outlookItems.FirstOrDefault( x => syncTable.FindByOutlookGoogleID(x.EntryID, feedMapping.DocumentFolderUri, folder.EntryID, feedMapping.FeedId) == null );
        }

        /// <summary>
        /// A Drive file counts as unchanged when its modification time, or its creation time if it
        /// has none, matches the stored GOOGLE_LASTUPDATE to the second, or when its ETag matches
        /// the stored one. A null entry or file also counts as unchanged.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, Google.Apis.Drive.v2.Data.File file)
        {

            if (syncEntry == null || file == null )
            {
                return false;
            }

            DateTime lastSync   = syncEntry.GOOGLE_LASTUPDATE;

            DateTime current    = file.ModifiedDateDateTimeOffset?.UtcDateTime ?? file.CreatedDateDateTimeOffset.Value.UtcDateTime;

            EventLogger.Trace("IsModified() => LastSync [{0}/{2}] CurrentSync [{1}/{3}]", lastSync.ToString("s"), current.ToString("s"), syncEntry.EXTERNAL_SYNC_TAG, file.ETag); ;

            // The "s" sortable format drops fractions: a stored 10:15:30.000 and a read
            // 10:15:30.742 both format to "…T10:15:30" and count as equal.
            if (current.ToString("s") == lastSync.ToString("s") || syncEntry.EXTERNAL_SYNC_TAG == file.ETag )
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// The Outlook side has no tag, so only the UTC modification time is compared, again to the
        /// whole second; a null entry or note counts as unchanged.
        /// </summary>
        private bool IsModified(SyncEntry syncEntry, _NoteItem noteItem)
        {

            if (syncEntry == null || noteItem == null)
            {
                return false;
            }

            DateTime lastSync = syncEntry.OUTLOOK_LASTUPDATE;

            DateTime current = noteItem.LastModificationTime.ToUniversalTime();

            EventLogger.Trace("IsModified() => LastSync [{0}] CurrentSync [{1}]", lastSync.ToString("s"), current.ToString("s")); ;

            if (current.ToString("s") == lastSync.ToString("s"))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A collision needs both sides modified since the entry was written. A missing file or
        /// note, or an entry with an empty id on either side, is never a collision. syncEntry must
        /// not be null; both callers check that first.
        /// </summary>
        public bool IsCollision(Google.Apis.Drive.v2.Data.File file, _NoteItem noteItem, SyncEntry syncEntry)
        {
            EventLogger.Trace("IsCollision()");

            if (file == null || noteItem == null)
            {
                return false;
            }

            bool isCollision = false;

            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "" )
            {
                return false;
            }

            if (IsModified(syncEntry, noteItem) && IsModified(syncEntry, file))
            {
                isCollision = true;
            }

            if (isCollision == true)
            {
                EventLogger.Trace("Outlook => Sync [{0}] Item [{1}]", syncEntry.OUTLOOK_LASTUPDATE.ToString("s"), noteItem.LastModificationTime.ToUniversalTime().ToString("s"));
                EventLogger.Trace("Google  => Sync [{0}] Item [{1}]", syncEntry.GOOGLE_LASTUPDATE.ToString("s"), file.ModifiedDateDateTimeOffset?.DateTime.ToUniversalTime().ToString("s"));
            }

            EventLogger.Trace("IsCollision() => [{0}]", isCollision == true ? "Yes" : "No");

            return isCollision;
        }

        /// <summary>
        /// Mirror of IsGoogleEntryNewer: true only when the note's UTC time is strictly later than
        /// the file's, and false when the file has no modification date.
        /// </summary>
        public bool IsOutlookEntryNewer(Google.Apis.Drive.v2.Data.File entry, _NoteItem noteItem)
        {
            EventLogger.Trace(String.Format("IsOutlookEntryNewer() => Google [{0}] Outlook [{1}]", entry.ModifiedDateDateTimeOffset?.DateTime.ToString("s"), noteItem.LastModificationTime.ToString("s")));

            return noteItem.LastModificationTime.ToUniversalTime() > entry.ModifiedDateDateTimeOffset?.UtcDateTime;
        }

        #endregion
    }
}
