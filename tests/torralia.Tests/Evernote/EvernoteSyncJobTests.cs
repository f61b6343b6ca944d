using System;
using System.Linq;
using EvernoteLib;
using Microsoft.Office.Interop.Outlook;
using torralia.core.configuration;
using Xunit;

namespace torralia.Tests.Evernote
{
    /// <summary>
    /// Outlook tasks to and from Evernote notes as a new user runs it: tasks in Outlook (one with a
    /// reminder, one done), a mapping to a notebook of the account, the add-in's task sync; the
    /// notes are read and one is edited from another device, and the next sync carries it back.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class EvernoteSyncJobTests
    {
        [Fact]
        public void TaskJobCarriesTasksBothWays()
        {
            var account = new EvernoteAccount();
            using (var outlook = new OutlookUser(addin: true))
            {
                MAPIFolder folder = outlook.Folder(OlDefaultFolders.olFolderTasks);
                var rent = (TaskItem)folder.Items.Add(OlItemType.olTaskItem);
                rent.Subject = "Pay rent";
                rent.Body = "Bank transfer\r\nto Mr. O'Brien";
                rent.ReminderSet = true;
                rent.ReminderTime = DateTime.Today.AddDays(1).AddHours(9);
                rent.Save();
                var taxes = (TaskItem)folder.Items.Add(OlItemType.olTaskItem);
                taxes.Subject = "File taxes";
                taxes.Complete = true;
                taxes.Save();

                outlook.Sync(s => s.TaskMappingsEvernote.Add(new TaskFeedMapping { Username = account.User, Password = "secret", GoogleFeedPath = account.Tasks.Guid, GoogleFeedName = "Tasks", SyncTasksByReminderDateTime = true, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }),
                             c => c.OnSyncTasks());

                var phone = account.Open();
                var notes = phone.GetNotes(account.Tasks.Guid).Notes.ToDictionary(n => n.Title);
                Assert.Equal(new[] { "File taxes", "Pay rent" }, notes.Keys.OrderBy(k => k));
                var rentNote = phone.GetNote(notes["Pay rent"].Guid);
                // The body is ENML, one div a line; the reminder is Unix milliseconds in UTC.
                Assert.Contains("<en-note><div>Bank transfer</div><div>to Mr. O'Brien</div></en-note>", rentNote.Content.Replace("\n", ""));
                Assert.Equal(DateTime.Today.AddDays(1).AddHours(9).ToUniversalTime(), EverNoteService.ConvertFromUnixTimestamp(rentNote.Attributes.ReminderTime));
                Assert.NotEqual(0, phone.GetNote(notes["File taxes"].Guid).Attributes.ReminderDoneTime);

                rentNote.Title = "Pay rent (May)";
                phone.UpdateNote(rentNote);
                outlook.Sync(null, c => c.OnSyncTasks());
                var seen = (TaskItem)outlook.App.Session.GetItemFromID(rent.EntryID);
                Assert.Equal("Pay rent (May)", seen.Subject);
                Assert.StartsWith("Bank transfer\r\nto Mr. O'Brien", seen.Body);
            }
        }
    }
}
