using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CalDav
{
    /// <summary>
    /// Text rules shared by the iCalendar and vCard readers and writers: content lines, parameters,
    /// escaping, folding, dates and durations.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// Joins LF or CRLF text into logical lines: a line starting with a space or tab continues
        /// the one before it.
        /// </summary>
        public static List<string> Unfold(string text)
        {
            var lines = new List<string>();
            foreach (var raw in (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
            {
                if ((raw.StartsWith(" ") || raw.StartsWith("\t")) && lines.Count > 0)
                {
                    lines[lines.Count - 1] += raw.Substring(1);
                }
                else if (raw.Length > 0)
                {
                    lines.Add(raw);
                }
            }
            return lines;
        }

        /// <summary>
        /// Splits "NAME;P1=a,b;P2=\"x;y\":value". The name is upper-cased; a group prefix
        /// ("item1.") is returned apart. Repeated parameters are joined with ','.
        /// </summary>
        public static void ParseLine(string line, out string group, out string name, out NameValueCollection parameters, out string value)
        {
            parameters = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            group = null;
            int i = 0;
            bool quoted = false;
            var parts = new List<string>();
            var current = new StringBuilder();
            for (; i < line.Length; i++)
            {
                char c = line[i];
                if (c == '"')
                {
                    quoted = !quoted;
                    continue;
                }
                if (!quoted && (c == ';' || c == ':'))
                {
                    parts.Add(current.ToString());
                    current.Clear();
                    if (c == ':')
                    {
                        break;
                    }
                    continue;
                }
                current.Append(c);
            }
            if (i >= line.Length)
            {
                parts.Add(current.ToString());
            }
            value = i < line.Length ? line.Substring(i + 1) : "";
            name = parts[0].Trim().ToUpperInvariant();
            int dot = name.LastIndexOf('.');
            if (dot > 0)
            {
                group = parts[0].Trim().Substring(0, dot);
                name = name.Substring(dot + 1);
            }
            foreach (var p in parts.Skip(1))
            {
                int eq = p.IndexOf('=');
                // vCard 2.1 writes bare types ("TEL;HOME:"), read as TYPE values.
                string key = eq < 0 ? "TYPE" : p.Substring(0, eq).Trim().ToUpperInvariant();
                string val = eq < 0 ? p : p.Substring(eq + 1);
                parameters.Add(key, val);
            }
        }

        /// <summary>
        /// The content lines a component reads, split as ParseLine does; the component stops at
        /// its own END.
        /// </summary>
        public static IEnumerable<(string group, string name, NameValueCollection parameters, string value)> ReadLines(TextReader rdr)
        {
            string line;
            while ((line = rdr.ReadLine()) != null)
            {
                string group, name, value;
                NameValueCollection parameters;
                ParseLine(line, out group, out name, out parameters, out value);
                yield return (group, name, parameters, value);
            }
        }

        /// <summary>
        /// The BEGIN line and the UID, DTSTAMP and SEQUENCE lines an event or to-do starts with.
        /// </summary>
        internal static void WriteBegin(TextWriter wrtr, string component, ICalendarObject item)
        {
            WriteLine(wrtr, "BEGIN", null, component);
            WriteLine(wrtr, "UID", null, item.UID);
            WriteLine(wrtr, "DTSTAMP", null, FormatDate(DateTime.UtcNow));
            if (item.Sequence.HasValue)
            {
                WriteLine(wrtr, "SEQUENCE", null, item.Sequence.Value.ToString());
            }
        }

        /// <summary>
        /// A CATEGORIES value: its escaped, comma-separated names.
        /// </summary>
        internal static void ReadCategories(string value, ICollection<string> categories)
        {
            foreach (var category in SplitEscaped(value, ','))
            {
                categories.Add(Decode(category));
            }
        }

        /// <summary>
        /// The CATEGORIES line of the non-empty names, if there are any.
        /// </summary>
        internal static void WriteCategories(TextWriter wrtr, ICollection<string> categories)
        {
            if (categories != null && categories.Any(x => !string.IsNullOrEmpty(x)))
            {
                WriteLine(wrtr, "CATEGORIES", null, string.Join(",", categories.Where(x => !string.IsNullOrEmpty(x)).Select(Encode)));
            }
        }

        /// <summary>
        /// Formats parameters as ";K=V;K2=V2". Values holding ':', ';' or ',' are quoted. With
        /// skipEmpty, null or empty values are left out.
        /// </summary>
        public static string FormatParameters(NameValueCollection parameters, bool skipEmpty)
        {
            var sb = new StringBuilder();
            if (parameters == null)
            {
                return "";
            }
            foreach (string key in parameters.Keys)
            {
                var val = parameters[key];
                if (key == null || (skipEmpty && string.IsNullOrEmpty(val)))
                {
                    continue;
                }
                if (val != null && val.IndexOfAny(new[] { ':', ';' }) >= 0)
                {
                    val = "\"" + val.Replace("\"", "") + "\"";
                }
                sb.Append(';').Append(key).Append('=').Append(val);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Escapes text values: backslash, ';', ',' and line ends. A backslash already followed by
        /// 'n' is kept, so text the callers escaped themselves ("a\\nb") is written once.
        /// </summary>
        public static string Encode(string value)
        {
            if (value == null)
            {
                return null;
            }
            var sb = new StringBuilder();
            value = value.Replace("\r\n", "\n").Replace('\r', '\n');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '\\':
                        bool escapedLineEnd = i + 1 < value.Length && (value[i + 1] == 'n' || value[i + 1] == 'N');
                        sb.Append(escapedLineEnd ? "\\" : "\\\\");
                        break;
                    case ';':
                    case ',':
                        sb.Append('\\').Append(c);
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reverses Encode: "\n" or "\N" gives a line end, "\," "\;" "\\" the character.
        /// </summary>
        public static string Decode(string value)
        {
            if (value == null)
            {
                return null;
            }
            var sb = new StringBuilder();
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '\\' && i + 1 < value.Length)
                {
                    char n = value[++i];
                    sb.Append(n == 'n' || n == 'N' ? '\n' : n);
                }
                else
                {
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Splits on separators that are not escaped; the parts stay encoded.
        /// </summary>
        public static List<string> SplitEscaped(string value, char separator)
        {
            var parts = new List<string>();
            var current = new StringBuilder();
            for (int i = 0; i < (value ?? "").Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    current.Append(value[i]).Append(value[++i]);
                }
                else if (value[i] == separator)
                {
                    parts.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(value[i]);
                }
            }
            parts.Add(current.ToString());
            return parts;
        }

        /// <summary>
        /// Writes one content line, folded at 75 characters with CRLF and a space.
        /// </summary>
        public static void WriteLine(TextWriter wrtr, string name, NameValueCollection parameters, string value)
        {
            var line = name + FormatParameters(parameters, true) + ":" + value;
            while (line.Length > 75)
            {
                int cut = 75;
                // A surrogate pair is not split over two lines.
                if (char.IsHighSurrogate(line[cut - 1]))
                {
                    cut--;
                }
                wrtr.Write(line.Substring(0, cut) + "\r\n");
                line = " " + line.Substring(cut);
            }
            wrtr.Write(line + "\r\n");
        }

        /// <summary>
        /// Reads "yyyyMMdd", "yyyyMMddTHHmmss" (floating, Unspecified) or with 'Z' (Utc).
        /// </summary>
        public static DateTime ParseDate(string value, out bool isDate)
        {
            value = value.Trim();
            isDate = value.Length == 8;
            if (isDate)
            {
                return DateTime.ParseExact(value, "yyyyMMdd", CultureInfo.InvariantCulture);
            }
            bool utc = value.EndsWith("Z", StringComparison.OrdinalIgnoreCase);
            var dt = DateTime.ParseExact(value.TrimEnd('Z', 'z'), new[] { "yyyyMMdd'T'HHmmss", "yyyyMMdd'T'HHmm" }, CultureInfo.InvariantCulture, DateTimeStyles.None);
            return DateTime.SpecifyKind(dt, utc ? DateTimeKind.Utc : DateTimeKind.Unspecified);
        }

        /// <summary>
        /// Utc and Local values are written as UTC with 'Z'; Unspecified as floating wall time.
        /// </summary>
        public static string FormatDate(DateTime value, bool isDate = false)
        {
            if (isDate)
            {
                return value.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            }
            if (value.Kind == DateTimeKind.Unspecified)
            {
                return value.ToString("yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture);
            }
            return value.ToUniversalTime().ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads an RFC 5545 duration such as "-PT15M", "P1D" or "P1W".
        /// </summary>
        public static TimeSpan ParseDuration(string value)
        {
            value = value.Trim().ToUpperInvariant();
            bool negative = value.StartsWith("-");
            var result = TimeSpan.Zero;
            var number = new StringBuilder();
            foreach (char c in value.TrimStart('+', '-', 'P'))
            {
                if (char.IsDigit(c))
                {
                    number.Append(c);
                    continue;
                }
                int n = number.Length > 0 ? int.Parse(number.ToString()) : 0;
                number.Clear();
                switch (c)
                {
                    case 'W': result += TimeSpan.FromDays(7 * n); break;
                    case 'D': result += TimeSpan.FromDays(n); break;
                    case 'H': result += TimeSpan.FromHours(n); break;
                    case 'M': result += TimeSpan.FromMinutes(n); break;
                    case 'S': result += TimeSpan.FromSeconds(n); break;
                }
            }
            return negative ? result.Negate() : result;
        }

        public static string FormatDuration(TimeSpan value)
        {
            var sb = new StringBuilder(value < TimeSpan.Zero ? "-P" : "P");
            value = value.Duration();
            if (value.Days > 0)
            {
                sb.Append(value.Days).Append('D');
            }
            if (value.Hours > 0 || value.Minutes > 0 || value.Seconds > 0 || value.Days == 0)
            {
                sb.Append('T');
                if (value.Hours > 0) sb.Append(value.Hours).Append('H');
                if (value.Minutes > 0 || (value.Hours == 0 && value.Seconds == 0)) sb.Append(value.Minutes).Append('M');
                if (value.Seconds > 0) sb.Append(value.Seconds).Append('S');
            }
            return sb.ToString();
        }

        /// <summary>
        /// "+0100" or "-0530" as a TimeSpan.
        /// </summary>
        public static TimeSpan ParseOffset(string value)
        {
            value = value.Trim();
            var sign = value.StartsWith("-") ? -1 : 1;
            value = value.TrimStart('+', '-');
            var span = new TimeSpan(int.Parse(value.Substring(0, 2)), int.Parse(value.Substring(2, 2)), value.Length >= 6 ? int.Parse(value.Substring(4, 2)) : 0);
            return sign < 0 ? span.Negate() : span;
        }

        public static string FormatOffset(TimeSpan value)
        {
            return (value < TimeSpan.Zero ? "-" : "+") + value.Duration().ToString("hhmm");
        }

        /// <summary>
        /// The transition date and time of a zone rule in the given year.
        /// </summary>
        public static DateTime GetDateForYear(this TimeZoneInfo.TransitionTime transition, int year)
        {
            var date = WebDavLib.Utils.TimeZoneUtil.GetDateFromTransitionTime(transition, year);
            return transition.IsFixedDateRule ? date + transition.TimeOfDay.TimeOfDay : date;
        }
    }
}
