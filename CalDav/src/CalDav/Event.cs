using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;

namespace CalDav
{
    /// <summary>
    /// A VEVENT. Properties the model does not know are kept and written back unchanged, so an
    /// update does not strip what other clients stored.
    /// </summary>
    public class Event : ICalendarObject
    {
        public string UID { get; set; }
        public int? Sequence { get; set; }
        public DateTime? LastModified { get; set; }
        /// <summary>
        /// Set by Calendar.AddItem; Deserialize never sets it.
        /// </summary>
        public Calendar Calendar { get; set; }

        public string Summary { get; set; }
        public string Description { get; set; }
        public string Location { get; set; }
        /// <summary>
        /// Recomputed from Start when END is read. Serialize does not consult this flag; RRULE
        /// output uses Start.IsAllDay instead.
        /// </summary>
        public bool IsAllDay { get; set; }
        public EventDate Start { get; set; }
        public EventDate End { get; set; }
        public EventDate RecurrenceId { get; set; }
        public ICollection<EventDate> ExceptionDate { get; set; }
        public ICollection<Recurrence> Recurrences { get; set; }
        public Classes? Class { get; set; }
        public int? Priority { get; set; }
        public string Status { get; set; }
        public string Transparency { get; set; }
        public string Color { get; set; }
        public ICollection<string> Categories { get; set; }
        public ICollection<Alarm> Alarms { get; set; }
        public Contact Organizer { get; set; }
        public ICollection<Contact> Attendees { get; set; }
        public ICollection<WebDavLib.Calendar.Attachment> Attachments { get; set; }

        /// <summary>
        /// The URL property, or the resource URL the client read the event from. Only a URL that
        /// came in the text is written back.
        /// </summary>
        public Uri Url { get; set; }
        /// <summary>
        /// Set only when a URL line was read, and it is the gate Serialize checks before writing
        /// Url.
        /// </summary>
        Uri _urlFromText;

        /// <summary>
        /// Holds each unknown line as its name (with any group prefix), its raw value and its
        /// parameters, in read order. Serialize writes them back in that order.
        /// </summary>
        readonly List<Tuple<string, string, NameValueCollection>> _properties = new List<Tuple<string, string, NameValueCollection>>();

        public Event()
        {
            ExceptionDate = new Collection<EventDate>();
            Recurrences = new Collection<Recurrence>();
            Categories = new Collection<string>();
            Alarms = new Collection<Alarm>();
            Attendees = new Collection<Contact>();
            Attachments = new Collection<WebDavLib.Calendar.Attachment>();
        }

        public void Deserialize(TextReader rdr, Serializer serializer)
        {
            // DURATION may come before or after DTSTART, so it is only held here and applied at
            // END.
            TimeSpan? duration = null;
            foreach (var (group, name, parameters, value) in Common.ReadLines(rdr))
            {
                switch (name)
                {
                    case "END":
                        // Without DTEND, the end is Start plus DURATION, or one day after an
                        // all-day start, or Start itself. For example, an all-day start with no
                        // DURATION ends the next day, and a 09:00 start with DURATION PT1H ends at
                        // 10:00. The parameters are copied so that editing End's parameters leaves
                        // Start's alone.
                        if (End == null && Start != null && Start.Date.HasValue)
                        {
                            End = new EventDate
                            {
                                Date = Start.Date.Value + (duration ?? (Start.IsAllDay ? TimeSpan.FromDays(1) : TimeSpan.Zero)),
                                IsAllDay = Start.IsAllDay,
                                Parameters = new NameValueCollection(Start.Parameters)
                            };
                        }
                        // IsAllDay follows Start, so an event without DTSTART is not all-day.
                        IsAllDay = Start != null && Start.IsAllDay;
                        return;
                    // A VALARM goes into Alarms; any other nested component is skipped.
                    case "BEGIN": Alarm.ReadNested(rdr, serializer, value, Alarms); break;
                    case "UID": UID = value; break;
                    case "SEQUENCE": Sequence = int.Parse(value); break;
                    case "LAST-MODIFIED":
                        bool isDate;
                        LastModified = Common.ParseDate(value, out isDate);
                        break;
                    case "SUMMARY": Summary = Common.Decode(value); break;
                    case "DESCRIPTION": Description = Common.Decode(value); break;
                    case "LOCATION": Location = Common.Decode(value); break;
                    case "DTSTART": Start = ReadDate(value, parameters); break;
                    case "DTEND": End = ReadDate(value, parameters); break;
                    case "DURATION": duration = Common.ParseDuration(value); break;
                    case "RECURRENCE-ID": RecurrenceId = ReadDate(value, parameters); break;
                    case "EXDATE":
                        // A comma list yields one EventDate per entry, and all of them share this
                        // line's parameters.
                        foreach (var date in value.Split(','))
                        {
                            ExceptionDate.Add(ReadDate(date, parameters));
                        }
                        break;
                    case "RRULE":
                        var rule = new Recurrence();
                        rule.Deserialize(value, parameters);
                        Recurrences.Add(rule);
                        break;
                    case "CLASS":
                        Classes cls;
                        // An unknown class value leaves Class null. It is not kept among the
                        // unknown lines either, so it is not written back.
                        Class = Enum.TryParse(value.Trim(), true, out cls) ? cls : (Classes?)null;
                        break;
                    case "PRIORITY": Priority = int.Parse(value); break;
                    case "STATUS": Status = value; break;
                    case "TRANSP": Transparency = value; break;
                    case "COLOR": Color = value; break;
                    case "CATEGORIES": Common.ReadCategories(value, Categories); break;
                    case "ORGANIZER":
                        Organizer = new Contact();
                        Organizer.Deserialize(value, parameters);
                        break;
                    case "ATTENDEE":
                        var attendee = new Contact();
                        attendee.Deserialize(value, parameters);
                        Attendees.Add(attendee);
                        break;
                    case "ATTACH":
                        var attachment = new WebDavLib.Calendar.Attachment();
                        attachment.Deserialize(value, parameters);
                        Attachments.Add(attachment);
                        break;
                    case "URL":
                        Uri url;
                        // A value that is not an absolute URI is dropped.
                        if (Uri.TryCreate(value, UriKind.Absolute, out url))
                        {
                            Url = _urlFromText = url;
                        }
                        break;
                    // DTSTAMP is dropped on read and is not stored among the unknown lines.
                    case "DTSTAMP":
                        break;
                    default:
                        // The group prefix is rejoined with a dot, so a grouped line is written
                        // back under the same name.
                        _properties.Add(Tuple.Create(group == null ? name : group + "." + name, value, parameters));
                        break;
                }
            }
        }

        static EventDate ReadDate(string value, NameValueCollection parameters)
        {
            var date = new EventDate();
            date.Deserialize(value, parameters);
            return date;
        }

        public void Serialize(TextWriter wrtr)
        {
            Common.WriteBegin(wrtr, "VEVENT", this);
            WriteDate(wrtr, "DTSTART", Start);
            WriteDate(wrtr, "DTEND", End);
            WriteDate(wrtr, "RECURRENCE-ID", RecurrenceId);
            // The empty-array fallbacks let serialization go on after a caller has set a
            // collection to null.
            foreach (var rule in Recurrences ?? new Recurrence[0])
            {
                // The form of UNTIL follows Start.IsAllDay rather than how UNTIL was read, so an
                // all-day event's UNTIL is written as a date.
                Common.WriteLine(wrtr, "RRULE", null, rule.ToString(Start != null && Start.IsAllDay));
            }
            // Each exception date gets its own EXDATE line, even when several were read from one
            // comma list.
            foreach (var date in ExceptionDate ?? new EventDate[0])
            {
                WriteDate(wrtr, "EXDATE", date);
            }
            WriteText(wrtr, "SUMMARY", Summary);
            WriteText(wrtr, "DESCRIPTION", Description);
            WriteText(wrtr, "LOCATION", Location);
            if (Class.HasValue)
            {
                Common.WriteLine(wrtr, "CLASS", null, Class.Value.ToString());
            }
            if (Priority.HasValue)
            {
                Common.WriteLine(wrtr, "PRIORITY", null, Priority.Value.ToString());
            }
            WriteText(wrtr, "STATUS", Status);
            WriteText(wrtr, "TRANSP", Transparency);
            WriteText(wrtr, "COLOR", Color);
            Common.WriteCategories(wrtr, Categories);
            // Url is what gets written, not _urlFromText, so a changed Url replaces the value that
            // was read.
            if (_urlFromText != null && Url != null)
            {
                Common.WriteLine(wrtr, "URL", null, Url.ToString());
            }
            if (LastModified.HasValue)
            {
                // A LAST-MODIFIED of unspecified kind is taken as UTC before formatting.
                Common.WriteLine(wrtr, "LAST-MODIFIED", null, Common.FormatDate(LastModified.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(LastModified.Value, DateTimeKind.Utc) : LastModified.Value));
            }
            if (Organizer != null)
            {
                Organizer.Serialize(wrtr, "ORGANIZER");
            }
            foreach (var attendee in Attendees ?? new Contact[0])
            {
                attendee.Serialize(wrtr, "ATTENDEE");
            }
            foreach (var attachment in Attachments ?? new WebDavLib.Calendar.Attachment[0])
            {
                // Parameters read from the text take priority. Only when they are null are
                // FMTTYPE, FILENAME and MANAGED-ID built from the attachment's properties.
                Common.WriteLine(wrtr, "ATTACH", attachment.Parameters ?? new NameValueCollection
                {
                    { "FMTTYPE", attachment.FormatType }, { "FILENAME", attachment.Filename }, { "MANAGED-ID", attachment.ManagedId },
                }, attachment.URI);
            }
            // Unknown lines come after the known properties and before the alarms, in the order
            // they were read.
            foreach (var property in _properties)
            {
                Common.WriteLine(wrtr, property.Item1, property.Item3, property.Item2);
            }
            // Alarms are written last, so their nested components sit just before END:VEVENT.
            foreach (var alarm in Alarms ?? new Alarm[0])
            {
                alarm.Serialize(wrtr);
            }
            Common.WriteLine(wrtr, "END", null, "VEVENT");
        }

        internal static void WriteDate(TextWriter wrtr, string name, EventDate date)
        {
            // A null date, or one without a Date value, writes nothing.
            if (date != null && date.Date.HasValue)
            {
                Common.WriteLine(wrtr, name, date.GetParameters(), date.ToString());
            }
        }

        internal static void WriteText(TextWriter wrtr, string name, string value)
        {
            // Null and empty strings both write nothing, so an empty text property never appears
            // in the output.
            if (!string.IsNullOrEmpty(value))
            {
                Common.WriteLine(wrtr, name, null, Common.Encode(value));
            }
        }
    }
}
