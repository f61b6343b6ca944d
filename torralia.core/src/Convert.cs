namespace torralia.core
{
    using System;

    /// <summary>
    /// Convert Library
    /// </summary>
    public static class Convert
    {
        /// <summary>
        /// Convert string to text
        /// </summary>
        /// <param name="s">String</param>
        /// <returns>Text</returns>
        public static string StringToText(string s)
        {
            // Backslashes must be escaped first, or the backslashes added for ';' and ',' would be
            // doubled. Example: "a;b" becomes "a\;b", not "a\\;b".
            s = s.Replace("\\", "\\\\");
            s = s.Replace(";", "\\;");
            s = s.Replace(",", "\\,");
            // Only CRLF pairs become "\n"; a lone CR or LF passes through unescaped.
            s = s.Replace("\r\n", "\\n");
            return s;
        }

        /// <summary>
        /// Convert text to string
        /// </summary>
        /// <param name="s">Text</param>
        /// <returns>String</returns>
        public static string TextToString(string s)
        {
            // Unescapes in a single pass so that an escaped backslash followed by 'n' ("\\n")
            // is read as a backslash and 'n', not as a newline.
            s = System.Text.RegularExpressions.Regex.Replace(s, @"\\([n,;\\])", m => m.Groups[1].Value == "n" ? "\r\n" : m.Groups[1].Value);

            return s;
        }

        /// <summary>
        /// Convert date to text
        /// </summary>
        /// <param name="d">Datetime with local timezone</param>
        /// <returns>Text with format 'yyyyMMdd'</returns>
        public static string DateToText(DateTime d)
        {
            // Format errors return null instead of throwing; callers must handle a null result.
            try { return d.ToString("yyyyMMdd"); } catch { return null; }
        }

        /// <summary>
        /// Convert DateTime to text with special format
        /// </summary>
        /// <param name="d">DateTime with local time</param>
        /// <param name="format">Output format</param>
        /// <returns>Date text with spiecal format</returns>
        public static string DateToText(DateTime d, torralia.core.DateFormats format)
        {
            try
            {
                switch (format)
                {
                    case torralia.core.DateFormats.DateLocal: return d.ToString("yyyyMMdd");
                    // The quoted "T" is a literal separator. Local forms carry no zone suffix, so
                    // the reader must assume local time.
                    case torralia.core.DateFormats.DateTimeLocal: return d.ToString("yyyyMMdd\"T\"HHmmss");
                    case torralia.core.DateFormats.DateUTC: return d.ToUniversalTime().ToString("yyyyMMdd");
                    // Converts to UTC before formatting so that the trailing "Z" is correct. A
                    // Kind=Unspecified value is treated as local by ToUniversalTime.
                    case torralia.core.DateFormats.DateTimeUTC: return d.ToUniversalTime().ToString("yyyyMMdd\"T\"HHmmss\"Z\"");
                    // An unknown DateFormats value gives null, like a formatting error.
                    default: return null;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Convert text to datetime
        /// </summary>
        /// <param name="s">Text with format yyyyMMdd, yyyyMMddTHHmmssZ or yyyyMMddTHHmmss</param>
        /// <returns>DateTime</returns>
        public static DateTime TextToDate(string s)
        {
            DateTime d;

            try
            {
                // Chooses the pattern by the presence of 'T' and 'Z'. A null or malformed string
                // falls to the catch and returns DateTime.MinValue rather than throwing.
                if (s.Contains("T"))
                {
                    if (s.Contains("Z"))
                    {
                        d = DateTime.ParseExact(s, @"yyyyMMdd\THHmmss\Z", new System.Globalization.CultureInfo("en-US"));
                        // A "Z" value is UTC; it is turned into local time to match the local
                        // values returned by the other branches.
                        d = d.ToLocalTime();
                    }
                    else
                    {
                        d = DateTime.ParseExact(s, @"yyyyMMdd\THHmmss", new System.Globalization.CultureInfo("en-US"));
                    }
                }
                else
                {
                    d = DateTime.ParseExact(s, "yyyyMMdd", new System.Globalization.CultureInfo("en-US"));
                }
            }
            catch { d = DateTime.MinValue; }

            return d;
        }

        // The System.Convert calls made inside torralia.core, where this class hides it.
        public static short ToInt16(string s) { return System.Convert.ToInt16(s); }
        public static int ToInt32(string s) { return System.Convert.ToInt32(s); }
        public static long ToInt64(string s) { return System.Convert.ToInt64(s); }
        public static bool ToBoolean(string s) { return System.Convert.ToBoolean(s); }
        public static object ChangeType(object value, Type conversionType) { return System.Convert.ChangeType(value, conversionType); }
    }
}
