/*
 * Compares a Google Calendar event with an Outlook appointment to decide which side changed, and
 * turns an Outlook recurrence pattern into an RRULE string. The two Newer checks compare the raw
 * modification times of the two items directly. IsCollision instead measures each side against the
 * timestamps, and for Google the ETag, that a SyncEntry stored at the last sync. It calls the two
 * IsModified overloads and reports a collision only when both sides changed. CreateRRule reads the
 * appointment's RecurrencePattern and builds the rule parts per recurrence type, with UNTIL
 * computed once up front.
 */
using System;

using Google.Apis.Calendar.v3.Data;

using Microsoft.Office.Interop.Outlook;

using torralia.core.configuration;
using torralia.core.utility;

using GoogleLib.Service;

namespace torralia.core
{
  public partial class CalendarController : IController
  {
    /// <summary>
    /// Asked by IsCollision and the Google IsModified whether an event is an exception inside a
    /// recurring series; those events get their own handling there.
    /// </summary>
    private CalendarService _calendarService;


    /// <summary>
    /// Converts both times to UTC and compares at full precision, unlike IsModified, which compares
    /// only to the second. Equal times make this and IsGoogleEntryNewer both false. A null Google
    /// update time makes the lifted comparison false as well.
    /// </summary>
    public bool IsOutlookEntryNewer(Event evnt, Microsoft.Office.Interop.Outlook._AppointmentItem apptItem)
    {
      EventLogger.Trace("IsOutlookEntryNewer() Google [{0}] Outlook [{1}]", evnt.UpdatedDateTimeOffset?.LocalDateTime.ToString("s"), apptItem.LastModificationTime.ToString("s"));

      return apptItem.LastModificationTime.ToUniversalTime() > evnt.UpdatedDateTimeOffset?.UtcDateTime;
    }

    /// <summary>
    /// Mirror of IsOutlookEntryNewer, with the comparison reversed, so at most one of the two can
    /// be true for the same pair.
    /// </summary>
    public bool IsGoogleEntryNewer(Event evnt, Microsoft.Office.Interop.Outlook._AppointmentItem apptItem)
    {
      EventLogger.Trace("IsGoogleEntryNewer() Google [{0}] Outlook [{1}]", evnt.UpdatedDateTimeOffset?.LocalDateTime.ToString("s"), apptItem.LastModificationTime.ToString("s"));

      return apptItem.LastModificationTime.ToUniversalTime() < evnt.UpdatedDateTimeOffset?.UtcDateTime;
    }


    /// <summary>
    /// Returns true only when both items have changed since the sync recorded in syncEntry, meaning
    /// neither side can simply overwrite the other.
    /// </summary>
    public bool IsCollision(Event evnt, Microsoft.Office.Interop.Outlook._AppointmentItem apptItem, SyncEntry syncEntry)
    {
      EventLogger.Trace("IsCollision()");

      if (evnt == null || apptItem == null)
      {
        return false;
      }

      bool result = false;

      // An entry with an empty Outlook or Google id has not been linked on both sides yet, so
      // there is nothing to collide with.
      if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
      {
        return false;
      }

      // Recurring-series exceptions never count as collisions, even if both sides changed.
      if (_calendarService.IsRecurringException(evnt))
      {
        return false;
      }

      // Both checks run before the decision so that each overload's trace line is logged even when
      // the first result is false.
      var apptModified = IsModified(syncEntry, apptItem);
      var evntModified = IsModified(syncEntry, evnt);

      // Both items must have been modified to be considered a collision
      if (apptModified && evntModified)
      {
        result = true;
      }

      if (result)
      {
        // Logs the stored and current timestamps side by side so a reported collision can be
        // checked by hand.
        EventLogger.Trace("Outlook => Sync [{0}] Item [{1}]", syncEntry.OUTLOOK_LASTUPDATE.ToString("s"), apptItem.LastModificationTime.ToUniversalTime().ToString("s"));
        EventLogger.Trace("Google  => Sync [{0}] Item [{1}]", syncEntry.GOOGLE_LASTUPDATE.ToString("s"), evnt.UpdatedDateTimeOffset?.UtcDateTime.ToString("s"));
      }

      EventLogger.Trace("IsCollision() => [{0}]", result ? "Yes" : "No");
      return result;
    }

    // Google Version 3
    private bool IsModified(SyncEntry syncEntry, Event calItem)
    {
      // A missing entry or event reads as unmodified, which also keeps IsCollision from flagging
      // it.
      if (syncEntry == null || calItem == null)
      {
        return false;
      }

      DateTime syncItemUpdate = syncEntry.GOOGLE_LASTUPDATE;
      // Event time is taken in UTC to match GOOGLE_LASTUPDATE. The timestamps are compared as "s"
      // strings, so sub-second differences are ignored.
      DateTime evntUpdate = (DateTime)calItem.UpdatedDateTimeOffset?.UtcDateTime;

      // First-time sync, there's no current sync tag, probably modified
      bool isNewEvent = syncEntry.EXTERNAL_SYNC_TAG == null && evntUpdate.ToString("s") != syncItemUpdate.ToString("s");

      // If the sync tag is different now, then the item has been modified
      bool isModifiedEvent = syncEntry.EXTERNAL_SYNC_TAG != null && syncEntry.EXTERNAL_SYNC_TAG != calItem.ETag;

      EventLogger.Trace("IsModified(Google) => LastSync [{0} / {2}] CurrentSync [{1} / {3}]", syncItemUpdate.ToString("s"), evntUpdate.ToString("s"), syncEntry.EXTERNAL_SYNC_TAG, calItem.ETag);

      // This is an edge case
      //
      // The update event test dates fail to throw a modified event back, but we know that it's modified because of the tag
      // We assume that this only happens when updating a recurring series exception event, where we slip through the cracks
      if (_calendarService.IsRecurringException(calItem))
      {
        // We only need to test if the event has been modified here since a deleted event
        //  is treated differently in Utility.CleanDeleteQueue()
        if (isModifiedEvent)
        {
          return true;
        }
      }
      
      // Gather data for when there's no sync tag
      // This can happen when we update an item ourselves and do not know the new sync tag
      if (evntUpdate.ToString("s") == syncItemUpdate.ToString("s"))
      {
        return false;
      }
      else if (isNewEvent || isModifiedEvent)
      {
        return true;
      }

      return false;
    }
  
    // Outlook
    private bool IsModified(SyncEntry syncEntry, Microsoft.Office.Interop.Outlook._AppointmentItem apptItem)
    {
      if (syncEntry == null || apptItem == null)
      {
        return false;
      }

      DateTime syncItemUpdate = syncEntry.OUTLOOK_LASTUPDATE;
      // The Outlook time is converted to UTC here, so OUTLOOK_LASTUPDATE must hold a UTC value for
      // the equality below to hold.
      DateTime apptItemUpdate = apptItem.LastModificationTime.ToUniversalTime();

      EventLogger.Trace("IsModified(Outlook) => LastSync [{0}] CurrentSync [{1}]", syncItemUpdate.ToString("s"), apptItemUpdate.ToString("s"));

      // Second-resolution string comparison: any change of one second or more counts as modified,
      // smaller drift does not.
      if (apptItemUpdate.ToString("s") == syncItemUpdate.ToString("s"))
      {
        return false;
      }

      return true;
    }

    /// <summary>
    /// Builds the rule from the appointment's pattern, one switch case per Outlook recurrence type.
    /// A type with no case leaves result empty, so only the "RRULE:" prefix comes back.
    /// </summary>
    private string CreateRRule(_AppointmentItem apptItem)
    {
      string result = "";

      // Full Monday–Friday set. In the Nth branches this mask is listed as plain days with
      // BYSETPOS instead of prefixing each day with the instance number.
      Microsoft.Office.Interop.Outlook.OlDaysOfWeek weekdayMask =
        Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday |
        Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday |
        Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday |
        Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday |
        Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday;

      // Saturday–Sunday set, treated the same way as weekdayMask in the Nth branches.
      Microsoft.Office.Interop.Outlook.OlDaysOfWeek weekendMask =
        Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday |
        Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday;

      // RRULE representation
      // https://tools.ietf.org/html/rfc2445#section-4.8.5.4
      /*
        UNTIL
        USE: rule part MUST NOT be specified with the "COUNT" rule part.

        If specified as a date-time value, then it MUST be specified in an 
        UTC time format. 

        If specified as a date value, then it MUST be specified in a date 
        value format.
      */

      Microsoft.Office.Interop.Outlook.RecurrencePattern apptRecur = apptItem.GetRecurrencePattern();

      // Pushes the end date to 23:30 on the final day so the last occurrence falls before UNTIL.
      // Example: end 2015-10-26 gives 2015-10-26 23:30 local.
      DateTime utilDate = apptRecur.PatternEndDate.AddHours(23).AddMinutes(30).AddSeconds(0);

      // All-day events use a date-only UNTIL, e.g. "20151026".
      string recurUntil = utilDate.ToString("yyyyMMdd");

      if (!apptItem.AllDayEvent)
      {
        // Timed events need a UTC date-time. Example: 2015-10-26 23:30 at UTC-7 becomes
        // "20151027T063000Z", so the date can move to the next day.
        recurUntil = utilDate.ToUniversalTime().ToString("yyyyMMdd\"T\"HHmmss\"Z\"");
      }

      switch (apptRecur.RecurrenceType)
      {
        //  Daily
        //	DAILY -> FREQ=DAILY;UNTIL=20151026;INTERVAL=1
        case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursDaily:
          result += "FREQ=DAILY";

          // UNTIL is added only when the series has an end, so endless series get no UNTIL part.
          if (!apptRecur.NoEndDate)
          {
            result += ";UNTIL=" + recurUntil;
          }

          // A zero interval is left out.
          if (apptRecur.Interval > 0)
          {
            result += ";INTERVAL=" + apptRecur.Interval.ToString();
          }

          // Days are appended Sunday through Saturday, each followed by a comma. The trailing
          // comma is trimmed afterwards, e.g. Monday and Wednesday give "BYDAY=MO,WE".
          if (apptRecur.DayOfWeekMask != 0)
          {
            result += ";BYDAY=";

            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday) > 0)
            {
              result += "SU,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday) > 0)
            {
              result += "MO,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday) > 0)
            {
              result += "TU,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday) > 0)
            {
              result += "WE,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday) > 0)
            {
              result += "TH,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday) > 0)
            {
              result += "FR,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday) > 0)
            {
              result += "SA,";
            }

            result = result.TrimEnd(new char[] { ',' });
          }

          break;

        // Monthly by Day
        //	MONTHLY BY DAY -> FREQ=MONTHLY;UNTIL=20151226;INTERVAL=1;BYMONTHDAY=26
        case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthly:
          result += "FREQ=MONTHLY";

          if (!apptRecur.NoEndDate)
          {
            result += ";UNTIL=" + recurUntil;
          }

          if (apptRecur.Interval > 0)
          {
            result += ";INTERVAL=" + apptRecur.Interval.ToString();
          }

          // BYMONTHDAY is always written for this type, taken straight from DayOfMonth.
          result += ";BYMONTHDAY=" + apptRecur.DayOfMonth.ToString();

          break;

        // Monthly by Nth Day
        // MONTHLY BY NTH DAY  = 2015 FREQ=MONTHLY;UNTIL=20151110;INTERVAL=1;BYDAY=3SU,3TH < < Not sure why SATURDAY did not show for RRULE
        // MONTHLY BY NTH DAY  = 2015 FREQ=MONTHLY;UNTIL=20151031;INTERVAL=1;BYDAY=SA,-1SU < < Pattern = Last Sunday of the Month

        case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursMonthNth:
          result += "FREQ=MONTHLY";

          if (!apptRecur.NoEndDate)
          {
            result += ";UNTIL=" + recurUntil;
          }

          if (apptRecur.Interval > 0)
          {
            result += ";INTERVAL=" + apptRecur.Interval.ToString();
          }

          if (apptRecur.DayOfWeekMask != 0)
          {
            result += ";BYDAY=";

            // Copied into a local so it can be rewritten to -1 without touching the Outlook
            // pattern.
            int instance = apptRecur.Instance;

            // Last Weekday of the Month = Instance 5, MonthDay Set
            if (apptRecur.DayOfMonth == 0 && instance == 5)
            {
              instance = -1;
            }

            // A positive instance on a mask other than the full weekday or weekend set is prefixed
            // to each day. Example: instance 3, Sunday and Thursday give "BYDAY=3SU,3TH".
            if (instance > 0 && apptRecur.DayOfWeekMask != weekdayMask && apptRecur.DayOfWeekMask != weekendMask)
            {
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday) > 0)
              {
                result += instance.ToString() + "SU,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday) > 0)
              {
                result += instance.ToString() + "MO,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday) > 0)
              {
                result += instance.ToString() + "TU,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday) > 0)
              {
                result += instance.ToString() + "WE,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday) > 0)
              {
                result += instance.ToString() + "TH,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday) > 0)
              {
                result += instance.ToString() + "FR,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday) > 0)
              {
                result += instance.ToString() + "SA,";
              }
              result = result.TrimEnd(new char[] { ',' });
            }
            else
            {
              // Whole weekday or weekend sets, and any -1 instance, list plain days and pick the
              // occurrence with BYSETPOS. Example: weekdays with instance 5 give
              // "BYDAY=MO,TU,WE,TH,FR;BYSETPOS=-1", the last weekday of the month.
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday) > 0)
              {
                result += "SU,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday) > 0)
              {
                result += "MO,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday) > 0)
              {
                result += "TU,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday) > 0)
              {
                result += "WE,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday) > 0)
              {
                result += "TH,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday) > 0)
              {
                result += "FR,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday) > 0)
              {
                result += "SA,";
              }
              result = result.TrimEnd(new char[] { ',' });

              result += ";BYSETPOS=" + instance.ToString();
            }
          }
          break;

        // Weekly ( AKA Yearly By Day of Week ) results
        // WEEKLY  = 2015 FREQ=WEEKLY;UNTIL=20151211;INTERVAL=1;BYDAY=FR

        case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursWeekly:
          result += "FREQ=WEEKLY";

          if (!apptRecur.NoEndDate)
          {
            result += ";UNTIL=" + recurUntil;
          }

          if (apptRecur.Interval > 0)
          {
            result += ";INTERVAL=" + apptRecur.Interval.ToString();
          }

          // Same day-list construction as the daily case, e.g. Friday alone gives "BYDAY=FR".
          if (apptRecur.DayOfWeekMask != 0)
          {
            result += ";BYDAY=";
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday) > 0)
            {
              result += "SU,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday) > 0)
            {
              result += "MO,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday) > 0)
            {
              result += "TU,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday) > 0)
            {
              result += "WE,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday) > 0)
            {
              result += "TH,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday) > 0)
            {
              result += "FR,";
            }
            if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday) > 0)
            {
              result += "SA,";
            }
            result = result.TrimEnd(new char[] { ',' });
          }

          break;

        // Yearly by Month and Day
        // YEARLY -> FREQ=YEARLY;UNTIL=20325;INTERVAL=1;BYMONTHDAY=7;BYMONTH=9 < < True all day event for Sep 8th begins on 9/7 @ 7pm GMT in PST.
        case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearly:
          result += "FREQ=YEARLY";

          if (!apptRecur.NoEndDate)
          {
            result += ";UNTIL=" + recurUntil;
          }

          if (apptRecur.Interval > 0)
          {
            // The yearly interval is divided by 12 to get years, so 12 becomes 1 and 24 becomes 2.
            // The division is integer, so a value under 12 gives 0.
            result += ";INTERVAL=" + (apptRecur.Interval / 12).ToString();
          }

          // The month day is written only when it differs from the appointment's start day.
          // Otherwise the start date already supplies it.
          if (apptRecur.DayOfMonth != apptItem.Start.Day)
          {
            result += ";BYMONTHDAY=" + apptRecur.DayOfMonth.ToString();
          }

          // Same rule for the month: BYMONTH is written only when it differs from the start month.
          if (apptRecur.MonthOfYear != apptItem.Start.Month)
          {
            result += ";BYMONTH=" + apptRecur.MonthOfYear.ToString();
          }
          break;

        // Yearly by Day ( NTH weekday of each year ) YEARLY MONTH NTH DAY
        // YEARLY  = 2015 FREQ=YEARLY;UNTIL=20325;BYDAY=TU,WE,TH,FR,-1MO;BYMONTH=9
        // YEARLY  = 2016 FREQ=MONTHLY;INTERVAL=12;UNTIL=20325;BYDAY=TU,WE,TH,FR,-1MO;BYMONTH=9

        case Microsoft.Office.Interop.Outlook.OlRecurrenceType.olRecursYearNth:

          // An interval of exactly 12 is written as a monthly rule with INTERVAL=12 and, because
          // of the check further down, no BYMONTH. Other intervals become yearly rules with the
          // interval divided by 12.
          if (apptRecur.Interval == 12)
          {
            result += "FREQ=MONTHLY";

            if (apptRecur.Interval > 0)
            {
              result += ";INTERVAL=12";
            }
          }
          else
          {
            result += "FREQ=YEARLY";

            if (apptRecur.Interval > 0)
            {
              result += ";INTERVAL=" + (apptRecur.Interval / 12).ToString();
            }
          }

          // In this case UNTIL follows INTERVAL instead of preceding it. The order of the parts
          // does not change their meaning.
          if (!apptRecur.NoEndDate)
          {
            result += ";UNTIL=" + recurUntil;
          }

          if (apptRecur.DayOfWeekMask != 0)
          {
            result += ";BYDAY=";

            // The same last-instance mapping and BYDAY/BYSETPOS choice as the monthly Nth case,
            // applied within the selected month.
            int instance = apptRecur.Instance;

            // Last Weekday of the Month = Instance 5, MonthDay Set
            if (apptRecur.DayOfMonth == 0 && instance == 5)
            {
              instance = -1;
            }

            // Only a positive instance on a mask other than the full weekday or weekend set is
            // placed in front of each day. Otherwise plain days are listed and BYSETPOS selects.
            if (instance > 0 && apptRecur.DayOfWeekMask != weekdayMask && apptRecur.DayOfWeekMask != weekendMask)
            {
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday) > 0)
              {
                result += instance.ToString() + "SU,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday) > 0)
              {
                result += instance.ToString() + "MO,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday) > 0)
              {
                result += instance.ToString() + "TU,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday) > 0)
              {
                result += instance.ToString() + "WE,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday) > 0)
              {
                result += instance.ToString() + "TH,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday) > 0)
              {
                result += instance.ToString() + "FR,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday) > 0)
              {
                result += instance.ToString() + "SA,";
              }
              result = result.TrimEnd(new char[] { ',' });
            }
            else
            {
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday) > 0)
              {
                result += "SU,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday) > 0)
              {
                result += "MO,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday) > 0)
              {
                result += "TU,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday) > 0)
              {
                result += "WE,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday) > 0)
              {
                result += "TH,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday) > 0)
              {
                result += "FR,";
              }
              if ((apptRecur.DayOfWeekMask & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday) > 0)
              {
                result += "SA,";
              }
              result = result.TrimEnd(new char[] { ',' });

              result += ";BYSETPOS=" + instance.ToString();
            }
          }

          // BYMONTH is added only for the yearly form. The monthly INTERVAL=12 form takes its
          // month from the start date.
          if (apptRecur.Interval != 12)
          {
            result += ";BYMONTH=" + apptRecur.MonthOfYear.ToString();
          }
          break;
      }

      // The "RRULE:" prefix is added in front of whatever parts were built, including none.
      return "RRULE:" + result;
    }
  }
}
