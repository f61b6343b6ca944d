/*
 * Round-trip tests that run a full sync job between an Outlook profile and a Pocket Informant
 * account, then read the result back from the other side. Each test opens a disposable OutlookUser
 * and signs a device into a fresh PIAccount. It creates data on one side, runs job.Sync with a
 * mapping added through the settings callback, and checks the other side after refreshing the
 * device's cache. Later syncs pass null as the callback and reuse the mapping from the first one.
 * Edits made between syncs are spaced more than a second apart so they carry a newer modification
 * time.
 */
using System;
using System.Linq;
using System.Threading;
using PocketInformantLib;
using torralia.core;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.PocketInformant
{
    // The sync of Outlook calendars, tasks and notes with Pocket Informant (the ServiceHost stand-in).
    [Collection("Outlook stand-in")]
    public class PIRoundTripTests
    {
        /// <summary>
        /// Adds a one-hour appointment to the folder without saving it, so the caller can still set
        /// a recurrence, zone or attendees before its own Save.
        /// </summary>
        static Outlook.AppointmentItem Appointment(Outlook.MAPIFolder folder, string subject, DateTime start)
        {
            var item = (Outlook.AppointmentItem)folder.Items.Add("IPM.Appointment");
            item.Subject = subject;
            item.Start = start;
            item.End = start.AddHours(1);
            return item;
        }

        /// <summary>
        /// Links the Outlook folder's EntryID and StoreID to the phone calendar's uid and title,
        /// using the account's user and shared password; participants are synced and meetings need
        /// not be accepted first.
        /// </summary>
        static CalendarFeedMapping Calendar(Outlook.MAPIFolder folder, PIAccount account, PICalendar calendar)
        {
            return new CalendarFeedMapping() { FeedName = "PI", Username = account.User, Password = PIAccount.Password, GoogleFeedPath = calendar.uid, GoogleFeedName = calendar.title,
                OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID, SyncParticipants = true, OnlySyncAcceptedMeetings = false };
        }

        // A copied appointment gets its own event; a deleted
        // occurrence keeps the end's zone and an updated occurrence keeps its own mapping; an event
        // from the phone comes with its note as plain text and its "every 3 months" interval.
        [Fact]
        public void EventsPairOnceAndComeBackWhole()
        {
            using (var job = new OutlookUser())
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var calendar = phone.getCalendars(true).Single();
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                // A week from today at 9:00; the series' occurrences are addressed below as day
                // plus 7 and plus 14 days.
                var day = DateTime.Today.AddDays(7).AddHours(9);
                var standup = Appointment(folder, "Standup", day);
                // A weekly rule, with the end zone set to Tokyo before the first save, so the
                // series and its exceptions carry that zone.
                standup.GetRecurrencePattern().RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                standup.EndTimeZone = job.App.TimeZones["Asia/Tokyo"];
                standup.Save();
                // Deleting the second occurrence makes an exception in the series; its end zone is
                // checked on the phone below.
                standup.GetRecurrencePattern().GetOccurrence(day.AddDays(7)).Delete();
                // The third occurrence is renamed and saved now, then renamed again after the
                // first sync.
                var moved = standup.GetRecurrencePattern().GetOccurrence(day.AddDays(14));
                moved.Subject = "Standup (moved)";
                moved.Save();
                Appointment(folder, "Lunch", day.AddDays(1)).Save();
                // First sync: the callback adds the mapping to the settings, and only calendars
                // are synced.
                job.Sync(s => s.CalendarMappingsPocketInformant.Add(Calendar(folder, account, calendar)), calendars: true);

                // A second "Lunch" at exactly the same time, added after the first sync; it must
                // become its own event and not pair with the first one.
                Appointment(folder, "Lunch", day.AddDays(1)).Save();
                // Waits over a whole second so the occurrence's next save gets a later
                // modification time than the one the first sync recorded.
                Thread.Sleep(1100);
                moved.Subject = "Standup (moved again)";
                moved.Save();
                job.Sync(null, calendars: true);
                // Refreshes only the events cache (the third flag), so GetEvents sees what the job
                // sent.
                phone.RefreshCache(false, false, true);
                var events = phone.GetEvents(calendar.uid);
                Assert.Equal(2, events.Count(x => x.title == "Lunch"));
                var standupEvent = events.Single(x => x.title == "Standup");
                // The deleted week-two occurrence is stored as an exception whose end zone begins
                // with Tokyo's offset in seconds, 9 × 3600 = 32400, then a separator.
                Assert.StartsWith("32400|", phone.FindException(calendar.uid, standupEvent.uid, day.AddDays(7)).endDateTz);
                // The series' Outlook id still has exactly one sync row, although one of its
                // occurrences was saved twice.
                Assert.Single(new SyncTable(Controller.SyncTableFile).GetSyncEntrysByOutlookId(standup.EntryID));

                // First Monday of next month: for a day in May 2030 this starts at Saturday 1 June
                // and steps forward to 3 June.
                var monday = new DateTime(day.Year, day.Month, 1).AddMonths(1);
                while (monday.DayOfWeek != DayOfWeek.Monday) monday = monday.AddDays(1);
                // dayOfWeek 2 with weekNumber 1 is the month's first Monday, matching the start;
                // interval 3 makes it every third month. The note is HTML with an encoded
                // ampersand.
                phone.Insert(new[] { new PIEvent() { title = "Board", cal = calendar.uid, note = "<div>agenda &amp; minutes</div>",
                    StartDateUTC = monday.AddHours(10).ToUniversalTime(), EndDateUTC = monday.AddHours(11).ToUniversalTime(),
                    recurrence = new PIRecurrence() { creationTz = "UTC", type = PIRecurrenceRuleEnum.Monthly, interval = 3, nthWeekDays = new[] { new nthWeekDays() { dayOfWeek = 2, weekNumber = 1 } } } } });
                // The phone's own copy keeps the "o" value it wrote, which reads back as UTC.
                Assert.Equal(DateTimeKind.Utc, phone.GetEvents(calendar.uid).Single(x => x.title == "Board").StartDateUTC.Kind);
                // Ends the phone's session before the job signs in and syncs.
                phone.SessionEnd();
                job.Sync(null, calendars: true);
                var board = folder.Items.Cast<Outlook.AppointmentItem>().Single(x => x.Subject == "Board");
                // The HTML note arrives as text: the div is dropped and &amp; becomes &.
                Assert.Equal("agenda & minutes", board.Body.Trim());
                // The "every 3 months" interval survives into Outlook's pattern.
                Assert.Equal(3, board.GetRecurrencePattern().Interval);
            }
        }

        // A new meeting reaches the service with its attendees; the organizer's next edit sends
        // them under their stored uids rather than adding them again; a changed status is sent.
        [Fact]
        public void AMeetingsAttendeesGoUpOnceWithIt()
        {
            using (var job = new OutlookUser())
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var calendar = phone.getCalendars(true).Single();
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                // A meeting eight days ahead with two recipients, saved before the mapping exists,
                // so the first sync creates the event together with its attendees.
                var review = Appointment(folder, "Review", DateTime.Today.AddDays(8).AddHours(14));
                review.MeetingStatus = Outlook.OlMeetingStatus.olMeeting;
                review.Recipients.Add("ann@example.org");
                review.Recipients.Add("bob@example.org");
                review.Save();
                job.Sync(s => s.CalendarMappingsPocketInformant.Add(Calendar(folder, account, calendar)), calendars: true);
                // Refreshes the events cache and returns the calendar's one event's attendee
                // emails, keeping only the invited addresses and sorting them, so other entries
                // and their order don't matter.
                Func<string[]> attendees = () =>
                {
                    phone.RefreshCache(false, false, true);
                    return phone.GetEvents(calendar.uid).Single().Attendees.Select(x => x.email).Where(x => x.Contains("example")).OrderBy(x => x).ToArray();
                };
                Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, attendees());

                // The location edit comes more than a second later so the sync treats it as a
                // change; it must not add ann and bob a second time.
                Thread.Sleep(1100);
                review.Location = "Room 1";
                review.Save();
                job.Sync(null, calendars: true);
                Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, attendees());

                // bob's status is changed on the phone; a new "laptop" sign-in then reads it,
                // which shows the server stored it and not only the phone's cache.
                var sent = phone.GetEvents(calendar.uid).Single();
                sent.Attendees.Single(x => x.email == "bob@example.org").status = PIAttendeeStatusEnum.CONFIRMED;
                phone.Update(new[] { sent });
                Assert.Equal(PIAttendeeStatusEnum.CONFIRMED, account.SignIn("laptop").GetEvents(calendar.uid).Single().Attendees.Single(x => x.email == "bob@example.org").status);
            }
        }

        // A task's relative alarm comes into Outlook at due minus its offset, and Outlook's reminder
        // goes back as that date; a weekday moved on the phone replaces the old one in Outlook; an
        // edit in Outlook keeps the task's location.
        [Fact]
        public void TasksKeepTheirReminderWeekdayAndLocation()
        {
            using (var job = new OutlookUser())
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var home = phone.createFolder("Home");
                // 13 May 2030, 10:00 local time, a Monday; it is sent as UTC.
                var due = new DateTime(2030, 5, 13, 10, 0, 0);
                // relativeTrigger counts seconds before due: 900 s is 15 minutes, so Outlook
                // should remind at 9:45. daysOfWeek 2 is Monday, the due date's weekday.
                var task = new PITask() { title = "Water plants", project = home.uid, DueDate = due.ToUniversalTime(), dueDateHasTime = true, location = "Garden",
                    Reminder = new PIAlarm() { relativeTrigger = 900 },
                    recurrence = new PIRecurrence() { creationTz = "UTC", type = PIRecurrenceRuleEnum.Weekly, interval = 1, daysOfWeek = new[] { 2 } } };
                phone.Insert(new[] { task });
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                // First task sync, mapping the server folder "Home" to Outlook's task folder.
                job.Sync(s => s.TaskMappingsPocketInformant.Add(new TaskFeedMapping() { FeedName = "PI", Username = account.User, Password = PIAccount.Password,
                    GoogleFeedPath = home.uid, GoogleFeedName = home.title, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }), tasks: true);
                var item = folder.Items.Cast<Outlook.TaskItem>().Single();
                // Due 10:00 minus 15 minutes gives 9:45.
                Assert.Equal(due.AddMinutes(-15), item.ReminderTime);

                // The stored task is read back before editing; daysOfWeek 3 is Tuesday, checked
                // below as olTuesday.
                task = phone.GetTask(task.uid);
                task.recurrence.daysOfWeek = new[] { 3 };
                phone.Update(new[] { task });
                phone.SessionEnd();
                job.Sync(null, tasks: true);
                item = folder.Items.Cast<Outlook.TaskItem>().Single();
                // The new weekday replaces Monday in Outlook's day mask.
                Assert.Equal(Outlook.OlDaysOfWeek.olTuesday, item.GetRecurrencePattern().DayOfWeekMask);

                // An absolute reminder set in Outlook a day before due must go up as a Date alarm,
                // not a relative one.
                Thread.Sleep(1100);
                item.ReminderTime = new DateTime(2030, 5, 12, 9, 0, 0);
                item.Save();
                job.Sync(null, tasks: true);
                // Refreshes only the tasks cache (the second flag).
                phone.RefreshCache(false, true, false);
                Assert.Equal(PIAlarm.ReminderTypeEnum.Date, phone.GetAlarmsForEntity(task.uid).Single().ReminderType);
                // "Garden" was set only on the phone; the reminder edit in Outlook leaves it in
                // place.
                Assert.Equal("Garden", phone.GetLocationForEntity(task.uid).title);

                // Outlook's side first: the task read for it is the one then sent up.
                Thread.Sleep(1100);
                item.Subject = "Water the plants";
                item.Save();
                // This sync runs with Google2Outlook as the primary direction; the rename made in
                // Outlook must still keep the location.
                job.Sync(s => s.TaskMappingsPocketInformant[0].PrimarySyncDirection = SyncDirection.Google2Outlook, tasks: true);
                phone.RefreshCache(false, true, false);
                Assert.Equal("Garden", phone.GetLocationForEntity(task.uid).title);
            }
        }

        // A note's lines go up HTML-encoded and without their carriage returns.
        [Fact]
        public void NoteLinesGoUpEncoded()
        {
            using (var job = new OutlookUser())
            {
                var account = new PIAccount();
                var phone = account.SignIn("phone");
                var home = phone.createFolder("Home");
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                var note = (Outlook.NoteItem)folder.Items.Add("IPM.StickyNote");
                // Three CRLF lines; the first serves as the title, and the second holds a "<" that
                // must be encoded.
                note.Body = "Sort\r\nif x<y then\r\nswap";
                note.Save();
                job.Sync(s => s.NotesMappingsPocketInformant.Add(new NotesFeedMapping() { FeedName = "PI", Username = account.User, Password = PIAccount.Password,
                    DocumentFolderUri = home.uid, DocumentFolderName = home.title, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }), notes: true);

                phone.RefreshCache(true, false, false);
                // The middle line arrives as its own div, with &lt; and no carriage return.
                Assert.Contains("<div>if x&lt;y then</div>", phone.GetNotes(home.uid).Single().note);
            }
        }
    }
}
