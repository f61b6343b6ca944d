/*
 * Maps between Windows time zone ids and iCalendar zone names, using two lists loaded from an
 * embedded XML resource. The public members call EnumTable before reading the lists. EnumTable
 * fills them on first use and returns at once afterwards. The lists are static, so every instance
 * and caller shares them. TimeZoneEntry elements feed the iCal list and OutlookTimeZone elements
 * feed the Outlook list; lookups in both directions match case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using WebDavLib.Properties;

namespace WebDavLib.Utils
{
    public class TimeZoneMap
    {
        /// <summary>
        /// Holds at most one entry per iCal name, compared case-insensitively; EnumTable also
        /// treats its being non-null as the loaded marker.
        /// </summary>
        static List<TimeZoneEntry> _iCalTimeZoneTable;
        /// <summary>
        /// Keeps every OutlookTimeZone entry, duplicates included; ToICalTimeZone searches it
        /// before the iCal list.
        /// </summary>
        static List<TimeZoneEntry> _OutlookTimeZoneTable;

        public class TimeZoneEntry
        {
            public string _ICalTimeZone;
            public string _WindowsTimeZone;
        };

        public TimeZoneMap()
        {
            EnumTable();
        }

        public static List<TimeZoneEntry> TimeZoneTable
        {
            get
            {
                EnumTable();
                return _iCalTimeZoneTable;
            }
        }

        /// <summary>
        /// Returns null for null or empty input, or when neither list has a match.
        /// </summary>
        public static string ToICalTimeZone(string windowsTimeZone)
        {
            if (string.IsNullOrEmpty(windowsTimeZone))
                return null;

            EnumTable();

            foreach (var fwd in _OutlookTimeZoneTable)
            {
                if (string.Compare(fwd._WindowsTimeZone, windowsTimeZone, true) == 0)
                    return fwd._ICalTimeZone;
            }

            foreach (var flip in _iCalTimeZoneTable)
            {
                if (string.Compare(flip._WindowsTimeZone, windowsTimeZone, true) == 0)
                    return flip._ICalTimeZone;
            }

            return null;
        }


        public static string ToOutlookTimeZone(string icalTimeZone)
        {
            EnumTable();
            foreach (var flip in _iCalTimeZoneTable)
            {
                if (string.Compare(flip._ICalTimeZone, icalTimeZone, true) == 0)
                    return flip._WindowsTimeZone;
            }
            return null;
        }

        static void AddToTable(string value, string key)
        {
            if (_iCalTimeZoneTable == null)
                _iCalTimeZoneTable = new List<TimeZoneEntry>();

            // ToOutlookTimeZone re-enters EnumTable, which returns at once because the list was
            // created just above; this check keeps the first entry for each iCal name.
            if (ToOutlookTimeZone(key) == null)
                _iCalTimeZoneTable.Add(new TimeZoneEntry { _ICalTimeZone = key, _WindowsTimeZone = value });
        }

        static void AddToTable2(string value, string key)
        {
            if (_OutlookTimeZoneTable == null)
                _OutlookTimeZoneTable = new List<TimeZoneEntry>();

            _OutlookTimeZoneTable.Add(new TimeZoneEntry { _ICalTimeZone = key, _WindowsTimeZone = value });
        }

        static void EnumTable()
        {
            // Once the iCal list exists the resource is not parsed again.
            if (_iCalTimeZoneTable != null)
                return;

            // Initialize the Time Zone table to the values in Resource1.timezone
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(Resource1.timezone);

            // Enum the TimeZoneMap entries
            var nodeList = doc.SelectNodes("//TimeZoneEntry");
            foreach (XmlElement node in nodeList)
            {
                AddToTable(node.GetAttribute("id"), node.GetAttribute("ical"));
            }

            nodeList = doc.SelectNodes("//OutlookTimeZone");
            foreach (XmlElement node in nodeList)
            {
                AddToTable2(node.GetAttribute("id"), node.GetAttribute("ical"));
            }
        }
    }
}
