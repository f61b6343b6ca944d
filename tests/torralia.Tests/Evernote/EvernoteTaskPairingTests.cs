/*
 * Syncs tasks between an Outlook tasks folder and an Evernote notebook in a time zone east of UTC,
 * then checks three rules. A note pairs with the Outlook task that has its title and due day
 * instead of creating a duplicate. Outlook text below the EN-LINK line reaches the note. When both
 * sides change, the later edit wins. phone writes to the Evernote side directly, between job.Sync
 * calls.
 */
using System;
using System.Linq;
using Evernote.EDAM.Type;
using EvernoteLib;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Evernote
{
    [Collection("Outlook stand-in")]
    public class EvernoteTaskPairingTests
    {
        // East of UTC (the zone is set for this test alone: its collection runs alone), a mapping
        // with the note's reminder as the due date: a note pairs with the Outlook task of its title
        // and due day; text below the link line goes up; of two edits the later one, made in
        // Outlook, wins.
        [Fact]
        public void TasksPairByDueDayKeepTextBelowTheLinkAndTheLaterEditWins()
        {
            // InZone sets the time zone only for the callback; the collection keeps other tests
            // from running meanwhile.
            OutlookUser.InZone("Asia/Tokyo", () =>
            {
                var account = new EvernoteAccount();
                var phone = account.Open();
                // The reminder is local midnight converted to UTC, which in Tokyo is 15:00 UTC on
                // the previous day. Pairing by due day must therefore compare local days.
                phone.InsertNote(new Note { Title = "Dentist", NotebookGuid = account.Tasks.Guid, Content = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><!DOCTYPE en-note SYSTEM \"http://xml.evernote.com/pub/enml2.dtd\"><en-note><div>Dentist</div></en-note>",
                    Attributes = new NoteAttributes { ReminderTime = (long)EverNoteService.ConvertToUnixTimestamp(new DateTime(2030, 5, 1).ToUniversalTime()) } });
                using (var job = new OutlookUser())
                {
                    var folder = job.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                    var dentist = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                    dentist.Subject = "Dentist";
                    dentist.DueDate = new DateTime(2030, 5, 1);
                    dentist.Save();
                    var trip = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                    trip.Subject = "Plan trip";
                    // The body has text above and below the EN-LINK line; the note is checked for
                    // Ask Ann, the text below it.
                    trip.Body = "Book hotel\r\nEN-LINK: https://www.evernote.com/Home.action#st=p&n=x\r\nAsk Ann";
                    trip.Save();

                    var mapping = new TaskFeedMapping { Username = account.User, Password = "secret", GoogleFeedPath = account.Tasks.Guid, GoogleFeedName = "Tasks",
                        PrimarySyncDirection = SyncDirection.Google2Outlook, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID };
                    job.Sync(s => s.TaskMappingsEvernote.Add(mapping), tasks: true);
                    // Single shows the note matched the existing Dentist task and added no second
                    // one.
                    Assert.Single(folder.Items.Cast<Outlook.TaskItem>(), x => x.Subject == "Dentist");
                    var note = phone.GetNotes(account.Tasks.Guid).Notes.Single(n => n.Title == "Plan trip");
                    Assert.Contains("Ask Ann", phone.GetNote(note.Guid).Content);

                    // Each pause puts an edit in its own second, so which edit is later stays
                    // clear even at one-second precision.
                    System.Threading.Thread.Sleep(1100);
                    note = phone.GetNote(note.Guid);
                    note.Title = "Plan trip (phone)";
                    phone.UpdateNote(note);
                    System.Threading.Thread.Sleep(1100);
                    // The task is fetched again by EntryID before editing, so the edit starts from
                    // what the sync wrote.
                    trip = folder.Items.Cast<Outlook.TaskItem>().Single(x => x.EntryID == trip.EntryID);
                    trip.Subject = "Plan trip (Outlook)";
                    trip.Save();
                    job.Sync(null, tasks: true);
                    // The Outlook edit came last, so its subject replaces the phone's title on the
                    // note.
                    Assert.Equal("Plan trip (Outlook)", phone.GetNote(note.Guid).Title);
                }
            });
        }
    }
}
