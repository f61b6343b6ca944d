/*
 * Models a VTIMEZONE as a list of its STANDARD and DAYLIGHT parts. Deserialize reads the zone's
 * lines until its own END. It opens a detail on each nested BEGIN, adds it at the matching END,
 * and only at the very end copies the zone-level TZID and X-LIC-LOCATION into every detail.
 * Serialize takes those two values from the first detail and writes each part in list order.
 * Calendar reads zones through Deserialize and writes only the non-empty ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace CalDav
{
    /// <summary>
    /// A VTIMEZONE: its STANDARD and DAYLIGHT parts, each carrying the zone's TZID. An empty one
    /// (a zone without daylight rules) is not written.
    /// </summary>
    public class TimeZone : List<TimeZone.TimeZoneDetail>, ISerializeToICAL
    {
        /// <summary>
        /// One STANDARD or DAYLIGHT part. TZID and X_LIC_LOCATION repeat the zone's values in every
        /// part.
        /// </summary>
        public class TimeZoneDetail
        {
            public string TZID { get; set; }
            public string X_LIC_LOCATION { get; set; }
            /// <summary>
            /// STANDARD or DAYLIGHT.
            /// </summary>
            public string Type { get; set; }
            public string Name { get; set; }
            public DateTime Start { get; set; }
            public TimeSpan OffsetFrom { get; set; }
            public TimeSpan OffsetTo { get; set; }
            public ICollection<Recurrence> Recurrences { get; set; }

            public TimeZoneDetail()
            {
                Recurrences = new Collection<Recurrence>();
            }
        }

        public void Deserialize(TextReader rdr, Serializer serializer)
        {
            string tzid = null, location = null;
            // Null between parts. While it is null, lines are treated as zone-level and an END
            // closes the whole zone.
            TimeZoneDetail detail = null;
            foreach (var (group, name, parameters, value) in Common.ReadLines(rdr))
            {
                switch (name)
                {
                    case "BEGIN":
                        // Any nested BEGIN opens a part named by its upper-cased value. A BEGIN
                        // inside an already open part replaces that part without adding it.
                        detail = new TimeZoneDetail { Type = value.Trim().ToUpperInvariant() };
                        break;
                    case "END":
                        // An END with no open part is the zone's own END.
                        if (detail == null)
                        {
                            // TZID may come after the parts in the text, so it is copied into them
                            // only here, once every part has been read.
                            ForEach(x => { x.TZID = tzid; x.X_LIC_LOCATION = location; });
                            return;
                        }
                        Add(detail);
                        detail = null;
                        break;
                    // TZID and X-LIC-LOCATION count as zone-level even when they appear inside a
                    // part.
                    case "TZID": tzid = value; break;
                    case "X-LIC-LOCATION": location = value; break;
                    case "DTSTART":
                        bool isDate;
                        // A DTSTART outside a part is ignored, and whether it was a bare date is
                        // discarded.
                        if (detail != null) detail.Start = Common.ParseDate(value, out isDate);
                        break;
                    case "TZOFFSETFROM": if (detail != null) detail.OffsetFrom = Common.ParseOffset(value); break;
                    case "TZOFFSETTO": if (detail != null) detail.OffsetTo = Common.ParseOffset(value); break;
                    case "TZNAME": if (detail != null) detail.Name = value; break;
                    case "RRULE":
                        if (detail != null)
                        {
                            var rule = new Recurrence();
                            // Parse is called directly, so a value carrying an "RRULE:" prefix is
                            // also accepted.
                            rule.Parse(value);
                            detail.Recurrences.Add(rule);
                        }
                        break;
                }
            }
        }

        public void Serialize(TextWriter wrtr)
        {
            // A zone with no parts writes nothing, not even BEGIN and END.
            if (!this.Any())
            {
                return;
            }
            Common.WriteLine(wrtr, "BEGIN", null, "VTIMEZONE");
            // Only the first part's TZID and location are written, since Deserialize gives every
            // part the same ones.
            Common.WriteLine(wrtr, "TZID", null, this[0].TZID);
            if (!string.IsNullOrEmpty(this[0].X_LIC_LOCATION))
            {
                Common.WriteLine(wrtr, "X-LIC-LOCATION", null, this[0].X_LIC_LOCATION);
            }
            foreach (var detail in this)
            {
                Common.WriteLine(wrtr, "BEGIN", null, detail.Type);
                // SpecifyKind keeps the clock value and only drops the kind, so a Start read as
                // UTC is passed on as the same wall time with no kind.
                Common.WriteLine(wrtr, "DTSTART", null, Common.FormatDate(DateTime.SpecifyKind(detail.Start, DateTimeKind.Unspecified)));
                foreach (var rule in detail.Recurrences)
                {
                    // Rules are written with a date-time UNTIL, whatever form was read.
                    Common.WriteLine(wrtr, "RRULE", null, rule.ToString(false));
                }
                Common.WriteLine(wrtr, "TZOFFSETFROM", null, Common.FormatOffset(detail.OffsetFrom));
                Common.WriteLine(wrtr, "TZOFFSETTO", null, Common.FormatOffset(detail.OffsetTo));
                if (!string.IsNullOrEmpty(detail.Name))
                {
                    Common.WriteLine(wrtr, "TZNAME", null, Common.Encode(detail.Name));
                }
                Common.WriteLine(wrtr, "END", null, detail.Type);
            }
            Common.WriteLine(wrtr, "END", null, "VTIMEZONE");
        }
    }
}
