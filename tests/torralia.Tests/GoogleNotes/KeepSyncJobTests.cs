/*
 * Runs a full round trip between the Outlook notes folder and Keep. Phone opens the same account
 * with its own cache in a separate subfolder and syncs once, so it starts from the server's state.
 * The test uses it both to check what the Outlook sync uploaded and to make edits that the next
 * Outlook sync must bring back. The assertions show the mapping: a note's first body line becomes
 * the title, and the rest becomes its one list item.
 */
using System;
using System.IO;
using System.Linq;
using GoogleLib.Models.Keep;
using GoogleLib.Service;
using torralia.core;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.GoogleNotes
{
    [Collection("Outlook stand-in")]
    public class KeepSyncJobTests
    {
        /// <summary>The same Keep account seen from another device (its own cache).</summary>
        public static KeepService Phone(string dir, string user)
        {
            // The "phone" subfolder keeps this cache apart from the job's cache under the same
            // directory.
            var phone = KeepService.CreateInstance(Path.Combine(dir, "phone"), user);
            phone.Credentials = new System.Net.NetworkCredential(user, "secret");
            phone.Initialize();
            // The initial sync loads the server's notes, so GetNotes sees them.
            phone.Sync();
            return phone;
        }

        // A new user maps the Outlook notes folder to Keep, uncategorized notes only: two notes go to
        // Keep (the categorized one is skipped); a note edited and one added on the phone come into
        // Outlook on the next sync.
        [Fact]
        public void OutlookNotesGoToKeepAndKeepChangesComeBack()
        {
            using (var job = new OutlookUser())
            {
                string user = "k" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                foreach (var body in new[] { "Groceries\r\nmilk, eggs", "Meeting\r\nagenda", "Diary\r\ndear diary" })
                {
                    var note = (Outlook.NoteItem)folder.Items.Add(Outlook.OlItemType.olNoteItem);
                    note.Body = body;
                    // The categorized note is kept out of Keep by OnlySyncUncategorizedItems, but
                    // it stays in Outlook, as the final list expects.
                    if (body.StartsWith("Diary")) note.Categories = "Personal";
                    note.Save();
                }

                var mapping = new NotesFeedMapping() { FeedName = "Keep", Username = user, Password = "secret", DocumentFolderUri = "root", DocumentFolderName = "Keep notes",
                    OnlySyncUncategorizedItems = true, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID };
                job.Sync(s => s.NotesMappingKeep.Add(mapping), notes: true);

                using (var phone = Phone(job.Dir, user))
                {
                    var notes = phone.GetNotes().ToList();
                    Assert.Equal(new[] { "Groceries", "Meeting" }, notes.Select(x => x.title).OrderBy(x => x));
                    // The text after the first line must be the note's only list item.
                    Assert.Equal("milk, eggs", phone.GetListItems(notes.Single(x => x.title == "Groceries").id).Single().text);

                    var meeting = phone.GetListItems(notes.Single(x => x.title == "Meeting").id).Single();
                    meeting.text = "agenda, minutes";
                    // AddNote also saves the edited existing item.
                    phone.AddNote(meeting);
                    var call = new GKNote() { title = "Call the bank" };
                    phone.AddNote(call);
                    var item = phone.GetOrCreateListItems(call.id);
                    item.text = "about the loan";
                    phone.AddNote(item);
                    // The phone sync pushes both changes before the Outlook side syncs.
                    phone.Sync();
                }
                job.Sync(null, notes: true);

                var bodies = folder.Items.Cast<Outlook.NoteItem>().Select(x => x.Body.Replace("\r\n", "\n")).OrderBy(x => x).ToList();
                // All four bodies are expected: Diary untouched, Meeting with its new item text,
                // and the phone's new note with its title as the first line.
                Assert.Equal(new[] { "Call the bank\nabout the loan", "Diary\ndear diary", "Groceries\nmilk, eggs", "Meeting\nagenda, minutes" }, bodies);
            }
        }
    }
}
