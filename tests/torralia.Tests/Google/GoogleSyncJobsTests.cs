/*
 * Runs end-to-end syncs between an Outlook profile and a fresh Google account, one test for each
 * kind of data: calendar events, tasks with Google Tasks, tasks with a Google calendar, contacts
 * with a distribution list, notes with Drive documents, a recurring series, and a task edited on
 * both sides. Each test opens an OutlookUser and a GoogleAccount together and seeds items through
 * the GoogleLib services and Outlook interop. It then calls user.Sync with a mapping added to the
 * settings and a flag naming the kind of data, and checks both sides. A second round edits one
 * side and syncs again without adding a mapping, so it relies on the mapping saved by the first
 * run. Edits are kept more than a second apart wherever the sync has to tell which side changed
 * last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GoogleLib.Service;
using torralia.core.configuration;
using Xunit;
using Event = Google.Apis.Calendar.v3.Data.Event;
using GTask = Google.Apis.Tasks.v1.Data.Task;
using Google.Apis.PeopleService.v1.Data;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Google
{
    /// <summary>
    /// xUnit never runs tests of one named collection in parallel, so these tests do not overlap
    /// each other. That matters because every GoogleAccount writes its tokens into the same
    /// FileDataStore folder, "torraLia".
    /// </summary>
    [Collection("Outlook stand-in")]
    public class GoogleSyncJobsTests
    {
        /// <summary>
        /// The COM Items collection is only non-generically enumerable, so Cast&lt;object&gt; makes
        /// it usable by LINQ. OfType&lt;T&gt; drops items of other kinds, for example the
        /// distribution list when contacts are asked for. ToList takes a snapshot, so later edits
        /// do not change the list.
        /// </summary>
        internal static List<T> Items<T>(Outlook.MAPIFolder folder)
        {
            return folder.Items.Cast<object>().OfType<T>().ToList();
        }

        // Google calendar events come into Outlook (timed and all-day); a keyword-filtered one stays out, and a
        // change made in Google is carried over by the next sync.
        [Fact]
        public void CalendarEventsComeIntoOutlook()
        {
            // The two usings dispose in reverse order: the account first, which deletes its seeded
            // tokens, then the Outlook user.
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                string calendarId;
                // Midnight local time three days ahead; the timed events are hour offsets from it.
                var day = DateTime.Today.AddDays(3);
                // Every use of a service here calls Initialize with the account before its first
                // request.
                using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    // A fresh account is expected to have exactly one calendar; Single throws and
                    // fails the test if there are more or none.
                    calendarId = google.GetCalendarList().Single().Id;
                    // Three events: Standup from 9:00 to 9:30, Holiday as an all-day event ending
                    // the next day (end exclusive), and Private lunch, whose subject matches the
                    // keyword filter below.
                    google.InsertEvent(new List<Event>
                    {
                        new Event { Summary = "Standup", Start = google.ToDate(day.AddHours(9), false), End = google.ToDate(day.AddHours(9.5), false) },
                        new Event { Summary = "Holiday", Start = google.ToDate(day, true), End = google.ToDate(day.AddDays(1), true) },
                        new Event { Summary = "Private lunch", Start = google.ToDate(day.AddHours(12), false), End = google.ToDate(day.AddHours(13), false) },
                    }, calendarId);
                }
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderCalendar);

                // Sync2Google false makes the run one-way from Google. UseDefSyncRange false with
                // SyncUseAllItems true means no date window applies. The Exclude condition drops
                // any subject that contains "lunch", so two of the three events should arrive.
                user.Sync(s => s.FeedMappings.Add(new CalendarFeedMapping
                {
                    Username = account.User, GoogleFeedPath = calendarId, GoogleFeedName = account.User, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                    Sync2Google = false, UseDefSyncRange = false, SyncUseAllItems = true,
                    EnableKeywordFilter = true, KeywordAction = KeywordAction.Exclude,
                    KeywordConditions = new List<KeywordCondition> { new KeywordCondition { FieldName = "subject", ConditionType = KeywordConditionType.contains, Value = "lunch" } }
                }), calendars: true);

                // Subjects are sorted before comparing, so the order in the folder does not
                // matter.
                var appts = Items<Outlook._AppointmentItem>(folder);
                Assert.Equal(new[] { "Holiday", "Standup" }, appts.Select(x => x.Subject).OrderBy(x => x).ToArray());
                var holiday = appts.Single(x => x.Subject == "Holiday");
                Assert.True(holiday.AllDayEvent);
                // Start and End must equal local midnight of the day and of the next day, so the
                // all-day dates are not shifted by the time zone.
                Assert.Equal(day, holiday.Start);
                Assert.Equal(day.AddDays(1), holiday.End);
                Assert.Equal(day.AddHours(9), appts.Single(x => x.Subject == "Standup").Start);

                using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    // RefreshCache runs before the read, as in every read after a sync in these
                    // tests.
                    google.RefreshCache();
                    // Waits past a whole second so the Google edit carries a later change time
                    // than the first sync.
                    System.Threading.Thread.Sleep(1100);
                    var standup = google.GetEvents(calendarId).Single(x => x.Summary == "Standup");
                    standup.Location = "Room 2";
                    google.UpdateEvent(new List<Event> { standup }, calendarId);
                }
                // No settings lambda, so this pass reuses the mapping stored by the first sync.
                user.Sync(calendars: true);

                // The folder is fetched again so the items come from the state after the second
                // sync.
                appts = Items<Outlook._AppointmentItem>(user.Folder(Outlook.OlDefaultFolders.olFolderCalendar));
                // Still two appointments: the update changed Standup in place instead of adding a
                // copy, and the lunch event is still filtered out.
                Assert.Equal(2, appts.Count);
                Assert.Equal("Room 2", appts.Single(x => x.Subject == "Standup").Location);
            }
        }

        /// <summary>
        /// Creates and saves a task in the default Tasks folder. A null due date or null categories
        /// leave those fields unset, which is how Secret gets no due date in the Google Tasks test.
        /// </summary>
        internal static Outlook._TaskItem NewTask(OutlookUser user, string subject, DateTime? due, string categories = null)
        {
            var task = (Outlook._TaskItem)user.Folder(Outlook.OlDefaultFolders.olFolderTasks).Items.Add(Outlook.OlItemType.olTaskItem);
            task.Subject = subject;
            if (due != null) task.DueDate = due.Value;
            if (categories != null) task.Categories = categories;
            task.Save();
            return task;
        }

        // Outlook tasks and Google Tasks both ways: each side gets the other's tasks (due dates kept as dates), a task
        // in a restricted category stays in Outlook, and completing a task in Outlook completes it in Google next time.
        [Fact]
        public void TasksGoToAndFromGoogleTasks()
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
                    // Google Tasks takes the due value as a timestamp whose time part is always
                    // T00:00:00.000Z here; only the date part is meant.
                    google.InsertTask(new List<GTask> { new GTask { Title = "Buy milk", Parent = listId, Due = day.ToString("yyyy-MM-dd'T'00:00:00.000'Z'") } });
                }
                // Call bank is due one day after Buy milk, so the two directions can be told apart
                // by date.
                NewTask(user, "Call bank", day.AddDays(1));
                NewTask(user, "Secret", null, "Private");
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderTasks);

                // RestrictByCategory with Private keeps the Secret task out of Google but leaves
                // it in Outlook.
                user.Sync(s => s.TaskMappings.Add(new TaskFeedMapping
                {
                    Username = account.User, GoogleFeedPath = listId, GoogleFeedName = "My Tasks", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                    RestrictByCategory = true, Categories = new[] { "Private" }
                }), tasks: true);

                Assert.Equal(new[] { "Buy milk", "Call bank", "Secret" }, Items<Outlook._TaskItem>(folder).Select(x => x.Subject).OrderBy(x => x).ToArray());
                // The due date arrives as local midnight of the same day, not moved by the UTC
                // offset of the Z timestamp.
                Assert.Equal(day, Items<Outlook._TaskItem>(folder).Single(x => x.Subject == "Buy milk").DueDate);
                using (var google = TaskService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    google.RefreshCache();
                    var tasks = google.GetTasks(listId);
                    Assert.Equal(new[] { "Buy milk", "Call bank" }, tasks.Select(x => x.Title).OrderBy(x => x).ToArray());
                    // Due comes back as a timestamp; ToUniversalTime().Date compares the UTC date,
                    // which is how it was written.
                    Assert.Equal(day.AddDays(1), DateTime.Parse(tasks.Single(x => x.Title == "Call bank").Due).ToUniversalTime().Date);
                }

                // Changes are told by their time to the second: the user's edit comes a moment later.
                System.Threading.Thread.Sleep(1100);
                // Items are looked up again after the pause so the edit applies to the item as it
                // stands after the first sync.
                var milk = Items<Outlook._TaskItem>(folder).Single(x => x.Subject == "Buy milk");
                milk.Complete = true;
                milk.Save();
                user.Sync(tasks: true);

                using (var google = TaskService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    google.RefreshCache();
                    // "completed" is the status string the Tasks API uses for a finished task.
                    Assert.Equal("completed", google.GetTasks(listId).Single(x => x.Title == "Buy milk").Status);
                }
                // Completing the task neither removed it from Outlook nor added a copy.
                Assert.Equal(3, Items<Outlook._TaskItem>(folder).Count);
            }
        }

        // Outlook tasks to and from events of a Google calendar: an all-day event becomes a task due that day (and
        // complete when its description says "Complete: True"), a task becomes an event on its due day, a restricted
        // one stays in Outlook; a renamed event renames its task; an aborted Outlook pass keeps every pairing.
        [Fact]
        public void TasksGoToAndFromAGoogleCalendar()
        {
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                var day = DateTime.Today.AddDays(2);
                string calendarId;
                using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    calendarId = google.GetCalendarList().Single().Id;
                    // The description ends with the line "Complete: True", which should make the
                    // Outlook task complete; the text before it is free.
                    google.InsertEvent(new List<Event> { new Event { Summary = "Gym", Description = "Locker 12\nComplete: True", Start = google.ToDate(day, true), End = google.ToDate(day.AddDays(1), true) } }, calendarId);
                }
                NewTask(user, "Dentist", day.AddDays(1));
                // Secret has a due date here, so only the Private category keeps it out of Google.
                NewTask(user, "Secret", day, "Private");
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderTasks);

                // SyncTasksByDueDateOnly places each task on its due day as an all-day event.
                user.Sync(s => s.TaskMappingGoogleCal.Add(new TaskFeedMapping
                {
                    Username = account.User, GoogleFeedPath = calendarId, GoogleFeedName = account.User, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                    SyncTasksByDueDateOnly = true, RestrictByCategory = true, Categories = new[] { "Private" }
                }), tasks: true);

                var tasks = Items<Outlook._TaskItem>(folder);
                Assert.Equal(new[] { "Dentist", "Gym", "Secret" }, tasks.Select(x => x.Subject).OrderBy(x => x).ToArray());
                Assert.Equal(day, tasks.Single(x => x.Subject == "Gym").DueDate);
                // Complete comes from the description line of the event, not from any event
                // status.
                Assert.True(tasks.Single(x => x.Subject == "Gym").Complete);
                using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    google.RefreshCache();
                    var events = google.GetEvents(calendarId);
                    // Two events: Gym and Dentist; Secret was kept out.
                    Assert.Equal(2, events.Count);
                    // EndsWith matches even if the sync puts text in front of the task subject in
                    // the event summary.
                    var dentist = events.Single(x => x.Summary.EndsWith("Dentist"));
                    // GetDate turns the event start back into a date, which must be Dentist's due
                    // day.
                    Assert.Equal(day.AddDays(1), google.GetDate(dentist.Start).Value.Date);

                    System.Threading.Thread.Sleep(1100);
                    var gym = events.Single(x => x.Summary == "Gym");
                    gym.Summary = "Gym class";
                    // Renaming an existing event checks that the pairing is kept: Gym becomes Gym
                    // class rather than a new task.
                    google.UpdateEvent(new List<Event> { gym }, calendarId);
                }
                user.Sync(tasks: true);

                Assert.Equal(new[] { "Dentist", "Gym class", "Secret" }, Items<Outlook._TaskItem>(folder).Select(x => x.Subject).OrderBy(x => x).ToArray());

                // The mapping is read back from the saved settings, so it carries the FeedId the
                // sync assigned.
                var mapping = user.Settings.TaskMappingGoogleCal.Single();
                var table = new SyncTable(torralia.core.Controller.SyncTableFile);
                // Two stored pairings for this feed, one for Gym and one for Dentist; Secret has
                // none.
                Assert.Equal(2, table.GetSyncEntries(mapping.FeedId).Count);
                using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    // The controller is built directly on the open Outlook session and the Google
                    // service, outside user.Sync.
                    var controller = new torralia.core.TaskCalController(user.App, google);
                    // Every status event asks for an abort, so the pass stops at its first
                    // reported item.
                    controller.OnStatus += (status, subject, i, n) => controller.AbortCurrentSync();
                    // UpdateGoogleCalendar returns false for the aborted pass.
                    Assert.False(controller.UpdateGoogleCalendar(table, mapping));
                }
                // The aborted pass left the stored pairings as they were, both still present.
                Assert.Equal(2, table.GetSyncEntries(mapping.FeedId).Count);
            }
        }

        // Outlook contacts and Google contacts both ways, a distribution list as a Google group with its members;
        // a contact in a restricted category stays in Outlook; a changed phone number in Google reaches Outlook.
        [Fact]
        public void ContactsGoToAndFromGoogleContacts()
        {
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                using (var google = PersonService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    // Sync runs before Insert and again before every read, in each use of this
                    // service.
                    google.Sync();
                    // ToList enumerates whatever Insert returns, so the insert has run before the
                    // service is disposed.
                    google.Insert(new List<Person> { new Person { Names = new List<Name> { new Name { GivenName = "Ann", FamilyName = "Lee" } }, EmailAddresses = new List<EmailAddress> { new EmailAddress { Value = "ann@example.com", Type = "home" } } } }, null).ToList();
                }
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                var bob = (Outlook._ContactItem)folder.Items.Add(Outlook.OlItemType.olContactItem);
                bob.FirstName = "Bob";
                bob.LastName = "Stone";
                bob.Email1Address = "bob@example.com";
                bob.Save();
                var eve = (Outlook._ContactItem)folder.Items.Add(Outlook.OlItemType.olContactItem);
                eve.FirstName = "Eve";
                eve.LastName = "Hidden";
                eve.Categories = "Private";
                eve.Save();
                // Team holds one member, Bob, resolved by his email address, so it can be matched
                // to the Bob contact.
                var team = (Outlook._DistListItem)folder.Items.Add(Outlook.OlItemType.olDistributionListItem);
                team.DLName = "Team";
                team.AddMember(user.App.Session.CreateRecipient("bob@example.com"));
                team.Save();

                // SyncDistLists with SyncDistListsAll sends distribution lists as Google contact
                // groups. The Private category keeps Eve in Outlook only.
                user.Sync(s => s.PeopleMappings.Add(new ContactFeedMapping
                {
                    Username = account.User, ContactGroupPath = "contactGroups/myContacts", ContactGroupName = "My Contacts", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                    SyncDistLists = true, SyncDistListsAll = true, RestrictByCategory = true, Categories = new[] { "Private" }
                }), contacts: true);

                // OfType skips the Team list here, so exactly three contacts are counted.
                var contacts = Items<Outlook._ContactItem>(folder);
                Assert.Equal(new[] { "Ann Lee", "Bob Stone", "Eve Hidden" }, contacts.Select(x => x.FullName).OrderBy(x => x).ToArray());
                Assert.Equal("ann@example.com", contacts.Single(x => x.FullName == "Ann Lee").Email1Address);
                using (var google = PersonService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    google.Sync();
                    var people = google.GetContacts().ToList();
                    // Eve is missing on the Google side because of her Private category.
                    Assert.Equal(new[] { "Ann Lee", "Bob Stone" }, people.Select(x => x.Names[0].DisplayName).OrderBy(x => x).ToArray());
                    var group = google.GetContactGroup("Team");
                    Assert.NotNull(group);
                    // The Team group has exactly one member, and it is the contact made from Bob.
                    Assert.Equal("Bob Stone", google.GetContacts(group.ResourceName).Single().Names[0].DisplayName);

                    var ann = people.Single(x => x.Names[0].DisplayName == "Ann Lee");
                    // A phone with type "mobile" should land in Outlook's mobile number field.
                    ann.PhoneNumbers = new List<PhoneNumber> { new PhoneNumber { Value = "555-0100", Type = "mobile" } };
                    // The pause puts the Google change in a later second than the last sync.
                    System.Threading.Thread.Sleep(1100);
                    google.Update(ann);
                }
                user.Sync(contacts: true);

                Assert.Equal("555-0100", Items<Outlook._ContactItem>(folder).Single(x => x.FullName == "Ann Lee").MobileTelephoneNumber);
            }
        }

        // Outlook notes and Drive documents both ways: a note becomes a document titled by its first line, a
        // document becomes a note, a note in a restricted category stays in Outlook; an edited note updates its
        // document in place on the next sync.
        [Fact]
        public void NotesGoToAndFromDriveDocuments()
        {
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                // The Drive service is created without CreateInstance and stays open for the whole
                // test, unlike the other services.
                var drive = new DocumentService();
                drive.Initialize(account.User);
                var path = System.IO.Path.Combine(user.Dir, "ideas.txt");
                System.IO.File.WriteAllText(path, "Ideas\nwrite more tests");
                // The document is titled Ideas and its text also begins with the line "Ideas".
                drive.InsertFile("Ideas", "", "", "text/plain", path, true);
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                // Each pair is a note body and its category; null leaves the note without one.
                // Outlook takes the note subject from the first line of the body.
                foreach (var note in new[] { new[] { "Shopping\r\nbread", null }, new[] { "Diary\r\nsecret", "Private" } })
                {
                    var item = (Outlook._NoteItem)folder.Items.Add(Outlook.OlItemType.olNoteItem);
                    item.Body = note[0];
                    if (note[1] != null) item.Categories = note[1];
                    item.Save();
                }

                // An empty DocumentFolderUri refers to the root, which GetFiles("") also reads
                // below.
                user.Sync(s => s.NoteMappings.Add(new NotesFeedMapping
                {
                    Username = account.User, DocumentFolderUri = "", DocumentFolderName = "My Drive", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                    RestrictByCategory = true, Categories = new[] { "Private" }
                }), notes: true);

                // Ideas came in from Drive, while Diary, though Private, stays in Outlook.
                Assert.Equal(new[] { "Diary", "Ideas", "Shopping" }, Items<Outlook._NoteItem>(folder).Select(x => x.Subject).OrderBy(x => x).ToArray());
                // Outlook stores CRLF line breaks, so they are turned into LF before comparing
                // with the file text.
                Assert.Equal("Ideas\nwrite more tests", Items<Outlook._NoteItem>(folder).Single(x => x.Subject == "Ideas").Body.Replace("\r\n", "\n"));
                var docs = drive.GetFiles("").ToList();
                // Only Ideas and Shopping are in Drive; the Private Diary was not uploaded.
                Assert.Equal(new[] { "Ideas", "Shopping" }, docs.Select(x => x.Title).OrderBy(x => x).ToArray());

                System.Threading.Thread.Sleep(1100);
                var shopping = Items<Outlook._NoteItem>(folder).Single(x => x.Subject == "Shopping");
                shopping.Body = "Shopping\r\nbread\r\nmilk";
                shopping.Save();
                user.Sync(notes: true);

                var doc = drive.GetFiles("").Single(x => x.Title == "Shopping");
                // The document keeps the Id it had after the first sync, showing it was updated in
                // place rather than replaced.
                Assert.Equal(docs.Single(x => x.Title == "Shopping").Id, doc.Id);
                var text = new System.Text.StringBuilder();
                drive.ReadFile(doc, ref text, "text/plain");
                // The document text uses LF line breaks even though the note was written with
                // CRLF.
                Assert.Equal("Shopping\nbread\nmilk", text.ToString());
            }
        }

        // A series comes into Outlook as a recurring appointment with the rule's days and count; an instance
        // cancelled in Google removes that occurrence from the Outlook series.
        [Fact]
        public void RecurringEventBecomesAnOutlookSeries()
        {
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                // (Monday − today's weekday + 7) % 7 gives the days to the next Monday, or 0 when
                // today is Monday. Adding 7 moves one week further, and AddHours(8) sets 08:00.
                // Example: on a Thursday (weekday 4), (1 − 4 + 7) % 7 = 4, and 4 + 7 = 11 days
                // ahead.
                var monday = DateTime.Today.AddDays(7 + ((int)DayOfWeek.Monday - (int)DateTime.Today.DayOfWeek + 7) % 7).AddHours(8);
                string calendarId;
                Event series;
                using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    calendarId = google.GetCalendarList().Single().Id;
                    // Four occurrences: Monday, Wednesday, then the next Monday and Wednesday.
                    // InsertEvent returns wrapped results, and Item is the created event whose Id
                    // names the series.
                    series = google.InsertEvent(new List<Event> { new Event { Summary = "Swim", Start = google.ToDate(monday, false), End = google.ToDate(monday.AddHours(1), false),
                        Recurrence = new List<string> { "RRULE:FREQ=WEEKLY;BYDAY=MO,WE;COUNT=4" } } }, calendarId).Single().Item;
                }
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                // This mapping sets no GoogleFeedName and, with Sync2Google false, brings the
                // calendar into Outlook only.
                user.Sync(s => s.FeedMappings.Add(new CalendarFeedMapping
                {
                    Username = account.User, GoogleFeedPath = calendarId, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID,
                    Sync2Google = false, UseDefSyncRange = false, SyncUseAllItems = true
                }), calendars: true);

                var appt = Items<Outlook._AppointmentItem>(folder).Single();
                Assert.True(appt.IsRecurring);
                var pattern = appt.GetRecurrencePattern();
                Assert.Equal(Outlook.OlRecurrenceType.olRecursWeekly, pattern.RecurrenceType);
                Assert.Equal(Outlook.OlDaysOfWeek.olMonday | Outlook.OlDaysOfWeek.olWednesday, pattern.DayOfWeekMask);
                Assert.Equal(4, pattern.Occurrences);
                // The Wednesday occurrence starts two days after Monday, at the same 08:00.
                Assert.Equal(monday, pattern.GetOccurrence(monday.AddDays(2)).Start.AddDays(-2));

                using (var google = CalendarService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    var wednesday = monday.AddDays(2);
                    // The instance Id is the series Id, an underscore and the instance's original
                    // start in UTC in the form yyyyMMddTHHmmssZ; with Status cancelled it removes
                    // just that occurrence.
                    var cancelled = new Event { Id = series.Id + "_" + wednesday.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'"), Status = "cancelled",
                        Summary = "Swim", Start = google.ToDate(wednesday, false), End = google.ToDate(wednesday.AddHours(1), false) };
                    google.UpdateEvent(new List<Event> { cancelled }, calendarId);
                }
                user.Sync(calendars: true);

                pattern = Items<Outlook._AppointmentItem>(folder).Single().GetRecurrencePattern();
                // The cancelled Wednesday no longer exists in the series, so GetOccurrence throws.
                Assert.ThrowsAny<Exception>(() => pattern.GetOccurrence(monday.AddDays(2)));
                // The Monday a week later, the third occurrence, is still in the series.
                Assert.NotNull(pattern.GetOccurrence(monday.AddDays(7)));
            }
        }

        // A task changed on both sides since the last sync: the newer change wins on both sides.
        [Fact]
        public void ConflictGoesToTheNewerSide()
        {
            using (var user = new OutlookUser())
            using (var account = new GoogleAccount())
            {
                var folder = user.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                NewTask(user, "Report", DateTime.Today.AddDays(1));
                string listId;
                using (var google = TaskService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    listId = google.GetTaskLists().Single().Id;
                }
                // A minimal mapping: no name, no category restriction.
                user.Sync(s => s.TaskMappings.Add(new TaskFeedMapping { Username = account.User, GoogleFeedPath = listId, OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }), tasks: true);

                // The Outlook edit comes more than a second after the first sync.
                System.Threading.Thread.Sleep(1100);
                var task = Items<Outlook._TaskItem>(folder).Single();
                task.Subject = "Report (Outlook)";
                task.Save();
                // The Google edit comes more than a second after the Outlook edit, so Google holds
                // the newer change.
                System.Threading.Thread.Sleep(1100);
                using (var google = TaskService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    google.RefreshCache();
                    var gtask = google.GetTasks(listId).Single();
                    gtask.Title = "Report (Google)";
                    google.UpdateTask(new List<GTask> { gtask });
                }
                user.Sync(tasks: true);

                // Outlook took the newer Google title, dropping its own edit.
                Assert.Equal("Report (Google)", Items<Outlook._TaskItem>(folder).Single().Subject);
                using (var google = TaskService.CreateInstance(user.Dir, account.User))
                {
                    google.Initialize(account.User);
                    google.RefreshCache();
                    // Google keeps its own title; the older Outlook title was not written back
                    // over it.
                    Assert.Equal("Report (Google)", google.GetTasks(listId).Single().Title);
                }
            }
        }
    }
}
