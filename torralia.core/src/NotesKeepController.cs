using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using torralia.core.configuration;
using GoogleLib;
using GoogleLib.Models.Keep;
using GoogleLib.Service;
using torralia.core.utility;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	public class NotesKeepController : IController
	{
		/// <summary>
		/// Set by AbortCurrentSync, which may run while a sync is in progress, and reset at the
		/// start of each Update method. The loops check it per item and stop early.
		/// </summary>
		private bool _abortSync;
		private Outlook._Application _outlook;
		private KeepService _keepService;
		private OutlookService _outlookService;
		private string _activeSubject;

		public event OnNoteErrorHandler OnError;
		public event OnStatusEventHandler OnStatus;
		public event OnNoteGenericCollisionHandler OnCollision;

		public string ActiveSubject
		{
			set
			{
				_activeSubject = value;
			}
			get
			{
				return _activeSubject;
			}
		}

		public NotesKeepController(Outlook._Application outlook, KeepService keepService)
		{
			_outlook = outlook;
			_outlookService = new OutlookService(_outlook);
			_keepService = keepService;
			_abortSync = false;
		}

		public static void ValidateAccount(Outlook._Application outlook, UserSettings userSettings, NotesFeedMapping feedMapping)
		{
			using (KeepService service = KeepService.CreateInstance(Controller.WorkingDir, feedMapping.Username, "torraLia", false))
			{
				service.Credentials = new System.Net.NetworkCredential(feedMapping.Username, feedMapping.Password);
				service.Unauthorize();
				service.Initialize();
			}
		}

		public void AbortCurrentSync()
		{
			EventLogger.TraceEntry();
			_abortSync = true;
		}

		public bool UpdateGoogleNotes(SyncTable syncTable, NotesFeedMapping feedMapping)
		{
			EventLogger.Trace("UpdateGoogleNotes()");

			// For an unregistered copy, deletions are turned off for this run by changing the
			// mapping object itself. Every later delete check reads this flag.
			if (!Controller.IsRegistered())
			{
				feedMapping.AllowDeletes = false;
			}

			_abortSync = false;

			if (OnStatus != null)
			{
				OnStatus("Reading Outlook Notes ...", null, 0, 0);
			}

			Outlook.MAPIFolder outlookNotesFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
			if (outlookNotesFolder == null)
			{
				throw new System.Exception(
					string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. " +
								  "Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google notes"));
			}

			List<Outlook._NoteItem> outlookNotes = _outlookService.GetNotes(
				feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

			SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

			EventLogger.Trace("=================================================================");
			EventLogger.Trace("Google Keep Path   = [{0}]", feedMapping.DocumentFolderUri);
			EventLogger.Trace("Outlook Note Path  = [{0}]", outlookNotesFolder.FolderPath);
			EventLogger.Trace("Sync Entries       = [{0}]", syncEntries.Count);
			EventLogger.Trace("Outlook Notes      = [{0}]", outlookNotes.Count);
			EventLogger.Trace("=================================================================");

			int i = 0;
			int naggDialogCounter = 0;

			List<GKNote> deleteNotes = new List<GKNote>();
			List<SyncEntry> updateEntries = new List<SyncEntry>();

			// ---------------------------------------------
			// Search for new or updated notes in Outlook
			// Loop through all notes in Outlook and see if the corresponding note in Google exists.
			foreach (Outlook._NoteItem noteItem in outlookNotes)
			{
				if (_abortSync)
				{
					return false;
				}

				i++;

				if (Controller.NaggTime(ref naggDialogCounter))
				{
					break;
				}

				if (OnStatus != null)
				{
					OnStatus("Syncing Outlook note ...", noteItem?.Subject ?? "", i, outlookNotes.Count);
				}

				ActiveSubject = noteItem.Subject;

				// ---------------------------------------------
				// Check Sync database to see if a sync entry exists for the current Outlook Entry ID. If so, then we can
				// process changes against local and remote. If not, then check Google for a note with the same summary. If
				// one exists, then we need to see if we need to abort the write as it would be a collision.  If we fail to 
				// find a matching note summary, we will create a new note entry in Google.

				SyncEntry syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, noteItem.EntryID);

				EventLogger.Trace("NOTES: [{0}] [{1}] [{2}] [{3}] NEW: [{4}]",
					i,
					noteItem.EntryID,
					noteItem.LastModificationTime,
					noteItem.Subject,
					syncEntry == null);

				// If we do have an entry in both Outlook and Google from a previous sync, but the contents are unchanged, then 
				// there is no need to process it.

				if (syncEntry != null && !IsModified(syncEntry, noteItem))
				{
						// Every entry still in syncEntries after this loop has no matching Outlook
						// note. The deletion pass relies on that, so each path that keeps a note
						// must remove its entry.
						syncEntries.Remove(syncEntry);
						continue;
				}

				// This skips the note without removing its sync entry. A previously synced note
				// that has since gained a category is therefore left among the entries considered
				// for deletion later.
				if(feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(noteItem.Categories))
				{
					// Skip categorized items when set to sync uncategorized items only.
					// We evaluate each time the entry is present in Outlook in case
					// it's moved to a new category at some point.
					continue;
				}

				GKNote gkNote = syncEntry != null ? _keepService.GetNote(syncEntry.GOOGLE_ENTRYID) : null;

				// ---------------------------------------------
				// Test for filtered categories. If this item contains a category that we are filtering, skip processing this item.

				if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
				{
					bool match = _outlookService.ContainsFilteredCategory(noteItem.Categories, feedMapping.Categories);

					// FilterByCategory keeps only notes that match a listed category, and
					// RestrictByCategory drops notes that do match. A note excluded this way that
					// was synced before has its Keep copy queued for deletion.
					if (!match && feedMapping.FilterByCategory)
					{
						if (syncEntry != null)
						{
							deleteNotes.Add(gkNote);
						}

						EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
						continue;
					}

					if (match && feedMapping.RestrictByCategory)
					{
						if (syncEntry != null)
						{
							deleteNotes.Add(gkNote);
						}

						EventLogger.Trace("Skipping Entry - Excluded based on restricted filter.");
						continue;
					}
				}

				// There is a chance that the Outlook item might have been removed from the Sync database,
				// however this application has already created the duplicate item, so we'll retrieve it by
				// the summary to retain relationship.

				if (gkNote == null)
				{
					// Find all notes with a matching titles.
					IEnumerable<GKNote> matches = _keepService.FindNote(noteItem.Subject, null);

					// Select the first note that we don't already have in our existing sync table.
					gkNote = matches.FirstOrDefault(x => syncTable.FindByGoogleID(feedMapping.FeedId, x.id) == null);
				}

				// ---------------------------------------------
				// Resolve collisions.

				if (noteItem != null && syncEntry != null && IsCollision(gkNote, noteItem, syncEntry))
				{
					ConflictResolve resolve;

					if (feedMapping.OverwriteOlderEntries)
					{
						if (IsOutlookEntryNewer(gkNote, noteItem))
						{
							// When overwriting older entries, the newer Outlook note is written
							// without asking the user. If Keep is newer or equal, the Outlook side
							// is left for the reverse pass.
							goto ReSync;
						}
						else
						{
							syncEntries.Remove(syncEntry);
							continue;
						}
					}
					else
					{
						resolve = ConflictResolve.SkipOver;
						OnCollision(noteItem, gkNote, ref resolve);
					}

					if (resolve == ConflictResolve.KeepOther || resolve == ConflictResolve.SkipOver)
					{
						if (resolve == ConflictResolve.KeepOther && syncEntry != null)
						{
							// Update sync date so we don't get further collisions.

							syncEntry.OUTLOOK_LASTUPDATE = noteItem.LastModificationTime.ToUniversalTime();
							syncTable.Set(syncEntry, true);
						}

						if (syncEntry != null)
						{
							syncEntries.Remove(syncEntry);
						}

						continue;
					}
				}

				// ---------------------------------------------
				// Write and update items.

				ReSync:

				try
				{
					// The write is only queued in the Keep service here. It is sent by the single
					// Sync call after the loop.
					gkNote = WriteGoogleNote(gkNote, noteItem, feedMapping);
					

					if (syncEntry == null)
					{
						syncEntry = new SyncEntry();
					}

					syncEntry.GOOGLE_ENTRYID = gkNote.id;
					syncEntry.GOOGLE_ENTRYURI = gkNote.id;
					syncEntry.GOOGLE_SOURCE = feedMapping.DocumentFolderUri;
					syncEntry.EXTERNAL_SYNC_TAG = gkNote.id;
					// This time is provisional. After Sync, it is replaced with the timestamp Keep
					// reports for the stored note.
					syncEntry.GOOGLE_LASTUPDATE = gkNote.timestamps != null ? gkNote.timestamps.updated.Value.ToUniversalTime() : DateTime.MinValue;
					syncEntry.OUTLOOK_ENTRYID = noteItem.EntryID;
					syncEntry.OUTLOOK_LASTUPDATE = noteItem.LastModificationTime.ToUniversalTime();
					syncEntry.OUTLOOK_FOLDERID = outlookNotesFolder.EntryID;
					syncEntry.FEEDID = feedMapping.FeedId;
					updateEntries.Add(syncEntry);
				}
				catch (System.Exception exc)
				{
					if (_abortSync)
					{
						return false;
					}
					else
					{
						bool cancelSync = true;
						if (OnError != null)
						{
							OnError(exc, feedMapping, ActiveSubject, ref cancelSync);
						}
						if (cancelSync)
						{
							// Abort this feed.
							return false;
						}
					}
				}

				if (syncEntry != null)
				{
					syncEntries.Remove(syncEntry);
				}
			}

			// Final Updates:
			if (OnStatus != null)
			{
				OnStatus("Syncing Changes ...", null, -1, -1);
			}

			// Sync runs once for all queued writes, and only when something was written.
			if (updateEntries.Any())
			{
				_keepService.Sync();
			}

			// Sync entries are saved only after Sync succeeds, and each takes the server's updated
			// timestamp.
			foreach (SyncEntry syncEntry in updateEntries)
			{
				GKNote gkNote = _keepService.GetNote(syncEntry.GOOGLE_ENTRYID);

				syncEntry.GOOGLE_LASTUPDATE = gkNote.timestamps.updated.Value;

				syncTable.Set(syncEntry, true);
			}

			// ---------------------------------------------
			// Traverse the remaining syncEntries which no longer exists in Outlook, and collect the Google notes for deletion.

			if (syncEntries.Any() && !_abortSync)
			{
				// Each leftover entry lost its Outlook note. If the Keep note still exists and
				// deletes are allowed, that note becomes a deletion candidate. Otherwise only the
				// link is dropped.
				syncEntries.ForEach(x =>
				{
					GKNote note = _keepService.GetNote(x.GOOGLE_ENTRYID);
					if (note != null && feedMapping.AllowDeletes)
					{
						deleteNotes.Add(note);
					}
					else
					{
						syncTable.RemoveEntry(x);
					}
				});
			}

			// ---------------------------------------------
			// Allow the user to confirm deletions.

			if (deleteNotes.Any() && feedMapping.AllowDeletes && !_abortSync)
			{
				frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Google, frmDeleteItems.DeleteItemType.Note, "(" + feedMapping.Username + ") " + feedMapping.DocumentFolderName);

				deleteNotes.ForEach(x => frmDelItems.AddSelection(x.title, x, false));

				List<frmDeleteItems.DeleteEntry> selections = frmDelItems.GetSelection();

				// Without confirmation, every candidate is used exactly as it was added to the
				// form.
				if (feedMapping.ConfirmDeletes && selections.Count > 0)
				{
					DialogResult result = frmDelItems.ShowDialog();

					if (result == DialogResult.OK)
					{
						selections = frmDelItems.GetSelection();
					}
					else
					{
						selections.Clear();
					}
				}

				//
				// Google does not remove entries right away; instead the deleted flag is set to 1, and another sync command is required.

				if (selections.Any())
				{
					i = 0;
					deleteNotes.Clear();
					
					// We need to clear pending Google writes.
					_keepService.Clear();
					
					selections.ForEach(x =>
					{
						// An unchecked item keeps its Keep note, but the note is unlinked, so it
						// will not be offered for deletion again.
						if (!x.Delete)
						{
							// User has unchecked this deleted entry to preserve it, so remove from our database.
							syncTable.RemoveEntryByGoogleId(feedMapping.FeedId, (x.Object as GKNote).id);
						}
						else
						{
							_keepService.DeleteNode((x.Object as GKNote), true);
							deleteNotes.Add(x.Object as GKNote);
						}
					});

					if (OnStatus != null)
					{
						OnStatus("Syncing Changes ...", null, -1, -1);
					}
					
					// Keep only marks the notes as deleted. This Sync sends the marks, and links
					// are removed only after it returns.
					_keepService.Sync();

					foreach (var deletedNote in deleteNotes)
					{
						SyncEntry entry = syncTable.FindByGoogleID(feedMapping.FeedId, deletedNote.id);
						if (entry != null)
						{
							syncTable.RemoveEntry(entry);
						}
					}
				}
			}

			return true;
		}

		private GKNote WriteGoogleNote(GKNote gkNote, Outlook._NoteItem noteItem,
			NotesFeedMapping feedMapping)
		{
			EventLogger.Trace("WriteGoogleNote()");

			bool isNew = gkNote == null;

			// No note was found by id or title, so a new Keep note is created.
			if (gkNote == null)
			{
				gkNote = new GKNote();

				// Give time for Keep to register the new note or the AddLabel will fail in some cases.
				Thread.Sleep(250);
			}

			// ---------------------------------------------
			// Write note title and main note object.

			gkNote.text = ""; // Must be cleared. It does not write a value so we have to always clear.
			gkNote.title = noteItem.Subject;

			// The pin setting is applied only when the note is created, so pin changes made later
			// in Keep are kept.
			if (isNew)
			{
				gkNote.isPinned = feedMapping.PinNotes ? true : false;
			}

			// ---------------------------------------------
			// If we are syncing categories then true up the sync.

			if (feedMapping.AutoSyncCategoryWithFolder)
			{
				// Use a temp label collection for reconcile removed labels.

				List<GKLabelID> previousLabels = gkNote.labelIds;

				// Reset even when the note has no categories. In that case every previous label
				// becomes a removal candidate.
				gkNote.labelIds = new List<GKLabelID>();

				if (!string.IsNullOrEmpty(noteItem.Categories))
				{
					//
					// The previously loaded labels need to be cleared or Google will ADD the labels when the note is saved, while ignoring
					// any case changes to existing labels.  If you don't clear them first, the loaded labels remain registered to the note while
					// the one just added is also written, which results in the Google and Outlook notes being out of sync.

					gkNote.labelIds = new List<GKLabelID>();

					//
					// Outlook has a single value delimited by semi-colons, Google presents a collection, so we'll need to split them here.

					string[] categories = noteItem.Categories.Split(ParseUtil.GetSystemSeparatorList(), StringSplitOptions.RemoveEmptyEntries);

					foreach (string category in categories)
					{
						EventLogger.Trace("Category [{0}]", category);

						// Find existing label or create a new one.

						GKLabel label = _keepService.GetOrCreateLabel(category);
						gkNote.AddLabel(label);
					}
				}

				// Scan for removed labels, but we must leave any labels that we don't track.

				foreach (GKLabelID label in previousLabels)
				{
					if (gkNote.labelIds.FirstOrDefault(x => x.labelId == label.labelId) == null)
					{
						// Difference found. Remove Google Label if not retained elsewhere.

						GKLabel deleteLabel = _keepService.GetLabels().FirstOrDefault(x => x.mainId == label.labelId);
						if (deleteLabel != null)
						{
							gkNote.DeleteLabel(deleteLabel);
						}
					}
				}
			}

			// The note is added before the list item is fetched, because the list item is looked
			// up by the note's id.
			_keepService.AddNote(gkNote);


			// Add or update the note item.
			// Get existing item or create new items.
			GKListItem listItem = _keepService.GetOrCreateListItems(gkNote.id);
			// The Outlook body starts with the subject, so that many characters are cut from its
			// front, and the line breaks after it too. For example, subject "Shopping" and body
			// "Shopping\nmilk" give "milk".
			int subjectLength = noteItem.Subject?.Length ?? 0;
			// Update Listtemp with note content from outlook (minus subject).
			listItem.text = noteItem.Body?.Substring(subjectLength).TrimStart('\r', '\n') ?? "";
			// Update Listtemp into note listitems.
			_keepService.AddNote(listItem);
			return gkNote;
		}

		public bool UpdateOutlookNotes(SyncTable syncTable, NotesFeedMapping feedMapping)
		{
			EventLogger.Trace("UpdateOutlookNotes()");

			if (!Controller.IsRegistered())
			{
				feedMapping.AllowDeletes = false;
			}

			_abortSync = false;

			// ------------------------------------------------------
			// Retrieve syncEntries for corresponding Outlook group.

			Outlook.MAPIFolder outlookNotesFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

			if (outlookNotesFolder == null)
			{
				throw new System.Exception(
					string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. " +
								  "Please edit the sync mapping and reselect the Outlook folder to sync with.", "Google notes"));
			}


			SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

			if (OnStatus != null)
			{
				OnStatus("Reading Google Keep notes ...", "...", 0, 0);
			}

			// Reverse pass. Keep notes drive updates to Outlook, and leftover entries are Outlook
			// deletion candidates.
			IEnumerable<GKNote> gkNotes = _keepService.GetNotes();

			int i = 0;
			int naggDialogCounter = 0;

			EventLogger.Trace("=================================================================");
			EventLogger.Trace("Google Keep Path   = [{0}]", feedMapping.DocumentFolderUri);
			EventLogger.Trace("Outlook Note Path  = [{0}]", outlookNotesFolder.FolderPath);
			EventLogger.Trace("Sync Entries       = [{0}]", syncEntries.Count);
			EventLogger.Trace("Outlook Notes      = [{0}]", outlookNotesFolder.Items.Count);
			EventLogger.Trace("=================================================================");

			// ---------------------------------------------
			// Search for new Notes or updated Notes in Google
			// Loop through all notes in Google and see if the corresponding note in Outlook exists.

			foreach (GKNote gkNote in gkNotes)
			{
				if (_abortSync)
				{
					return false;
				}

				// Set before any work on the note, so OnError reports the title that failed.
				ActiveSubject = gkNote.title;

				i++;

				if (Controller.NaggTime(ref naggDialogCounter))
				{
					break;
				}

				if (OnStatus != null)
				{
					OnStatus("Syncing Google Keep notes ...", ActiveSubject, i, -1);
				}

				Outlook._NoteItem outlookNote = null;

				// Get sync entry from database.
				SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, gkNote.id);

				EventLogger.Trace("NOTE: [{0}] [{1}] [{2}] [{3}] [{4}] NEW: [{5}]",
					i,
					gkNote.id,
					"",
					gkNote.timestamps.updated,
					gkNote.text,
					syncEntry == null);

				// ---------------------------------------------
				// If we do have an entry in both Outlook and Google from a previous sync, but the contents are unchanged, then
				// there is no need to process it.

				if (syncEntry != null && !IsModified(syncEntry, gkNote))
				{
					// Remove item from our delete list.
					syncEntries.Remove(syncEntry);
					// Skip to next.
					continue;
				}

				// ---------------------------------------------
				// Attempt to retrieve an existing Outlook note by entryid.

				outlookNote = null;
				if (syncEntry != null)
				{
					try
					{
						// Attempt to get existing note for update.
						outlookNote = _outlookService.GetOutlookNote(outlookNotesFolder, syncEntry.OUTLOOK_ENTRYID);
					}
					catch (System.Exception exc)
					{
						EventLogger.TraceError("Failure reading Outlook entry.", exc);
						// If the linked Outlook note cannot be read, this note is skipped for the
						// run. Removing the entry also keeps it out of the deletion candidates.
						syncEntries.Remove(syncEntry);
						continue;
					}
				}

				// ---------------------------------------------
				// Regardless of whether we have Outlook entry id, if we are creating a new entry and we want to insure uniqueness
				// based on the Title, we need to look into the Outlook Notes and check for duplicates and update syncTable.

				if (outlookNote == null && syncEntry == null)
				{
					// Attempt to find existing note for update.
					outlookNote = FindOutlookNote(outlookNotesFolder, gkNote, feedMapping, syncTable);
				}

				// ---------------------------------------------
				// Resolve collisions.

				if (outlookNote != null && syncEntry != null && IsCollision(gkNote, outlookNote, syncEntry))
				{
					ConflictResolve resolve;

					if (feedMapping.OverwriteOlderEntries)
					{
						if (IsGoogleEntryNewer(gkNote, outlookNote))
						{
							// When overwriting older entries, the newer Keep note is written
							// without asking the user.
							goto ReSync;
						}
						else
						{
							syncEntries.Remove(syncEntry);
							continue;
						}
					}
					else
					{
						resolve = ConflictResolve.SkipOver;
						OnCollision(outlookNote, gkNote, ref resolve);
					}

					if (resolve == ConflictResolve.KeepThis || resolve == ConflictResolve.SkipOver)
					{
						if (resolve == ConflictResolve.KeepThis && syncEntry != null)
						{
							// Update sync date so we don't get further collisions.
							syncEntry.GOOGLE_LASTUPDATE = gkNote.timestamps.updated.Value.ToUniversalTime();
							syncTable.Set(syncEntry, true);
						}

						if (syncEntry != null)
						{
							syncEntries.Remove(syncEntry);
						}

						continue;
					}
				}

				// ---------------------------------------------
				// write and update items.

				ReSync:

				try
				{
					bool isNew = outlookNote == null;

					// If we are here, then either the Outlook version needs to be updated, is new, or is missing with no corresponding
					// Sync entry.

					if (outlookNote == null)
					{
						outlookNote = _outlookService.CreateOutlookNote(outlookNotesFolder);
					}

					// We will either update, or re-sync an existing Google entry.

					WriteOutlookNote(ref outlookNote, gkNote, feedMapping);

					// Saved before the entry is filled, so the EntryID and LastModificationTime
					// recorded below are the ones Outlook assigned when saving.
					_outlookService.SaveOutlookNote(outlookNote, outlookNotesFolder);

					if (syncEntry == null)
					{
						syncEntry = new SyncEntry();
					}

					syncEntry.GOOGLE_ENTRYID = gkNote.id;
					syncEntry.GOOGLE_ENTRYURI = gkNote.id;
					syncEntry.OUTLOOK_ENTRYID = outlookNote.EntryID;
					syncEntry.EXTERNAL_SYNC_TAG = gkNote.id;
					syncEntry.OUTLOOK_LASTUPDATE = outlookNote.LastModificationTime.ToUniversalTime();
					syncEntry.GOOGLE_SOURCE = feedMapping.DocumentFolderUri;
					syncEntry.GOOGLE_LASTUPDATE = gkNote.timestamps.updated.Value.ToUniversalTime();
					syncEntry.OUTLOOK_FOLDERID = outlookNotesFolder.EntryID;
					syncEntry.FEEDID = feedMapping.FeedId;
					syncTable.Set(syncEntry, true);
				}
				catch (System.Exception exc)
				{
					if (_abortSync)
					{
						return false;
					}
					else
					{
						bool cancelSync = true;
						if (OnError != null)
						{
							OnError(exc, feedMapping, ActiveSubject, ref cancelSync);
						}
						if (cancelSync)
						{
							// Abort this feed.
							return false;
						}
					}
				}

				if (syncEntry != null)
				{
					syncEntries.Remove(syncEntry);
				}
			}

			// ---------------------------------------------
			// Traverse the remaining syncEntries which no longer exists in Google, and remove entries from Outlook.

			if (feedMapping.AllowDeletes && syncEntries.Count > 0 && !_abortSync)
			{
				// Each leftover entry's Keep note was not seen in this pass, so its Outlook note
				// is a deletion candidate.
				frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook,
					frmDeleteItems.DeleteItemType.Note,
					outlookNotesFolder.FullFolderPath);

				for (int x = 0; x < syncEntries.Count && syncEntries.Count > 0; x++)
				{
					SyncEntry syncEntry = syncEntries[x];

					EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", x, syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);

					Outlook._NoteItem outlookNote = null;
					try
					{
						if (OnStatus != null)
						{
							OnStatus("Reading Outlook note ...", null, (x + 1), syncEntries.Count);
						}

						outlookNote = _outlookService.GetOutlookNote(outlookNotesFolder,
							syncEntry.OUTLOOK_ENTRYID);
					}
					catch (System.Exception exc)
					{
						EventLogger.TraceError("Failure while reading Outlook note. ", exc);
					}

					if (outlookNote != null)
					{
						frmDelItems.AddSelection(outlookNote.Subject, syncEntry, false);
					}
					else
					{
						// The Outlook note is already gone, so only the stale link is removed.
						if (syncEntry != null)
						{
							// Remove it because the note no longer exists.
							syncTable.RemoveEntry(syncEntry);
						}
					}
				}

				List<frmDeleteItems.DeleteEntry> deleteItemCollection = frmDelItems.GetSelection();

				if (feedMapping.ConfirmDeletes && deleteItemCollection.Count > 0)
				{
					DialogResult result = frmDelItems.ShowDialog();

					if (result == DialogResult.OK)
					{
						deleteItemCollection = frmDelItems.GetSelection();
					}
					else
					{
						deleteItemCollection.Clear();
					}
				}

				if (deleteItemCollection.Count > 0)
				{
					//
					// If the user has chosen not to delete the orphaned entries, then we need to remove them from sync database.

					deleteItemCollection.ForEach(x =>
					{
						if (!x.Delete)
						{
							// User has unchecked this deleted entry to preserve it, so remove from our database.
							syncTable.RemoveEntry(x.Object as SyncEntry);
						}
					});

					deleteItemCollection = deleteItemCollection.Where(x => x.Delete == true).ToList();

					int activeCount = 0;
					// A failed deletion is logged and skipped, and its sync entry is kept for the
					// next run.
					foreach (frmDeleteItems.DeleteEntry deleteItem in deleteItemCollection)
					{
						try
						{
							SyncEntry syncEntry = (deleteItem.Object as SyncEntry);

							if (_abortSync)
							{
								break;
							}

							// Attempt to get existing note for deletion.
							var outlookNote = (Outlook.NoteItem)_outlookService.GetOutlookNote(outlookNotesFolder, syncEntry.OUTLOOK_ENTRYID);

							if (OnStatus != null)
							{
								OnStatus("Deleting Outlook note ...", outlookNote.Subject, ++activeCount, deleteItemCollection.Count);
							}

							_outlookService.DeleteOutlookNote(outlookNote);

							syncTable.RemoveEntry(syncEntry);
						}
						catch (System.Exception exc)
						{
							EventLogger.TraceError("Failure while deleting note. ", exc);
						}
					}
				}
			}

			return true;
		}

		private Outlook._NoteItem FindOutlookNote(Outlook.MAPIFolder folder, GKNote keepNote, NotesFeedMapping feedMapping, SyncTable syncTable)
		{
			EventLogger.Trace("FindOutlookNote() => [{0}]", keepNote.title);

			// Title matches that are already linked in the sync table are skipped, so the result
			// is never an Outlook note already paired with another Keep note.
			List<Outlook._NoteItem> o = _outlookService.FindOutlookNote(folder, keepNote.title);

			// Select the first note we don't already have and return.
			return o.FirstOrDefault(x => syncTable.FindByOutlookGoogleID(x.EntryID, feedMapping.DocumentFolderUri, folder.EntryID, feedMapping.FeedId) == null);
		}

		/// <summary>
		/// Compares only to whole seconds, because both values are formatted with "s" before
		/// comparing. For example, 10:15:30.400 and 10:15:30.900 count as unchanged. This absorbs
		/// sub-second differences between the stored and the current Outlook time.
		/// </summary>
		private bool IsModified(SyncEntry syncEntry, Outlook._NoteItem noteItem)
		{
			if (syncEntry == null || noteItem == null)
			{
				return false;
			}

			System.DateTime lastSync = syncEntry.OUTLOOK_LASTUPDATE;
			System.DateTime curSync = noteItem.LastModificationTime.ToUniversalTime();

			EventLogger.Trace("IsModified() => LastSync [{0}] CurrentSync [{1}]", lastSync.ToString("s"), curSync.ToString("s"));

			if (curSync.ToString("s") == lastSync.ToString("s"))
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Unlike the Outlook overload, this compares the exact DateTime values, and a missing Keep
		/// timestamp always counts as modified. The caller must pass a non-null syncEntry, since
		/// there is no null guard here.
		/// </summary>
		private bool IsModified(SyncEntry syncEntry, GKNote keepNote)
		{
			System.DateTime lastGoogleSync = syncEntry.GOOGLE_LASTUPDATE;
			DateTime? currentGoogleSync = keepNote.timestamps.updated;
			if (currentGoogleSync == null)
			{
				return true;
			}
			
			return lastGoogleSync != currentGoogleSync.GetValueOrDefault();
		}

		public void WriteOutlookNote(ref Outlook._NoteItem noteItem, GKNote gkNote, NotesFeedMapping feedMapping)
		{
			gkNote.title = ParseUtil.TrimNewLinesAndClearNotes(gkNote.title);

			EventLogger.Trace("WriteOutlookNote() => [" + gkNote.title + "]");

			GKNote gkItemText = _keepService.GetListItems(gkNote.id).FirstOrDefault();

			// The body is the title, a newline, then the first list item's text. WriteGoogleNote
			// strips the subject back off the front of the body on the way out.
			noteItem.Body = gkNote.title.Trim() + "\n" + gkItemText?.text;
			noteItem.Body = noteItem.Body;
			
			if (feedMapping.AutoSyncCategoryWithFolder)
			{
				// Always clear categories so we don't have phantom items lingering.
				//
				noteItem.Categories = null;

				StringCollection catList = new StringCollection();

				foreach (GKLabelID labelId in gkNote.labelIds)
				{
					GKLabel label = _keepService.GetLabels().FirstOrDefault(x => x.mainId == labelId.labelId);
					if (label != null)
					{
						EventLogger.Trace("Category [{0}]", label.name);
						catList.Add(label.name);
					}
				}

				//
				// Outlook uses a single string with categories separated by delimiter as its storage format, so we need to cram it down
				// to that.

				noteItem.Categories = ParseUtil.JoinString(catList);
			}

			// Applies only in filter mode with category assignment on. It adds any listed category
			// the note lacks, joined with the current culture's list separator.
			if (!feedMapping.RestrictByCategory && feedMapping.FilterByCategory && feedMapping.AssignCategores && feedMapping.Categories != null && feedMapping.Categories.Length > 0)
			{
				// If we are filtered, add the new categories here on the outbound note.

				StringCollection meta = ParseUtil.SplitString(noteItem.Categories);

				for (int x = 0; x < feedMapping.Categories.Length; x++)
				{
					if (!ParseUtil.Contains(meta, feedMapping.Categories[x]))
					{
						meta.Add(feedMapping.Categories[x]);
					}
				}

				string buffer = null;

				foreach (string line in meta)
				{
					if (buffer != null)
					{
						buffer += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
					}
					buffer += line;
				}

				noteItem.Categories = buffer;
			}
		}

		public bool IsGoogleEntryNewer(GKNote keepNote, Outlook._NoteItem noteItem)
		{
			EventLogger.Trace(string.Format("IsGoogleEntryNewer() => Google [{0}] Outlook [{1}]",
				keepNote.timestamps.updated.Value.ToString("s"),
				noteItem.LastModificationTime.ToString("s")));

			// Uses a strict comparison, so equal times return false. In UpdateOutlookNotes the
			// Outlook note then stays as it is.
			return (noteItem.LastModificationTime.ToUniversalTime() < keepNote.timestamps.updated.Value.ToUniversalTime());
		}

		/// <summary>
		/// A collision means both sides changed since the last recorded sync. A change on only one
		/// side is a normal update, not a conflict.
		/// </summary>
		public bool IsCollision(GKNote keepNote, Outlook._NoteItem noteItem, SyncEntry syncEntry)
		{
			EventLogger.Trace("IsCollision()");

			// A missing note on either side never counts as a collision, so the caller goes
			// straight to writing.
			if (keepNote == null || noteItem == null)
			{
				return false;
			}

			bool conflict = false;

			// We shouldn't ever have a blank GoogleID, but if it's occurred, we need to filter it out here.
			if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
			{
				return false;
			}

			DateTimeFormatInfo provider = new CultureInfo("en-US", false).DateTimeFormat;

			// Test to see if the Google or Outlook notes have been modified after our last sync.
			if (IsModified(syncEntry, noteItem) && IsModified(syncEntry, keepNote))
			{
				conflict = true;
			}

			if (conflict)
			{
				EventLogger.Trace("Outlook => Sync [{0}] Item [{1}]", syncEntry.OUTLOOK_LASTUPDATE.ToString("s"), noteItem.LastModificationTime.ToUniversalTime().ToString("s"));
				EventLogger.Trace("Google  => Sync [{0}] Item [{1}]", syncEntry.GOOGLE_LASTUPDATE.ToString("s"), keepNote.timestamps.updated.Value.ToUniversalTime().ToString("s"));
			}

			EventLogger.Trace("IsCollision() => [{0}]", conflict ? "Yes" : "No");
			return conflict;
		}

		public bool IsOutlookEntryNewer(GKNodeObject entry, Outlook._NoteItem noteItem)
		{
			EventLogger.Trace(string.Format("IsOutlookEntryNewer() => Google [{0}] Outlook [{1}]",
				entry.timestamps.updated.Value.ToString("s"),
				noteItem.LastModificationTime.ToString("s")));

			// Uses a strict comparison, so equal times return false. In UpdateGoogleNotes the Keep
			// note then stays as it is.
			return (noteItem.LastModificationTime.ToUniversalTime() > entry.timestamps.updated.Value.ToUniversalTime());
		}
	}
}
