/*
 * Runs the add-in's calendar, task and contact sync against a new server collection for each test,
 * checking cases that a simple round trip would miss. These cases are events whose start and end
 * lie in different time zones, recurrence exceptions, yearly intervals, task pairing by due day,
 * importance, and phone number types. Each test creates its collection through the
 * DavSyncJobsTests helper and deletes it afterwards. It puts raw iCalendar or vCard text on the
 * server, builds items in Outlook, syncs, edits items on the server, syncs again, and then checks
 * the Outlook side or the server side.
 */
using System;
using System.Linq;
using System.Net;
using CalDav;
using torralia.core.configuration;
using WebDavLib;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.CalDav
{
    /// <summary>
    /// The Dav sync jobs of a new user with the mapping the dialog makes (Outlook primary), on a fresh
    /// Radicale collection of alice that is removed afterwards.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class DavRoundTripTests
    {
        /// <summary>
        /// MKCALENDAR request body that limits the new collection to VTODO components, so the
        /// collection holds only tasks.
        /// </summary>
        const string Todos = "<C:mkcalendar xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><D:set><D:prop>" +
                             "<C:supported-calendar-component-set><C:comp name=\"VTODO\"/></C:supported-calendar-component-set></D:prop></D:set></C:mkcalendar>";

        /// <summary>
        /// Creates a collection with the given method and body, passes its URL and a client logged
        /// in as the test account to the test, and always deletes the collection in the finally
        /// block, even when an assertion fails.
        /// </summary>
        static void OnServer(string method, string body, Action<string, CalDavClient> test)
        {
            var url = DavSyncJobsTests.NewCollection(method, body);
            var client = new CalDavClient(new WebDavEndpoint.Endpoint { uri = url, credentials = new NetworkCredential("alice", "secret") });
            try
            {
                test(url, client);
            }
            finally
            {
                // The DELETE response is not checked, so a failed cleanup does not hide the test's
                // own result.
                client.Query(url, "DELETE", null, null, null, null);
            }
        }

        /// <summary>
        /// Stores one raw resource in the collection and returns its full URL; a PUT answered with
        /// anything other than 201 Created fails the test.
        /// </summary>
        static string Put(CalDavClient client, string url, string type, string body)
        {
            // The resource name is a new GUID, with a .vcf extension for vCard bodies and .ics for
            // everything else.
            url += Guid.NewGuid().ToString("N") + (type == "text/vcard" ? ".vcf" : ".ics");
            Assert.Equal(HttpStatusCode.Created, client.Query(url, "PUT", body, type, null, null).StatusCode);
            return url;
        }

        /// <summary>
        /// Renames server items by parsing every resource in the collection, changing only those
        /// whose chosen field equals from, and saving each one back with the ETag it was read with.
        /// The item selector is called twice on the same parsed calendar, so get and set work on
        /// the same event or to-do.
        /// </summary>
        static void Rename<T>(CalDavClient client, string url, Func<Calendar, T> item, Func<T, string> get, Action<T, string> set, string from, string to)
        {
            foreach (var element in client.GetEventElements(new Uri(url)))
            {
                var calendar = client.GetCalendar(element);
                // Resources that do not match are skipped without being written, so their ETags
                // stay unchanged.
                if (get(item(calendar)) != from) continue;
                set(item(calendar), to);
                client.Save(new Uri(url), calendar, element.eTag);
            }
        }

        // Off UTC (Mono reads TZ again once its zone cache is cleared): the server's RECURRENCE-ID in
        // the event's zone finds its occurrence and a UTC EXDATE removes its own; an event ending in
        // another zone than it starts keeps its end; an Outlook series renamed on the server comes back
        // renamed (not overwritten by the unchanged Outlook copy) and every second year.
        [Fact]
        public void CalendarKeepsServerEditsZonesAndYears()
        {
            OutlookUser.InZone("Asia/Tokyo", () =>
            {
                OnServer("MKCALENDAR", null, (url, client) =>
                {
                    using (var outlook = new OutlookUser())
                    {
                        // Three days ahead, so that every date the test builds lies in the future.
                        DateTime day = DateTime.Today.AddDays(3);
                        Func<int, string> at = d => day.AddDays(d).ToString("yyyyMMdd");
                        // The start is given in the Berlin zone and the end in the New York zone,
                        // both on the same calendar date. The later assertion expects the Outlook
                        // end to equal 10:00 New York time converted to UTC.
                        Put(client, url, "text/calendar", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:" + Guid.NewGuid() + "\r\nSUMMARY:Flight\r\n" +
                            "DTSTART;TZID=Europe/Berlin:" + at(0) + "T090000\r\nDTEND;TZID=America/New_York:" + at(0) + "T100000\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                        string uid = Guid.NewGuid().ToString();
                        // A weekly series of four at 10:00 Tokyo time. Tokyo is UTC+9, so the UTC
                        // EXDATE of 01:00Z on day 7 removes the second occurrence. The
                        // RECURRENCE-ID override moves the third occurrence, on day 14, to 15:00.
                        Put(client, url, "text/calendar", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\nSUMMARY:Standup\r\n" +
                            "DTSTART;TZID=Asia/Tokyo:" + at(0) + "T100000\r\nDTEND;TZID=Asia/Tokyo:" + at(0) + "T103000\r\nRRULE:FREQ=WEEKLY;COUNT=4\r\n" +
                            "EXDATE:" + at(7) + "T010000Z\r\nEND:VEVENT\r\nBEGIN:VEVENT\r\nUID:" + uid + "\r\nSUMMARY:Standup moved\r\nRECURRENCE-ID;TZID=Asia/Tokyo:" + at(14) + "T100000\r\n" +
                            "DTSTART;TZID=Asia/Tokyo:" + at(14) + "T150000\r\nDTEND;TZID=Asia/Tokyo:" + at(14) + "T153000\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
                        Outlook.MAPIFolder folder = outlook.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                        var board = (Outlook._AppointmentItem)folder.Items.Add(Outlook.OlItemType.olAppointmentItem);
                        board.Subject = "Board";
                        board.Start = day.AddHours(9);
                        board.End = day.AddHours(10);
                        Outlook.RecurrencePattern years = board.GetRecurrencePattern();
                        years.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearNth;
                        years.MonthOfYear = day.Month;
                        // Gives the week of the month that holds the day. For example, day 15
                        // gives (15 - 1) / 7 + 1 = 3, which is the third occurrence of that
                        // weekday.
                        years.Instance = (day.Day - 1) / 7 + 1;
                        // Sunday is 0 in DayOfWeek, so the shift turns Sunday into 1, Monday into
                        // 2, and Wednesday (3) into 8, one bit for each day as the Outlook weekday
                        // mask uses them.
                        years.DayOfWeekMask = (Outlook.OlDaysOfWeek)(1 << (int)day.DayOfWeek);
                        // Outlook counts yearly intervals in months, so 24 means every second
                        // year.
                        years.Interval = 24;
                        board.Save();

                        // The first sync adds the calendar mapping for this folder and collection
                        // with no sync direction set; the later sync reuses that mapping.
                        outlook.Sync(s => s.CalendarCalDavMapping.Add(new CalendarFeedMapping { WebDavServer = url, Username = "alice", Password = "secret", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }), calendars: true);
                        // The rename matches on "Board", so only the series that came from Outlook
                        // is changed on the server.
                        Rename(client, url, c => c.Events.First(), e => e.Summary, (e, s) => e.Summary = s, "Board", "Board, moved");
                        // The second sync must bring the server's rename into Outlook without the
                        // unchanged Outlook copy writing over it.
                        outlook.Sync(calendars: true);

                        var items = folder.Items.Cast<Outlook._AppointmentItem>().ToList();
                        var flight = items.Single(x => x.Subject == "Flight");
                        // The end is compared in UTC, so the local zone of the test process does
                        // not affect the result.
                        Assert.Equal(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(day.AddHours(10), DateTimeKind.Unspecified), TimeZoneInfo.FindSystemTimeZoneById("America/New_York")), flight.End.ToUniversalTime());
                        var exceptions = items.Single(x => x.Subject == "Standup").GetRecurrencePattern().Exceptions.Cast<Outlook.Exception>().ToList();
                        // The occurrence on day 7 must be marked as deleted in Outlook, which
                        // shows that the UTC EXDATE was matched to the occurrence starting at
                        // 10:00 Tokyo time.
                        Assert.True(exceptions.Single(x => x.OriginalDate.Date == day.AddDays(7)).Deleted);
                        // The moved occurrence keeps its original date, day 14, as its key and now
                        // starts at 15:00 local time.
                        Assert.Equal(day.AddDays(14).AddHours(15), exceptions.Single(x => x.OriginalDate.Date == day.AddDays(14)).AppointmentItem.Start);
                        // The item is found by its EntryID together with the new subject, so the
                        // renamed series must be the same Outlook item and not a copy.
                        years = items.Single(x => x.EntryID == board.EntryID && x.Subject == "Board, moved").GetRecurrencePattern();
                        Assert.Equal(new object[] { Outlook.OlRecurrenceType.olRecursYearNth, 24 }, new object[] { years.RecurrenceType, years.Interval });
                    }
                });
            });
        }

        // A server to-do due at a time of day pairs with the Outlook task due that day (no copy is
        // made); High and Low go up as 3 and 7 and come back so after a server edit; a task every
        // second year goes up as INTERVAL=2 and comes back so.
        [Fact]
        public void TasksPairByDayKeepImportanceAndYears()
        {
            OnServer("MKCALENDAR", Todos, (url, client) =>
            {
                using (var outlook = new OutlookUser())
                {
                    // A date with no time of day. Outlook's due date for the task is that day,
                    // while the server to-do is due at 17:00 on the same day.
                    DateTime due = DateTime.Today.AddDays(3);
                    // The due time is written as a UTC timestamp with a Z suffix, so the to-do and
                    // the Outlook task differ in time of day but not in local date.
                    Put(client, url, "text/calendar", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VTODO\r\nUID:" + Guid.NewGuid() + "\r\nSUMMARY:Rent\r\nDUE:" +
                        due.AddHours(17).ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\nEND:VTODO\r\nEND:VCALENDAR\r\n");
                    Outlook.MAPIFolder folder = outlook.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                    var rent = (Outlook._TaskItem)folder.Items.Add(Outlook.OlItemType.olTaskItem);
                    rent.Subject = "Rent";
                    rent.DueDate = due;
                    rent.Importance = Outlook.OlImportance.olImportanceLow;
                    rent.Save();
                    var review = (Outlook._TaskItem)folder.Items.Add(Outlook.OlItemType.olTaskItem);
                    review.Subject = "Review";
                    review.DueDate = due;
                    review.Importance = Outlook.OlImportance.olImportanceHigh;
                    Outlook.RecurrencePattern years = review.GetRecurrencePattern();
                    years.RecurrenceType = Outlook.OlRecurrenceType.olRecursYearly;
                    years.MonthOfYear = due.Month;
                    years.DayOfMonth = due.Day;
                    // Twenty-four months, which is every second year; the server copy is expected
                    // to carry an interval of 2.
                    years.Interval = 24;
                    review.Save();

                    // After this sync the collection must hold exactly two to-dos. A second "Rent"
                    // would show that the server to-do was not paired with the Outlook task.
                    outlook.Sync(s => s.TaskCalDavMapping.Add(new TaskFeedMapping { WebDavServer = url, Username = "alice", Password = "secret", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }), tasks: true);
                    var todos = client.GetEventElements(new Uri(url)).Select(e => client.GetCalendar(e).ToDos.Single()).ToList();
                    // Single in the selector above already fails if any resource holds more than
                    // one to-do; this line checks that the names are exactly these two.
                    Assert.Equal(new[] { "Rent", "Review" }, todos.Select(x => x.Summary).OrderBy(x => x));
                    Assert.Equal(2, todos.Single(x => x.Summary == "Review").Recurrence.Interval);
                    // Both to-dos are renamed on the server, so the next sync has to write server
                    // changes into Outlook. The checks that follow are on importance and
                    // recurrence, not on the new names.
                    foreach (var name in new[] { "Rent", "Review" })
                        Rename(client, url, c => c.ToDos.Single(), t => t.Summary, (t, s) => t.Summary = s, name, name + "!");
                    outlook.Sync(tasks: true);

                    // The items are read again by EntryID from the session, so the values come
                    // from the saved store and not from the objects held by the test.
                    Assert.Equal(Outlook.OlImportance.olImportanceLow, ((Outlook._TaskItem)outlook.App.Session.GetItemFromID(rent.EntryID)).Importance);
                    var reviewBack = (Outlook._TaskItem)outlook.App.Session.GetItemFromID(review.EntryID);
                    Assert.Equal(Outlook.OlImportance.olImportanceHigh, reviewBack.Importance);
                    // The yearly interval must come back in Outlook's month count, 24, and not as
                    // the server's 2.
                    Assert.Equal(24, reviewBack.GetRecurrencePattern().Interval);
                }
            });
        }

        // A card with a work voice number and a mobile number, edited in Outlook, goes back with the
        // mobile number as a cell number only, not as a work number too.
        [Fact]
        public void CardKeepsMobileApartFromWork()
        {
            OnServer("MKCOL", "<D:mkcol xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:carddav\"><D:set><D:prop>" +
                              "<D:resourcetype><D:collection/><C:addressbook/></D:resourcetype></D:prop></D:set></D:mkcol>", (url, client) =>
            {
                using (var outlook = new OutlookUser())
                {
                    // The card has a number typed WORK,VOICE and a separate number typed CELL; the
                    // test later finds the mobile number by its last digits, 0102.
                    var href = Put(client, url, "text/vcard", "BEGIN:VCARD\r\nVERSION:3.0\r\nUID:" + Guid.NewGuid() + "\r\nFN:Dee Ray\r\nN:Ray;Dee;;;\r\n" +
                        "TEL;TYPE=WORK,VOICE:+1 555 0101\r\nTEL;TYPE=CELL:+1 555 0102\r\nEND:VCARD\r\n");
                    Outlook.MAPIFolder folder = outlook.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                    outlook.Sync(s => s.ContactCardDavMapping.Add(new ContactFeedMapping { ContactGroupPath = url, Username = "alice", Password = "secret", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }), contacts: true);
                    var dee = folder.Items.Cast<Outlook._ContactItem>().Single();
                    // Waits just over a second so that the Outlook edit falls in a later second
                    // than the first sync.
                    System.Threading.Thread.Sleep(1100);
                    dee.JobTitle = "Editor";
                    dee.Save();
                    outlook.Sync(contacts: true);

                    // The card is fetched again from its own URL, so the check sees what the
                    // second sync wrote.
                    var card = CardDav.Card.vCard.FromString(client.Query(href, "GET", null, null, null, null).Payload);
                    var mobile = card.PhoneNumbers.Cast<CardDav.Card.PhoneNumber>().Single(p => p.Number.Contains("0102"));
                    // Only the Cell and Work bits are kept. The result must be Cell alone, so
                    // other flags on the number do not matter, but a Work flag fails the test.
                    Assert.Equal(CardDav.Card.PhoneNumberType_enum.Cell, mobile.NumberType & (CardDav.Card.PhoneNumberType_enum.Cell | CardDav.Card.PhoneNumberType_enum.Work));
                }
            });
        }
    }
}
