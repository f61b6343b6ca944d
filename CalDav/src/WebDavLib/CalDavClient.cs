/*
 * Talks CalDAV to one server through the WebDavClient base. It finds calendars from the principal,
 * lists objects with a REPORT calendar-query, reads them with GET, writes them through the base
 * Add with an ETag, deletes them, and posts managed-attachment actions. Listing yields
 * EventElement records (ID, URL, collection, ETag) that GetCalendar and Save take back. IDs are
 * therefore always the unescaped last URL segment under a collection URL that ends in a slash. The
 * occurrence part expands an event's first RRULE locally into UTC start times, so a caller can
 * test a time range without asking the server.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;
using CalDav;
using TimeZoneConverter;
using WebDavEndpoint;
using WebDavLib.Calendar;

namespace WebDavLib
{
    /// <summary>
    /// CalDAV calls on one calendar collection: list (calendar-query), read (GET), save (PUT of
    /// "{UID}.ics"), delete, the managed attachments of RFC 8607, and the occurrence test used
    /// before deletes.
    /// </summary>
    public class CalDavClient : WebDavClient
    {
        public CalDavClient(Endpoint endpoint)
        {
            // UserAgent is static on WebDavClient, so the agent of the latest endpoint applies to
            // every client; a null agent keeps the current value.
            WebDavClient.UserAgent = endpoint.userAgent ?? WebDavClient.UserAgent;
            SetServer(endpoint.uri);
            SetAuthentication(endpoint.credentials.UserName, endpoint.credentials.Password);
        }

        static string Collection(string uri)
        {
            // Adds the trailing slash because new Uri(base, relative) replaces the last segment of
            // a base without one: .../cal plus x.ics gives .../x.ics, not .../cal/x.ics.
            return uri.EndsWith("/") ? uri : uri + "/";
        }

        #region listing

        /// <summary>
        /// The calendars of the user (display name to URL) that take the component ("VEVENT" or
        /// "VTODO"), found from the endpoint through the principal's calendar-home-set.
        /// </summary>
        public Dictionary<string, string> GetCalendars(string component)
        {
            var principal = new Uri(GetPrincipal());
            var response = GetProperty(principal, new WebDavProperty("calendar-home-set", Specification.CALDAV), 0);
            var nsmgr = WebDavProperty.AddNamespaces(response.Content.NameTable);
            var home = response.Content.SelectSingleNode("//CAL:calendar-home-set/D:href", nsmgr);
            // A relative href resolves against the principal URL; without a calendar-home-set, the
            // principal itself is searched.
            var homeUri = home != null ? new Uri(principal, home.InnerText.Trim()) : principal;
            // Depth 1 returns the home and its direct children, and only children whose
            // resourcetype includes calendar are kept below.
            response = GetProperty(homeUri, new[] {
                new WebDavProperty("resourcetype", Specification.WEBDAV),
                new WebDavProperty("displayname", Specification.WEBDAV),
                new WebDavProperty("supported-calendar-component-set", Specification.CALDAV),
            }, 1);
            nsmgr = WebDavProperty.AddNamespaces(response.Content.NameTable);
            var calendars = new Dictionary<string, string>();
            foreach (XmlNode node in response.Content.SelectNodes("//D:response[D:propstat/D:prop/D:resourcetype/CAL:calendar]", nsmgr))
            {
                var components = node.SelectNodes("D:propstat/D:prop/CAL:supported-calendar-component-set/CAL:comp/@name", nsmgr).Cast<XmlNode>().Select(x => x.Value).ToList();
                // A calendar that reports no component set is taken to accept every component;
                // otherwise the exact, case-sensitive name must be listed.
                if (components.Any() && !components.Contains(component))
                {
                    continue;
                }
                var url = new Uri(homeUri, node.SelectSingleNode("D:href", nsmgr).InnerText.Trim()).ToString();
                var name = node.SelectSingleNode("D:propstat/D:prop/D:displayname", nsmgr);
                // Keyed by display name, falling back to the URL; when two calendars share a name,
                // only the later one remains.
                calendars[name != null && name.InnerText.Length > 0 ? name.InnerText : url] = url;
            }
            return calendars;
        }

        /// <summary>
        /// Every calendar object (events and to-dos) in the collection.
        /// </summary>
        public List<EventElement> GetEventElements(Uri uri)
        {
            // The bare VCALENDAR filter matches every object in the collection.
            return ListEvents(uri, "<C:comp-filter name=\"VCALENDAR\"/>");
        }

        /// <summary>
        /// The events with an occurrence between the two UTC times (the server expands
        /// recurrences).
        /// </summary>
        public List<EventElement> GetEventElements(Uri uri, DateTime fromUtc, DateTime toUtc)
        {
            // SpecifyKind sets the kind without converting, so a local time passed here is read as
            // UTC: 09:00 local becomes 09:00Z.
            return ListEvents(uri, string.Format(
                "<C:comp-filter name=\"VCALENDAR\"><C:comp-filter name=\"VEVENT\"><C:time-range start=\"{0}\" end=\"{1}\"/></C:comp-filter></C:comp-filter>",
                Common.FormatDate(DateTime.SpecifyKind(fromUtc, DateTimeKind.Utc)), Common.FormatDate(DateTime.SpecifyKind(toUtc, DateTimeKind.Utc))));
        }

        List<EventElement> ListEvents(Uri uri, string filter)
        {
            var collection = new Uri(Collection(uri.ToString()));
            var body = "<?xml version=\"1.0\" encoding=\"utf-8\"?><C:calendar-query xmlns:D=\"DAV:\" xmlns:C=\"urn:ietf:params:xml:ns:caldav\">" +
                       "<D:prop><D:getetag/></D:prop><C:filter>" + filter + "</C:filter></C:calendar-query>";
            // Depth 1 returns the collection's members; only getetag is asked for, so each
            // object's content is fetched later, one at a time.
            var response = SendRequest(collection, "REPORT", body, 1);
            var nsmgr = WebDavProperty.AddNamespaces(response.Content.NameTable);
            var list = new List<EventElement>();
            foreach (XmlNode node in response.Content.SelectNodes("//D:multistatus/D:response", nsmgr))
            {
                var href = node.SelectSingleNode("D:href", nsmgr);
                var eTag = node.SelectSingleNode("D:propstat/D:prop/D:getetag", nsmgr);
                // Entries without an href, and entries whose href ends in '/', such as the
                // collection itself or sub-collections, are skipped.
                if (href == null || href.InnerText.Trim().EndsWith("/"))
                {
                    continue;
                }
                var url = new Uri(collection, href.InnerText.Trim());
                list.Add(new EventElement
                {
                    Id = Uri.UnescapeDataString(url.Segments.Last()),
                    Url = url,
                    CalendarId = collection.ToString(),
                    eTag = eTag != null ? eTag.InnerText : null
                });
            }
            return list;
        }

        #endregion

        #region objects

        public CalDav.Calendar GetCalendar(EventElement element)
        {
            return Read(element.Url, element.Id, element.eTag);
        }

        /// <summary>
        /// The object named id in the collection calendarId; null when it is gone.
        /// </summary>
        public CalDav.Calendar GetCalendar(string id, string calendarId)
        {
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(calendarId))
            {
                return null;
            }
            return Read(new Uri(new Uri(Collection(calendarId)), Uri.EscapeDataString(id)), id, null);
        }

        /// <summary>
        /// Events read here get the resource URL when the text has no URL, and to-dos the ETag.
        /// </summary>
        CalDav.Calendar Read(Uri url, string id, string eTag)
        {
            var response = Query(url.ToString(), "GET", null, null, null, null);
            // A missing object (404 or 410) gives null instead of an error; any other status
            // except 200 throws.
            if (response.StatusCode == HttpStatusCode.NotFound || response.StatusCode == HttpStatusCode.Gone)
            {
                return null;
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new WebDavException(string.Format("WebDav request failed: Status [{0}]", response.StatusCode));
            }
            var calendar = new Serializer().Deserialize<CalDav.Calendar>(new StringReader(response.Payload ?? ""));
            if (calendar == null)
            {
                return null;
            }
            // The ID comes from the caller, not from the text, so a later Save writes back to the
            // same resource.
            calendar.ID = id;
            // The ETag passed in takes precedence; otherwise the response's etag header is used,
            // matched without regard to case.
            eTag = eTag ?? response.Headers.Where(x => string.Compare(x.Key, "etag", true) == 0).Select(x => x.Value).FirstOrDefault();
            foreach (var evt in calendar.Events.Where(x => x.Url == null))
            {
                evt.Url = url;
            }
            foreach (var todo in calendar.ToDos)
            {
                todo.ETag = eTag;
            }
            return calendar;
        }

        /// <summary>
        /// Writes the calendar to "{collection}/{ID}". A null ID creates "{UID}.ics" (failing if it
        /// exists); the ID is set before the PUT, so saving again overwrites. The element returned
        /// carries the new ID, URL and ETag.
        /// </summary>
        public EventElement Save(Uri collection, CalDav.Calendar calendar, string eTag = null)
        {
            var collectionUri = new Uri(Collection(collection.ToString()));
            // This flag chooses both the resource name and the ETag argument: a new object is sent
            // with an empty ETag, an existing one with the caller's.
            bool create = calendar.ID == null;
            if (create)
            {
                // The first non-empty UID among the items names the resource, and a new GUID is
                // used when none has one; for example, UID abc gives ID abc.ics.
                var uid = calendar.Items.Select(x => x.UID).FirstOrDefault(x => !string.IsNullOrEmpty(x)) ?? Guid.NewGuid().ToString();
                calendar.ID = uid + ".ics";
            }
            // The ID is escaped as a single segment, so a '/' inside it becomes %2F and does not
            // create a sub-path.
            var url = new Uri(collectionUri, Uri.EscapeDataString(calendar.ID));
            var response = Add(url, calendar.ToString(), "text/calendar; charset=utf-8", create ? "" : eTag);
            var element = new EventElement
            {
                Id = calendar.ID,
                Url = url,
                CalendarId = collectionUri.ToString(),
                eTag = response.Headers.Where(x => string.Compare(x.Key, "etag", true) == 0).Select(x => x.Value).FirstOrDefault()
            };
            // When the PUT response has no ETag header, Refresh reads the ETag with a getetag
            // property request.
            return element.eTag != null ? element : Refresh(collectionUri, element);
        }

        /// <summary>
        /// Reads the element's current ETag.
        /// </summary>
        public EventElement Refresh(Uri collection, EventElement element)
        {
            var response = GetProperty(element.Url, new WebDavProperty("getetag", Specification.WEBDAV), 0);
            var nsmgr = WebDavProperty.AddNamespaces(response.Content.NameTable);
            var node = response.Content.SelectSingleNode("//D:response/D:propstat/D:prop/D:getetag", nsmgr);
            // When the server returns no getetag, the previous ETag is kept.
            element.eTag = node != null ? node.InnerText : element.eTag;
            return element;
        }

        /// <summary>
        /// Deletes the object id of the collection calendarId.
        /// </summary>
        public new bool Delete(string calendarId, string id)
        {
            return base.Delete(new Uri(new Uri(Collection(calendarId)), Uri.EscapeDataString(id)).ToString(), null);
        }

        #endregion

        #region attachments

        /// <summary>
        /// Adds (managedId null) or replaces a managed attachment of the event "{UID}.ics",
        /// reporting bytes written and total.
        /// </summary>
        public void UpsertAttachment(Uri collection, string uid, string filePath, string managedId, Action<long, long> progress)
        {
            // The managed ID chooses the action: without one, a new attachment is added; with one,
            // that attachment is updated.
            var url = AttachmentUrl(collection, uid, managedId == null ? "attachment-add" : "attachment-update", managedId);
            // A raw HttpWebRequest lets the file be streamed in chunks with progress reports
            // instead of being passed whole as a string body.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.UserAgent = UserAgent;
            // Basic credentials are sent with the first request; with no authentication set, the
            // header holds an empty encoded value.
            request.Headers.Add(authorizationHeaderName, "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(authentication ?? "")));
            // Only the file name is sent, without its folder.
            request.Headers.Add("Content-Disposition", "attachment;filename=" + Path.GetFileName(filePath));
            request.ContentType = "application/octet-stream";
            using (var file = File.OpenRead(filePath))
            {
                // The length must be set before GetRequestStream; setting it afterwards throws.
                request.ContentLength = file.Length;
                using (var stream = request.GetRequestStream())
                {
                    var buffer = new byte[64 * 1024];
                    long written = 0;
                    int read;
                    while ((read = file.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        stream.Write(buffer, 0, read);
                        written += read;
                        if (progress != null)
                        {
                            // Reports bytes written so far and the file size after each 64 KB
                            // chunk; a 150 KB file reports 65536, 131072 and then 153600 bytes.
                            progress(written, file.Length);
                        }
                    }
                }
            }
            // GetResponse completes the request and throws WebException on an error status; the
            // response is disposed at once because nothing in it is read.
            using (request.GetResponse())
            {
            }
        }

        public void RemoveAttachment(Uri collection, string uid, string managedId)
        {
            // Here an error arrives as a status, and any status above 299 becomes a
            // WebDavException.
            var response = Query(AttachmentUrl(collection, uid, "attachment-remove", managedId).ToString(), "POST", "", "text/plain", null, null);
            if ((int)response.StatusCode > 299)
            {
                throw new WebDavException(string.Format("WebDav request failed: Status [{0}]", response.StatusCode));
            }
        }

        Uri AttachmentUrl(Uri collection, string uid, string action, string managedId)
        {
            // Example: collection .../cal, UID abc, action attachment-remove and managed ID m1
            // give .../cal/abc.ics?action=attachment-remove&managed-id=m1.
            var url = new Uri(new Uri(Collection(collection.ToString())), Uri.EscapeDataString(uid + ".ics")) + "?action=" + action;
            return new Uri(managedId == null ? url : url + "&managed-id=" + Uri.EscapeDataString(managedId));
        }

        public void DownloadAttachment(Attachment attachment, string path)
        {
            using (var client = new WebClient())
            {
                client.Headers["User-Agent"] = UserAgent;
                if (!string.IsNullOrEmpty(authentication))
                {
                    client.Headers.Add(authorizationHeaderName, "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(authentication)));
                }
                // The attachment URI is resolved against the server address, so both relative and
                // absolute attachment URIs work.
                client.DownloadFile(new Uri(new Uri(HostAddress), attachment.URI), path);
            }
        }

        #endregion

        #region occurrences

        /// <summary>
        /// True when the event, or one of its occurrences (RRULE less EXDATE), overlaps the UTC
        /// range.
        /// </summary>
        public bool OccursWithin(Event evt, DateTime fromUtc, DateTime toUtc)
        {
            // An event without a start date never counts as occurring.
            if (evt.Start == null || !evt.Start.Date.HasValue)
            {
                return false;
            }
            var start = evt.Start.Date.Value;
            // The duration is measured in UTC between the first start and end, and every
            // occurrence gets the same duration; with no end, each occurrence is a single point in
            // time.
            var length = evt.End != null && evt.End.Date.HasValue ? ToUtc(evt.End.Date.Value, evt.End) - ToUtc(start, evt.Start) : TimeSpan.Zero;
            // Each EXDATE is converted with its own all-day flag, and otherwise with the start's
            // TZID, so it compares equal to occurrence starts converted the same way.
            var excluded = new HashSet<DateTime>((evt.ExceptionDate ?? new EventDate[0]).Where(x => x.Date.HasValue).Select(x => ToUtc(x.Date.Value, x.IsAllDay ? x : evt.Start)));
            // Only the first RRULE is expanded.
            var rule = evt.Recurrences != null ? evt.Recurrences.FirstOrDefault() : null;
            foreach (var occurrence in Occurrences(start, rule, x => ToUtc(x, evt.Start)))
            {
                // Occurrences arrive in ascending order, so the first one at or after the end of
                // the range stops the search.
                if (occurrence >= toUtc)
                {
                    break;
                }
                // An occurrence counts when it ends after fromUtc, or, for zero-length events,
                // starts at or after it. With a range of 10:00 to 11:00, a one-hour occurrence at
                // 09:30 ends at 10:30 and counts; one ending exactly at 10:00 does not.
                if (!excluded.Contains(occurrence) && (occurrence + length > fromUtc || occurrence >= fromUtc))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A date of the event in UTC: 'Z' values as they are, TZID values from that zone, floating
        /// and all-day values from local time.
        /// </summary>
        static DateTime ToUtc(DateTime date, EventDate eventDate)
        {
            if (date.Kind == DateTimeKind.Utc)
            {
                return date;
            }
            TimeZoneInfo zone;
            var tzid = eventDate.Parameters != null ? eventDate.Parameters["TZID"] : null;
            // All-day dates ignore TZID, and a zone name that TZConvert does not recognise falls
            // back to local time; TZConvert accepts both IANA and Windows zone names.
            if (!eventDate.IsAllDay && tzid != null && TZConvert.TryGetTimeZoneInfo(tzid, out zone))
            {
                try
                {
                    // The kind is made Unspecified because ConvertTimeToUtc throws when a
                    // Local-kind time is paired with a zone other than the local one.
                    return TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(date, DateTimeKind.Unspecified), zone);
                }
                catch (ArgumentException)
                {
                    // A wall time skipped by a daylight-saving change makes ConvertTimeToUtc throw
                    // ArgumentException; the offset is then subtracted directly, so 02:30 in a
                    // UTC+1 zone gives 01:30Z.
                    return DateTime.SpecifyKind(date - zone.GetUtcOffset(date), DateTimeKind.Utc);
                }
            }
            // Floating and all-day values use the local zone of the machine running the code, so
            // the results depend on where it runs.
            return DateTime.SpecifyKind(date, DateTimeKind.Local).ToUniversalTime();
        }

        /// <summary>
        /// The occurrence starts in UTC, in order, as the rule gives them from the first start.
        /// </summary>
        static IEnumerable<DateTime> Occurrences(DateTime start, Recurrence rule, Func<DateTime, DateTime> toUtc)
        {
            if (rule == null || !rule.Frequency.HasValue)
            {
                yield return toUtc(start);
                yield break;
            }
            // An interval of zero or less is treated as 1.
            int interval = Math.Max(rule.Interval ?? 1, 1);
            int count = 0;
            // A UTC UNTIL is used as it is. Any other UNTIL goes through the event's zone, and a
            // date-only UNTIL (midnight) is moved to the last tick of that day, so an occurrence
            // at 09:00 on the UNTIL date still counts.
            DateTime? untilUtc = rule.Until.HasValue ? (rule.Until.Value.Kind == DateTimeKind.Utc ? rule.Until.Value : toUtc(rule.Until.Value.Date == rule.Until.Value ? rule.Until.Value.AddDays(1).AddTicks(-1) : rule.Until.Value)) : (DateTime?)null;
            // The cap of 100000 periods ends rules that have no COUNT or UNTIL, and rules whose
            // periods keep coming up empty; OccursWithin normally stops much earlier, at the end
            // of its range.
            for (int period = 0; period < 100000; period++)
            {
                // Candidates before the first start are dropped; for example, a weekly MO,WE rule
                // starting on a Wednesday skips that week's Monday. The kind is restored because
                // dates built with new DateTime have an unspecified kind.
                var candidates = Period(start, rule, period * interval).Select(x => DateTime.SpecifyKind(x, start.Kind)).Where(x => x >= start).Distinct().OrderBy(x => x).ToList();
                // BYSETPOS keeps one candidate per period, counting from 1, or from the end when
                // negative, so -1 takes the last; a position out of range leaves the period empty.
                if (rule.SetPostion.HasValue && candidates.Any())
                {
                    int pos = rule.SetPostion.Value;
                    int index = pos > 0 ? pos - 1 : candidates.Count + pos;
                    candidates = index >= 0 && index < candidates.Count ? new List<DateTime> { candidates[index] } : new List<DateTime>();
                }
                foreach (var candidate in candidates)
                {
                    var utc = toUtc(candidate);
                    // COUNT also counts occurrences that EXDATE later removes, because exclusion
                    // happens in the caller.
                    if ((untilUtc.HasValue && utc > untilUtc.Value) || (rule.Count.HasValue && ++count > rule.Count.Value))
                    {
                        yield break;
                    }
                    yield return utc;
                }
            }
        }

        /// <summary>
        /// Indexed by DayOfWeek value, with Sunday as 0, so Array.IndexOf maps a BYDAY code
        /// straight to the enum.
        /// </summary>
        static readonly string[] DayNames = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };

        /// <summary>
        /// The candidate starts in the n-th day, week, month or year after the first start.
        /// </summary>
        static IEnumerable<DateTime> Period(DateTime start, Recurrence rule, int n)
        {
            // BYDAY codes such as 2MO or -1FR split into an ordinal (2 or -1) and a day; a plain
            // MO gets ordinal 0, meaning every Monday in the period.
            var days = (rule.ByDay ?? new string[0]).Select(x => new
            {
                Ordinal = x.Length > 2 ? int.Parse(x.Substring(0, x.Length - 2)) : 0,
                Day = (DayOfWeek)Array.IndexOf(DayNames, x.Substring(x.Length - 2))
            }).ToList();
            switch (rule.Frequency.Value)
            {
                case Frequencies.Minutely:
                    // Minutely and hourly rules ignore the BY parts and step n units from the
                    // start.
                    return new[] { start.AddMinutes(n) };
                case Frequencies.Hourly:
                    return new[] { start.AddHours(n) };
                case Frequencies.Daily:
                    var day = start.AddDays(n);
                    // A daily rule keeps the day only when it matches a BYDAY day (ordinals are
                    // ignored) and BYMONTH.
                    return (days.Any() && !days.Any(x => x.Day == day.DayOfWeek)) || (rule.ByMonth.HasValue && rule.ByMonth != day.Month)
                        ? new DateTime[0] : new[] { day };
                case Frequencies.Weekly:
                    // Weeks begin on Monday: ((int)DayOfWeek + 6) % 7 is 0 for Monday and 6 for
                    // Sunday. A Wednesday start moves back 2 days, then forward 7*n days.
                    var weekStart = start.Date.AddDays(-(((int)start.DayOfWeek + 6) % 7)).AddDays(7 * n);
                    var weekDays = days.Any() ? days.Select(x => x.Day) : new[] { start.DayOfWeek };
                    return weekDays.Select(x => weekStart.AddDays(((int)x + 6) % 7) + start.TimeOfDay);
                case Frequencies.Monthly:
                    // Month n is counted from the first of the start's month.
                    var month = new DateTime(start.Year, start.Month, 1).AddMonths(n);
                    return DaysOfMonth(start, rule, days.Select(x => Tuple.Create(x.Ordinal, x.Day)), month);
                default:
                    // A yearly rule uses BYMONTH, or else the start's month, and then applies the
                    // same month-day logic, so it considers only one month per year.
                    var year = new DateTime(start.Year + n, rule.ByMonth ?? start.Month, 1);
                    return DaysOfMonth(start, rule, days.Select(x => Tuple.Create(x.Ordinal, x.Day)), year);
            }
        }

        static IEnumerable<DateTime> DaysOfMonth(DateTime start, Recurrence rule, IEnumerable<Tuple<int, DayOfWeek>> days, DateTime month)
        {
            int length = DateTime.DaysInMonth(month.Year, month.Month);
            var result = new List<int>();
            if (rule.ByMonthDay.HasValue)
            {
                // A negative BYMONTHDAY counts back from the month's end, so -1 in a 30-day month
                // gives 30 + 1 - 1 = 30.
                result.Add(rule.ByMonthDay.Value > 0 ? rule.ByMonthDay.Value : length + 1 + rule.ByMonthDay.Value);
            }
            else if (days.Any())
            {
                foreach (var d in days)
                {
                    // Lists every day of the month that falls on this weekday, such as 1, 8, 15,
                    // 22 and 29 when the 1st is a Monday.
                    var matching = Enumerable.Range(1, length).Where(x => month.AddDays(x - 1).DayOfWeek == d.Item2).ToList();
                    if (d.Item1 == 0)
                    {
                        result.AddRange(matching);
                    }
                    else
                    {
                        // The ordinal picks one of them: 2 gives the second, and -1 gives the last
                        // (index Count - 1).
                        int index = d.Item1 > 0 ? d.Item1 - 1 : matching.Count + d.Item1;
                        if (index >= 0 && index < matching.Count) result.Add(matching[index]);
                    }
                }
            }
            else
            {
                // Without BYMONTHDAY or BYDAY, the start's day of the month is used; a day the
                // month lacks, such as 31 in a 30-day month, is removed by the range filter below.
                result.Add(start.Day);
            }
            // Each kept day gets the start's time of day.
            return result.Where(x => x >= 1 && x <= length).Select(x => month.AddDays(x - 1) + start.TimeOfDay);
        }

        #endregion
    }
}
