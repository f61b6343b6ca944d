using System;
using System.Drawing;
using System.Linq;
using System.Net;
using CalDav;
using Microsoft.Office.Interop.Outlook;
using torralia.core;
using torralia.core.configuration;
using WebDavLib;
using Xunit;

namespace torralia.Tests.CalDav
{
    /// <summary>
    /// The three Dav sync jobs as a new user runs them: items in Outlook (the stand-in), a mapping
    /// to a fresh Radicale collection of alice, then the add-in's Sync; the items are read on the
    /// server, changed there, and the next Sync brings the change back.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class DavSyncJobsTests
    {
        /// <summary>
        /// Creates the collection with the given method (MKCALENDAR or MKCOL) and optional XML
        /// body, and fails the test at setup unless the server answers 201 Created.
        /// </summary>
        internal static string NewCollection(string method, string body)
        {
            // A random 32-hex-digit segment gives each test an empty collection; the trailing
            // slash matters because later hrefs are resolved against this URL.
            var url = "http://127.0.0.1/alice/" + Guid.NewGuid().ToString("N") + "/";
            var client = new CalDavClient(new WebDavEndpoint.Endpoint { uri = url, credentials = new NetworkCredential("alice", "secret") });
            Assert.Equal(HttpStatusCode.Created, client.Query(url, method, body, "text/xml", null, null).StatusCode);
            return url;
        }

        [Fact]
        public void CalendarJobCarriesAppointmentsBothWays()
        {
            var url = NewCollection("MKCALENDAR", null);
            var client = new CalDavClient(new WebDavEndpoint.Endpoint { uri = url, credentials = new NetworkCredential("alice", "secret") });
            using (var outlook = new OutlookUser(addin: true))
            {
                MAPIFolder folder = outlook.Folder(OlDefaultFolders.olFolderCalendar);
                var allDay = (AppointmentItem)folder.Items.Add(OlItemType.olAppointmentItem);
                allDay.Subject = "Outing; all day";
                allDay.AllDayEvent = true;
                allDay.Start = DateTime.Today.AddDays(2);
                allDay.End = DateTime.Today.AddDays(3);
                allDay.Save();
                var weekly = (AppointmentItem)folder.Items.Add(OlItemType.olAppointmentItem);
                weekly.Subject = "Weekly review";
                weekly.Start = DateTime.Today.AddDays(1).AddHours(9);
                weekly.End = weekly.Start.AddHours(1);
                RecurrencePattern pattern = weekly.GetRecurrencePattern();
                pattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
                pattern.Occurrences = 4;
                weekly.Save();
                // Removing the second week's occurrence creates an exception, which is expected on
                // the server both as an EXDATE and as a gap in the expanded series.
                weekly.GetRecurrencePattern().GetOccurrence(weekly.Start.AddDays(7)).Delete();

                // The first lambda changes the settings before the run (here adding the mapping);
                // the second calls the job on the add-in's controller.
                outlook.Sync(s => s.CalendarCalDavMapping.Add(new CalendarFeedMapping { WebDavServer = url, Username = "alice", Password = "secret", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID, PrimarySyncDirection = SyncDirection.Google2Outlook }),
                     c => c.OnSyncCalendars());

                var elements = client.GetEventElements(new Uri(url));
                // Keys are the single event in each element's calendar and values the listed
                // elements, so the later server edit can reuse the element's eTag.
                var events = elements.ToDictionary(e => client.GetCalendar(e).Events.Single());
                var serverAllDay = events.Keys.Single(e => e.Summary == "Outing; all day");
                Assert.True(serverAllDay.Start.IsAllDay);
                Assert.Equal(DateTime.Today.AddDays(2), serverAllDay.Start.Date);
                var serverWeekly = events.Keys.Single(e => e.Summary == "Weekly review");
                Assert.Equal(Frequencies.Weekly, serverWeekly.Recurrences.Single().Frequency);
                // Both sides are turned to UTC, so the check holds whichever kind the server's
                // exception date is read back with.
                Assert.Equal(weekly.Start.AddDays(7).ToUniversalTime(), serverWeekly.ExceptionDate.Single().Date.Value.ToUniversalTime());
                // A window from the deleted start to one hour later must contain no occurrence.
                Assert.False(client.OccursWithin(serverWeekly, weekly.Start.AddDays(7).ToUniversalTime(), weekly.Start.AddDays(7).AddHours(1).ToUniversalTime()));

                // Changed on the server, carried to Outlook on the next sync (the server side is
                // primary; the Outlook pass rewrites every event from Outlook).
                var calendar = client.GetCalendar(events[serverAllDay]);
                calendar.Events.Single().Summary = "Outing, moved";
                // The save goes with the eTag taken from the listing above.
                client.Save(new Uri(url), calendar, events[serverAllDay].eTag);
                outlook.Sync(null, c => c.OnSyncCalendars());
                // The item is fetched again from the session by EntryID, so the assertion sees
                // what the sync wrote rather than the object held in this test.
                Assert.Equal("Outing, moved", ((AppointmentItem)outlook.App.Session.GetItemFromID(allDay.EntryID)).Subject);
            }
        }

        [Fact]
        public void TaskJobCarriesTasksBothWays()
        {
            // The component set limits the new calendar to VTODO, so it holds to-dos only.
            var url = NewCollection("MKCALENDAR", "<C:mkcalendar xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\"><D:set><D:prop>" +
                                                  "<C:supported-calendar-component-set><C:comp name=\"VTODO\"/></C:supported-calendar-component-set></D:prop></D:set></C:mkcalendar>");
            var client = new CalDavClient(new WebDavEndpoint.Endpoint { uri = url, credentials = new NetworkCredential("alice", "secret") });
            using (var outlook = new OutlookUser(addin: true))
            {
                MAPIFolder folder = outlook.Folder(OlDefaultFolders.olFolderTasks);
                var done = (TaskItem)folder.Items.Add(OlItemType.olTaskItem);
                done.Subject = "File the report";
                done.Complete = true;
                done.Save();
                var remind = (TaskItem)folder.Items.Add(OlItemType.olTaskItem);
                remind.Subject = "Call back";
                remind.DueDate = DateTime.Today.AddDays(1);
                remind.ReminderSet = true;
                remind.ReminderTime = DateTime.Today.AddDays(1).AddHours(9);
                remind.Save();
                // A server to-do whose first alarm is relative and second one absolute.
                var dentistAt = DateTime.Today.AddDays(2).AddHours(8).ToUniversalTime();
                // A second to-do is put straight on the server as raw iCalendar with CRLF lines;
                // the resource name and the UID are separate fresh GUIDs, and the absolute trigger
                // uses the UTC form with a trailing Z from the already converted dentistAt.
                client.Query(url + Guid.NewGuid().ToString("N") + ".ics", "PUT", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VTODO\r\nUID:" + Guid.NewGuid() + "\r\nSUMMARY:Dentist\r\n" +
                    "BEGIN:VALARM\r\nACTION:DISPLAY\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\nBEGIN:VALARM\r\nACTION:DISPLAY\r\nTRIGGER;VALUE=DATE-TIME:" +
                    dentistAt.ToString("yyyyMMdd'T'HHmmss'Z'") + "\r\nEND:VALARM\r\nEND:VTODO\r\nEND:VCALENDAR\r\n", "text/calendar", null, null);

                // No PrimarySyncDirection is set on this mapping, so its default applies.
                outlook.Sync(s => s.TaskCalDavMapping.Add(new TaskFeedMapping { WebDavServer = url, Username = "alice", Password = "secret", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }),
                     c => c.OnSyncTasks());

                var elements = client.GetEventElements(new Uri(url));
                var todos = elements.ToDictionary(e => client.GetCalendar(e).ToDos.Single());
                Assert.Equal(Statuses.COMPLETED, todos.Keys.Single(t => t.Summary == "File the report").Status);
                var serverRemind = todos.Keys.Single(t => t.Summary == "Call back");
                Assert.Equal(Statuses.NEEDS_ACTION, serverRemind.Status);
                // Outlook's reminder time has to arrive as an absolute alarm trigger on the
                // server.
                Assert.Equal(DateTime.Today.AddDays(1).AddHours(9).ToUniversalTime(), serverRemind.Alarm.Single().Trigger.DateTime.Value.ToUniversalTime());
                // The expected Outlook reminder is the absolute second alarm, not the 15 minutes
                // before of the first.
                Assert.Equal(dentistAt, outlook.Folder(OlDefaultFolders.olFolderTasks).Items.Cast<TaskItem>().Single(t => t.Subject == "Dentist").ReminderTime.ToUniversalTime());

                var calendar = client.GetCalendar(todos[serverRemind]);
                calendar.ToDos.Single().Summary = "Call back soon";
                client.Save(new Uri(url), calendar, todos[serverRemind].eTag);
                outlook.Sync(null, c => c.OnSyncTasks());
                Assert.Equal("Call back soon", ((TaskItem)outlook.App.Session.GetItemFromID(remind.EntryID)).Subject);
            }
        }

        // A to-do that is listed but gone when read (deleted by another client meanwhile) is passed
        // over when a new Outlook task looks for its server copy.
        [Fact]
        public void TaskPairingPassesOverAGoneToDo()
        {
            // Port 0 lets the system pick a free port; the listener is stopped at once so
            // HttpListener can bind that port instead.
            var port = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            port.Start();
            var url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/alice/tasks/";
            port.Stop();
            using (var server = new HttpListener())
            {
                server.Prefixes.Add(url);
                server.Start();
                // Answers exactly two requests: a REPORT gets a multistatus listing one to-do with
                // an etag, and any other request gets an empty 404, as if the to-do were deleted
                // in between.
                var serve = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 2; i++)
                    {
                        var context = server.GetContext();
                        var body = System.Text.Encoding.UTF8.GetBytes(context.Request.HttpMethod != "REPORT" ? "" :
                            "<D:multistatus xmlns:D=\"DAV:\"><D:response><D:href>/alice/tasks/gone.ics</D:href><D:propstat><D:prop><D:getetag>\"1\"</D:getetag></D:prop></D:propstat></D:response></D:multistatus>");
                        // The status follows the body: only the REPORT reply has content, so 207;
                        // everything else 404.
                        context.Response.StatusCode = body.Length > 0 ? 207 : 404;
                        context.Response.ContentType = "text/xml";
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    }
                });
                var controller = new TaskDavController(null, new CalDavClient(new WebDavEndpoint.Endpoint { uri = url, credentials = new NetworkCredential("alice", "secret") }));
                // FindTodoTask has to return null, not throw, when the listed to-do cannot be
                // read.
                Assert.Null(controller.FindTodoTask("Call back", false, DateTime.Today, DateTime.Today, new TaskFeedMapping(), null));
                // Proves both requests arrived; had one not, the loop would still be blocked in
                // GetContext and Wait would return false after 5 seconds.
                Assert.True(serve.Wait(5000));
            }
        }

        [Fact]
        public void ContactJobCarriesContactsBothWays()
        {
            // Extended MKCOL with an addressbook resource type creates a CardDAV address book
            // rather than a plain collection.
            var url = NewCollection("MKCOL", "<D:mkcol xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:carddav\"><D:set><D:prop>" +
                                             "<D:resourcetype><D:collection/><C:addressbook/></D:resourcetype></D:prop></D:set></D:mkcol>");
            using (var outlook = new OutlookUser(addin: true))
            {
                MAPIFolder folder = outlook.Folder(OlDefaultFolders.olFolderContacts);
                var contact = (ContactItem)folder.Items.Add(OlItemType.olContactItem);
                contact.FirstName = "Ann";
                contact.LastName = "Lee";
                contact.FullName = "Ann Lee";
                contact.Email1Address = "ann@example.com";
                contact.MobileTelephoneNumber = "+1 555 0100";
                contact.BusinessTelephoneNumber = "+1 555 0199";
                contact.HomeAddressStreet = "1 Main St";
                contact.HomeAddressCity = "Springfield";
                var photo = System.IO.Path.Combine(outlook.Dir, "ann.jpg");
                // An 8 by 8 blank bitmap saved as JPEG in the user's folder gives AddPicture a
                // real file; the server card must then report a photo.
                using (var bitmap = new Bitmap(8, 8)) bitmap.Save(photo, System.Drawing.Imaging.ImageFormat.Jpeg);
                contact.AddPicture(photo);
                contact.Save();

                outlook.Sync(s => s.ContactCardDavMapping.Add(new ContactFeedMapping { ContactGroupPath = url, Username = "alice", Password = "secret", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID }),
                     c => c.OnSyncContacts());

                var reader = new WebDavClientReader(url);
                var card = reader.Cards().Single();
                Assert.Equal("Ann Lee", card.FormattedName);
                Assert.Equal("ann@example.com", card.EmailAddresses[0].Email);
                var phones = card.PhoneNumbers.Cast<CardDav.Card.PhoneNumber>().ToList();
                // NumberType is tested bit by bit, so a number that carries further type flags
                // besides Cell or Work still matches.
                Assert.Contains(phones, p => p.Number.Contains("555 0100") && (p.NumberType & CardDav.Card.PhoneNumberType_enum.Cell) != 0);
                Assert.Contains(phones, p => p.Number.Contains("555 0199") && (p.NumberType & CardDav.Card.PhoneNumberType_enum.Work) != 0);
                Assert.Equal("Springfield", card.Addresses.Cast<CardDav.Card.DeliveryAddress>().Single(a => a.AddressType == CardDav.Card.DeliveryAddressType_enum.Home).Locality);
                Assert.True(card.HasPhoto);

                card.Title = "Engineer";
                // Put relies on the HREF and eTag that Cards filled in.
                reader.Put(card);
                outlook.Sync(null, c => c.OnSyncContacts());
                Assert.Equal("Engineer", ((ContactItem)outlook.App.Session.GetItemFromID(contact.EntryID)).JobTitle);
            }
        }

        /// <summary>Reads and writes the cards of an address book as another client would.</summary>
        class WebDavClientReader : WebDavClient
        {
            public WebDavClientReader(string url)
            {
                SetServer(url);
                SetAuthentication("alice", "secret");
            }

            public System.Collections.Generic.List<CardDav.Card.vCard> Cards()
            {
                // Lists the collection; the namespace manager is needed so the D: prefix resolves
                // in the XPath below.
                var listing = Get(new Uri(EndpointUri));
                var nsmgr = WebDavProperty.AddNamespaces(listing.Content.NameTable);
                // Only hrefs ending in .vcf are cards; this leaves out the collection's own href
                // in the listing.
                return listing.Content.SelectNodes("//D:response/D:href", nsmgr).Cast<System.Xml.XmlNode>()
                    .Where(x => x.InnerText.EndsWith(".vcf"))
                    .Select(x =>
                    {
                        // Hrefs in the listing are paths, so each is resolved against the endpoint
                        // before the GET.
                        var response = Query(new Uri(new Uri(EndpointUri), x.InnerText).ToString(), "GET", null, null, null, null);
                        var card = CardDav.Card.vCard.FromString(response.Payload);
                        card.HREF = new Uri(new Uri(EndpointUri), x.InnerText).ToString();
                        // Single fails the read if the ETag header is missing or repeated.
                        card.eTag = response.Headers.Single(h => h.Key == "ETag").Value;
                        return card;
                    }).ToList();
            }

            public void Put(CardDav.Card.vCard card)
            {
                // Writes the card back to its own URL as text/vcard along with the eTag it was
                // read with, so only cards from Cards can be put.
                Add(new Uri(card.HREF), card.ToString(), "text/vcard", card.eTag);
            }
        }
    }
}
