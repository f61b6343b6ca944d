/*
 * Checks that a SimpleNote note whose first line only begins an Outlook note's title arrives as a
 * separate note. The test seeds one note on each side, runs one notes sync with a
 * server-to-Outlook mapping, and then reads the folder's note bodies.
 */
using System;
using System.IO;
using System.Linq;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.SimpleNote
{
    /// <summary>
    /// Tests in one xUnit collection never run in parallel, so they use the shared Outlook session
    /// one at a time.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class SimplenoteTitleMatchTests
    {
        // A new SimpleNote note whose title only begins an Outlook note's title comes in as a note
        // of its own.
        [Fact]
        public void NewNoteDoesNotTakeOverANoteWithALongerTitle()
        {
            string user = SimplenoteAccount.Create("secret");
            var phone = SimplenoteAccount.Open(Path.Combine(Path.GetTempPath(), "torralia-tests", "simplenote-" + Guid.NewGuid().ToString("N")), user, "secret");
            phone.Save(new Sharpnote.Note { Content = "Todo\r\nbuy stamps" });
            using (var job = new OutlookUser())
            {
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                var monday = (Outlook.NoteItem)folder.Items.Add(Outlook.OlItemType.olNoteItem);
                monday.Body = "Todo for Monday\r\ncall Ann";
                monday.Save();
                job.Sync(s => s.NotesMappingsSimplenote.Add(new NotesFeedMapping { Username = user, Password = "secret", DocumentFolderUri = "", DocumentFolderName = "",
                    PrimarySyncDirection = SyncDirection.Google2Outlook, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }), notes: true);
                // Sorting by length, longest first, makes the expected order fixed. Exactly two
                // bodies means the two notes were not merged.
                Assert.Equal(new[] { "Todo for Monday\r\ncall Ann", "Todo\r\nbuy stamps" }, folder.Items.Cast<Outlook.NoteItem>().Select(x => x.Body).OrderByDescending(x => x.Length));
            }
        }
    }
}
