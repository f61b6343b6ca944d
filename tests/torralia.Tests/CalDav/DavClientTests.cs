using System;
using System.IO;
using System.Linq;
using System.Net;
using CalDav;
using CardDav.Card;
using WebDavEndpoint;
using WebDavLib;
using Xunit;

namespace torralia.Tests.CalDav
{
    /// <summary>
    /// The client calls the Dav controllers make, against the Radicale that stubs/start-servers.sh
    /// starts (user alice/secret, /alice/calendar/ and /alice/contacts/).
    /// </summary>
    public class DavClientTests
    {
        static Endpoint Endpoint(string collection)
        {
            return new Endpoint { uri = "http://127.0.0.1/alice/" + collection + "/", credentials = new NetworkCredential("alice", "secret"), userAgent = "tests" };
        }

        // Save creates "{UID}.ics"; the listing shows it with the ETag Save returned; reading gives the
        // event with its resource URL; creating it again fails with PreconditionFailed, saving the same
        // calendar again overwrites; after Delete the event is gone.
        [Fact]
        public void EventIsSavedListedReadAndDeleted()
        {
            var client = new CalDavClient(Endpoint("calendar"));
            var uid = Guid.NewGuid().ToString();
            var cal = new Calendar();
            cal.AddItem(new Event { UID = uid, Summary = "Review, part 1", Start = new EventDate { Date = DateTime.UtcNow.Date.AddHours(9) }, End = new EventDate { Date = DateTime.UtcNow.Date.AddHours(10) } });
            var saved = client.Save(new Uri(client.EndpointUri), cal, null);
            Assert.Equal(uid + ".ics", saved.Id);

            var listed = client.GetEventElements(new Uri(client.EndpointUri), DateTime.UtcNow.Date, DateTime.UtcNow.Date.AddDays(1)).Single(x => x.Id == saved.Id);
            Assert.Equal(saved.eTag, listed.eTag);
            var read = client.GetCalendar(listed);
            Assert.Equal("Review, part 1", read.Events.Single().Summary);
            Assert.Equal(listed.Url, read.Events.Single().Url);

            var again = new Calendar();
            again.AddItem(new Event { UID = uid, Summary = "dup", Start = new EventDate { Date = DateTime.UtcNow } });
            var e = Assert.Throws<WebDavException>(() => client.Save(new Uri(client.EndpointUri), again, null));
            Assert.Contains("PreconditionFailed", e.Message);
            Assert.NotEqual(saved.eTag, client.Save(new Uri(client.EndpointUri), again, null).eTag);

            Assert.True(client.Delete(saved.CalendarId, saved.Id));
            Assert.Null(client.GetCalendar(saved.Id, saved.CalendarId));
        }

        // A card saved through the cached client comes back from RefreshCache with its ID, HREF and
        // eTag, and a card another client put on the server comes down; a stale eTag is refused;
        // Delete removes a card from server and cache.
        [Fact]
        public void CardIsSavedCachedAndDeleted()
        {
            var cacheDir = Path.Combine(Path.GetTempPath(), "torralia-tests", Guid.NewGuid().ToString("N"));
            var client = CardDavClient.CreateInstance(cacheDir, Endpoint("contacts"));
            var card = new vCard { UID = Guid.NewGuid().ToString(), FormattedName = "Ann Lee", eTag = "" };
            card.PhoneNumbers.Add(PhoneNumberType_enum.Cell | PhoneNumberType_enum.Voice, "+1 555 0100");
            var saved = client.Save(new Uri(client.EndpointUri), card);
            var otherUid = Guid.NewGuid().ToString();
            client.Add(new Uri(client.EndpointUri + otherUid + ".vcf"), "BEGIN:VCARD\nVERSION:3.0\nUID:" + otherUid + "\nFN:Bob\nN:;Bob;;;\nEND:VCARD\n", "text/vcard", "");

            client.RefreshCache();
            Assert.Equal("Bob", client.GetCards(false).Single(x => x.UID == otherUid).FormattedName);
            var cached = client.GetCards(false).Single(x => x.UID == card.UID);
            Assert.Equal(saved.eTag.Trim('"'), cached.eTag.Trim('"'));
            Assert.Equal(card.UID, cached.ID);
            Assert.Equal("+1 555 0100", cached.PhoneNumbers.Cast<PhoneNumber>().Single().Number);

            var stale = vCard.FromString(cached.ToString());
            stale.eTag = "\"stale\"";
            Assert.Throws<WebDavException>(() => client.Save(new Uri(client.EndpointUri), stale));

            client.Delete(cached);
            client.Delete(client.GetCards(false).Single(x => x.UID == otherUid));
            client.RefreshCache();
            Assert.DoesNotContain(client.GetCards(true), x => x.UID == card.UID || x.UID == otherUid);
        }
    }
}
