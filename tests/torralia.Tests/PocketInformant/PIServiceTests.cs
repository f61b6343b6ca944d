/*
 * Exercises the Pocket Informant library on its own, without Outlook. Devices sign into a fresh
 * PIAccount and write tasks, events, alarms, notes and exceptions, and a second device or a
 * refreshed cache reads them back. The tests check what the server stores (alarms, locations,
 * attendees) and how a wrong password is refused. They also check how recurrence rules and
 * exceptions decide the days an event falls on.
 */
using System;
using System.Linq;
using PocketInformantLib;
using Xunit;

namespace torralia.Tests.PocketInformant
{
    // Through the library and the Pocket Informant stand-in (stubs/start-servers.sh).
    public class PIServiceTests
    {
        /// <summary>
        /// Fixed UTC instant used for due dates, starts and trigger dates; as a Tuesday it is
        /// daysOfWeek 3 in the rules below.
        /// </summary>
        static readonly DateTime May7 = new DateTime(2030, 5, 7, 9, 0, 0, DateTimeKind.Utc); // a Tuesday

        // Tasks, events (one recurring, one with attendees) and notes go to the server; a second
        // device reads them all, edits a task, and the first device picks the edit up.
        [Fact]
        public void ItemsReachTheServerAndEditsComeBack()
        {
            var account = new PIAccount();
            var desktop = account.SignIn("desktop");
            var home = desktop.createFolder("Home");
            // A 900 s relative trigger, read back below as the alarm's relativeTrigger.
            var rent = new PITask() { title = "Pay rent", project = home.uid, DueDate = May7, priority = PIPriorityEnum.High, Reminder = new PIAlarm() { relativeTrigger = 900 } };
            // complete = 100 marks the second task done.
            desktop.Insert(new[] { rent, new PITask() { title = "File taxes", project = home.uid, complete = 100 } });
            // Weekly on Tuesdays and Thursdays (3 and 5), with a location read back through
            // GetLocationForEntity.
            var standup = new PIEvent() { title = "Standup", StartDateUTC = May7, EndDateUTC = May7.AddMinutes(15), Location = "Office",
                recurrence = new PIRecurrence() { creationTz = "UTC", type = PIRecurrenceRuleEnum.Weekly, interval = 1, daysOfWeek = new[] { 3, 5 } } };
            var review = new PIEvent() { title = "Review", StartDateUTC = May7.AddDays(1), EndDateUTC = May7.AddDays(1).AddHours(1) };
            // The events set no cal, and the laptop finds them under PIEvent.CALENDAR_DEFAULT.
            desktop.Insert(new[] { standup, review });
            // Attendees are added after the insert and go up with an Update.
            review.Attendees.Add(new PIAttendee() { email = "ann@example.org", name = "Ann", isOrganizer = true });
            review.Attendees.Add(new PIAttendee() { email = "bob@example.org", name = "Bob", isRequired = true });
            desktop.Update(new[] { review });
            desktop.Insert(new[] { new PINote() { title = "Recipe", note = "flour, water", folder = home.uid }, new PINote() { title = "Ideas", folder = home.uid } });

            var laptop = account.SignIn("laptop");
            Assert.Equal(new[] { "File taxes", "Pay rent" }, laptop.GetTasks(home.uid).Select(x => x.title).OrderBy(x => x));
            var seen = laptop.GetTask(rent.uid);
            // The due date reads back in another kind, so it is compared as UTC.
            Assert.Equal(May7, seen.DueDate.ToUniversalTime());
            Assert.Equal(PIPriorityEnum.High, seen.priority);
            Assert.Equal(900, laptop.GetAlarmsForEntity(rent.uid).Single().relativeTrigger);
            var events = laptop.GetEvents(PIEvent.CALENDAR_DEFAULT);
            Assert.Equal(new[] { "Review", "Standup" }, events.Select(x => x.title).OrderBy(x => x));
            Assert.True(events.Single(x => x.title == "Standup").IsRepeating);
            Assert.Equal("Office", laptop.GetLocationForEntity(standup.uid).title);
            Assert.Equal(new[] { "ann@example.org", "bob@example.org" }, events.Single(x => x.title == "Review").Attendees.Select(x => x.email).OrderBy(x => x));
            Assert.Equal(new[] { "Ideas", "Recipe" }, laptop.GetNotes(home.uid).Select(x => x.title).OrderBy(x => x));

            seen.title = "Pay rent (May)";
            seen.location = null;
            // The reminder is set to the stored alarm before the update; a null Reminder would
            // delete the alarm, as the reminder test shows.
            seen.Reminder = laptop.GetAlarmsForEntity(rent.uid).Single();
            laptop.Update(new[] { seen });
            laptop.SessionEnd();

            // All three flags refresh notes, tasks and events, picking up the laptop's edit.
            desktop.RefreshCache(true, true, true);
            Assert.Equal("Pay rent (May)", desktop.GetTask(rent.uid).title);
            desktop.SessionEnd();
        }

        // A wrong password is refused at sign-in and on a sync, as invalid credentials.
        [Fact]
        public void AWrongPasswordIsInvalidCredentials()
        {
            var account = new PIAccount();
            // A correct sign-in comes first; a second device then tries a wrong password.
            account.SignIn("desktop").SessionEnd();
            // Open takes a device and password without authenticating; both an explicit
            // Authenticate and a cache refresh must raise the invalid-credentials exception.
            var intruder = account.Open("other", "guess");
            Assert.Throws<PocketInformantInvalidCredException>(() => intruder.Authenticate(false));
            Assert.Throws<PocketInformantInvalidCredException>(() => intruder.RefreshCache(true, true, true));
        }

        // A task's reminder is its one alarm: a changed reminder updates it, no reminder deletes it.
        [Fact]
        public void ATasksReminderIsKeptAsItsAlarm()
        {
            var desktop = new PIAccount().SignIn("desktop");
            // 600 s reads back as a ten-minute TimeSpanBefore.
            var task = new PITask() { title = "Call mum", Reminder = new PIAlarm() { relativeTrigger = 600 } };
            desktop.Insert(new[] { task });
            Assert.Equal(TimeSpan.FromMinutes(10), desktop.GetAlarmsForEntity(task.uid).Single().TimeSpanBefore);

            // A zero relative trigger with a trigger date turns the same alarm into a Date alarm;
            // Single shows it was replaced, not added.
            task.Reminder.relativeTrigger = 0;
            task.Reminder.TriggerDate = May7;
            desktop.Update(new[] { task });
            var alarm = desktop.GetAlarmsForEntity(task.uid).Single();
            Assert.Equal(PIAlarm.ReminderTypeEnum.Date, alarm.ReminderType);
            Assert.Equal(May7, alarm.TriggerDate.ToUniversalTime());

            // Without a reminder the task's alarm is deleted, which a refreshed tasks cache shows
            // as no alarms.
            task.Reminder = null;
            desktop.Update(new[] { task });
            desktop.RefreshCache(false, true, false);
            Assert.Empty(desktop.GetAlarmsForEntity(task.uid));
            desktop.SessionEnd();
        }

        // Occurrences follow the rule (weekdays, count, end date, nth weekday) and the exceptions:
        // a deleted occurrence is gone, a moved one is found at its new time only.
        [Fact]
        public void OccurrencesFollowTheRuleAndItsExceptions()
        {
            var desktop = new PIAccount().SignIn("desktop");
            // Tuesdays and Thursdays from Tuesday 7 May, ending after four occurrences: 7, 9, 14
            // and 16.
            var weekly = new PIEvent() { title = "Standup", StartDateUTC = May7, EndDateUTC = May7.AddMinutes(15),
                recurrence = new PIRecurrence() { creationTz = "UTC", type = PIRecurrenceRuleEnum.Weekly, interval = 1, daysOfWeek = new[] { 3, 5 }, count = 4 } };
            // Daily until midnight of 10 May; the 9:00 occurrence on the 10th still counts, so the
            // end date includes its day.
            var daily = new PIEvent() { title = "Walk", StartDateUTC = May7, EndDateUTC = May7.AddHours(1),
                recurrence = new PIRecurrence() { creationTz = "UTC", type = PIRecurrenceRuleEnum.Daily, interval = 1, EndDate = new DateTime(2030, 5, 10, 0, 0, 0, DateTimeKind.Utc) } };
            // dayOfWeek 6 with weekNumber -1 is the month's last Friday: 31 May, then 28 June,
            // never 21 June.
            var lastFriday = new PIEvent() { title = "Report", StartDateUTC = new DateTime(2030, 5, 31, 9, 0, 0, DateTimeKind.Utc), EndDateUTC = new DateTime(2030, 5, 31, 10, 0, 0, DateTimeKind.Utc),
                recurrence = new PIRecurrence() { creationTz = "UTC", type = PIRecurrenceRuleEnum.Monthly, interval = 1, nthWeekDays = new[] { new nthWeekDays() { dayOfWeek = 6, weekNumber = -1 } } } };
            desktop.Insert(new[] { weekly, daily, lastFriday });
            // True when the event occurs anywhere in UTC day d of May 2030.
            Func<PIEvent, int, bool> onMay = (e, d) => desktop.OccursWithin(e, new DateTime(2030, 5, d, 0, 0, 0, DateTimeKind.Utc), new DateTime(2030, 5, d, 23, 59, 59, DateTimeKind.Utc));

            Assert.Equal(new[] { 7, 9, 14, 16 }, Enumerable.Range(1, 31).Where(d => onMay(weekly, d)));
            Assert.Equal(new[] { 7, 8, 9, 10 }, Enumerable.Range(1, 31).Where(d => onMay(daily, d)));
            Assert.True(desktop.OccursWithin(lastFriday, new DateTime(2030, 6, 28, 0, 0, 0, DateTimeKind.Utc), new DateTime(2030, 6, 28, 23, 0, 0, DateTimeKind.Utc)));
            Assert.False(desktop.OccursWithin(lastFriday, new DateTime(2030, 6, 21, 0, 0, 0, DateTimeKind.Utc), new DateTime(2030, 6, 21, 23, 0, 0, DateTimeKind.Utc)));

            // Exceptions name an occurrence by its original start: 9 May is deleted, and 14 May
            // moves to 15 May, 12:00 to 13:00 UTC.
            desktop.Insert(new[]
            {
                new PIEventException() { parentEvent = weekly.uid, occurrence = May7.AddDays(2), isDeleted = true },
                new PIEventException() { parentEvent = weekly.uid, occurrence = May7.AddDays(7), StartDateUTC = May7.AddDays(8).AddHours(3), EndDateUTC = May7.AddDays(8).AddHours(4) }
            });
            // The count still stops at the fourth original occurrence, 16 May, so nothing replaces
            // the deleted one.
            Assert.Equal(new[] { 7, 15, 16 }, Enumerable.Range(1, 31).Where(d => onMay(weekly, d)));
            // The moved occurrence's exception is still found by its original time, given here as
            // local.
            Assert.NotNull(desktop.FindException(PIEvent.CALENDAR_DEFAULT, weekly.uid, May7.AddDays(7).ToLocalTime()));
            // 14 to 15 May lists Standup once; Walk ended on the 10th and Report is on the 31st.
            Assert.Equal(new[] { "Standup" }, desktop.GetEvents(PIEvent.CALENDAR_DEFAULT, new DateTime(2030, 5, 14), new DateTime(2030, 5, 15, 23, 0, 0)).Select(x => x.title).OrderBy(x => x));
            desktop.SessionEnd();
        }
    }
}
