/*
 * Integration tests for the GoogleLib service wrappers (calendar events, people and contact
 * groups, task lists, and Drive documents), each run against its own disposable GoogleAccount.
 * Every test opens a service on the account's cache directory and calls Initialize with the
 * account user. It then writes through the batch methods and calls RefreshCache or Sync before
 * reading anything back. Batch calls return one result per item, carrying its Status, Item, Index
 * or Ref, and the tests check those item by item. Two tests expire the account's sync tokens so
 * that the next refresh has to take its full-read path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Google.Apis.Calendar.v3.Data;
using Event = Google.Apis.Calendar.v3.Data.Event;
using Google.Apis.PeopleService.v1.Data;
using GoogleLib.Service;
using Xunit;
using Task = Google.Apis.Tasks.v1.Data.Task;
using TaskList = Google.Apis.Tasks.v1.Data.TaskList;

namespace torralia.Tests.Google
{
    /// <summary>
    /// xUnit runs tests that share a collection name one after another, never in parallel, and
    /// GoogleSyncJobsTests uses the same collection name.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class GoogleLibTests
    {
        /// <summary>
        /// An all-day event lasts one whole day and a timed event lasts one hour. For example, a
        /// start of 2 March 09:00 ends at 10:00, and an all-day start of 2 March ends on 3 March.
        /// Both ends go through ToDate with the same allDay flag, so the pair is either dated or
        /// timed, never mixed.
        /// </summary>
        static Event NewEvent(string summary, DateTime start, bool allDay, CalendarService svc)
        {
            return new Event { Summary = summary, Start = svc.ToDate(start, allDay), End = svc.ToDate(allDay ? start.AddDays(1) : start.AddHours(1), allDay) };
        }

        // Events written through the batch reach the account and come back through RefreshCache; a changed and
        // a deleted event are carried over on the next incremental refresh.
        [Fact]
        public void CalendarEventsRoundTripThroughBatchAndIncrementalRefresh()
        {
            using (var account = new GoogleAccount())
            using (var svc = CalendarService.CreateInstance(account.CacheDir, account.User))
            {
                // Initialize comes before any other call on a service, in this test and in every
                // other test here.
                svc.Initialize(account.User);
                var cal = svc.CreateCalendar("Work");
                var day = new DateTime(2026, 3, 2, 9, 0, 0, DateTimeKind.Local);
                // Both events go out in one batch call, which returns one result per event; both
                // results must be OK.
                var inserted = svc.InsertEvent(new List<Event> { NewEvent("Meeting", day, false, svc), NewEvent("Holiday", day.Date, true, svc) }, cal.Id);
                Assert.All(inserted, r => Assert.Equal(BatchStatusCode.OK, r.Status));

                // Reads are made only after this refresh, so the two inserted events are looked up
                // in the refreshed data rather than taken from the insert results.
                svc.RefreshCache();
                var events = svc.GetEvents(cal.Id);
                Assert.Equal(2, events.Count);
                var holiday = events.Single(x => x.Summary == "Holiday");
                // The all-day event must be reported as all-day and its start must read back as
                // midnight of that day. The timed event must keep its 09:00 start, so GetDate has
                // to keep the two kinds apart.
                Assert.True(svc.IsAllDay(holiday));
                Assert.Equal(day.Date, svc.GetDate(holiday.Start));
                Assert.Equal(day, svc.GetDate(events.Single(x => x.Summary == "Meeting").Start));

                var meeting = events.Single(x => x.Summary == "Meeting");
                meeting.Location = "Room 1";
                // A successful update reports OK. A successful delete reports NO_CONTENT, since
                // the response to a delete carries no body.
                Assert.Equal(BatchStatusCode.OK, svc.UpdateEvent(new List<Event> { meeting }, cal.Id).Single().Status);
                Assert.Equal(BatchStatusCode.NO_CONTENT, svc.DeleteEvent(new List<Event> { holiday }, cal.Id).Single().Status);

                svc.RefreshCache();
                // After the second refresh, the changed location is seen and GetEvent gives null
                // for the deleted event.
                Assert.Equal("Room 1", svc.GetEvent(meeting.Id, cal.Id, false).Location);
                Assert.Null(svc.GetEvent(holiday.Id, cal.Id, false));
            }
        }

        // The sync range picks series by their rule: a weekly series begun before the range has an occurrence in it,
        // one whose COUNT ran out before it does not; a changed instance comes with its series.
        [Fact]
        public void RangeSelectsRecurringSeriesByTheirRule()
        {
            using (var account = new GoogleAccount())
            using (var svc = CalendarService.CreateInstance(account.CacheDir, account.User))
            {
                svc.Initialize(account.User);
                var cal = svc.GetCalendarList().Single();
                // 5 January 2026 is a Monday, so the BYDAY=MO series has occurrences on every
                // Monday from that day on, with no end.
                var start = new DateTime(2026, 1, 5, 10, 0, 0, DateTimeKind.Local);
                var weekly = NewEvent("Weekly", start, false, svc);
                weekly.Recurrence = new List<string> { "RRULE:FREQ=WEEKLY;BYDAY=MO" };
                var ended = NewEvent("Ended", start, false, svc);
                // COUNT=3 stops the series after 5, 12 and 19 January, so nothing of it falls in
                // March.
                ended.Recurrence = new List<string> { "RRULE:FREQ=WEEKLY;COUNT=3" };
                // The results follow the input order here: series[0] is taken as the Weekly
                // series, and the assertion on RecurringEventId relies on that.
                var series = svc.InsertEvent(new List<Event> { weekly, ended }, cal.Id).Select(x => x.Item).ToList();
                // 63 days after 5 January is Monday 9 March, and this copy starts two hours later,
                // at 12:00.
                var moved = NewEvent("Weekly (moved)", start.AddDays(63).AddHours(2), false, svc);
                // The id is the series id, an underscore, and the occurrence's original start in
                // UTC. Because of this, UpdateEvent changes that one occurrence of the series
                // instead of creating a new event.
                moved.Id = series[0].Id + "_" + start.AddDays(63).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'");
                Assert.Equal(BatchStatusCode.OK, svc.UpdateEvent(new List<Event> { moved }, cal.Id).Single().Status);
                svc.RefreshCache();

                // March 2026 holds five Mondays of the open series. The range must still return
                // the series once, not once per occurrence, plus its changed instance, and nothing
                // of the ended series.
                var inRange = svc.GetEvents(cal.Id, new DateTime(2026, 3, 1), new DateTime(2026, 3, 31));
                Assert.Equal(new[] { "Weekly", "Weekly (moved)" }, inRange.Select(x => x.Summary).OrderBy(x => x).ToArray());
                Assert.Equal(series[0].Id, inRange.Single(x => x.Summary == "Weekly (moved)").RecurringEventId);
            }
        }

        // One failing item of a batch fails alone: a second delete of the same event is Gone, the other item goes through.
        [Fact]
        public void BatchReportsEachItemsOwnStatus()
        {
            using (var account = new GoogleAccount())
            using (var svc = CalendarService.CreateInstance(account.CacheDir, account.User))
            {
                svc.Initialize(account.User);
                var cal = svc.GetCalendarList().Single();
                var created = svc.InsertEvent(new List<Event> { NewEvent("A", DateTime.Today, true, svc), NewEvent("B", DateTime.Today, true, svc) }, cal.Id).Select(x => x.Item).ToList();
                // Deleting A on its own first makes the second delete of A fail, while B is still
                // present.
                svc.DeleteEvent(new List<Event> { created[0] }, cal.Id);

                var results = svc.DeleteEvent(created, cal.Id);
                // Sorting by Index makes the check independent of the order in which results come
                // back; index 0 is A.
                Assert.Equal(new[] { BatchStatusCode.GONE, BatchStatusCode.NO_CONTENT }, results.OrderBy(x => x.Index).Select(x => x.Status).ToArray());
                // The failed item keeps the HTTP code of its own response, 410, in its Error.
                Assert.Equal(410, results.Single(x => x.Index == 0).Error.Code);
            }
        }

        // An expired sync token is answered with Gone; RefreshCache then reads the calendar in full instead of failing.
        [Fact]
        public void CalendarRefreshRecoversFromAnExpiredSyncToken()
        {
            using (var account = new GoogleAccount())
            using (var svc = CalendarService.CreateInstance(account.CacheDir, account.User))
            {
                svc.Initialize(account.User);
                var cal = svc.GetCalendarList().Single();
                // This first refresh takes the sync token. The event is then inserted after it,
                // and expiring the tokens makes the next incremental request answer Gone.
                svc.RefreshCache();
                svc.InsertEvent(new List<Event> { NewEvent("After", DateTime.Today, true, svc) }, cal.Id);
                account.ExpireSyncTokens();

                svc.RefreshCache();
                // The event written after the token was taken is present, which shows the calendar
                // was read in full rather than only the refresh failing quietly.
                Assert.Equal("After", svc.GetEvents(cal.Id).Single().Summary);
            }
        }

        // The people feed: an expired token is recognised by its message and the feed is read again in full.
        [Fact]
        public void PeopleSyncRecoversFromAnExpiredSyncToken()
        {
            using (var account = new GoogleAccount())
            using (var svc = PersonService.CreateInstance(account.CacheDir, account.User))
            {
                svc.Initialize(account.User);
                svc.Sync();
                var group = svc.GetOrCreateGroup("Friends");
                var person = new Person { Names = new List<Name> { new Name { GivenName = "Ann", FamilyName = "Lee" } }, EmailAddresses = new List<EmailAddress> { new EmailAddress { Value = "ann@example.com" } } };
                // The insert result carries both the HTTP status and the created person, whose
                // resource name the group change needs.
                var created = svc.Insert(new List<Person> { person }, null).Single();
                Assert.Equal(System.Net.HttpStatusCode.OK, created._status);
                svc.ModifyContactGroup(group.ResourceName, created._person);
                account.ExpireSyncTokens();

                svc.Sync();
                var found = svc.GetContacts(group.ResourceName).Single();
                // The display name is built from the given and family names, "Ann" and "Lee".
                Assert.Equal("Ann Lee", found.Names[0].DisplayName);
                // The address is searched with an upper-case local part and still finds the
                // contact, so the e-mail match ignores case.
                Assert.Equal(found.ResourceName, svc.FindContactByEmail(new[] { "ANN@example.com" }).Single().ResourceName);
            }
        }

        // A task whose list changed is moved: inserted in the new list, the old copy reported Gone under its old id.
        [Fact]
        public void TaskMovedToAnotherListIsInsertedThereAndGoneFromTheOld()
        {
            using (var account = new GoogleAccount())
            using (var svc = TaskService.CreateInstance(account.CacheDir, account.User))
            {
                svc.Initialize(account.User);
                svc.RefreshCache();
                var home = svc.GetTaskLists().Single();
                var errands = svc.InserTaskList(new TaskList { Title = "Errands" });
                // Parent holds the id of the task list here, not that of a parent task. The due
                // time, 15:30 UTC on 2 March, is not midnight, and only the UTC date is checked
                // later.
                var task = svc.InsertTask(new List<Task> { new Task { Title = "Buy milk", Parent = home.Id, Due = "2026-03-02T15:30:00.000Z" } }).Single().Item;
                svc.RefreshCache();

                var moved = svc.GetTask(task.Id, home.Id);
                // Setting Parent to another list's id is what UpdateTask handles as a move instead
                // of a plain update.
                moved.Parent = errands.Id;
                var results = svc.UpdateTask(new List<Task> { moved });
                // The Gone result names the task by its old id through Ref.
                Assert.Contains(results, r => r.Status == BatchStatusCode.GONE && r.Ref == task.Id);

                svc.RefreshCache();
                Assert.Empty(svc.GetTasks(home.Id));
                var there = svc.GetTasks(errands.Id).Single();
                Assert.Equal("Buy milk", there.Title);
                Assert.Equal(new DateTime(2026, 3, 2), DateTime.Parse(there.Due).ToUniversalTime().Date);
                // The lower-case title still matches "Buy milk".
                Assert.Single(svc.FindTask(errands.Id, "buy milk", new DateTime(2026, 3, 2), true));
            }
        }

        // Notes as Drive documents: a converted upload is read back as its text, found by title in its folder, and
        // replaced in place by an update.
        [Fact]
        public void DocumentsAreWrittenFoundAndReadBackAsText()
        {
            using (var account = new GoogleAccount())
            {
                var svc = new DocumentService();
                svc.Initialize(account.User);
                // One temporary file is reused: its text is rewritten before each upload and
                // before the update, and each call reads whatever it holds at that moment.
                var path = Path.GetTempFileName();
                File.WriteAllText(path, "Shopping\nbread");
                // The last argument is true for this upload and false for the second. Both
                // documents go to the root folder, given as "".
                var doc = svc.InsertFile("Shopping", "", "", "text/plain", path, true);
                File.WriteAllText(path, "Other");
                svc.InsertFile("Bob's list", "", "", "text/plain", path, false);

                Assert.Equal(2, svc.GetFiles("").Count());
                // The apostrophe checks that a search by title still matches when the title
                // contains a quote character.
                Assert.Equal("Bob's list", svc.FindDocument("Bob's list", "").Single().Title);

                File.WriteAllText(path, "Shopping\nbread\nmilk");
                // The update keeps the document's Id but yields a new ETag, so the content is
                // replaced in place rather than written as a new file.
                var updated = svc.UpdateFile(doc, "", "text/plain", path, true);
                Assert.Equal(doc.Id, updated.Id);
                Assert.NotEqual(doc.ETag, updated.ETag);
                var text = new StringBuilder();
                // ReadFile appends the document's text, exported as text/plain, to the
                // StringBuilder passed by reference.
                svc.ReadFile(svc.GetFile(doc.Id), ref text, "text/plain");
                Assert.Equal("Shopping\nbread\nmilk", text.ToString());

                svc.DeleteFile(updated);
                // After DeleteFile, GetFile reports the document as absent by returning null.
                Assert.Null(svc.GetFile(doc.Id));
            }
        }
    }
}
