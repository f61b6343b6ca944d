using System;
using System.IO;
using System.Linq;
using CalDav;
using Xunit;

namespace torralia.Tests.CalDav
{
    /// <summary>The iCalendar rules the Dav controllers rest on, through the CalDav model.</summary>
    [Collection("Outlook stand-in")]
    public class ICalendarRulesTests
    {
        static Calendar Read(string text)
        {
            return new Serializer().Deserialize<Calendar>(new StringReader(text));
        }

        // LF input, folded lines; all-day dates keep VALUE=DATE, 'Z' gives UTC, a TZID gives wall time;
        // the events point back at their calendar and the VTIMEZONE is read.
        [Fact]
        public void ReadsAllDayUtcAndZonedDates()
        {
            var cal = Read("BEGIN:VCALENDAR\nVERSION:2.0\nBEGIN:VTIMEZONE\nTZID:Europe/Berlin\nBEGIN:STANDARD\nDTSTART:19701025T030000\n" +
                           "TZOFFSETFROM:+0200\nTZOFFSETTO:+0100\nEND:STANDARD\nEND:VTIMEZONE\n" +
                           "BEGIN:VEVENT\nUID:a\nDTSTART;VALUE=DATE:20250310\nDTEND;VALUE=DATE:20250311\nSUMMARY:All\n  day\nEND:VEVENT\n" +
                           "BEGIN:VEVENT\nUID:b\nDTSTART:20250310T080000Z\nDURATION:PT1H\nEND:VEVENT\n" +
                           "BEGIN:VEVENT\nUID:c\nDTSTART;TZID=Europe/Berlin:20250310T090000\nDTEND;TZID=Europe/Berlin:20250310T100000\nEND:VEVENT\nEND:VCALENDAR\n");
            var events = cal.Events.ToList();
            Assert.True(events[0].IsAllDay);
            Assert.Equal(new DateTime(2025, 3, 10), events[0].Start.Date);
            Assert.Equal("All day", events[0].Summary);
            Assert.Equal(DateTimeKind.Utc, events[1].Start.Date.Value.Kind);
            Assert.Equal(new DateTime(2025, 3, 10, 9, 0, 0), events[1].End.Date);
            Assert.Equal(DateTimeKind.Unspecified, events[2].Start.Date.Value.Kind);
            Assert.Equal("Europe/Berlin", events[2].Start.Parameters["TZID"]);
            Assert.Same(cal, events[2].Calendar);
            Assert.Equal("Europe/Berlin", events[2].Calendar.TimeZones.First().First().TZID);
        }

        // Written: a UTC start with 'Z' and no TZID, a zoned start as wall time under its TZID, an
        // all-day start as a date; an all-day series gets its UNTIL as a date. A wall time under the
        // TZID UTC (as the sync gives a deleted occurrence) is written as UTC, never TZID=UTC with 'Z'.
        [Fact]
        public void WritesDatesByKindAndZone()
        {
            var cal = new Calendar();
            var allDay = new Event { UID = "x", IsAllDay = true, Start = new EventDate { Date = new DateTime(2025, 3, 10), IsAllDay = true } };
            allDay.Recurrences.Add(new Recurrence { Frequency = Frequencies.Daily, Until = new DateTime(2025, 3, 20, 23, 30, 0, DateTimeKind.Utc) });
            cal.AddItem(allDay);
            var utc = new Event { UID = "y", Start = new EventDate { Date = new DateTime(2025, 3, 10, 8, 0, 0, DateTimeKind.Utc) } };
            utc.Start.Parameters["TZID"] = "Europe/Berlin";
            utc.ExceptionDate.Add(new EventDate { Date = new DateTime(2025, 3, 17, 8, 0, 0), Parameters = { { "TZID", "UTC" } } });
            cal.AddItem(utc);
            var zoned = new Event { UID = "z", Start = new EventDate { Date = new DateTime(2025, 3, 10, 9, 0, 0, DateTimeKind.Local) } };
            zoned.Start.Parameters["TZID"] = "Europe/Berlin";
            cal.AddItem(zoned);

            var text = cal.ToString();
            Assert.Contains("DTSTART;VALUE=DATE:20250310\r\n", text);
            Assert.Contains("RRULE:FREQ=DAILY;UNTIL=20250320\r\n", text);
            Assert.Contains("DTSTART:20250310T080000Z\r\n", text);
            Assert.Contains("EXDATE:20250317T080000Z\r\n", text);
            Assert.Contains("DTSTART;TZID=Europe/Berlin:20250310T090000\r\n", text);
        }

        // The VTIMEZONE written for a TZID follows the zone's daylight rule of the year (Mono gives
        // fixed-date rules per year; they are written as the weekday rule they follow).
        [Fact]
        public void WritesTheZoneRuleOfTheYear()
        {
            var zone = WebDavLib.Utils.TimeZoneUtil.GetVTimeZone("Europe/Berlin", 2026);
            var daylight = zone.Single(x => x.Type == "DAYLIGHT");
            Assert.Equal(new DateTime(2026, 3, 29, 2, 0, 0), daylight.Start);
            Assert.Equal(new[] { TimeSpan.FromHours(1), TimeSpan.FromHours(2) }, new[] { daylight.OffsetFrom, daylight.OffsetTo });
            Assert.Equal("FREQ=YEARLY;BYDAY=-1SU;BYMONTH=3", daylight.Recurrences.Single().ToString().Replace(";UNTIL=99991231T000000Z", ""));
            Assert.Equal("FREQ=YEARLY;BYDAY=-1SU;BYMONTH=10", zone.Single(x => x.Type == "STANDARD").Recurrences.Single().ToString());
            Assert.Empty(WebDavLib.Utils.TimeZoneUtil.GetVTimeZone("UTC", 2026));
        }

        // A wall time under a TZID counts as daylight time by that zone's rules, not this machine's
        // (UTC): 12:00 in Sydney is 01:00 UTC in January (+11) and 02:00 UTC in July (+10); the same
        // for a local wall time on a machine in Sydney.
        [Fact]
        public void ZonedWallTimeFollowsTheZonesDaylightTime()
        {
            foreach (var toUtc in new Func<string, DateTime, DateTime>[] { torralia.core.utility.TimeZoneUtil.GetUniversalTime, WebDavLib.Utils.TimeZoneUtil.GetUniversalTime })
            {
                Assert.Equal(new DateTime(2026, 1, 15, 1, 0, 0), toUtc("Australia/Sydney", new DateTime(2026, 1, 15, 12, 0, 0)));
                Assert.Equal(new DateTime(2026, 7, 15, 2, 0, 0), toUtc("Australia/Sydney", new DateTime(2026, 7, 15, 12, 0, 0)));
            }
            OutlookUser.InZone("Australia/Sydney", () =>
            {
                Assert.Equal(new DateTime(2026, 1, 15, 1, 0, 0), WebDavLib.Utils.TimeZoneUtil.GetLocalToUTC(new DateTime(2026, 1, 15, 12, 0, 0)));
                Assert.Equal(new DateTime(2026, 7, 15, 2, 0, 0), WebDavLib.Utils.TimeZoneUtil.GetLocalToUTC(new DateTime(2026, 7, 15, 12, 0, 0)));
            });
        }

        // Text is escaped once: the line breaks the controllers already wrote as \n stay single, and
        // commas and semicolons are escaped; reading gives the text back with real line breaks. Long
        // lines are folded at 75 characters and unfolded on reading.
        [Fact]
        public void EscapesAndFoldsText()
        {
            var cal = new Calendar();
            cal.AddItem(new Event { UID = "e", Summary = new string('s', 100), Description = "a, b; c\\nd \\ e" });
            var text = cal.ToString();
            Assert.Contains("DESCRIPTION:a\\, b\\; c\\nd \\\\ e\r\n", text);
            Assert.All(text.Split(new[] { "\r\n" }, StringSplitOptions.None), line => Assert.True(line.Length <= 75));

            var back = Read(text).Events.Single();
            Assert.Equal("a, b; c\nd \\ e", back.Description);
            Assert.Equal(new string('s', 100), back.Summary);
        }

        // RRULE with BYDAY ordinals and COUNT is read with or without its prefix and written without
        // it; OccursWithin expands the series in its zone and leaves out EXDATE occurrences.
        [Fact]
        public void ExpandsRecurrencesLessExceptionDates()
        {
            var rule = new Recurrence();
            rule.Parse("RRULE:FREQ=MONTHLY;BYDAY=-1SU;COUNT=3");
            Assert.Equal("FREQ=MONTHLY;COUNT=3;BYDAY=-1SU", rule.ToString());

            var evt = Read("BEGIN:VCALENDAR\r\nBEGIN:VEVENT\r\nUID:r\r\nDTSTART;TZID=Europe/Berlin:20250106T090000\r\n" +
                           "DTEND;TZID=Europe/Berlin:20250106T100000\r\nRRULE:FREQ=WEEKLY;BYDAY=MO;COUNT=4\r\n" +
                           "EXDATE;TZID=Europe/Berlin:20250113T090000\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n").Events.Single();
            var client = new WebDavLib.CalDavClient(new WebDavEndpoint.Endpoint { uri = "http://127.0.0.1/alice/calendar/", credentials = new System.Net.NetworkCredential("alice", "secret") });
            // 2025-01-13 09:00 Berlin = 08:00 UTC is excluded; 2025-01-20 is the third occurrence.
            Assert.False(client.OccursWithin(evt, new DateTime(2025, 1, 13, 0, 0, 0, DateTimeKind.Utc), new DateTime(2025, 1, 14, 0, 0, 0, DateTimeKind.Utc)));
            Assert.True(client.OccursWithin(evt, new DateTime(2025, 1, 20, 8, 30, 0, DateTimeKind.Utc), new DateTime(2025, 1, 21, 0, 0, 0, DateTimeKind.Utc)));
            // COUNT=4 ends the series on 2025-01-27.
            Assert.False(client.OccursWithin(evt, new DateTime(2025, 2, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2025, 3, 1, 0, 0, 0, DateTimeKind.Utc)));
        }

        // A to-do keeps the X- lines it does not know (one per name), maps NEEDS-ACTION to its enum,
        // and reads its absolute UTC alarm trigger.
        [Fact]
        public void ToDoKeepsUnknownLinesAndStatus()
        {
            var todo = Read("BEGIN:VCALENDAR\nBEGIN:VTODO\nUID:t\nSTATUS:NEEDS-ACTION\nX-USER-PROP;NAME=Mileage:12\nX-OL-PROP-A:1\n" +
                            "BEGIN:VALARM\nACTION:DISPLAY\nTRIGGER;VALUE=DATE-TIME:20250310T080000Z\nEND:VALARM\nEND:VTODO\nEND:VCALENDAR\n").ToDos.Single();
            Assert.Equal(Statuses.NEEDS_ACTION, todo.Status);
            Assert.Equal("Mileage", todo.Properties.Single(x => x.Item1 == "X-USER-PROP").Item3["NAME"]);
            Assert.Equal(new DateTime(2025, 3, 10, 8, 0, 0, DateTimeKind.Utc), todo.Alarm.Single().Trigger.DateTime);

            todo.Status = Statuses.COMPLETED;
            todo.Properties.Add(Tuple.Create("X-OL-PROP-A", "2", (System.Collections.Specialized.NameValueCollection)null));
            var text = new StringWriter();
            todo.Serialize(text);
            Assert.Contains("STATUS:COMPLETED\r\n", text.ToString());
            Assert.Contains("X-USER-PROP;NAME=Mileage:12\r\n", text.ToString());
            Assert.DoesNotContain("X-OL-PROP-A:1", text.ToString());
            Assert.Contains("X-OL-PROP-A:2\r\n", text.ToString());
        }
    }
}
