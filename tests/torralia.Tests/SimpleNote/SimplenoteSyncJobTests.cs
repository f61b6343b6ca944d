using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using torralia.core;
using torralia.core.configuration;
using Xunit;

namespace torralia.Tests.SimpleNote
{
    /// <summary>
    /// Outlook notes to and from SimpleNote as a new user runs it: notes in Outlook, a mapping to a
    /// new SimpleNote account, the add-in's notes sync; read and edited from another device, and the
    /// next sync carries the edit back.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class SimplenoteSyncJobTests
    {
        [Fact]
        public void NotesJobCarriesNotesBothWays()
        {
            string user = SimplenoteAccount.Create("secret");
            var phone = SimplenoteAccount.Open(Path.Combine(Path.GetTempPath(), "torralia-tests", "simplenote-" + Guid.NewGuid().ToString("N")), user, "secret");
            using (var outlook = new OutlookUser(addin: true))
            {
                MAPIFolder folder = outlook.Folder(OlDefaultFolders.olFolderNotes);
                var groceries = (NoteItem)folder.Items.Add(OlItemType.olNoteItem);
                groceries.Body = "Groceries\r\nmilk, eggs";
                groceries.Categories = "Home";
                groceries.Save();
                var call = (NoteItem)folder.Items.Add(OlItemType.olNoteItem);
                call.Body = "Call Bob\r\nabout the car";
                call.Save();

                // The account is checked as the mapping dialog checks it: a wrong password is refused.
                var error = Assert.Throws<System.Exception>(() => NotesSimplenoteController.ValidateAccount(outlook.App, outlook.Settings, new NotesFeedMapping { Username = user, Password = "wrong" }));
                Assert.StartsWith("Operation failed", error.Message);

                outlook.Sync(s => s.NotesMappingsSimplenote.Add(new NotesFeedMapping { Username = user, Password = "secret", DocumentFolderUri = "", DocumentFolderName = "", AutoSyncCategoryWithTags = true, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }),
                             c => c.OnSyncNotes());

                var notes = phone.GetNotes(null).ToDictionary(n => n.Content.Split('\r', '\n')[0]);
                Assert.Equal(new[] { "Call Bob", "Groceries" }, notes.Keys.OrderBy(k => k));
                Assert.Equal("Groceries\r\nmilk, eggs", notes["Groceries"].Content);
                // With tags as categories the note's tags are its Outlook categories.
                Assert.Equal(new[] { "Home" }, notes["Groceries"].Tags);

                // Times are compared to the second: the edit comes a second after the sync.
                System.Threading.Thread.Sleep(1100);
                var edited = phone.GetNote(notes["Call Bob"].Id);
                edited.Content = "Call Bob\r\nabout the car, and the bike";
                phone.Save(edited);
                outlook.Sync(null, c => c.OnSyncNotes());
                Assert.Equal("Call Bob\r\nabout the car, and the bike", ((NoteItem)outlook.App.Session.GetItemFromID(call.EntryID)).Body);
            }
        }
    }
}
