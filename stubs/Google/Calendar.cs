// Stand-in for Google.Apis.Calendar.v3 (generated client, not served): the data classes with Google's JSON names
// and the CalendarList, Calendars, Colors and Events calls the project makes, run on the stand-in account (Store.cs).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Util;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Apis.Calendar.v3.Data
{
    public class Event
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("status")] public virtual string Status { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("location")] public virtual string Location { get; set; }
        [JsonProperty("visibility")] public virtual string Visibility { get; set; }
        [JsonProperty("transparency")] public virtual string Transparency { get; set; }
        [JsonProperty("iCalUID")] public virtual string ICalUID { get; set; }
        [JsonProperty("recurringEventId")] public virtual string RecurringEventId { get; set; }
        [JsonProperty("recurrence")] public virtual IList<string> Recurrence { get; set; }
        [JsonProperty("start")] public virtual EventDateTime Start { get; set; }
        [JsonProperty("end")] public virtual EventDateTime End { get; set; }
        [JsonProperty("originalStartTime")] public virtual EventDateTime OriginalStartTime { get; set; }
        [JsonProperty("attendees")] public virtual IList<EventAttendee> Attendees { get; set; }
        [JsonProperty("attachments")] public virtual IList<EventAttachment> Attachments { get; set; }
        [JsonProperty("organizer")] public virtual OrganizerData Organizer { get; set; }
        [JsonProperty("reminders")] public virtual RemindersData Reminders { get; set; }
        [JsonProperty("eventType")] public virtual string EventType { get; set; }
        [JsonProperty("created")] public virtual string CreatedRaw { get; set; }
        [JsonIgnore] public virtual DateTimeOffset? CreatedDateTimeOffset { get => Utilities.GetDateTimeOffsetFromString(CreatedRaw); set => CreatedRaw = Utilities.GetStringFromDateTimeOffset(value); }
        [JsonProperty("updated")] public virtual string UpdatedRaw { get; set; }
        [JsonIgnore] public virtual DateTimeOffset? UpdatedDateTimeOffset { get => Utilities.GetDateTimeOffsetFromString(UpdatedRaw); set => UpdatedRaw = Utilities.GetStringFromDateTimeOffset(value); }

        public class OrganizerData
        {
            [JsonProperty("email")] public virtual string Email { get; set; }
            [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
            [JsonProperty("self")] public virtual bool? Self { get; set; }
        }

        public class RemindersData
        {
            [JsonProperty("overrides")] public virtual IList<EventReminder> Overrides { get; set; }
            [JsonProperty("useDefault")] public virtual bool? UseDefault { get; set; }
        }
    }

    public class EventDateTime
    {
        [JsonProperty("date")] public virtual string Date { get; set; }
        [JsonProperty("dateTime")] public virtual string DateTimeRaw { get; set; }
        [JsonIgnore] public virtual DateTimeOffset? DateTimeDateTimeOffset { get => Utilities.GetDateTimeOffsetFromString(DateTimeRaw); set => DateTimeRaw = Utilities.GetStringFromDateTimeOffset(value); }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
    }

    public class EventAttendee
    {
        [JsonProperty("email")] public virtual string Email { get; set; }
        [JsonProperty("displayName")] public virtual string DisplayName { get; set; }
        [JsonProperty("responseStatus")] public virtual string ResponseStatus { get; set; }
        [JsonProperty("self")] public virtual bool? Self { get; set; }
    }

    public class EventAttachment
    {
        [JsonProperty("fileId")] public virtual string FileId { get; set; }
        [JsonProperty("fileUrl")] public virtual string FileUrl { get; set; }
        [JsonProperty("mimeType")] public virtual string MimeType { get; set; }
        [JsonProperty("title")] public virtual string Title { get; set; }
    }

    public class EventReminder
    {
        [JsonProperty("method")] public virtual string Method { get; set; }
        [JsonProperty("minutes")] public virtual int? Minutes { get; set; }
    }

    public class Events
    {
        [JsonProperty("items")] public virtual IList<Event> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
        [JsonProperty("nextSyncToken")] public virtual string NextSyncToken { get; set; }
    }

    public class CalendarListEntry
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("accessRole")] public virtual string AccessRole { get; set; }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
        [JsonProperty("primary")] public virtual bool? Primary { get; set; }
        [JsonProperty("hidden")] public virtual bool? Hidden { get; set; }
        [JsonProperty("deleted")] public virtual bool? Deleted { get; set; }
    }

    public class CalendarList
    {
        [JsonProperty("items")] public virtual IList<CalendarListEntry> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class Calendar
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("summary")] public virtual string Summary { get; set; }
        [JsonProperty("timeZone")] public virtual string TimeZone { get; set; }
    }

    public class ColorDefinition
    {
        [JsonProperty("background")] public virtual string Background { get; set; }
        public virtual string ETag { get; set; }
    }

    public class Colors
    {
        [JsonProperty("event")] public virtual IDictionary<string, ColorDefinition> Event__ { get; set; }
    }
}

namespace Google.Apis.Calendar.v3
{
    public class CalendarService : StandInService
    {
        public CalendarService(BaseClientService.Initializer initializer) : base(initializer, "calendar", "calendar/v3/")
        {
            CalendarList = new CalendarListResource(this);
            Calendars = new CalendarsResource(this);
            Colors = new ColorsResource(this);
            Events = new EventsResource(this);
        }

        public class Scope
        {
            public static string Calendar = "https://www.googleapis.com/auth/calendar";
        }

        public virtual CalendarListResource CalendarList { get; }
        public virtual CalendarsResource Calendars { get; }
        public virtual ColorsResource Colors { get; }
        public virtual EventsResource Events { get; }

        internal static void EnsurePrimary(Account account)
        {
            // The primary calendar is made on first use under the account's user id with a fixed
            // "UTC" time zone, where the real service takes the zone from the user's settings.
            if (account.Calendars.Count > 0) return;
            var seq = account.Next();
            account.Calendars[account.User] = new Rec<CalendarListEntry> { Seq = seq, Item = new CalendarListEntry { Id = account.User, Summary = account.User, AccessRole = "owner", TimeZone = "UTC", Primary = true, ETag = account.ETag(seq) } };
            account.Events[account.User] = new Dictionary<string, Rec<Event>>();
        }

        internal static Dictionary<string, Rec<Event>> EventsOf(Account account, string calendarId, StandInRequest<Event> request)
        {
            EnsurePrimary(account);
            if (calendarId == "primary") calendarId = account.User;
            if (!account.Calendars.ContainsKey(calendarId)) throw Store.Error(request?.Service, HttpStatusCode.NotFound, "Not Found");
            if (!account.Events.ContainsKey(calendarId)) account.Events[calendarId] = new Dictionary<string, Rec<Event>>();
            return account.Events[calendarId];
        }
    }

    public class CalendarListResource
    {
        readonly IClientService service;
        public CalendarListResource(IClientService service) { this.service = service; }

        public virtual ListRequest List() => new ListRequest(service);
        public virtual GetRequest Get(string calendarId) => new GetRequest(service, calendarId);
        public virtual UpdateRequest Update(CalendarListEntry body, string calendarId) => new UpdateRequest(service, body, calendarId);
        public virtual DeleteRequest Delete(string calendarId) => new DeleteRequest(service, calendarId);

        public class ListRequest : StandInRequest<CalendarList>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "users/me/calendarList") { }
            public virtual bool? ShowHidden { get; set; }
            public virtual string PageToken { get; set; }

            protected override CalendarList Run(Account account)
            {
                CalendarService.EnsurePrimary(account);
                var all = account.Calendars.Values.Select(x => x.Item).Where(x => ShowHidden == true || x.Hidden != true).ToList();
                var items = Store.Page(all, PageToken, 100, out string next);
                return new CalendarList { Items = items, NextPageToken = next };
            }
        }

        public class GetRequest : StandInRequest<CalendarListEntry>
        {
            readonly string calendarId;
            public GetRequest(IClientService service, string calendarId) : base(service, "get", "GET", "users/me/calendarList/{calendarId}") { this.calendarId = calendarId; }

            protected override CalendarListEntry Run(Account account)
            {
                CalendarService.EnsurePrimary(account);
                if (!account.Calendars.TryGetValue(calendarId, out var rec)) throw Error(HttpStatusCode.NotFound, "Not Found");
                return rec.Item;
            }
        }

        public class UpdateRequest : StandInRequest<CalendarListEntry>
        {
            readonly CalendarListEntry body;
            readonly string calendarId;
            public UpdateRequest(IClientService service, CalendarListEntry body, string calendarId) : base(service, "update", "PUT", "users/me/calendarList/{calendarId}") { this.body = body; this.calendarId = calendarId; }

            protected override CalendarListEntry Run(Account account)
            {
                CalendarService.EnsurePrimary(account);
                if (!account.Calendars.TryGetValue(calendarId, out var rec)) throw Error(HttpStatusCode.NotFound, "Not Found");
                var entry = Store.Clone(body);
                entry.Id = calendarId;
                entry.AccessRole = rec.Item.AccessRole;
                entry.Primary = rec.Item.Primary;
                rec.Seq = account.Next();
                entry.ETag = account.ETag(rec.Seq);
                rec.Item = entry;
                return entry;
            }
        }

        /// <summary>Removes the calendar from the user's list (and, for a calendar the user owns, the calendar itself).</summary>
        public class DeleteRequest : StandInRequest<string>
        {
            readonly string calendarId;
            public DeleteRequest(IClientService service, string calendarId) : base(service, "delete", "DELETE", "users/me/calendarList/{calendarId}") { this.calendarId = calendarId; }

            protected override string Run(Account account)
            {
                CalendarService.EnsurePrimary(account);
                if (!account.Calendars.ContainsKey(calendarId)) throw Error(HttpStatusCode.NotFound, "Not Found");
                if (calendarId == account.User) throw Error(HttpStatusCode.BadRequest, "Cannot remove primary calendar from calendar list.");
                account.Calendars.Remove(calendarId);
                account.Events.Remove(calendarId);
                account.Next();
                return "";
            }
        }
    }

    public class CalendarsResource
    {
        readonly IClientService service;
        public CalendarsResource(IClientService service) { this.service = service; }

        public virtual InsertRequest Insert(Data.Calendar body) => new InsertRequest(service, body);

        public class InsertRequest : StandInRequest<Data.Calendar>
        {
            readonly Data.Calendar body;
            public InsertRequest(IClientService service, Data.Calendar body) : base(service, "insert", "POST", "calendars") { this.body = body; }

            protected override Data.Calendar Run(Account account)
            {
                CalendarService.EnsurePrimary(account);
                if (string.IsNullOrEmpty(body.Summary)) throw Error(HttpStatusCode.BadRequest, "Missing title.");
                var seq = account.Next();
                var id = Store.NewId() + "@group.calendar.google.com";
                var tz = body.TimeZone ?? account.Calendars[account.User].Item.TimeZone;
                account.Calendars[id] = new Rec<CalendarListEntry> { Seq = seq, Item = new CalendarListEntry { Id = id, Summary = body.Summary, TimeZone = tz, AccessRole = "owner", ETag = account.ETag(seq) } };
                account.Events[id] = new Dictionary<string, Rec<Event>>();
                return new Data.Calendar { Id = id, Summary = body.Summary, TimeZone = tz, ETag = account.ETag(seq) };
            }
        }
    }

    public class ColorsResource
    {
        readonly IClientService service;
        public ColorsResource(IClientService service) { this.service = service; }

        public virtual GetRequest Get() => new GetRequest(service);

        /// <summary>The API's fixed palette of event colours (ids 1..11).</summary>
        public class GetRequest : StandInRequest<Data.Colors>
        {
            static readonly string[] EventColors = { "#a4bdfc", "#7ae7bf", "#dbadff", "#ff887c", "#fbd75b", "#ffb878", "#46d6db", "#e1e1e1", "#5484ed", "#51b749", "#dc2127" };
            public GetRequest(IClientService service) : base(service, "get", "GET", "colors") { }

            protected override Data.Colors Run(Account account)
            {
                // Only the event palette is filled, and with background colours only, where the
                // real colors.get also returns the calendar palette and foreground colours; the
                // account is not consulted.
                var colors = new Dictionary<string, ColorDefinition>();
                for (int i = 0; i < EventColors.Length; i++)
                    colors[(i + 1).ToString()] = new ColorDefinition { Background = EventColors[i] };
                return new Data.Colors { Event__ = colors };
            }
        }
    }

    public class EventsResource
    {
        readonly IClientService service;
        public EventsResource(IClientService service) { this.service = service; }

        public virtual ListRequest List(string calendarId) => new ListRequest(service, calendarId);
        public virtual InsertRequest Insert(Event body, string calendarId) => new InsertRequest(service, body, calendarId);
        public virtual ImportRequest Import(Event body, string calendarId) => new ImportRequest(service, body, calendarId);
        public virtual UpdateRequest Update(Event body, string calendarId, string eventId) => new UpdateRequest(service, body, calendarId, eventId);
        public virtual DeleteRequest Delete(string calendarId, string eventId) => new DeleteRequest(service, calendarId, eventId);

        /// <summary>Stores a new or changed event: stamps, etag and change number; an instance id
        /// ("base_20240105" or "base_20240105T090000Z") of a series becomes an exception of it.</summary>
        static Event Save(Account account, Dictionary<string, Rec<Event>> events, string calendarId, Event item, Rec<Event> old)
        {
            var seq = account.Next();
            var now = DateTimeOffset.UtcNow;
            item.CreatedRaw = old?.Item.CreatedRaw ?? Utilities.GetStringFromDateTimeOffset(now);
            item.UpdatedRaw = Utilities.GetStringFromDateTimeOffset(now);
            item.ETag = account.ETag(seq);
            item.Status = item.Status ?? "confirmed";
            item.EventType = item.EventType ?? "default";
            item.ICalUID = old?.Item.ICalUID ?? item.ICalUID ?? item.Id + "@google.com";
            item.Organizer = old?.Item.Organizer ?? item.Organizer ?? new Event.OrganizerData { Email = calendarId, Self = true };
            var m = Regex.Match(item.Id, @"^(.+)_(\d{8})(T\d{6}Z)?$");
            if (old == null && m.Success && events.ContainsKey(m.Groups[1].Value))
            {
                item.RecurringEventId = m.Groups[1].Value;
                item.ICalUID = events[item.RecurringEventId].Item.ICalUID;
                if (item.OriginalStartTime == null)
                    item.OriginalStartTime = m.Groups[3].Success
                        ? new EventDateTime { DateTimeDateTimeOffset = DateTimeOffset.ParseExact(m.Groups[2].Value + m.Groups[3].Value, "yyyyMMdd'T'HHmmss'Z'", null, System.Globalization.DateTimeStyles.AssumeUniversal) }
                        : new EventDateTime { Date = DateTime.ParseExact(m.Groups[2].Value, "yyyyMMdd", null).ToString("yyyy-MM-dd") };
            }
            events[item.Id] = new Rec<Event> { Seq = seq, Item = item };
            return item;
        }

        static void CheckTimes(Event body, StandInRequest<Event> request)
        {
            if (body.Start == null || body.End == null || (body.Start.Date == null && body.Start.DateTimeRaw == null) || (body.End.Date == null && body.End.DateTimeRaw == null))
                throw Store.Error(request.Service, HttpStatusCode.BadRequest, "Missing end time.");
            Func<EventDateTime, DateTimeOffset> at = x => x.Date != null ? new DateTimeOffset(DateTime.ParseExact(x.Date, "yyyy-MM-dd", null), TimeSpan.Zero) : x.DateTimeDateTimeOffset.Value;
            if (at(body.End) < at(body.Start))
                throw Store.Error(request.Service, HttpStatusCode.BadRequest, "The specified time range is empty.");
        }

        public class ListRequest : StandInRequest<Events>
        {
            readonly string calendarId;
            public ListRequest(IClientService service, string calendarId) : base(service, "list", "GET", "calendars/{calendarId}/events") { this.calendarId = calendarId; }

            public enum EventTypesEnum { Default, FocusTime, FromGmail, OutOfOffice, WorkingLocation }

            public virtual bool? ShowDeleted { get; set; }
            public virtual int? MaxAttendees { get; set; }
            public virtual bool? ShowHiddenInvitations { get; set; }
            /// <summary>
            /// SingleEvents only decides which cancelled instances are listed: recurring events are
            /// never expanded into instances here, where the real service expands them when it is
            /// true. ShowHiddenInvitations is ignored.
            /// </summary>
            public virtual bool? SingleEvents { get; set; }
            public virtual string SyncToken { get; set; }
            public virtual string PageToken { get; set; }
            public virtual Repeatable<EventTypesEnum> EventTypesList { get; set; }
            public virtual DateTimeOffset? UpdatedMinDateTimeOffset { get; set; }

            protected override Events Run(Account account)
            {
                var events = CalendarService.EventsOf(account, calendarId, null);
                IEnumerable<Rec<Event>> recs = events.Values;
                // With a sync token, UpdatedMinDateTimeOffset and ShowDeleted are not looked at,
                // while the real service refuses updatedMin beside syncToken with a 400 error.
                if (SyncToken != null)
                {
                    // An incremental list: every change since the token, deletes included.
                    var since = Store.ParseToken(account, SyncToken, () => Error(HttpStatusCode.Gone, "Sync token is no longer valid, a full sync is required."));
                    recs = recs.Where(x => x.Seq > since);
                }
                else
                {
                    if (UpdatedMinDateTimeOffset != null)
                        recs = recs.Where(x => x.Item.UpdatedDateTimeOffset >= UpdatedMinDateTimeOffset);
                    else if (ShowDeleted != true)
                        // Cancelled instances of a series still show unless single events are asked for.
                        recs = recs.Where(x => x.Item.Status != "cancelled" || (x.Item.RecurringEventId != null && SingleEvents != true));
                }
                if (EventTypesList != null)
                {
                    var types = EventTypesList.Select(x => char.ToLowerInvariant(x.ToString()[0]) + x.ToString().Substring(1)).ToList();
                    recs = recs.Where(x => types.Contains(x.Item.EventType ?? "default"));
                }
                // A cancelled event is listed by its id only (and, for an instance, its series and original start).
                var all = recs.OrderBy(x => x.Seq).Select(x => x.Item.Status != "cancelled" ? x.Item : new Event
                {
                    Id = x.Item.Id, ETag = x.Item.ETag, Status = x.Item.Status, RecurringEventId = x.Item.RecurringEventId, OriginalStartTime = x.Item.OriginalStartTime
                }).ToList();
                if (MaxAttendees != null)
                    all.Where(x => x.Attendees != null && x.Attendees.Count > MaxAttendees).ToList().ForEach(x => x.Attendees = x.Attendees.Take(MaxAttendees.Value).ToList());
                var items = Store.Page(all, PageToken, 250, out string next);
                return new Events { Items = items, NextPageToken = next, NextSyncToken = next == null ? account.Seq.ToString() : null };
            }
        }

        public class InsertRequest : StandInRequest<Event>
        {
            readonly Event body;
            readonly string calendarId;
            public InsertRequest(IClientService service, Event body, string calendarId) : base(service, "insert", "POST", "calendars/{calendarId}/events") { this.body = body; this.calendarId = calendarId; }
            /// <summary>
            /// Ignored: no notifications are ever sent, where the real service mails the guests
            /// when it is true.
            /// </summary>
            public virtual bool? SendNotifications { get; set; }

            protected override Event Run(Account account)
            {
                var events = CalendarService.EventsOf(account, calendarId, this);
                CheckTimes(body, this);
                var item = Store.Clone(body);
                // Any caller-chosen id is accepted if it is not already taken; the real service
                // also refuses ids outside its base32hex alphabet or its length range.
                if (string.IsNullOrEmpty(item.Id)) item.Id = Store.NewId();
                else if (events.ContainsKey(item.Id)) throw Error(HttpStatusCode.Conflict, "The requested identifier already exists.");
                item.ICalUID = null;
                return Save(account, events, calendarId, item, null);
            }
        }

        /// <summary>Imports a private copy of an event, keeping its iCalUID; a second import of the same UID updates the first.</summary>
        public class ImportRequest : StandInRequest<Event>
        {
            readonly Event body;
            readonly string calendarId;
            public ImportRequest(IClientService service, Event body, string calendarId) : base(service, "import", "POST", "calendars/{calendarId}/events/import") { this.body = body; this.calendarId = calendarId; }

            protected override Event Run(Account account)
            {
                var events = CalendarService.EventsOf(account, calendarId, this);
                CheckTimes(body, this);
                if (string.IsNullOrEmpty(body.ICalUID)) throw Error(HttpStatusCode.BadRequest, "Missing iCalUID.");
                var item = Store.Clone(body);
                var old = events.Values.FirstOrDefault(x => x.Item.ICalUID == body.ICalUID && x.Item.RecurringEventId == null);
                item.Id = old?.Item.Id ?? Store.NewId();
                return Save(account, events, calendarId, item, old);
            }
        }

        public class UpdateRequest : StandInRequest<Event>
        {
            readonly Event body;
            readonly string calendarId, eventId;
            public UpdateRequest(IClientService service, Event body, string calendarId, string eventId) : base(service, "update", "PUT", "calendars/{calendarId}/events/{eventId}") { this.body = body; this.calendarId = calendarId; this.eventId = eventId; }
            /// <summary>
            /// Ignored as on insert: no notifications go out.
            /// </summary>
            public virtual bool? SendNotifications { get; set; }

            protected override Event Run(Account account)
            {
                var events = CalendarService.EventsOf(account, calendarId, this);
                events.TryGetValue(eventId ?? "", out var old);
                var m = Regex.Match(eventId ?? "", @"^(.+)_(\d{8})(T\d{6}Z)?$");
                if (old == null && !(m.Success && events.ContainsKey(m.Groups[1].Value))) throw Error(HttpStatusCode.NotFound, "Not Found");
                CheckTimes(body, this);
                var item = Store.Clone(body);
                item.Id = eventId;
                return Save(account, events, calendarId, item, old);
            }
        }

        /// <summary>Changes only the fields the body sets.</summary>
        public class PatchRequest : StandInRequest<Event>
        {
            readonly Event body;
            readonly string calendarId, eventId;
            /// <summary>
            /// EventsResource offers no Patch method in this stub, unlike the library, so this
            /// request can only be made with its constructor.
            /// </summary>
            public PatchRequest(IClientService service, Event body, string calendarId, string eventId) : base(service, "patch", "PATCH", "calendars/{calendarId}/events/{eventId}") { this.body = body; this.calendarId = calendarId; this.eventId = eventId; }
            public virtual bool? SupportsAttachments { get; set; }

            protected override Event Run(Account account)
            {
                var events = CalendarService.EventsOf(account, calendarId, this);
                if (!events.TryGetValue(eventId ?? "", out var old)) throw Error(HttpStatusCode.NotFound, "Not Found");
                var merged = JObject.FromObject(old.Item);
                var patch = JObject.Parse(JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                if (SupportsAttachments != true) patch.Remove("attachments");
                merged.Merge(patch, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                var item = merged.ToObject<Event>();
                item.Id = eventId;
                return Save(account, events, calendarId, item, old);
            }
        }

        /// <summary>Marks the event cancelled (a series takes its exceptions with it); a second delete is refused as Gone.</summary>
        public class DeleteRequest : StandInRequest<string>
        {
            readonly string calendarId, eventId;
            public DeleteRequest(IClientService service, string calendarId, string eventId) : base(service, "delete", "DELETE", "calendars/{calendarId}/events/{eventId}") { this.calendarId = calendarId; this.eventId = eventId; }
            /// <summary>
            /// Ignored: cancelling sends nothing to the guests.
            /// </summary>
            public virtual bool? SendNotifications { get; set; }

            protected override string Run(Account account)
            {
                var events = CalendarService.EventsOf(account, calendarId, null);
                if (!events.TryGetValue(eventId ?? "", out var rec)) throw Error(HttpStatusCode.NotFound, "Not Found");
                if (rec.Item.Status == "cancelled") throw Error(HttpStatusCode.Gone, "Resource has been deleted");
                foreach (var x in events.Values.Where(x => x == rec || (x.Item.RecurringEventId == eventId && x.Item.Status != "cancelled")).ToList())
                {
                    x.Seq = account.Next();
                    x.Item.Status = "cancelled";
                    x.Item.UpdatedDateTimeOffset = DateTimeOffset.UtcNow;
                    x.Item.ETag = account.ETag(x.Seq);
                }
                return "";
            }
        }
    }
}
