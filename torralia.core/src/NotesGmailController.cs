/*
 * Keeps the messages in one Gmail mailbox and the notes in one Outlook notes folder in step, in
 * both directions. A SyncTable of rows pairs each Gmail Message-ID with an Outlook EntryID and
 * stores both sides' last update times. UpdateOutlookNotes copies dated Gmail messages into
 * Outlook notes, and UpdateGmailNotes copies Outlook notes into the mailbox. Each pass starts from
 * the feed's rows, strikes off every row it meets, and treats the leftovers as items deleted on
 * the other side, which it can delete through a frmDeleteItems dialog. Unpaired items are first
 * matched by subject to unbound items before new ones are created, and AbortCurrentSync sets a
 * flag that both passes check.
 */
namespace torralia.core
{
   using GoogleLib;

   using GoogleLib.GmailNotes;

   using torralia.core.configuration;
   using torralia.core.utility;

   using System;
   using System.Collections.Generic;
   using System.Globalization;
   using System.IO;
   using System.Linq;
   using System.Net;
   using System.Net.Mail;
   using System.Text.RegularExpressions;
   using System.Web;
   using System.Windows.Forms;

   using Microsoft.Office.Interop.Outlook;

   /// <summary>
   /// Holds one Gmail notes mapping's IMAP service and its Outlook access for the life of the
   /// controller; Dispose releases the IMAP service.
   /// </summary>
   public class NotesGmailController : IController, IDisposable
   {
      /// <summary>
      /// Set by AbortCurrentSync and cleared at the start of each Update method; the main loops,
      /// the error handlers and the deletion passes check it to stop early or to skip deleting.
      /// </summary>
      private bool _abortSync;

      private Microsoft.Office.Interop.Outlook._Application _outlook;

      private GmailNotesService _notesService;

      private OutlookService _outlookService;

      private NotesFeedMapping _feedMapping;

      /// <summary>
      /// Subject of the item being synced, passed to OnError so the handler can name the failing
      /// note.
      /// </summary>
      private string _activeSubject;

      /// <summary>
      /// Configures the IMAP service from the mapping's server, port, username and password; the
      /// auth mode is Native when USE_NATIVE_AUTH_BROWSER7 is set and WebServer otherwise.
      /// </summary>
      public NotesGmailController(Microsoft.Office.Interop.Outlook._Application outlook, NotesFeedMapping feedMapping, UserSettings userSettings)
      {
         Service.AuthMode mode = userSettings.USE_NATIVE_AUTH_BROWSER7 ? Service.AuthMode.Native : Service.AuthMode.WebServer;

         this._outlook = outlook;
         this._outlookService = new OutlookService(this._outlook);
         this._feedMapping = feedMapping;
         this._notesService = new GmailNotesService();
         this._notesService.AuthMode = mode;
         this._notesService.Port = this._feedMapping.IMAPPort;
         this._notesService.Server = this._feedMapping.IMAPServer;
         this._notesService.Credentials = new NetworkCredential(this._feedMapping.Username, this._feedMapping.Password);
      }

      /// <summary>
      /// Handlers receive a ref flag that decides whether the current pass goes on after a failure.
      /// </summary>
      public event OnNoteErrorHandler OnError;

      /// <summary>
      /// Handlers get a message, a subject or folder, and a position and total, with -1 for both
      /// while the mailbox is being opened or read.
      /// </summary>
      public event OnStatusEventHandler OnStatus;

      public string ActiveSubject
      {
         get { return this._activeSubject; }
         set { this._activeSubject = value; }
      }

      #region Members of IController

      public void VerifyAccount()
      {
      }

      /// <summary>
      /// Checks the credentials with a separate service that has only the username and password
      /// set, so it runs without a controller instance.
      /// </summary>
      public static bool IsAuthorized(UserSettings userSettings, NotesFeedMapping feedMapping)
      {
         GmailNotesService notesService = new GmailNotesService();
         notesService.Credentials = new NetworkCredential(feedMapping.Username, feedMapping.Password);

         return notesService.IsAuthorized();
      }

      /// <summary>
      /// Lists the mailbox names reported by the IMAP service.
      /// </summary>
      public List<string> GetFolderList()
      {
         return this._notesService.GetMailboxes();
      }

      /// <summary>
      /// Gmail to Outlook pass. Returns false when aborted or when an error stops the run, and true
      /// otherwise, including when Controller.NaggTime ends the loop early.
      /// </summary>
      public bool UpdateOutlookNotes(SyncTable syncTable)
      {
         EventLogger.Trace("UpdateOutlookNotes()");

         // Without registration, AllowDeletes is switched off on the mapping itself, so the
         // deletion pass at the end is skipped.
         if(!Controller.IsRegistered())
         {
            this._feedMapping.AllowDeletes = false;
         }

         this._abortSync = false;
         MAPIFolder outlookNoteFolder = this._outlookService.GetFolder(this._feedMapping.OutlookFolderId, this._feedMapping.OutlookStoreId);

         // A missing folder ends the run with an exception before any mailbox work starts.
         if(outlookNoteFolder == null)
         {
            throw new System.Exception(String.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Gmail notes"));
         }

         // Working list of this feed's rows. Each row matched in the loop is removed from it; rows
         // still here afterwards belong to notes no longer found in the mailbox and become
         // deletion candidates.
         SyncEntryList syncEntries = syncTable.GetSyncEntries(this._feedMapping.FeedId);

         if(this.OnStatus != null)
         {
            this.OnStatus("Opening mailbox ...", this._feedMapping.DocumentFolderUri, -1, -1);
         }

         // GetMailbox is called for the folder before GetMessages reads it; both use
         // DocumentFolderUri.
         this._notesService.GetMailbox(this._feedMapping.DocumentFolderUri);

         if (this.OnStatus != null)
         {
            this.OnStatus("Reading mailbox ...", this._feedMapping.DocumentFolderUri, -1, -1);
         }

         IEnumerable<MailMessage> gmailNotes = this._notesService.GetMessages(this._feedMapping.DocumentFolderUri);
         // index counts the messages processed, for status; millisecondsCount is passed by ref to
         // Controller.NaggTime.
         int index = 0; int millisecondsCount = 0;

         EventLogger.Trace("=================================================================");
         EventLogger.Trace("Google Note Path   = [{0}]", this._feedMapping.DocumentFolderUri);
         EventLogger.Trace("Outlook Note Path  = [{0}]", outlookNoteFolder.FolderPath);
         EventLogger.Trace("Sync Entries       = [{0}]", syncEntries.Count);
         EventLogger.Trace("Google Files       = [{0}]", gmailNotes.Count());
         EventLogger.Trace("Outlook Notes      = [{0}]", outlookNoteFolder.Items.Count);
         EventLogger.Trace("=================================================================");

         // Messages without a Date header are skipped, because that header is parsed below for
         // change detection; any rows they have stay in syncEntries.
         foreach (MailMessage gmailNote in gmailNotes.Where(x => x.Headers["Date"] != null))
         {
            if(this._abortSync == true)
            {
               return false;
            }

            this.ActiveSubject = gmailNote.Subject;
            index += 1;

            // When Controller.NaggTime returns true the loop breaks, and the method goes on to the
            // deletion pass with the rows of unvisited messages still in syncEntries.
            if(Controller.NaggTime(ref millisecondsCount))
            {
               break;
            }

            if (this.OnStatus != null)
            {
               this.OnStatus("Syncing Google notes ...", this.ActiveSubject, index, gmailNotes.Count());
            }

            _NoteItem outlookNote = null;
            string googleEntryId = gmailNote.Headers["Message-ID"];
            EventLogger.Trace("Message Date: [{0}]", gmailNote.Headers["Date"]);
            // Parsed with invariant format info outside any try block, so an unparseable Date
            // header ends the method with an exception; the same value is stored as
            // GOOGLE_LASTUPDATE below.
            DateTime lastUpdate = DateTime.Parse(gmailNote.Headers["Date"], DateTimeFormatInfo.InvariantInfo);
            // Looks up the row by Message-ID within this feed; null means the message has never
            // been paired.
            SyncEntry entry = syncTable.FindByGoogleID(this._feedMapping.FeedId, googleEntryId);
            EventLogger.Trace("NOTE: [{0}] [{1}] [{2}] [{3}] NEW: [{4}]", index, googleEntryId, lastUpdate, gmailNote.Subject, (entry == null));

            // Unpaired messages with an empty subject are ignored, since the subject is what
            // FindOutlookNote matches on.
            if(entry != null || !String.IsNullOrEmpty(gmailNote.Subject))
            {
               // For an unchanged message nothing is written and the row is struck off, so it is
               // not treated as deleted. The list item is matched by ID rather than by reference.
               if (entry != null && !this.IsModified(entry, gmailNote))
               {
                  syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == entry.ID));
               }
               else
               {
                  // if we have never synced this write and don't have an entry go find it
                  outlookNote = null;

                  if (entry != null)
                  {
                     // A row whose Outlook note cannot be read is struck off and the message
                     // skipped, so the failure neither recreates nor deletes the note. If the call
                     // returns null instead of throwing, the note is created anew below and the
                     // row is repointed at the new EntryID.
                     try
                     {
                        outlookNote = this._outlookService.GetOutlookNote(outlookNoteFolder, entry.OUTLOOK_ENTRYID);
                     }
                     catch(System.Exception ex)
                     {
                        EventLogger.TraceError("Failure reading Outlook entry.", ex);
                        syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == entry.ID));
                        continue;
                     }
                  }

                  // Only an unpaired message searches Outlook by subject; a paired one whose note
                  // came back null goes straight to creation.
                  if (outlookNote == null && entry == null)
                  {
                     // if we don't have an entry from the sync table check to see
                     // if we already have it in Outlook's table, compare the GMAIL_SOURCE
                     // with the google URI of the sync table row entry
                     outlookNote = this.FindOutlookNote(outlookNoteFolder, gmailNote.Subject, this._feedMapping, syncTable);
                  }

                  try
                  {
                     if (outlookNote == null)
                     {
                        outlookNote = this._outlookService.CreateOutlookNote(outlookNoteFolder);
                     }

                     // WriteOutlookNote sets the body and may merge categories; the row is filled
                     // from the note only after it has been saved.
                     this.WriteOutlookNote(ref outlookNote, gmailNote, this._feedMapping);
                     this._outlookService.SaveOutlookNote(outlookNote, outlookNoteFolder);

                     if (entry == null)
                     {
                        entry = new SyncEntry();
                     }

                     entry.GOOGLE_ENTRYID = googleEntryId;
                     entry.GOOGLE_ENTRYURI = googleEntryId; // Note IDs are Entry IDs
                     entry.OUTLOOK_ENTRYID = outlookNote.EntryID;
                     // Stored in UTC after the save, so on the next Outlook to Gmail pass the
                     // Outlook-side IsModified, which compares this with the note's current UTC
                     // modification time to the second, does not take this write for a local edit.
                     entry.OUTLOOK_LASTUPDATE = outlookNote.LastModificationTime.ToUniversalTime();
                     entry.GOOGLE_SOURCE = this._feedMapping.DocumentFolderUri;
                     // Stores the parsed Date, so the Gmail-side IsModified reports no change
                     // until the message's Date header changes.
                     entry.GOOGLE_LASTUPDATE = lastUpdate;
                     entry.OUTLOOK_FOLDERID = outlookNoteFolder.EntryID;
                     entry.FEEDID = this._feedMapping.FeedId;

                     syncTable.Set(entry, true);
                  }
                  catch (System.Exception oEx)
                  {
                     // While aborting, an exception ends the run at once without raising OnError.
                     if (this._abortSync == true)
                     {
                        return false;
                     }

                     // bContinue starts true. With no handler, or a handler that leaves it true,
                     // the method returns false and the sync stops; only a handler that sets it to
                     // false lets the loop move on to the next message.
                     bool bContinue = true;

                     if (this.OnError != null)
                     {
                        this.OnError(oEx, this._feedMapping, this.ActiveSubject, ref bContinue);
                     }

                     if (bContinue == true)
                     {
                        return false;
                     }
                  }

                  // Struck off after the write or after a tolerated error, so the item is not
                  // offered for deletion.
                  if (entry != null)
                  {
                     syncEntries.Remove(syncEntries.FirstOrDefault(x => x.ID == entry.ID));
                  }
               }
            }
         }

         // delete the rest
         if (this._feedMapping.AllowDeletes == true && syncEntries.Count > 0 && this._abortSync == false)
         {
            // The dialog collects Outlook notes whose Gmail message is gone; it is shown only when
            // ConfirmDeletes is set.
            frmDeleteItems frmDeleteItems = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Note, outlookNoteFolder.FullFolderPath);

            // Rows whose Outlook note cannot be read or is not found are dropped from the sync
            // table directly, because there is nothing left to delete; only notes that still exist
            // are offered in the dialog.
            for (int i = 0; i < syncEntries.Count && syncEntries.Count > 0; i++ )
            {
               SyncEntry entry = syncEntries[i];

               EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", i, entry.ID, entry.OUTLOOK_ENTRYID);
               _NoteItem outlookEntry = null;

               try
               {
                  if (this.OnStatus != null)
                  {
                     this.OnStatus("Reading Outlook note ...", null, (i + 1), syncEntries.Count);
                  }

                  outlookEntry = this._outlookService.GetOutlookNote(outlookNoteFolder, entry.OUTLOOK_ENTRYID);
               }
               catch(System.Exception oEx)
               {
                  EventLogger.TraceError("Failure while reading Outlook note. ", oEx);
               }

               if (outlookEntry != null)
               {
                  frmDeleteItems.AddSelection(outlookEntry.Subject, entry, false);
               }
               else if(entry != null)
               {
                  syncTable.RemoveEntry(entry);
               }
            }

            // Without ConfirmDeletes the selection is used as it was built, without showing the
            // dialog. A cancelled dialog clears the selection, so nothing is deleted and no rows
            // are dropped.
            List<frmDeleteItems.DeleteEntry> deleteEntries = frmDeleteItems.GetSelection();

            if (this._feedMapping.ConfirmDeletes == true && deleteEntries.Count > 0)
            {
               DialogResult result = frmDeleteItems.ShowDialog();

               if (result == DialogResult.OK)
               {
                  deleteEntries = frmDeleteItems.GetSelection();
               }
               else
               {
                  deleteEntries.Clear();
               }
            }

            if (deleteEntries.Count > 0)
            {
               // Notes that the user chose to keep lose only their sync row; the Outlook note
               // stays in place, no longer paired.
               deleteEntries.ForEach(x => 
               { 
                  if(x.Delete == false) 
                  {
                     syncTable.RemoveEntry(x.Object as SyncEntry);
                  }
               });

               deleteEntries = deleteEntries.Where(x => x.Delete == true).ToList();
               int current = 0;

               // Each confirmed note is reopened by EntryID and deleted, then its row is removed.
               // A failure for one note is logged and the rest continue, while an abort stops the
               // loop.
               foreach (frmDeleteItems.DeleteEntry entry in deleteEntries)
               {
                  try
                  {
                     SyncEntry syncEntry = entry.Object as SyncEntry;

                     if(this._abortSync == true)
                     {
                        break;
                     }

                     NoteItem outlookEntry = this._outlookService.GetOutlookNote(outlookNoteFolder, syncEntry.OUTLOOK_ENTRYID);

                     if (this.OnStatus != null)
                     {
                        this.OnStatus("Deleting Outlook note ...", outlookEntry.Subject, (++current), deleteEntries.Count);
                     }

                     this._outlookService.DeleteOutlookNote(outlookEntry);

                     //remove the sync entry
                     syncTable.RemoveEntry(syncEntry);
                  }
                  catch (System.Exception oEx)
                  {
                     EventLogger.TraceError("Failure while deleting note. ", oEx);
                  }
               }
            }
         }

         return true;
      }

      /// <summary>
      /// Only sets the flag; the running pass notices it at its next check.
      /// </summary>
      public void AbortCurrentSync()
      {
         this._abortSync = true;
      }

      /// <summary>
      /// Asks OutlookService for notes matching the subject and returns the first whose EntryID has
      /// no row for this mailbox, folder and feed, so two messages with the same subject are not
      /// paired with the same note. Returns null when no note matches or every match is already
      /// paired.
      /// </summary>
      private _NoteItem FindOutlookNote(MAPIFolder folder, string messageSubject, NotesFeedMapping feedMapping, SyncTable syncTable)
      {
         EventLogger.Trace("FindOutlookNote() => [{0}]", messageSubject);
         List<_NoteItem> noteItems = this._outlookService.FindOutlookNote(folder, messageSubject);

         return noteItems.FirstOrDefault(x => syncTable.FindByOutlookGoogleID(x.EntryID, feedMapping.DocumentFolderUri, folder.EntryID, feedMapping.FeedId) == null);
      }

      /// <summary>
      /// Compares the message's Date header, parsed with invariant info, with the stored
      /// GOOGLE_LASTUPDATE, and any difference counts as modified. A missing header becomes
      /// DateTime.MinValue. For example, a header whose parsed time equals the stored value gives
      /// false, and a message rewritten with a later Date header gives true.
      /// </summary>
      private bool IsModified(SyncEntry syncEntry, MailMessage mailMessage)
      {
         DateTime googleTime = (mailMessage.Headers["Date"] != null) ? DateTime.Parse(mailMessage.Headers["Date"], DateTimeFormatInfo.InvariantInfo) : DateTime.MinValue;
         return (syncEntry.GOOGLE_LASTUPDATE != googleTime);
      }

      /// <summary>
      /// Fills the note from the message: the body is turned into plain text when it is HTML, the
      /// subject goes on the first line, then categories may be merged. The ref parameter itself is
      /// never reassigned.
      /// </summary>
      public void WriteOutlookNote(ref _NoteItem noteItem, MailMessage message, NotesFeedMapping feedMapping)
      {
         EventLogger.Trace("WriteOutlookNote() => [" + noteItem.Subject + "]");

         noteItem.Body = message.Body;

         // HTML is reduced in order: line-break markup becomes CRLF, the remaining tags are
         // stripped, then entities are decoded. For example,
         // <div>a</div><div><br/></div><div>b</div> becomes <div>a</div>\r\n<div>b</div>, then
         // <div>a\r\n\r\n<div>b\r\n, and finally a\r\n\r\nb\r\n.
         if (noteItem.Body != null && message.IsBodyHtml)
         {
            string text = noteItem.Body;
            // An entity is placed before each closing paragraph tag, so a character survives the
            // tag stripping and is produced by HtmlDecode at the end of each paragraph.
            text = text.Replace("</p>", "&#11;</p>");
            // A div holding only a br stands for one blank line. It is handled before the general
            // br rule so that it yields one CRLF, not one for the br plus one for the closing div.
            text = Regex.Replace(text, @"<div><br[^/>]*/></div>", "\r\n");
            text = Regex.Replace(text, @"<br[^>]*>", "\r\n");
            text = text.Replace("</div>", "\r\n");
            // Must run after the break rules, since it removes every remaining tag, including the
            // ones they look for.
            text = Regex.Replace(text, @"<[^>]*>", "");

            // HtmlDecode does not turn &apos; into an apostrophe, so it is replaced by hand
            // afterwards.
            noteItem.Body = HttpUtility.HtmlDecode(text).Replace("&apos;", "'");
            noteItem.Body = noteItem.Body;
         }

         // For example, the subject "Shopping" with the body "milk" gives "Shopping\nmilk"; a body
         // that already starts with "Shopping" is left alone.
         if (noteItem.Body != null && noteItem.Body.StartsWith(message.Subject) == false)
         {
            // put the subject in the body for the Outlook note
            noteItem.Body = noteItem.Body.Insert(0, message.Subject.Trim() + "\n");
         }

         // Hit when the body was null, because the step above skips a null body; the note then
         // holds just the trimmed subject.
         if (String.IsNullOrEmpty(noteItem.Body))
         {
            noteItem.Body = message.Subject.Trim();
         }

         noteItem.Body = ParseUtil.TrimNewLinesAndClearNotes(noteItem.Body);

         //process categories
         if (feedMapping.RestrictByCategory == false && feedMapping.FilterByCategory && feedMapping.AssignCategores && feedMapping.Categories != null && feedMapping.Categories.Length > 0)
         {
            // The note's existing categories are kept, and each mapping category that
            // ParseUtil.Contains does not find is appended. For example, the note "Work" with the
            // mapping {"Work", "Home"} and the separator "," gives "Work,Home".
            System.Collections.Specialized.StringCollection noteCatgories = ParseUtil.SplitString(noteItem.Categories);

            //add the unknown categories to the note
            for (int i = 0; i < feedMapping.Categories.Length; i++)
            {
               if (ParseUtil.Contains(noteCatgories, feedMapping.Categories[i]) == false)
               {
                  noteCatgories.Add(feedMapping.Categories[i]);
               }
            }

            //wrote categories back to the item
            string categories = null;

            // Joined with the current culture's list separator and no separator before the first
            // item; an empty collection leaves categories null.
            foreach (string cat in noteCatgories)
            {
               if (categories != null)
               {
                  categories += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
               }

               categories += cat;
            }

            noteItem.Categories = categories;
         }
      }

      /// <summary>
      /// Compares the note's current UTC modification time with the stored OUTLOOK_LASTUPDATE
      /// through their "s" strings, which keep whole seconds only, so times that differ only in
      /// fractions of a second count as unchanged. A null row or note counts as unchanged.
      /// </summary>
      private bool IsModified(SyncEntry syncEntry, _NoteItem noteItem)
      {
         if(syncEntry == null || noteItem == null)
         {
            return false;
         }

         DateTime lastSync = syncEntry.OUTLOOK_LASTUPDATE;
         DateTime currentSync = noteItem.LastModificationTime.ToUniversalTime();

         EventLogger.Trace("IsModified() => LastSync [{0}] CurrentSync [{1}]", lastSync.ToString("s"), currentSync.ToString("s"));

         if (currentSync.ToString("s") == lastSync.ToString("s"))
         {
            return false;
         }

         return true;
      }

      /// <summary>
      /// Outlook to Gmail pass, the mirror of UpdateOutlookNotes. Returns false when an error stops
      /// the run or when an abort comes during error handling, and true otherwise, including after
      /// an abort in the main loop.
      /// </summary>
      public bool UpdateGmailNotes(SyncTable syncTable)
      {
         EventLogger.Trace("UpdateGoogleNotes()");

         if(!Controller.IsRegistered())
         {
            this._feedMapping.AllowDeletes = false;
         }

         this._abortSync = false;
         if (this.OnStatus != null)
         {
            this.OnStatus("Reading Outlook notes ...", null, 0, 0);
         }

         MAPIFolder folder = this._outlookService.GetFolder(this._feedMapping.OutlookFolderId, this._feedMapping.OutlookStoreId);

         if(folder == null)
         {
            throw new System.Exception(String.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Gmail notes"));
         }

         // Notes are read through OutlookService by folder and store IDs; the folder object above
         // is used for the existence check and for its EntryID.
         List<_NoteItem> outlookNotes = this._outlookService.GetNotes(this._feedMapping.OutlookFolderId, this._feedMapping.OutlookStoreId);
         SyncEntryList syncEntries = syncTable.GetSyncEntries(this._feedMapping.FeedId);

         EventLogger.Trace("=================================================================");
         EventLogger.Trace("Google Note Path   = [{0}]", this._feedMapping.DocumentFolderUri);
         EventLogger.Trace("Outlook Note Path  = [{0}]", folder.FolderPath);
         EventLogger.Trace("Sync Entries       = [{0}]", syncEntries.Count);
         EventLogger.Trace("Outlook Notes      = [{0}]", outlookNotes.Count);
         EventLogger.Trace("=================================================================");

         int index = 0, milliCount = 0;
         // Gmail messages to offer for deletion, filled by category exclusions in the loop and by
         // the rows left over after it.
         List<MailMessage> deleteNotes = new List<MailMessage>();

         if (this.OnStatus != null)
         {
            this.OnStatus("Opening mailbox ...", this._feedMapping.DocumentFolderUri, -1, -1);
         }

         this._notesService.GetMailbox(this._feedMapping.DocumentFolderUri);

         if (this.OnStatus != null)
         {
            this.OnStatus("Reading mailbox ...", this._feedMapping.DocumentFolderUri, -1, -1);
         }

         // Read once into a list so the subject search below can scan it for each unpaired note.
         List<MailMessage> gmailNotes = this._notesService.GetMessages(this._feedMapping.DocumentFolderUri).ToList();

         foreach (_NoteItem noteItem in outlookNotes)
         {
            if (this._abortSync == true)
            {
               break;
            }

            if (noteItem != null)
            {
               index++;

               if(Controller.NaggTime(ref milliCount))
               {
                  break;
               }

               if (this.OnStatus != null)
               {
                  this.OnStatus("Syncing Outlook note ...", noteItem.Subject, index, outlookNotes.Count);
               }

               this.ActiveSubject = noteItem.Subject;
               SyncEntry entry = syncTable.FindByOutlookID(this._feedMapping.FeedId, noteItem.EntryID);
               EventLogger.Trace("NOTE: [{0}] [{1}] [{2}] [{3}] NEW: [{4}]", index, noteItem.EntryID, noteItem.LastModificationTime, noteItem.Subject, (entry == null));

               // For a paired note the message is looked up by the row's stored source and
               // Message-ID; the result decides below whether the note is written or skipped.
               MailMessage existingNote = (entry != null) ? this._notesService.FindByMessageId(entry.GOOGLE_SOURCE, entry.GOOGLE_ENTRYID) : null;

               // A paired note whose message is not found is skipped, and its row stays in
               // syncEntries for the deletion pass.
               if (entry == null || existingNote != null)
               {
                  // Unchanged since the last sync: the row is struck off and nothing is written.
                  if (entry != null && !this.IsModified(entry, noteItem))
                  {
                     syncEntries.Remove(entry);
                  }
                  else
                  {
                     // With OnlySyncUncategorizedItems set, a note with any category is not
                     // written, and its row, if present, is just struck off.
                     if (!this._feedMapping.OnlySyncUncategorizedItems || String.IsNullOrEmpty(noteItem.Categories))
                     {
                        // only write uncategorized notes back to gmail in the sync host
                        // don't try to write a categorized item back if this is a new entry because it will be handled
                        // by the GMAIL notes controller

                        //handle category filters...
                        if (this._feedMapping.FilterByCategory || this._feedMapping.RestrictByCategory)
                        {
                           // hasCategory is true when the note carries one of the mapping's
                           // categories. FilterByCategory keeps only such notes and
                           // RestrictByCategory drops them. An excluded note that was paired has
                           // its message queued for deletion and its row struck off, so the
                           // deletion pass does not queue it a second time.
                           bool hasCategory = this._outlookService.ContainsFilteredCategory(noteItem.Categories, this._feedMapping.Categories);

                           //don't sync categorized notes...
                           if(hasCategory == false && this._feedMapping.FilterByCategory)
                           {

                              //remove the note from gmail
                              if (entry != null)
                              {
                                 deleteNotes.Add(existingNote);
                                 syncEntries.Remove(entry);
                              }

                              EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                              continue;
                           }

                           //restrict based on only sync categoried notes...
                           if(hasCategory == true && this._feedMapping.RestrictByCategory)
                           {
                              //remove the note from gmail
                              if (entry != null)
                              {
                                 deleteNotes.Add(existingNote);
                                 syncEntries.Remove(entry);
                              }

                              EventLogger.Trace("Skipping Entry - Excluded based on restricted filter.");
                              continue;
                           }
                        }

                        // if we have never synced this write and don't have an entry go find it
                        if (existingNote == null)
                        {
                           // Unpaired note: takes the first dated message with the same trimmed
                           // subject, ignoring case, that no row in this feed is bound to. For
                           // example, the note subject " Groceries " matches a message titled
                           // "groceries".
                           string subject = (noteItem.Subject != null) ? noteItem.Subject.Trim() : "";
                           var matchingNotes = gmailNotes.Where(x => String.Compare(x.Subject.Trim(), subject, StringComparison.OrdinalIgnoreCase) == 0 && x.Headers["Date"] != null);

                           // if we don't have an entry from the sync table check to see
                           // if we already have it in Gmail's table, compare the GMAIL_ENTRYID
                           // with the message id of the sync table row entry
                           existingNote = matchingNotes.FirstOrDefault(x => syncTable.FindByGoogleID(this._feedMapping.FeedId, x.Headers["Message-ID"]) == null);
                        }

                        try
                        {
                           //update the google note
                           string googleEntryId = (existingNote != null) ? existingNote.Headers["Message-ID"] : null;
                           if (existingNote == null)
                           {
                              existingNote = new MailMessage();
                           }

                           existingNote.Subject = (noteItem.Subject != null) ? noteItem.Subject.Trim() : "";
                           existingNote.Body = ParseUtil.TrimNewLinesAndClearNotes(noteItem.Body);
                           existingNote.IsBodyHtml = false;

                           if (googleEntryId == null)
                           {
                              if (this.OnStatus != null)
                              {
                                 this.OnStatus("Inserting Gmail note ...", ((noteItem != null) ? noteItem.Subject : ""), index, outlookNotes.Count);
                              }

                              existingNote = this._notesService.InsertMessage(this._feedMapping.DocumentFolderUri, existingNote);
                              googleEntryId = existingNote.Headers["Message-ID"];
                           }
                           else
                           {
                              if (this.OnStatus != null)
                              {
                                 this.OnStatus("Updating Gmail note ...", ((noteItem != null) ? noteItem.Subject : ""), index, outlookNotes.Count);
                              }

                              // The old entry is removed before the update, because the message is
                              // written again and its Message-ID is read back. A new ID is then
                              // stored in place of the old one, as a new row (ID -1 makes Set insert).
                              if (entry != null)
                              {
                                 syncTable.RemoveEntry(entry);
                                 entry.ID = -1;
                              }

                              existingNote = this._notesService.UpdateMessage(this._feedMapping.DocumentFolderUri, existingNote);
                              googleEntryId = existingNote.Headers["Message-ID"];
                           }

                           if (entry == null)
                           {
                              entry = new SyncEntry();
                           }

                           entry.GOOGLE_ENTRYID = googleEntryId;
                           entry.GOOGLE_ENTRYURI = googleEntryId;
                           entry.GOOGLE_SOURCE = this._feedMapping.DocumentFolderUri;
                           // Taken from the Date header of the message the service returned; the
                           // Gmail-side IsModified compares against it on the next Gmail to
                           // Outlook pass.
                           entry.GOOGLE_LASTUPDATE = DateTime.Parse(existingNote.Headers["Date"], DateTimeFormatInfo.InvariantInfo);
                           entry.OUTLOOK_ENTRYID = noteItem.EntryID;
                           // Stored in UTC, as the Outlook-side IsModified compares UTC times.
                           entry.OUTLOOK_LASTUPDATE = noteItem.LastModificationTime.ToUniversalTime();
                           entry.OUTLOOK_FOLDERID = folder.EntryID;
                           entry.FEEDID = this._feedMapping.FeedId;
                           syncTable.Set(entry, true);
                        }
                        catch (System.Exception oEx)
                        {
                           // Same error rule as the Gmail to Outlook pass: an abort returns at
                           // once, and unless OnError sets bContinue to false the method returns
                           // false.
                           if (this._abortSync == true)
                           {
                              return false;
                           }

                           bool bContinue = true;

                           if (this.OnError != null)
                           {
                              this.OnError(oEx, this._feedMapping, this.ActiveSubject, ref bContinue);
                           }

                           if (bContinue == true)
                           {
                              return false;
                           }
                        }

                        // Struck off after a write or a tolerated error, so the row is not taken
                        // for a deleted note.
                        if (entry != null)
                        {
                           syncEntries.Remove(entry);
                        }
                     }
                     else if (entry != null)
                     {
                        syncEntries.Remove(entry);
                     }
                  }
               }
            }
         }

         // delete the rest
         if (syncEntries.Any() == true && this._abortSync == false)
         {
            // Each leftover row belongs to an Outlook note no longer found. Its message is looked
            // up in the mapping's mailbox and queued only if it exists and deletes are allowed;
            // rows are not removed here.
            syncEntries.ForEach(x => 
            { 
               MailMessage googleNote = this._notesService.FindByMessageId(this._feedMapping.DocumentFolderUri, x.GOOGLE_ENTRYID);

               if (googleNote != null && this._feedMapping.AllowDeletes)
               {
                  deleteNotes.Add(googleNote);
               }
            });
         }

         // Queued messages are confirmed through the dialog when ConfirmDeletes is set, and a
         // cancel clears the list; without confirmation the initial selection is used as it
         // stands.
         if (deleteNotes.Any() == true && this._feedMapping.AllowDeletes && this._abortSync == false)
         {
            frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Google, frmDeleteItems.DeleteItemType.Note, "(" + this._feedMapping.Username + ") " + this._feedMapping.DocumentFolderName);
            deleteNotes.ForEach(x => { frmDelItems.AddSelection(x.Subject, x, false); });

            List<frmDeleteItems.DeleteEntry> deleteEntries = frmDelItems.GetSelection();

            if (this._feedMapping.ConfirmDeletes == true && deleteEntries.Count > 0)
            {
               DialogResult result = frmDelItems.ShowDialog();

               if (result == DialogResult.OK)
               {
                  deleteEntries = frmDelItems.GetSelection();
               }
               else
               {
                  deleteEntries.Clear();
               }
            }

            if (deleteEntries.Any())
            {
               index = 0;
               List<frmDeleteItems.DeleteEntry> confirmedEntries = deleteEntries.Where(x => x.Delete == true).ToList();

               // Only the entries marked for deletion are removed from Gmail, each followed by its
               // row.
               foreach (frmDeleteItems.DeleteEntry entry in confirmedEntries)
               {
                  MailMessage googleNote = entry.Object as MailMessage;
                  string googleEntryId = googleNote.Headers["Message-ID"];
                  SyncEntry syncEntry = syncTable.FindByGoogleID(this._feedMapping.FeedId, googleEntryId);

                  if (this.OnStatus != null)
                  {
                     this.OnStatus("Deleting Gmail note ...", googleNote.Subject, ++index, confirmedEntries.Count);
                  }

                  this._notesService.DeleteMessage(this._feedMapping.DocumentFolderUri, googleNote);

                  if (syncEntry != null)
                  {
                     syncTable.RemoveEntry(syncEntry);
                  }
               }

               // Afterwards every listed entry, deleted or not, has any remaining row removed by
               // Message-ID, so messages that the user kept are no longer paired with a note.
               deleteEntries.ForEach(x => 
               {
                  SyncEntry syncEntry = syncTable.FindByGoogleID(this._feedMapping.FeedId, (x.Object as MailMessage).Headers["Message-ID"]);

                  if(syncEntry != null)
                  {
                     syncTable.RemoveEntry(syncEntry);
                  }
               });
            }
         }

         return true;
      }

      public void Dispose()
      {
         // Releases the IMAP service; the Outlook application object is not released here.
         this._notesService.Dispose();
      }

      public void Initialize()
      {
         // Passes the application name to the IMAP service's Initialize.
         this._notesService.Initialize("torraLia");
      }

      public void Unauthorize()
      {
         // Forwards to the service's Unauthorize.
         this._notesService.Unauthorize();
      }

      #endregion
   }
}
