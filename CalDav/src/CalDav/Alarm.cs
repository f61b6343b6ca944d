/*
 * Reads and writes VALARM components. Alarm.Deserialize consumes property lines from the reader
 * shared with its caller until its END, passes any nested BEGIN to the serializer's Skip, and
 * builds a Trigger from the TRIGGER line. ReadNested is how events and to-dos handle a BEGIN found
 * inside them. Serialize writes the alarm back, filling in defaults for a missing action or
 * description. Trigger decides whether a value is a duration or a date-time, using its VALUE
 * parameter or else the shape of the text.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace CalDav
{
    /// <summary>
    /// A VALARM. Its trigger is a duration from the start (negative before it) or an absolute UTC
    /// time.
    /// </summary>
    public class Alarm : ISerializeToICAL
    {
        public string Action { get; set; }
        public string Description { get; set; }
        public Trigger Trigger { get; set; }

        /// <summary>
        /// Reads from the same reader the caller was using, so on return the reader sits after this
        /// alarm's END and the caller goes on with the next line of the enclosing component.
        /// </summary>
        public void Deserialize(TextReader rdr, Serializer serializer)
        {
            foreach (var (group, name, parameters, value) in Common.ReadLines(rdr))
            {
                switch (name)
                {
                    // The first END line ends the alarm, whatever component name it carries.
                    case "END": return;
                    case "BEGIN": serializer.Skip(rdr); break;
                    case "ACTION": Action = value; break;
                    case "DESCRIPTION": Description = Common.Decode(value); break;
                    // A fresh Trigger is made for each TRIGGER line, so a later one replaces an
                    // earlier one.
                    case "TRIGGER":
                        Trigger = new Trigger();
                        Trigger.Deserialize(value, parameters);
                        break;
                }
            }
        }

        /// <summary>
        /// A component nested in an event or to-do: a VALARM is read into alarms, any other is
        /// skipped.
        /// </summary>
        internal static void ReadNested(TextReader rdr, Serializer serializer, string component, ICollection<Alarm> alarms)
        {
            // The name is trimmed and compared without case, so "valarm " also matches.
            if (string.Compare(component.Trim(), "VALARM", true) == 0)
            {
                var alarm = new Alarm();
                alarm.Deserialize(rdr, serializer);
                alarms.Add(alarm);
            }
            else
            {
                serializer.Skip(rdr);
            }
        }

        public void Serialize(TextWriter wrtr)
        {
            Common.WriteLine(wrtr, "BEGIN", null, "VALARM");
            // A missing action is written as DISPLAY and a missing description as "Reminder", so
            // both lines are always present.
            Common.WriteLine(wrtr, "ACTION", null, Action ?? "DISPLAY");
            Common.WriteLine(wrtr, "DESCRIPTION", null, Common.Encode(Description ?? "Reminder"));
            // A trigger with neither a duration nor a date is left out rather than written empty.
            if (Trigger != null && (Trigger.Duration.HasValue || Trigger.DateTime.HasValue))
            {
                Common.WriteLine(wrtr, "TRIGGER", Trigger.GetParameters(), Trigger.ToString());
            }
            Common.WriteLine(wrtr, "END", null, "VALARM");
        }
    }

    /// <summary>
    /// A duration trigger, when present, wins over an absolute one.
    /// </summary>
    public class Trigger : IHasParameters
    {
        public TimeSpan? Duration { get; set; }
        public DateTime? DateTime { get; set; }

        /// <summary>
        /// VALUE=DATE-TIME is added only for an absolute trigger, because a duration needs no
        /// parameter. When both values are set the duration wins and no parameter is written.
        /// </summary>
        public NameValueCollection GetParameters()
        {
            var parameters = new NameValueCollection();
            if (!Duration.HasValue && DateTime.HasValue)
            {
                parameters["VALUE"] = "DATE-TIME";
            }
            return parameters;
        }

        public void Deserialize(string value, NameValueCollection parameters)
        {
            // An explicit VALUE=DATE-TIME, or a value that does not start with P once an optional
            // sign is removed, is read as a date. For example "-PT15M" becomes "PT15M" and is read
            // as a duration; a missing VALUE parameter compares as unequal and does not force a
            // date.
            if (string.Compare(parameters["VALUE"], "DATE-TIME", true) == 0 || !value.Trim().TrimStart('+', '-').StartsWith("P", StringComparison.OrdinalIgnoreCase))
            {
                bool isDate;
                // Whether the text was a bare date is discarded here.
                DateTime = Common.ParseDate(value, out isDate);
            }
            else
            {
                Duration = Common.ParseDuration(value);
            }
        }

        public override string ToString()
        {
            // A time of unspecified kind is marked as UTC before formatting, so a DateTime built
            // without a kind is written as UTC.
            return Duration.HasValue ? Common.FormatDuration(Duration.Value) : Common.FormatDate(DateTime.Value.Kind == DateTimeKind.Unspecified ? System.DateTime.SpecifyKind(DateTime.Value, DateTimeKind.Utc) : DateTime.Value);
        }
    }
}
