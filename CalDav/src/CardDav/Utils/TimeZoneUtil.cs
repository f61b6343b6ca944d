using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CardDav.Utils
{
    /// <summary>
    /// Resolves loose zone text to a system TimeZoneInfo and builds DST dates, UTC conversions and
    /// calendar zone blocks.
    /// </summary>
    public class TimeZoneUtil
    {
        #region Private Members
        private static readonly Dictionary<string, TimeZoneInfo> _timeZoneCache = new Dictionary<string, TimeZoneInfo>();

        #endregion
        #region Public Methods
        /// <summary>
        /// Results are cached per input string, including the local-zone fallback, so an unresolved
        /// name always returns the same zone afterwards; a null name is cached as an empty one.
        /// </summary>
        public static TimeZoneInfo GetTimeZoneInfo(string timezone)
        {
            timezone = timezone ?? string.Empty;
            if (_lastTimeZone != timezone)
            {
                _lastTimeZone = timezone;
            }

            if (!_timeZoneCache.ContainsKey(timezone))
            {
                var temp = _GetTimeZoneInfo(timezone);
                _timeZoneCache.Add(timezone, temp);
            }

            return _timeZoneCache[timezone];
        }

        /// <summary>
        /// Tries matches from strictest to loosest: exact name or id, "(UTC" rewritten as "(GMT",
        /// mapped Windows id, name with the "(…)" prefix removed, then substring; next the bare
        /// offset prefix, last the local zone.
        /// </summary>
        private static TimeZoneInfo _GetTimeZoneInfo(string timezone)
        {
            if (string.IsNullOrEmpty(timezone))
            {
                timezone = TimeZone.CurrentTimeZone.StandardName;
            }

            string utcTimezone = timezone.Replace("(UTC", "(GMT");
            // With no ")" IndexOf gives -1, so the whole string is kept; for "(UTC+01:00)
            // Amsterdam" this gives "Amsterdam".
            string timezoneWithoutOffset = timezone.Substring(timezone.IndexOf(")") + 1).Trim();

            string outlookTZ = TimeZoneMap.ToOutlookTimeZone(timezoneWithoutOffset);
            
            // Descending id order decides which zone wins when several match the loose checks
            // below.
            foreach (var windowsTimeZone in TimeZoneInfo.GetSystemTimeZones().OrderByDescending(x=>x.Id))
            {
                string newwindows = windowsTimeZone.DisplayName.Substring(0, windowsTimeZone.DisplayName.IndexOf(")") + 1).Trim();
                string offsetLess = windowsTimeZone.DisplayName.Substring(windowsTimeZone.DisplayName.IndexOf(")") + 1).Trim();

                if (string.Compare(timezone, windowsTimeZone.DisplayName, true) == 0 || string.Compare(timezone, windowsTimeZone.Id, true) == 0)
                {
                    return (windowsTimeZone);
                }
                
                if (string.Compare(utcTimezone, windowsTimeZone.DisplayName, true) == 0 || string.Compare(utcTimezone, windowsTimeZone.Id, true) == 0)
                {
                    return (windowsTimeZone);
                }
                
                if (string.Compare(outlookTZ, windowsTimeZone.DisplayName, true) == 0 || string.Compare(outlookTZ, windowsTimeZone.Id, true) == 0)
                {
                    return (windowsTimeZone);
                }

                if (string.Compare(timezoneWithoutOffset, windowsTimeZone.DisplayName, true) == 0 || string.Compare(timezoneWithoutOffset, windowsTimeZone.Id, true) == 0)
                {
                    return (windowsTimeZone);
                }

                // Substring test: the input only has to contain the system zone's display text
                // without its offset.
                if (timezoneWithoutOffset.Contains(offsetLess))
                {
                    return (windowsTimeZone);
                }
            }

            // Falls back to the first system zone whose "(UTC±hh:mm)" prefix is the same, so any
            // zone with that offset can be returned.
            string offsetBit = timezone.Substring(0, timezone.IndexOf(")") + 1).Trim();

            foreach (var windowsTimeZone in TimeZoneInfo.GetSystemTimeZones())
            {
                string displayName = windowsTimeZone.DisplayName;
                string offset = displayName.Substring(0, displayName.IndexOf(")") + 1).Trim();

                if (string.Compare(offset, offsetBit, true) == 0)
                {
                    return (windowsTimeZone);
                }
            }

            // All out of options so return the Local Time Zone
            return ( TimeZoneInfo.Local);
        }

        /// <summary>
        /// Get the DST offset for a specific timezone and year
        /// </summary>
        /// <param name="timezone">Windows Timezone</param>
        /// <param name="year">Year</param>
        /// <returns></returns>
        public static TimeSpan GetTimeZoneDSTOffset(string timezone, int year)
        {
            foreach (var timeZoneInfo in TimeZoneInfo.GetSystemTimeZones())
            {
                if (timeZoneInfo.Id == timezone)
                {
                    foreach (var rule in timeZoneInfo.GetAdjustmentRules())
                    {
                        if (rule.DateEnd.Year >= year)
                        {
                            if (rule.DateStart.Year <= year)
                            {
                                return rule.DaylightDelta;
                            }
                        }
                    }
                }
            }

            return TimeSpan.FromHours(0);
        }

        /// <summary>
        /// Week counts from 1, and week 5 means the last such weekday. Example: Sunday, week 2, in
        /// a month that starts on a Wednesday: 8 + (0 - 3) = 5, then plus 7 = 12, the second
        /// Sunday.
        /// </summary>
        public static DateTime GetDateFromTransitionTime(TimeZoneInfo.TransitionTime transition, int year)
        {
            if (transition.IsFixedDateRule)
            {
                // Its Fixed Date so just return the date and time
                return new DateTime(year, transition.Month, transition.Day) + transition.TimeOfDay.TimeOfDay;
            }

            // its non logic Date due to occur N week & day -for example the last wednesday of the month
            int weekOffset = (transition.Week * 7) - 6;

            DayOfWeek monthsFirstDayOfWeek = new DateTime(year, transition.Month, 1).DayOfWeek;

            // get How many days (+) you will need to add to the beginning of the month to bump up the first instance of the given weekday
            int weekCalcOffset = weekOffset + ((int)transition.DayOfWeek - (int)monthsFirstDayOfWeek);

            // if the first instance of the nominated weekday is > nominated weekday, you add an additional week.
            if (monthsFirstDayOfWeek > transition.DayOfWeek)
            {
                weekCalcOffset = weekCalcOffset + 7;
            }

            // Week 5 can go past the month's end; stepping back one week gives the last such
            // weekday.
            if (weekCalcOffset > DateTime.DaysInMonth(year, transition.Month))
            {
                weekCalcOffset = weekCalcOffset - 7;
            }

            // Now you know which weekday is the nominated weekday for the nominated time
            return new DateTime(year, transition.Month, weekCalcOffset) + transition.TimeOfDay.TimeOfDay;
        }

        /// <summary>
        /// Get the time for the current machines timezone for the given date time
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime GetDaylightSavingsAdjustedTime(DateTime dateTime)
        {
            TimeZoneInfo timezone = TimeZoneInfo.Local;
            dateTime = dateTime.Add(timezone.IsDaylightSavingTime(dateTime) ? GetTimeZoneDSTOffset(timezone.Id, dateTime.Year) : TimeSpan.Zero);
            return dateTime;
        }

        public static bool DateInDst(DateTime dataTime)
        {
            return (GetTimeZoneInfo(TimeZoneInfo.Local.Id).IsDaylightSavingTime(dataTime));
        }
        /// <summary>
        /// Get the UTC Time for the given timezone
        /// </summary>
        /// <param name="timeZoneId">Windows Timezone</param>
        /// <param name="dateTime">time to match</param>
        /// <returns></returns>
        public static DateTime GetUniversalTime(string timeZoneId, DateTime dateTime)
        {
            // The daylight check runs on the given wall time and uses the rules of the given zone.
            TimeZoneInfo timeZone = TimeZoneUtil.GetTimeZoneInfo(timeZoneId);
            DateTime tmpDateTime = dateTime.Subtract(timeZone.BaseUtcOffset);
            if (timeZone.IsDaylightSavingTime(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified)))
            {
                tmpDateTime = tmpDateTime.Subtract(TimeZoneUtil.GetTimeZoneDSTOffset(timeZone.Id, dateTime.Year));
            }
            return tmpDateTime;
        }

        /// <summary>
        /// Removes the base offset, and the daylight delta when the time is in daylight time.
        /// </summary>
        public static DateTime GetLocalToUTC(DateTime dateTime)
        {
            TimeZoneInfo timeZone = TimeZoneInfo.Local;
            DateTime tmpDateTime = dateTime.Subtract(timeZone.GetUtcOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified)));
            return tmpDateTime;
        }

        /// <summary>
        /// Negative spans give "-" and then the absolute hhmm, for example -5h gives "-0500";
        /// positive ones get "+".
        /// </summary>
        private static string fmt(System.TimeSpan timeSpan)
        {
            if (timeSpan < TimeSpan.Zero)
            {
                return "-" + timeSpan.ToString(@"hhmm");
            }
            return "+" + timeSpan.ToString(@"hhmm");
        }
        /// <summary>
        /// Builds the zone block from the last adjustment rule only; a zone with no rules gets a
        /// standard component only.
        /// </summary>
        public static string ToTimeZone(TimeZoneInfo timezone)
        {
            var tzid = TimeZoneMap.ToICalTimeZone(timezone.Id);
            var dsts = timezone.GetAdjustmentRules();
            int index = dsts.Length - 1;
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("BEGIN:VTIMEZONE\r\n");
            sb.AppendFormat("TZID:{0}\r\n", tzid);
            if (index < 0)
            {
                sb.AppendFormat("BEGIN:STANDARD\r\n");
                sb.AppendFormat("DTSTART:{0}\r\n", DateTime.MinValue.ToString(@"yyyyMMdd\THHmmss"));
                sb.AppendFormat("TZOFFSETFROM:{0}\r\n", fmt(timezone.BaseUtcOffset));
                sb.AppendFormat("TZOFFSETTO:{0}\r\n", fmt(timezone.BaseUtcOffset));
                sb.AppendFormat("TZNAME:{0}\r\n", timezone.StandardName);
                sb.AppendFormat("END:STANDARD\r\n");
                sb.AppendFormat("END:VTIMEZONE\r\n");
                return sb.ToString();
            }
            sb.AppendFormat("BEGIN:DAYLIGHT\r\n");
            sb.AppendFormat("DTSTART:{0}\r\n", GetDateFromTransitionTime(dsts[index].DaylightTransitionStart, dsts[index].DateStart.Year).ToString(@"yyyyMMdd\THHmmss"));
            // Fixed-date rules use BYMONTHDAY; week 5 is written as -1, the last such weekday.
            sb.AppendFormat(dsts[index].DaylightTransitionStart.IsFixedDateRule ? "RRULE:FREQ=YEARLY;BYMONTHDAY={3};BYMONTH={2:00}\r\n" : "RRULE:FREQ=YEARLY;BYDAY={0}{1};BYMONTH={2:00}\r\n", dsts[index].DaylightTransitionStart.Week == 5 ? "-1" : dsts[index].DaylightTransitionStart.Week.ToString(), dsts[index].DaylightTransitionStart.DayOfWeek.ToString().Substring(0, 2).ToUpper(), dsts[index].DaylightTransitionStart.Month, dsts[index].DaylightTransitionStart.Day);
            sb.AppendFormat("TZOFFSETFROM:{0}\r\n", fmt(timezone.BaseUtcOffset));
            sb.AppendFormat("TZOFFSETTO:{0}\r\n", fmt(dsts[index].DaylightDelta.Add(timezone.BaseUtcOffset)));
            sb.AppendFormat("TZNAME:{0}\r\n", timezone.DaylightName);
            sb.AppendFormat("END:DAYLIGHT\r\n");
            sb.AppendFormat("BEGIN:STANDARD\r\n");
            sb.AppendFormat("DTSTART:{0}\r\n", GetDateFromTransitionTime(dsts[index].DaylightTransitionEnd, dsts[index].DateStart.Year).ToString(@"yyyyMMdd\THHmmss"));
            sb.AppendFormat(dsts[index].DaylightTransitionEnd.IsFixedDateRule ? "RRULE:FREQ=YEARLY;BYMONTHDAY={3};BYMONTH={2:00}\r\n" : "RRULE:FREQ=YEARLY;BYDAY={0}{1};BYMONTH={2:00}\r\n", dsts[index].DaylightTransitionEnd.Week == 5 ? "-1" : dsts[index].DaylightTransitionEnd.Week.ToString(), dsts[index].DaylightTransitionEnd.DayOfWeek.ToString().Substring(0, 2).ToUpper(), dsts[index].DaylightTransitionEnd.Month, dsts[index].DaylightTransitionEnd.Day);
            sb.AppendFormat("TZOFFSETFROM:{0}\r\n", fmt(dsts[index].DaylightDelta.Add(timezone.BaseUtcOffset)));
            sb.AppendFormat("TZOFFSETTO:{0}\r\n", fmt(timezone.BaseUtcOffset));
            sb.AppendFormat("TZNAME:{0}\r\n", timezone.StandardName);
            sb.AppendFormat("END:STANDARD\r\n");
            sb.AppendFormat("END:VTIMEZONE\r\n");

            return sb.ToString();
        }
        #endregion

        #region Private Members
        
        private static string _lastTimeZone;
        #endregion
    }
}
