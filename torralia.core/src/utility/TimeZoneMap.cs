/*
 * Maps Windows time zone ids to iCalendar time zone names and back, using two static lists filled
 * once from an embedded XML resource. TimeZoneEntry elements fill the main table, and
 * OutlookTimeZone elements fill an override table. ToICalTimeZone checks the overrides before the
 * main table, while ToOutlookTimeZone searches only the main table. All lookups ignore case, and
 * each public entry point calls EnumTable first so the tables load on first use.
 */
namespace torralia.core.utility
{
	using System.Collections.Generic;
	using System.Xml;

	public class TimeZoneMap
	{
	    public class TimeZoneEntry
        {
            public string _WindowsTimeZone;
            public string _ICalTimeZone;
        }

		/// <summary>
		/// Stays null until EnumTable runs. Its null state is the "not yet loaded" marker.
		/// </summary>
		private static List<TimeZoneEntry> _iCalTimeZoneTable;
		// Empty, not null, when the table has no override entries.
		private static List<TimeZoneEntry> _OutlookTimeZoneTable = new List<TimeZoneEntry>();
		
		public static string ToICalTimeZone(string windowsTimeZone)
		{
            EventLogger.Trace("Time Zone [" + windowsTimeZone + "]");

		    if (string.IsNullOrEmpty(windowsTimeZone))
		    {
		        return null;
		    }

			EnumTable();
			foreach(var entry in _OutlookTimeZoneTable)
			{
				if(string.Compare(entry._WindowsTimeZone, windowsTimeZone, true) == 0)
				{
					return entry._ICalTimeZone;
				}
			}

			foreach(var entry in _iCalTimeZoneTable)
			{
				if(string.Compare(entry._WindowsTimeZone, windowsTimeZone, true) == 0)
				{
					return entry._ICalTimeZone;
				}
			}

			return null;
		}
		
		public static string ToOutlookTimeZone(string icalTimeZone)
		{
			EnumTable();
			foreach(var entry in _iCalTimeZoneTable)
			{
				if(string.Compare(entry._ICalTimeZone, icalTimeZone, true) == 0)
				{
					return entry._WindowsTimeZone;
				}
			}

			return null;
		}

		private static void AddToTable(string value, string key)
		{
			// The list must be non-null before ToOutlookTimeZone runs below. That call re-enters
			// EnumTable, which then returns at once instead of loading again.
			if (_iCalTimeZoneTable == null)
			{
				_iCalTimeZoneTable = new List<TimeZoneEntry>();
			}

			// Skips duplicate iCalendar names, so the first Windows id listed for a name wins in
			// reverse lookups.
			if (ToOutlookTimeZone(key) == null)
			{
				_iCalTimeZoneTable.Add(new TimeZoneEntry() {_ICalTimeZone = key, _WindowsTimeZone = value});
			}
		}

		/// <summary>
		/// Adds without any duplicate check. Earlier entries win in ToICalTimeZone.
		/// </summary>
		private static void AddToTable2(string value, string key)
		{
			if (_OutlookTimeZoneTable == null)
			{
				_OutlookTimeZoneTable = new List<TimeZoneEntry>();
			}

			_OutlookTimeZoneTable.Add(new TimeZoneEntry() { _ICalTimeZone = key, _WindowsTimeZone = value });
		}

		private static void EnumTable()
		{
			if (_iCalTimeZoneTable != null)
			{
				return;
			}

		    var doc = new XmlDocument();
		    doc.LoadXml(torralia.core.Resources.Resource1.timezone);
		    var xmlElementList = doc.SelectNodes("//TimeZoneEntry");
		    if (xmlElementList == null)
		    {
		        return;
		    }

		    foreach (XmlElement node in xmlElementList)
		    {
		        // The id attribute is the Windows zone and ical is the iCalendar name.
		        AddToTable(node.GetAttribute("id"), node.GetAttribute("ical"));
		    }
		    var nodes = doc.SelectNodes("//OutlookTimeZone");
		    if (nodes != null)
		    {
		        foreach (XmlElement node in nodes)
		        {
		            AddToTable2(node.GetAttribute("id"), node.GetAttribute("ical"));
		        }
		    }
		}

		public TimeZoneMap()
		{
			EnumTable();
		}
	}
}
