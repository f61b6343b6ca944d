using CalDav;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WebDavLib.Utils
{
    public class TimeZoneUtil
    {
        static string _lastTimeZone;
        /// <summary>
        /// Keyed by the requested name. Null is stored under the empty string because Dictionary
        /// rejects null keys; both resolve to the local standard name anyway.
        /// </summary>
        static readonly Dictionary<string, TimeZoneInfo> _timeZoneCache = new Dictionary<string, TimeZoneInfo>();

        public static TimeZoneInfo GetTimeZoneInfo(string timezone)
        {
            if (_lastTimeZone != timezone)
            {
                _lastTimeZone = timezone;
            }

            var key = timezone ?? string.Empty;
            if (!_timeZoneCache.ContainsKey(key))
            {
                var tz = _GetTimeZoneInfo(timezone);
                _timeZoneCache.Add(key, tz);
            }

            return _timeZoneCache[key];
        }

        /// <summary>
        /// Takes a display name, id or calendar name; null or empty means the local standard name.
        /// Never returns null: TimeZoneInfo.Local is the last resort.
        /// </summary>
        static TimeZoneInfo _GetTimeZoneInfo(string timezone)
        {
            if (string.IsNullOrEmpty(timezone))
            {
                timezone = System.TimeZone.CurrentTimeZone.StandardName;
            }
            // A zone id (IANA or Windows) is taken as it is, on any platform.
            TimeZoneInfo known;
            if (TimeZoneConverter.TZConvert.TryGetTimeZoneInfo(timezone, out known))
            {
                return known;
            }
            // Lets names written with a "(GMT" prefix match.
            string gmttz = timezone.Replace("(UTC", "(GMT");
            // Text after the first ')'. For example, "(UTC+01:00) Amsterdam, Berlin" gives
            // "Amsterdam, Berlin". With no ')' the whole trimmed name is kept.
            var displayName = timezone.Substring(timezone.IndexOf(")") + 1).Trim();
            string outlookTimeZone = TimeZoneMap.ToOutlookTimeZone(displayName);
            // Zones are scanned by descending Id, and the first zone passing any of the five tests
            // wins. So a loose hit on one zone beats an exact match on a later zone.
            foreach (TimeZoneInfo tz in TimeZoneInfo.GetSystemTimeZones().OrderByDescending(x => x.Id))
            {
                var longName = tz.DisplayName.Substring(tz.DisplayName.IndexOf(")") + 1).Trim();
                if (string.Compare(timezone, tz.DisplayName, true) == 0 || string.Compare(timezone, tz.Id, true) == 0)
                {
                    return tz;
                }
                if (string.Compare(gmttz, tz.DisplayName, true) == 0 || string.Compare(gmttz, tz.Id, true) == 0)
                {
                    return tz;
                }
                if (string.Compare(outlookTimeZone, tz.DisplayName, true) == 0 || string.Compare(outlookTimeZone, tz.Id, true) == 0)
                {
                    return tz;
                }
                if (string.Compare(displayName, tz.DisplayName, true) == 0 || string.Compare(displayName, tz.Id, true) == 0)
                {
                    return tz;
                }
                // Substring test: the request's place list only has to contain this zone's.
                if (displayName.Contains(longName))
                {
                    return tz;
                }

            }

            // See if an exact match
            string name = timezone.Substring(0, timezone.IndexOf(")") + 1).Trim();
            // Fallback on the offset prefix alone, e.g. "(UTC+01:00)". The first system zone with
            // that prefix is taken, in GetSystemTimeZones order.
            foreach (TimeZoneInfo tz in TimeZoneInfo.GetSystemTimeZones())
            {
                if (string.Compare(tz.DisplayName.Substring(0, tz.DisplayName.IndexOf(")") + 1).Trim(), name, true) == 0)
                {
                    return tz;
                }
            }

            // Not found, use local timezone...
            return TimeZoneInfo.Local;
        }

        /// <summary>
        /// Returns the total daylight savings that apply to the timezone for a given year
        /// </summary>
        public static TimeSpan GetTimeZoneDSTOffset(string timezone, int year)
        {
            // The Id match is exact and case-sensitive. Unknown ids, or years with no covering
            // rule, give zero. Rules are compared by calendar year only.
            foreach (TimeZoneInfo tz in TimeZoneInfo.GetSystemTimeZones())
            {
                if (tz.Id == timezone)
                {
                    var rules = tz.GetAdjustmentRules();
                    foreach (var rule in rules)
                    {
                        if (rule.DateEnd.Year >= year && rule.DateStart.Year <= year)
                        {
                            return rule.DaylightDelta;
                        }
                    }
                }
            }
            return TimeSpan.FromHours(0);
        }
        /// <summary>
        /// Converts a transition time in a specified year to a DateTime
        /// </summary>
        public static DateTime GetDateFromTransitionTime(TimeZoneInfo.TransitionTime transition, int year)
        {
            if (transition.IsFixedDateRule)
                return new DateTime(year, transition.Month, transition.Day);
            // Week n starts on day 7n-6 (week 2 gives day 8). Second Sunday of March 2024: March 1
            // is a Friday, so 8 + 0 - 5 = 3, plus 7 because Friday comes after Sunday, giving 10.
            int ordinalWeek = (transition.Week * 7) - 6;
            DayOfWeek firstday = new DateTime(year, transition.Month, 1).DayOfWeek;
            int ordinaldate = ordinalWeek + transition.DayOfWeek - firstday;
            if ((int)firstday > (int)transition.DayOfWeek)
                ordinaldate += 7;
            // Week 5 means the last such day. Last Sunday of October 2024: 29 + 0 - 2 + 7 = 34,
            // which is over 31, so 27.
            if (ordinaldate > DateTime.DaysInMonth(year, transition.Month))
                ordinaldate -= 7;
            return new DateTime(year, transition.Month, ordinaldate) + transition.TimeOfDay.TimeOfDay;
        }

        public static DateTime GetDaylightSavingsAdjustedTime(DateTime dateTime)
        {
            var timeZone = TimeZoneInfo.Local;
            // Adds the local zone's delta for the year only when the date is in daylight time.
            dateTime = dateTime.Add(timeZone.IsDaylightSavingTime(dateTime) ? GetTimeZoneDSTOffset(timeZone.Id, dateTime.Year) : TimeSpan.Zero);
            return dateTime;
        }

        public static bool DateInDst(DateTime dataTime)
        {
            // Routed through the cache; the local Id matches its own system zone directly.
            return GetTimeZoneInfo(TimeZoneInfo.Local.Id).IsDaylightSavingTime(dataTime);
        }

        /// <summary>
        /// Base offset +01:00 turns 12:00 into 11:00. If the given time is in daylight time by
        /// the zone's own rules, the year's delta also comes off, giving 10:00.
        /// </summary>
        public static DateTime GetUniversalTime(string timeZoneId, DateTime dateTime)
        {
            var timezoneinfo = GetTimeZoneInfo(timeZoneId);
            var tempTime = dateTime.Subtract(timezoneinfo.BaseUtcOffset);
            if (timezoneinfo.IsDaylightSavingTime(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified)))
            {
                tempTime = tempTime.Subtract(GetTimeZoneDSTOffset(timezoneinfo.Id, dateTime.Year));
            }
            return tempTime;
        }

        /// <summary>
        /// The local offset at that wall time, daylight included: at -05:00 (-04:00 in daylight time)
        /// 09:00 turns into 14:00 in January and 13:00 in July.
        /// </summary>
        public static DateTime GetLocalToUTC(DateTime dateTime)
        {
            var timezoneinfo = TimeZoneInfo.Local;
            return dateTime.Subtract(timezoneinfo.GetUtcOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified)));
        }

        /// <summary>
        /// TimeSpan custom formats never emit a sign, so it is prefixed by hand: -5:30 gives
        /// "-0530". Whole days are dropped.
        /// </summary>
        static string fmt(TimeSpan timeSpan)
        {
            if (timeSpan < TimeSpan.Zero)
            {
                return "-" + timeSpan.ToString("hhmm");
            }
            return timeSpan.ToString("hhmm");
        }

        /// <summary>
        /// The week of a rule: its own, or for a fixed date the week that date falls in (its last
        /// week as "5").
        /// </summary>
        static string WeekOf(TimeZoneInfo.TransitionTime transition, int year)
        {
            if (!transition.IsFixedDateRule)
            {
                return transition.Week.ToString();
            }
            return transition.Day + 7 > DateTime.DaysInMonth(year, transition.Month) ? "5" : ((transition.Day - 1) / 7 + 1).ToString();
        }

        /// <summary>
        /// Get an icalendar format timezone
        /// </summary>
        /// <param name="tzName">timezone name</param>
        /// <param name="year">Year to create the timezone information for</param>
        public static CalDav.TimeZone GetVTimeZone(string tzName, int? year = null)
        {
            // Zones without daylight time or without adjustment rules give a timezone with no
            // components. This looks the zone up directly, not through the cache.
            var vtimezone = new CalDav.TimeZone();

            var timezone = _GetTimeZoneInfo(tzName);
            if (timezone.SupportsDaylightSavingTime)
            {
                var rules = timezone.GetAdjustmentRules();
                if (rules.Any())
                {
                    // Transition dates come from the daylight rule covering the year (else the last
                    // rule), and both components start in that rule's start year. Mono gives one
                    // fixed-date rule per period; its dates are read as the weekday rule they follow.
                    var y = year ?? DateTime.Now.Year;
                    var rule = rules.LastOrDefault(x => x.DaylightDelta != TimeSpan.Zero && x.DateStart.Year <= y && x.DateEnd.Year >= y) ?? rules.Last();
                    // Create Daylight Savings component
                    var daylight = new CalDav.TimeZone.TimeZoneDetail
                    {
                        TZID = tzName,
                        X_LIC_LOCATION = tzName,
                        Type = "DAYLIGHT",
                        Name = timezone.DisplayName,
                        Start = rule.DaylightTransitionStart.GetDateForYear(rule.DateStart.Year),
                        OffsetFrom = timezone.BaseUtcOffset,
                        OffsetTo = rule.DaylightDelta.Add(timezone.BaseUtcOffset)
                    };
                    // First two letters of the day name, upper-cased below. Week 2 on a Sunday
                    // gives "2SU".
                    var offsetFrom = GetDateFromTransitionTime(rule.DaylightTransitionStart, rule.DateStart.Year).DayOfWeek.ToString().Substring(0, 2);
                    var week = WeekOf(rule.DaylightTransitionStart, rule.DateStart.Year);
                    // Week 5 means the last week, written as -1 in BYDAY, giving "-1SU".
                    week = week == "5" ? "-1" : week;
                    // Only the daylight recurrence carries an end, taken from the rule's DateEnd.
                    daylight.Recurrences.Add(new Recurrence
                    {
                        ByMonth = rule.DaylightTransitionStart.Month,
                        ByDay = new[] { week + offsetFrom.ToUpper() },
                        Frequency = Frequencies.Yearly,
                        Until = rule.DaylightTransitionStart.IsFixedDateRule ? (DateTime?)null : rule.DateEnd
                    });
                    vtimezone.Add(daylight);

                    // Create Standard time component
                    var standard = new CalDav.TimeZone.TimeZoneDetail
                    {
                        TZID = tzName,
                        Name = timezone.DisplayName,
                        X_LIC_LOCATION = tzName,
                        Type = "STANDARD",
                        Start = rule.DaylightTransitionEnd.GetDateForYear(rule.DateStart.Year),
                        OffsetFrom = rule.DaylightDelta.Add(timezone.BaseUtcOffset),
                        OffsetTo = timezone.BaseUtcOffset
                    };
                    // Same BYDAY encoding as the daylight component.
                    offsetFrom = GetDateFromTransitionTime(rule.DaylightTransitionEnd, rule.DateStart.Year).DayOfWeek.ToString().Substring(0, 2);
                    week = WeekOf(rule.DaylightTransitionEnd, rule.DateStart.Year);
                    week = week == "5" ? "-1" : week;
                    standard.Recurrences.Add(new Recurrence
                    {
                        ByMonth = rule.DaylightTransitionEnd.Month,
                        ByDay = new[] { week + offsetFrom.ToUpper() },
                        Frequency = Frequencies.Yearly
                    });
                    vtimezone.Add(standard);
                }
            }
            return vtimezone;
        }

    }
}
