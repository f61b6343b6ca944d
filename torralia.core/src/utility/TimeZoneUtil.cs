using System;
using System.Collections.Generic;
using System.Linq;

namespace torralia.core.utility
{
  public class TimeZoneUtil
  {
    /// <summary>
    /// Cache and last-name fields are static and unsynchronized, so they are meant for use from a
    /// single thread.
    /// </summary>
    private static Dictionary<string, TimeZoneInfo> _timeZoneCache = new Dictionary<string, TimeZoneInfo>();
    private static string _lastTimeZone = null;

    public static TimeZoneInfo GetTimeZoneInfo(string timezone)
    {
      // "%2A" is changed to "&" before the lookup, so cache keys use the replaced form.
      timezone = timezone.Replace("%2A", "&");
      if(_lastTimeZone != timezone)
      {
        EventLogger.Trace("_GetTimeZoneInfo [" + timezone + "]");
        _lastTimeZone = timezone;
      }

      if(!_timeZoneCache.ContainsKey(timezone))
      {
        var timeZoneInfo = _GetTimeZoneInfo(timezone);
        _timeZoneCache.Add(timezone, timeZoneInfo);
      }

      return _timeZoneCache[timezone];
    }

    public static TimeZoneInfo _GetTimeZoneInfo(string timezone)
    {
      EventLogger.Trace("_GetTimeZoneInfo [" + timezone + "]");
      if (Controller.IsNullOrEmpty(timezone))
      {
        timezone = TimeZone.CurrentTimeZone.StandardName;
      }

      // first test: does ICS-timezone match a Windows Timezone display name
      var res1 = TimeZoneInfo.GetSystemTimeZones().FirstOrDefault(x => x.DisplayName == timezone);
      if (res1 != null)
      {
        return res1;
      }

      var timezone2 = timezone.Replace("(UTC", "(GMT");

      // Text after the first ")" is the place part, so "(UTC-08:00) Pacific Time" yields "Pacific
      // Time"; with no ")" the whole string is used.
      var location = timezone.Substring(timezone.IndexOf(")") + 1).Trim();
      var outlook_location = TimeZoneMap.ToOutlookTimeZone(location);
      var tokens = location.Split(',').Select(x => x.Trim()).ToList();

      // sort all Timezones by Id (desc)
      foreach (var info in TimeZoneInfo.GetSystemTimeZones().OrderByDescending(x => x.Id))
      {
        var tzlocation = info.DisplayName.Substring(info.DisplayName.IndexOf(")") + 1).Trim();

        /* ics-timezone has different ways of providing a timezone like Pacific Time (US and Canada), Tijuana
            * some of them contains two locations seperate with a comma.
            * but the dictionary doesnt provide these special names
            * it simply has the first location of that pair.
            */

        //if the location completly matches return the samle
        if (string.Compare(timezone, info.DisplayName, true) == 0 || string.Compare(timezone, info.Id, true) == 0)
        {
          return info;
        }

        // try again with (UTC => (GMT
        if (string.Compare(timezone2, info.DisplayName, true) == 0 || string.Compare(timezone2, info.Id, true) == 0)
        {
          return info;
        }

        // an instead of and is used
        if (string.Compare(outlook_location, info.DisplayName, true) == 0 || string.Compare(outlook_location, info.Id, true) == 0)
        {
          return info;
        }

        // test if the entire Location matches
        if (string.Compare(location, info.DisplayName, true) == 0 || string.Compare(location, info.Id, true) == 0)
        {
          return info;
        }

        // or if only a part of the Locations in pair matches
        if (location.Contains(tzlocation))
        {
          return info;
        }

        // or if a part matches
        if (tokens.Count > 1 && info.DisplayName.Contains(","))
        {
          var parts = info.DisplayName
            .Substring(info.DisplayName.IndexOf(")") + 1).Trim()
            .Split(',').Select(x => x.Trim()).ToList();

          foreach (var token in tokens)
          {
            foreach (var part in parts)
            {
              if (part == token)
              {
                return info;
              }
            }
          }
        }
      }

      // return the first one with a matching offset
      var offset2 = timezone.Substring(0, timezone.IndexOf(")") + 1).Trim();
      foreach (var info in TimeZoneInfo.GetSystemTimeZones().OrderBy(x => x.DisplayName))
      {
        var offset = info.DisplayName.Substring(0, info.DisplayName.IndexOf(")") + 1).Trim();
        if (string.Compare(offset, offset2, true) == 0)
        {
          return info;
        }
      }

      // nothing found. Take Local.
      return TimeZoneInfo.Local;
    }

    public static TimeSpan GetTimeZoneDSTOffset(string timezone, int year)
    {
      var timezones = TimeZoneInfo.GetSystemTimeZones();

      foreach (var zoneInfo in timezones)
      {
        if (zoneInfo.Id == timezone)
        {
          var adjustmentRules = zoneInfo.GetAdjustmentRules();

          // Returns the daylight delta of the first rule whose years include year, or zero when
          // the Id is unknown or no rule applies.
          foreach (var adjustmentRule in adjustmentRules)
          {
            if (adjustmentRule.DateEnd.Year >= year)
            {
              if (adjustmentRule.DateStart.Year <= year)
              {
                return adjustmentRule.DaylightDelta;
              }
            }
          }
        }
      }

      return TimeSpan.FromHours(0.0);
    }

    public static DateTime GetUniversalTime(string timeZoneId, DateTime dateTime)
    {
      var timeZoneInfo = GetTimeZoneInfo(timeZoneId);
      // Takes off the base offset first, then the DST delta when the given time counts as daylight
      // time in the target zone.
      var universalTime = dateTime.Subtract(timeZoneInfo.BaseUtcOffset);

      if (timeZoneInfo.IsDaylightSavingTime(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified)))
      {
        universalTime = universalTime.Subtract(GetTimeZoneDSTOffset(timeZoneInfo.Id, dateTime.Year));
      }

      return universalTime;
    }
  }
}
