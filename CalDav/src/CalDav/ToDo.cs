/*
 * Models a VTODO and converts it to and from iCalendar text. Deserialize reads property lines
 * until END, passes nested BEGINs to Alarm.ReadNested, converts dates through ReadDate and keeps
 * unknown lines in Properties. Serialize writes the known properties, then the unknown lines, then
 * the alarms; repeated parameterless X- names are reduced to their last value. WriteDate chooses
 * between a date and a date-time based on the value's kind and time of day.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.IO;
using System.Linq;

namespace CalDav
{
    /// <summary>
    /// A VTODO. Dates read as UTC are given in local time; a date at midnight is written as a
    /// date. Properties holds the lines the model does not know (X-OL-PROP-*, X-USER-PROP, ...),
    /// written back after the known ones; for a repeated X- name without parameters only the last
    /// value is written.
    /// </summary>
    public class ToDo : ICalendarObject
    {
        public string UID { get; set; }
        public int? Sequence { get; set; }
        public DateTime? LastModified { get; set; }
        public Calendar Calendar { get; set; }

        public string Summary { get; set; }
        public string Description { get; set; }
        public DateTime? Due { get; set; }
        public DateTime? Start { get; set; }
        public DateTime? Completed { get; set; }
        /// <summary>
        /// Kept as the raw text, not parsed as a number.
        /// </summary>
        public string PercentComplete { get; set; }
        public ICollection<string> Categories { get; set; }
        public int? Priority { get; set; }
        public Statuses? Status { get; set; }
        /// <summary>
        /// Because this property is named Alarm, code inside this class reaches the Alarm type as
        /// CalDav.Alarm.
        /// </summary>
        public Collection<Alarm> Alarm { get; set; }
        public Recurrence Recurrence { get; set; }

        /// <summary>
        /// The server ETag of the resource the to-do was read from (set by the client).
        /// </summary>
        public string ETag { get; set; }
        /// <summary>
        /// Each entry is a name (with any group prefix), a raw value and its parameters. A caller
        /// may add or remove entries to change what Serialize writes back.
        /// </summary>
        public List<Tuple<string, string, NameValueCollection>> Properties { get; set; }

        public ToDo()
        {
            Categories = new List<string>();
            Alarm = new Collection<Alarm>();
            Properties = new List<Tuple<string, string, NameValueCollection>>();
        }

        public void Deserialize(TextReader rdr, Serializer serializer)
        {
            foreach (var (group, name, parameters, value) in Common.ReadLines(rdr))
            {
                switch (name)
                {
                    case "END":
                        // The first END line ends the to-do; nested components are consumed by
                        // ReadNested before this point.
                        return;
                    case "BEGIN": CalDav.Alarm.ReadNested(rdr, serializer, value, Alarm); break;
                    case "UID": UID = value; break;
                    case "SEQUENCE": Sequence = int.Parse(value); break;
                    case "LAST-MODIFIED": LastModified = ReadDate(value); break;
                    case "SUMMARY": Summary = Common.Decode(value); break;
                    case "DESCRIPTION": Description = Common.Decode(value); break;
                    case "DUE": Due = ReadDate(value); break;
                    case "DTSTART": Start = ReadDate(value); break;
                    case "COMPLETED": Completed = ReadDate(value); break;
                    case "PERCENT-COMPLETE": PercentComplete = value; break;
                    case "PRIORITY": Priority = int.Parse(value); break;
                    case "STATUS":
                        Statuses status;
                        // Hyphens become underscores before the enum lookup, so IN-PROCESS is
                        // looked up as IN_PROCESS, and Serialize reverses this. An unknown status
                        // leaves Status null and is not kept.
                        Status = Enum.TryParse(value.Trim().Replace('-', '_'), true, out status) ? status : (Statuses?)null;
                        break;
                    case "CATEGORIES": Common.ReadCategories(value, Categories); break;
                    case "RRULE":
                        // Only one rule is held, so a later RRULE replaces an earlier one.
                        Recurrence = new Recurrence();
                        Recurrence.Deserialize(value, parameters);
                        break;
                    case "DTSTAMP":
                        break;
                    default:
                        // Unrecognised lines, repeats included, are appended in read order; the
                        // de-duplication happens only on write.
                        Properties.Add(Tuple.Create(group == null ? name : group + "." + name, value, parameters));
                        break;
                }
            }
        }

        /// <summary>
        /// UTC values are turned to local time; wall times and dates are kept as they are.
        /// </summary>
        static DateTime ReadDate(string value)
        {
            bool isDate;
            var date = Common.ParseDate(value, out isDate);
            // ToLocalTime yields a Local kind, so WriteDate later treats the value as local. A UTC
            // time that lands on local midnight is therefore written as a date.
            return date.Kind == DateTimeKind.Utc ? date.ToLocalTime() : date;
        }

        public void Serialize(TextWriter wrtr)
        {
            Common.WriteBegin(wrtr, "VTODO", this);
            Event.WriteText(wrtr, "SUMMARY", Summary);
            Event.WriteText(wrtr, "DESCRIPTION", Description);
            WriteDate(wrtr, "DTSTART", Start);
            WriteDate(wrtr, "DUE", Due);
            if (Completed.HasValue)
            {
                // A COMPLETED of unspecified kind is taken as local time, whereas Event takes an
                // unspecified LAST-MODIFIED as UTC.
                Common.WriteLine(wrtr, "COMPLETED", null, Common.FormatDate(Completed.Value.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(Completed.Value, DateTimeKind.Local) : Completed.Value));
            }
            Event.WriteText(wrtr, "PERCENT-COMPLETE", PercentComplete);
            if (Priority.HasValue)
            {
                Common.WriteLine(wrtr, "PRIORITY", null, Priority.Value.ToString());
            }
            if (Status.HasValue)
            {
                // Underscores in the enum name become hyphens, giving back the text that was read.
                Common.WriteLine(wrtr, "STATUS", null, Status.Value.ToString().Replace('_', '-'));
            }
            Common.WriteCategories(wrtr, Categories);
            if (Recurrence != null)
            {
                // The form of UNTIL follows Due: a due time at midnight writes UNTIL as a date,
                // whatever the kind of Due.
                Common.WriteLine(wrtr, "RRULE", null, Recurrence.ToString(Due.HasValue && Due.Value.TimeOfDay == TimeSpan.Zero));
            }
            var properties = Properties ?? new List<Tuple<string, string, NameValueCollection>>();
            for (int i = 0; i < properties.Count; i++)
            {
                var p = properties[i];
                // A parameterless X- line is dropped when the same name appears again later
                // without parameters, so only the last value survives. For example, X-A:1 followed
                // by X-A:2 writes only X-A:2. Lines with parameters, or without the X- prefix, are
                // all written.
                bool replacedLater = p.Item1.StartsWith("X-") && (p.Item3 == null || p.Item3.Count == 0) &&
                    properties.Skip(i + 1).Any(x => x.Item1 == p.Item1 && (x.Item3 == null || x.Item3.Count == 0));
                if (!replacedLater)
                {
                    Common.WriteLine(wrtr, p.Item1, p.Item3, p.Item2);
                }
            }
            foreach (var alarm in Alarm ?? new Collection<Alarm>())
            {
                alarm.Serialize(wrtr);
            }
            Common.WriteLine(wrtr, "END", null, "VTODO");
        }

        static void WriteDate(TextWriter wrtr, string name, DateTime? date)
        {
            if (!date.HasValue)
            {
                return;
            }
            // A non-UTC value at midnight counts as a date. For example, a Local 00:00 due is
            // written with VALUE=DATE, while a UTC 00:00 due stays a date-time without a
            // parameter.
            bool isDate = date.Value.Kind != DateTimeKind.Utc && date.Value.TimeOfDay == TimeSpan.Zero;
            Common.WriteLine(wrtr, name, isDate ? new NameValueCollection { { "VALUE", "DATE" } } : null, Common.FormatDate(date.Value, isDate));
        }
    }
}
