using System;
using System.Linq;
using PocketInformantLib;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.PocketInformant
{
    /// <summary>
    /// The collection runs alone and shares the process with the Gmail tests, because OutlookUser
    /// sets process-wide environment variables and the static Controller.ProfileName.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class PISyncJobTests
    {
        /// <summary>Outlook's task "Pay rent" (due, high), mapped with the password given to a new Pocket Informant folder "Home".</summary>
        static TaskFeedMapping PayRent(OutlookUser job, PIAccount account, PIService phone, string password)
        {
            // The folder is created through the phone, and its uid and title fill the mapping's
            // GoogleFeedPath and GoogleFeedName, so these fields name a Pocket Informant folder
            // here.
            var home = phone.createFolder("Home");
            var folder = job.Folder(Outlook.OlDefaultFolders.olFolderTasks);
            // The task goes into the user's default tasks folder, so callers that add more tasks
            // there see "Pay rent" alongside them.
            var rent = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
            rent.Subject = "Pay rent";
            rent.DueDate = new DateTime(2030, 5, 1);
            rent.Importance = Outlook.OlImportance.olImportanceHigh;
            rent.Save();
            // The password comes from the caller rather than the account, so
            // AWrongPasswordSyncsNothing can map with "guess" while the phone signed in with the
            // real one.
            return new TaskFeedMapping() { FeedName = "PI", Username = account.User, Password = password, GoogleFeedPath = home.uid, GoogleFeedName = home.title,
                OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID };
        }

        // Outlook tasks (one due, one completed) go to a Pocket Informant folder; a task edited there
        // comes back into Outlook on the next sync.
        [Fact]
        public void TasksGoToTheServerAndEditsComeBack()
        {
            using (var job = new OutlookUser())
            {
                // The account has a new random user name, and the first sign-in sets its password;
                // SignIn also fills the phone's cache.
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var mapping = PayRent(job, account, phone, PIAccount.Password);
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                var taxes = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                taxes.Subject = "File taxes";
                taxes.Save();
                // The task is completed after its first save, and the server copy is later checked
                // for Completed.
                taxes.MarkComplete();
                // The mapping is added only here; the later job.Sync(null, ...) reads it back from
                // the saved settings.
                job.Sync(s => s.TaskMappingsPocketInformant.Add(mapping), tasks: true);

                // Task tests set only the second RefreshCache flag, the event test only the third
                // and the note test only the first, each matching the kind read back.
                phone.RefreshCache(false, true, false);
                var tasks = phone.GetTasks(mapping.GoogleFeedPath);
                Assert.Equal(new[] { "File taxes", "Pay rent" }, tasks.Select(x => x.title).OrderBy(x => x));
                var sent = tasks.Single(x => x.title == "Pay rent");
                // Only the date part is compared, so any time of day on the server's due date does
                // not matter.
                Assert.Equal(new DateTime(2030, 5, 1), sent.DueDate.Date);
                Assert.Equal(PIPriorityEnum.High, sent.priority);
                Assert.True(tasks.Single(x => x.title == "File taxes").Completed);

                sent.title = "Pay rent (May)";
                sent.location = null;
                phone.Update(new[] { sent });
                // The edit is made and the phone's session ended before Outlook syncs again, so
                // that sync meets the renamed task on the server.
                phone.SessionEnd();
                job.Sync(null, tasks: true);
                // Two subjects with the new name means the edit replaced "Pay rent" in Outlook and
                // added no copy.
                Assert.Equal(new[] { "File taxes", "Pay rent (May)" }, folder.Items.Cast<Outlook.TaskItem>().Select(x => x.Subject).OrderBy(x => x));
            }
        }

        // Only a leading "A1:" code is the task's priority code; one inside the subject stays in the title.
        [Fact]
        public void APriorityCodeIsReadOnlyAtTheStart()
        {
            using (var job = new OutlookUser())
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var mapping = PayRent(job, account, phone, PIAccount.Password);
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                // "B2: Call Ann" starts with a code and "Ask room B2: projector" has one in the
                // middle, so only the first loses it.
                foreach (var subject in new[] { "B2: Call Ann", "Ask room B2: projector" })
                {
                    var task = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                    task.Subject = subject;
                    task.Save();
                }
                job.Sync(s => s.TaskMappingsPocketInformant.Add(mapping), tasks: true);

                phone.RefreshCache(false, true, false);
                var tasks = phone.GetTasks(mapping.GoogleFeedPath);
                // "B2: Call Ann" loses "B2:" and keeps its leading space as " Call Ann". Ordinal
                // order puts the space (0x20) before "A" (0x41) and "P", which gives the order
                // expected here.
                Assert.Equal(new[] { " Call Ann", "Ask room B2: projector", "Pay rent" }, tasks.Select(x => x.title).OrderBy(x => x, StringComparer.Ordinal));
                // The code inside the second subject sets no fcPriority.
                Assert.Null(tasks.Single(x => x.title.StartsWith("Ask")).fcPriority);
            }
        }

        // A word typed in the Outlook field mapped to the star flags the task; it does not stop its sync.
        [Fact]
        public void AWordInTheStarFieldFlagsTheTask()
        {
            // addin: its window watcher closes an error window, so a failed sync ends the test.
            using (var job = new OutlookUser(addin: true))
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var mapping = PayRent(job, account, phone, PIAccount.Password);
                // Single holds because PayRent added the only task in this user's new store.
                var rent = job.Folder(Outlook.OlDefaultFolders.olFolderTasks).Items.Cast<Outlook.TaskItem>().Single();
                // The text user property "Starred" holds a word, not a yes/no value, and the field
                // map below sends it to the Star field; the server task must come out flagged.
                rent.UserProperties.Add("Starred", Outlook.OlUserPropertyType.olText).Value = "yes";
                rent.Save();
                mapping.SyncOutlookUserDefinedFields = true;
                mapping.FieldMapping = new[] { new TaskFeedMapping.TaskFieldMap { OutlookFieldName = "Starred", ToodledoFieldName = TaskFeedMapping.ToodledoMappedField.Star } };
                job.Sync(s => s.TaskMappingsPocketInformant.Add(mapping), tasks: true);

                phone.RefreshCache(false, true, false);
                Assert.True(phone.GetTasks(mapping.GoogleFeedPath).Single(x => x.title == "Pay rent").flagged);
            }
        }

        // A mapping whose password the server refuses syncs nothing.
        [Fact]
        public void AWrongPasswordSyncsNothing()
        {
            using (var job = new OutlookUser())
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                // Only the mapping has the wrong password; the account exists, since the phone
                // signed in with the right one.
                var mapping = PayRent(job, account, phone, "guess");
                // The error dialog closes itself, as the user may set it to.
                job.Sync(s => { s.TaskMappingsPocketInformant.Add(mapping); s.ERRORDLG_AUTOCLOSE = true; s.ERRORDLG_TIMEOUT = 1; }, tasks: true);

                phone.RefreshCache(false, true, false);
                // Nothing reached the server, and Outlook still holds only "Pay rent", so nothing
                // came back from it either.
                Assert.Empty(phone.GetTasks(mapping.GoogleFeedPath));
                Assert.Single(job.Folder(Outlook.OlDefaultFolders.olFolderTasks).Items.Cast<Outlook.TaskItem>());
            }
        }

        // Outlook events in the sync range (one recurring, one meeting with attendees, one plain) go to
        // a Pocket Informant calendar; an event renamed there comes back into Outlook.
        [Fact]
        public void EventsGoToTheServerAndEditsComeBack()
        {
            using (var job = new OutlookUser())
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var calendar = phone.getCalendars(true).Single();
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                // A day a week ahead keeps all three events inside the sync range.
                var day = DateTime.Today.AddDays(7);
                var standup = (Outlook.AppointmentItem)folder.Items.Add("IPM.Appointment");
                standup.Subject = "Standup";
                standup.Start = day.AddHours(9);
                standup.End = standup.Start.AddMinutes(15);
                var pattern = standup.GetRecurrencePattern();
                // The pattern is set before Save so the event is stored as weekly recurring; the
                // server copy must report IsRepeating.
                pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                standup.Save();
                var review = (Outlook.AppointmentItem)folder.Items.Add("IPM.Appointment");
                review.Subject = "Review";
                review.Start = day.AddDays(1).AddHours(14);
                review.End = review.Start.AddHours(1);
                // As a meeting with two recipients and SyncParticipants set, the attendees go to
                // the server, and the check below keeps only addresses containing "example".
                review.MeetingStatus = Outlook.OlMeetingStatus.olMeeting;
                review.Recipients.Add("ann@example.org");
                review.Recipients.Add("bob@example.org");
                review.Save();
                var lunch = (Outlook.AppointmentItem)folder.Items.Add("IPM.Appointment");
                lunch.Subject = "Lunch";
                lunch.Start = day.AddDays(2).AddHours(12);
                lunch.End = lunch.Start.AddHours(1);
                lunch.Save();

                var mapping = new CalendarFeedMapping() { FeedName = "PI", Username = account.User, Password = PIAccount.Password, GoogleFeedPath = calendar.uid, GoogleFeedName = calendar.title,
                    OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID, SyncParticipants = true,
                    // The stand-in does not mark the user's own meeting as organized (olResponseOrganized).
                    OnlySyncAcceptedMeetings = false };
                // The first sync sends all three events.
                job.Sync(s => s.CalendarMappingsPocketInformant.Add(mapping), calendars: true);
                // The meeting is edited once more (a second later: changes are told by their
                // modification time); its attendees stay as they were.
                System.Threading.Thread.Sleep(1100);
                // The location changes after at least a second, so the second sync sees a newer
                // modification time. The attendees checked below must still be the two sent by the
                // first sync.
                review.Location = "Room 1";
                review.Save();
                job.Sync(null, calendars: true);

                // Only the third flag is set, refreshing the cached events that GetEvents reads.
                phone.RefreshCache(false, false, true);
                var events = phone.GetEvents(calendar.uid);
                Assert.Equal(new[] { "Lunch", "Review", "Standup" }, events.Select(x => x.title).OrderBy(x => x));
                Assert.True(events.Single(x => x.title == "Standup").IsRepeating);
                Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, events.Single(x => x.title == "Review").Attendees.Select(x => x.email).Where(x => x.Contains("example")).OrderBy(x => x));

                var sent = events.Single(x => x.title == "Lunch");
                // The rename is made on the phone and sent with Update; SessionEnd closes the
                // phone's session before Outlook syncs.
                sent.title = "Lunch with Ann";
                phone.Update(new[] { sent });
                phone.SessionEnd();
                job.Sync(null, calendars: true);
                // Three subjects with the new title means the rename replaced "Lunch" in Outlook
                // and added no copy.
                Assert.Equal(new[] { "Lunch with Ann", "Review", "Standup" }, folder.Items.Cast<Outlook.AppointmentItem>().Select(x => x.Subject).OrderBy(x => x));
                // A sync with nothing changed leaves the meeting (whose location has its own stamp) alone.
                var reviewed = folder.Items.Cast<Outlook.AppointmentItem>().Single(x => x.Subject == "Review").LastModificationTime;
                // A further sync with no edits on either side must not save "Review" again, so its
                // modification time stays the same.
                job.Sync(null, calendars: true);
                Assert.Equal(reviewed, folder.Items.Cast<Outlook.AppointmentItem>().Single(x => x.Subject == "Review").LastModificationTime);
            }
        }

        // Outlook notes go to a Pocket Informant folder; a note edited there comes back.
        [Fact]
        public void NotesGoToTheServerAndEditsComeBack()
        {
            using (var job = new OutlookUser())
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var home = phone.createFolder("Home");
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                // The first line of each body becomes the server note's title, for example
                // "Recipe\nflour, water" arrives titled "Recipe".
                foreach (var body in new[] { "Recipe\nflour, water", "Ideas\nsail round the world" })
                {
                    var note = (Outlook.NoteItem)folder.Items.Add("IPM.StickyNote");
                    note.Body = body;
                    note.Save();
                }

                // Notes mappings name the server folder through DocumentFolderUri and
                // DocumentFolderName, filled from the folder made on the phone.
                var mapping = new NotesFeedMapping() { FeedName = "PI", Username = account.User, Password = PIAccount.Password, DocumentFolderUri = home.uid, DocumentFolderName = home.title,
                    OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID };
                job.Sync(s => s.NotesMappingsPocketInformant.Add(mapping), notes: true);

                phone.RefreshCache(true, false, false);
                var notes = phone.GetNotes(home.uid);
                Assert.Equal(new[] { "Ideas", "Recipe" }, notes.Select(x => x.title).OrderBy(x => x));

                var recipe = notes.Single(x => x.title == "Recipe");
                // Only the note text is changed on the phone; the check looks for "salt" anywhere
                // in the Outlook body.
                recipe.note = "flour, water, salt";
                phone.Update(new[] { recipe });
                phone.SessionEnd();
                job.Sync(null, notes: true);
                Assert.Contains(folder.Items.Cast<Outlook.NoteItem>(), x => x.Body.Contains("salt"));
            }
        }
    }
}
