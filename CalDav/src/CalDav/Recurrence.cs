/*
 * Parses and formats a recurrence rule value. Parse splits the text on semicolons into NAME=value
 * pairs, fills the matching properties, and remembers whether UNTIL was a date. ToString rebuilds
 * the pairs in a fixed order, and callers can choose how UNTIL is written. The IHasParameters
 * members let events and to-dos treat a rule like their other property values, with no parameters
 * of its own.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;

namespace CalDav
{
    /// <summary>
    /// An RRULE value. Parse accepts the value with or without the "RRULE:" prefix; ToString gives
    /// the value without it ("FREQ=WEEKLY;INTERVAL=1;BYDAY=MO,WE").
    /// </summary>
    public class Recurrence : IHasParameters
    {
        public Frequencies? Frequency { get; set; }
        public DateTime? Until { get; set; }
        public int? Count { get; set; }
        public int? Interval { get; set; }
        public string[] ByDay { get; set; }
        public int? ByMonth { get; set; }
        public int? ByMonthDay { get; set; }
        public int? SetPostion { get; set; }
        public string WeekStart { get; set; }

        /// <summary>
        /// True when UNTIL was read as a date; it is then written as a date again.
        /// </summary>
        internal bool UntilIsDate;

        public NameValueCollection GetParameters()
        {
            // A rule line carries no parameters, so an empty set is returned.
            return new NameValueCollection();
        }

        public void Deserialize(string value, NameValueCollection parameters)
        {
            // The line's parameters are ignored; only the value is parsed.
            Parse(value);
        }

        public void Parse(string value)
        {
            value = value.Trim();
            if (value.StartsWith("RRULE:", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(6);
            }
            // Empty parts from ";;" or a trailing ";" are dropped. A part without "=" is skipped,
            // and an unknown name matches no case.
            foreach (var part in value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The split is at the first "=" only, so a value that contains "=" stays whole.
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length < 2)
                {
                    continue;
                }
                var v = kv[1].Trim();
                switch (kv[0].Trim().ToUpperInvariant())
                {
                    case "FREQ":
                        Frequencies f;
                        // An unknown FREQ leaves Frequency unchanged rather than failing.
                        if (Enum.TryParse(v, true, out f))
                        {
                            Frequency = f;
                        }
                        break;
                    case "UNTIL":
                        // The date flag set here is what the parameterless ToString uses.
                        Until = Common.ParseDate(v, out UntilIsDate);
                        break;
                    case "COUNT": Count = int.Parse(v); break;
                    case "INTERVAL": Interval = int.Parse(v); break;
                    // Every BYDAY entry is kept and upper-cased, so "mo,we" becomes MO and WE.
                    case "BYDAY": ByDay = v.ToUpperInvariant().Split(','); break;
                    // Only the first entry of a list is kept. For example, BYMONTH=1,7 reads as 1
                    // and is written back as BYMONTH=1; the same holds for BYMONTHDAY and
                    // BYSETPOS.
                    case "BYMONTH": ByMonth = int.Parse(v.Split(',')[0]); break;
                    case "BYMONTHDAY": ByMonthDay = int.Parse(v.Split(',')[0]); break;
                    case "BYSETPOS": SetPostion = int.Parse(v.Split(',')[0]); break;
                    case "WKST": WeekStart = v; break;
                }
            }
        }

        public override string ToString()
        {
            return ToString(UntilIsDate);
        }

        /// <summary>
        /// With untilAsDate (an all-day event) UNTIL is written as a date, as RFC 5545 wants it to
        /// match DTSTART.
        /// </summary>
        internal string ToString(bool untilAsDate)
        {
            // Pairs are emitted in a fixed order whatever the input order was, and unset ones are
            // left out.
            var parts = new List<string>();
            if (Frequency.HasValue)
            {
                parts.Add("FREQ=" + Frequency.Value.ToString().ToUpperInvariant());
            }
            if (Until.HasValue)
            {
                var until = Until.Value;
                // A date-time UNTIL always gets a Z suffix. A Local value is converted to UTC
                // first, while Utc and Unspecified values are written as they stand.
                parts.Add("UNTIL=" + (untilAsDate ? Common.FormatDate(until, true)
                    : (until.Kind == DateTimeKind.Local ? until.ToUniversalTime() : until).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture)));
            }
            if (Count.HasValue) parts.Add("COUNT=" + Count.Value);
            if (Interval.HasValue) parts.Add("INTERVAL=" + Interval.Value);
            if (ByDay != null && ByDay.Any()) parts.Add("BYDAY=" + string.Join(",", ByDay));
            if (ByMonthDay.HasValue) parts.Add("BYMONTHDAY=" + ByMonthDay.Value);
            if (ByMonth.HasValue) parts.Add("BYMONTH=" + ByMonth.Value);
            if (SetPostion.HasValue) parts.Add("BYSETPOS=" + SetPostion.Value);
            if (!string.IsNullOrEmpty(WeekStart)) parts.Add("WKST=" + WeekStart);
            // With nothing set, the result is an empty string.
            return string.Join(";", parts);
        }
    }
}
