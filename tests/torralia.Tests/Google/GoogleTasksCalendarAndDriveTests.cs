/*
 * Runs full sync round trips between an Outlook user and a Google account for four setups: tasks
 * mapped to a calendar, tasks mapped to a task list, a calendar mapping whose stored path no
 * longer exists, and notes mapped to Drive. Each test seeds items, adds a mapping to the settings
 * through the callback of user.Sync, and then edits the other side through a new Google service
 * instance. It syncs again and asserts which value survived. Pauses of just over a second between
 * edits keep the two sides' change times apart, so the newer-edit rule always has a clear winner.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GoogleLib.Service;
using torralia.core.configuration;
using Xunit;
using Event = Google.Apis.Calendar.v3.Data.Event;
using GTask = Google.Apis.Tasks.v1.Data.Task;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Google
{
    // The collection runs alone, after the parallel ones, so a test may move the process's local zone
    // (Mono reads TZ again once the cached zone is cleared).
    [Collection("Outlook stand-in")]
    public class GoogleTasksCalendarAndDriveTests
    {
        // Tasks as events of a Google calendar, east of UTC: a task with no due date stays out; a body with
        // "&" comes back as written; an event edited in Google after the task was edited in Outlook wins.
        [Fact]
        public void TasksAsEventsSkipUndatedKeepTheBodyAndLetTheNewerEditWin()
        {
            // InZone wraps the whole test, so every DateTime.Today and local time below is taken
            // in Tokyo's zone.
            OutlookUser.InZone("Asia/Tokyo", () =>
            {
                using (var user = new OutlookUser())
                using (var account = new GoogleAccount())
                {
                    // A local midnight here is 15:00 of the previous day in UTC, which is where a
                    // date-only due value could slip by a day.
                    var day = DateTime.Today.AddDays(2);
                    // This task has a null due date and SyncTasksByDueDateOnly is set, so it must
                    // not become an event; the single-summary assert below checks that.
                    GoogleSyncJobsTests.NewTask(user, "Undated", null);
                    var cartoon = GoogleSyncJobsTests.NewTask(user, "Cartoon", day);
                    // The ampersand must come back unescaped, which the Body assert at the end
                    // checks.
                    cartoon.Body = "Tom & Jerry";
                    cartoon.Save();
                    string calendarId;
                    // This instance only reads the calendar id; Single throws unless the account
                    // holds exactly one calendar.
                    using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                    {
                        google.Initialize(account.User);
                        calendarId = google.GetCalendarList().Single().Id;
                    }
                    var folder = user.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                    // The mapping is added through the callback so that the sync reads it from the
                    // user's settings.
                    user.Sync(s => s.TaskMappingGoogleCal.Add(new TaskFeedMapping
                    {
                        Username = account.User, GoogleFeedPath = calendarId, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID, SyncTasksByDueDateOnly = true
                    }), tasks: true);

                    // Each pause is over a second, so the Outlook edit is later than the first
                    // sync and the Google edit is later than the Outlook edit, even if times are
                    // kept to whole seconds.
                    Thread.Sleep(1100);
                    cartoon.Subject = "Cartoon (Outlook)";
                    cartoon.Save();
                    Thread.Sleep(1100);
                    using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                    {
                        google.Initialize(account.User);
                        google.RefreshCache();
                        // Only the dated task appears. It carries a "[Task] " prefix and still has
                        // the title from the first sync, because the Outlook rename has not been
                        // synced yet.
                        var events = google.GetEvents(calendarId);
                        Assert.Equal(new[] { "[Task] Cartoon" }, events.Select(x => x.Summary));
                        // Both sides have now changed since the last sync, and the Google side is
                        // the newer one.
                        events[0].Summary = "[Task] Cartoon (Google)";
                        google.UpdateEvent(events, calendarId);
                    }
                    // The newer Google title wins, so the Outlook subject becomes the title
                    // without its "[Task] " prefix.
                    user.Sync(tasks: true);

                    // The undated task is still in the folder, so it is excluded by subject before
                    // Single.
                    var task = GoogleSyncJobsTests.Items<Outlook._TaskItem>(folder).Single(x => x.Subject != "Undated");
                    Assert.Equal("Cartoon (Google)", task.Subject);
                    // Trim allows for whitespace added at the ends of the body on the round trip.
                    Assert.Equal("Tom & Jerry", task.Body.Trim());
                }
            });
        }

        // Google Tasks, east of UTC+12, completed tasks not synced: a completed Google task stays out of
        // Outlook; a reminder comes back at its time after a Google edit; a new due date keeps its day.
        [Fact]
        public void TaskListSkipsCompletedKeepsReminderAndDueDay()
        {
            // Kiritimati is UTC+14, so a local midnight is 10:00 of the previous day in UTC.
            OutlookUser.InZone("Pacific/Kiritimati", () =>
            {
                using (var user = new OutlookUser())
                using (var account = new GoogleAccount())
                {
                    var day = DateTime.Today.AddDays(2);
                    string listId;
                    using (var google = TaskService.CreateInstance(user.Dir, account.User))
                    {
                        google.Initialize(account.User);
                        listId = google.GetTaskLists().Single().Id;
                        // This completed task exists before the first sync;
                        // DoNotSyncCompletedTasks must keep it out of Outlook, as the subject
                        // assert below checks.
                        google.InsertTask(new List<GTask> { new GTask { Title = "Done", Parent = listId, Status = "completed" } });
                    }
                    var call = GoogleSyncJobsTests.NewTask(user, "Call", day);
                    call.ReminderSet = true;
                    // The reminder is set at 09:00 local on the due day and must read the same
                    // after a Google-side edit.
                    call.ReminderTime = day.AddHours(9);
                    call.Save();
                    var folder = user.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                    user.Sync(s => s.TaskMappings.Add(new TaskFeedMapping
                    {
                        Username = account.User, GoogleFeedPath = listId, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                        DoNotSyncCompletedTasks = true, SyncTaskPropInNotes = true
                    }), tasks: true);
                    Assert.Equal(new[] { "Call" }, GoogleSyncJobsTests.Items<Outlook._TaskItem>(folder).Select(x => x.Subject));

                    Thread.Sleep(1100);
                    using (var google = TaskService.CreateInstance(user.Dir, account.User))
                    {
                        google.Initialize(account.User);
                        google.RefreshCache();
                        // Only the title changes in Google, so the sync after it must leave the
                        // reminder as it was.
                        var task = google.GetTasks(listId).Single(x => x.Title == "Call");
                        task.Title = "Call mum";
                        google.UpdateTask(new List<GTask> { task });
                    }
                    user.Sync(tasks: true);
                    // Single also proves that the completed task stayed out after the second sync.
                    call = GoogleSyncJobsTests.Items<Outlook._TaskItem>(folder).Single();
                    Assert.Equal("Call mum", call.Subject);
                    Assert.Equal(day.AddHours(9), call.ReminderTime);

                    Thread.Sleep(1100);
                    // The due day moves one day later in Outlook and is pushed by the next sync.
                    call.DueDate = day.AddDays(1);
                    call.Save();
                    user.Sync(tasks: true);
                    using (var google = TaskService.CreateInstance(user.Dir, account.User))
                    {
                        google.Initialize(account.User);
                        google.RefreshCache();
                        // Due is a string, so only its date part is compared. For example, if the
                        // new local midnight were read as UTC it would give the previous day at
                        // 10:00, and the prefix would not match.
                        Assert.StartsWith(day.AddDays(1).ToString("yyyy-MM-dd"), google.GetTasks(listId).Single(x => x.Title == "Call mum").Due);
                    }
                }
            });
        }

        // A Google calendar mapped by a calendar that was since made anew under the same name is found by
        // its stored name "Work (owner)"; a private task's event is found by its title; a delete of more
        // than one batch answers for, and uncaches, each event it deleted.
        [Fact]
        public void CalendarFoundByNamePrivateEventByTitleAndEveryDeleteAnswered()
        {
            // There is no InZone here, so the test runs in the process's own zone.
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                var day = DateTime.Today.AddDays(3);
                using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    // A new calendar named "Work" is created. The mapping below points at a path
                    // that does not exist, with the stored name "Work (owner)".
                    string workId = google.CreateCalendar("Work").Id;
                    google.InsertEvent(new List<Event> { new Event { Summary = "Review", Start = google.ToDate(day.AddHours(9), false), End = google.ToDate(day.AddHours(10), false) } }, workId);
                    var folder = user.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                    // Sync2Google is false, so this sync only brings the Google events into
                    // Outlook.
                    user.Sync(s => s.FeedMappings.Add(new CalendarFeedMapping
                    {
                        Username = account.User, GoogleFeedPath = "removed@group.calendar.google.com", GoogleFeedName = "Work (owner)", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                        Sync2Google = false, UseDefSyncRange = false, SyncUseAllItems = true
                    }), calendars: true);
                    Assert.Equal(new[] { "Review" }, GoogleSyncJobsTests.Items<Outlook._AppointmentItem>(folder).Select(x => x.Subject));
                    // After the sync, the mapping's path holds the id of the calendar that was
                    // found by name.
                    Assert.Equal(workId, user.Settings.FeedMappings.Single().GoogleFeedPath);

                    // There are 51 all-day events, enough to span more than one batch. Each
                    // result's Item is the created event, which carries its id.
                    var events = google.InsertEvent(Enumerable.Range(0, 51).Select(i => new Event { Summary = "[Task] Item " + i, Start = google.ToDate(day, true), End = google.ToDate(day.AddDays(1), true) }).ToList(), workId)
                        .Select(x => x.Item).ToList();
                    // Titles match exactly: among Item 0 to Item 50, only Item 7 may come back,
                    // not Item 17, 27, 37 or 47.
                    Assert.Equal(new[] { events[7].Id }, google.FindEvent(workId, "[Task] Item 7", day, false, true).Select(x => x.Id));

                    // The results must be one per deleted event and in the same order as the
                    // input, as the next assert checks.
                    var deleted = google.DeleteEvent(events, workId);
                    Assert.Equal(events.Select(x => x.Id), deleted.Select(x => x.Item.Id));
                    // This read does not refresh the cache first, so only "Review" remaining shows
                    // that each deleted event was also dropped from the cache.
                    Assert.Equal("Review", google.GetEvents(workId).Single().Summary);
                }
            }
        }

        // Drive notes, east of UTC: a document edited in Drive after its note was edited in Outlook wins.
        [Fact]
        public void DriveNoteEditedLaterInDriveWins()
        {
            OutlookUser.InZone("Asia/Tokyo", () =>
            {
                using (var user = new OutlookUser())
                using (var account = new GoogleAccount())
                {
                    // The Drive service is built directly and initialized for the account before
                    // use.
                    var drive = new DocumentService();
                    drive.Initialize(account.User);
                    var folder = user.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                    var note = (Outlook._NoteItem)folder.Items.Add(Outlook.OlItemType.olNoteItem);
                    note.Body = "Plans\r\nweekend";
                    note.Save();
                    user.Sync(s => s.NoteMappings.Add(new NotesFeedMapping
                    {
                        Username = account.User, DocumentFolderUri = "", DocumentFolderName = "My Drive", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID
                    }), notes: true);

                    Thread.Sleep(1100);
                    note.Body = "Plans\r\nweekend (Outlook)";
                    note.Save();
                    Thread.Sleep(1100);
                    // A local file holds the Drive-side text to upload, with plain \n line breaks.
                    var path = System.IO.Path.Combine(user.Dir, "plans.txt");
                    System.IO.File.WriteAllText(path, "Plans\nweekend (Drive)");
                    // Single requires that the listing holds only the document the first sync made
                    // from the note.
                    drive.UpdateFile(drive.GetFiles("").Single(), "", "text/plain", path, true);
                    user.Sync(notes: true);

                    // Line breaks are normalised because the Outlook body may come back with \r\n.
                    Assert.Equal("Plans\nweekend (Drive)", GoogleSyncJobsTests.Items<Outlook._NoteItem>(folder).Single().Body.Replace("\r\n", "\n"));
                }
            });
        }
    }
}
