/*
 * Translates between Windows time zone ids and iCalendar zone names using two static lists that
 * are filled once from an embedded XML resource. Every public member calls EnumTable first.
 * TimeZoneEntry elements fill the iCal list, and OutlookTimeZone elements fill a second list.
 * ToICalTimeZone searches the Outlook list before the iCal list. ToOutlookTimeZone searches only
 * the iCal list. All comparisons ignore case.
 */
using System.Collections.Generic;
using System.Xml;

namespace CardDav.Utils
{
    public class TimeZoneMap
    {
        #region Public Methods
        /// <summary>
        /// Returns the loaded list itself, not a copy, so changes made through it affect later
        /// lookups.
        /// </summary>
        public static List<TimeZoneEntry> TimeZoneTable
        {
            get
            {
                EnumTable();
                return _iCalTimeZoneTable;
            }
        }
        static List<TimeZoneEntry> _iCalTimeZoneTable = null;
        static List<TimeZoneEntry> _OutlookTimeZoneTable = null;

        public TimeZoneMap()
        {
            EnumTable();
        }

        public static string ToICalTimeZone(string windowsTimeZone)
        {
            if (string.IsNullOrEmpty(windowsTimeZone))
            {
                return null;
            }

            EnumTable();

            // The Outlook list takes priority, and within it the first matching entry wins.
            foreach (var e in _OutlookTimeZoneTable)
            {
                if (string.Compare(e._WindowsTimeZone, windowsTimeZone, true) == 0)
                {
                    return e._ICalTimeZone;
                }
            }

            foreach (var e in _iCalTimeZoneTable)
            {
                if (string.Compare(e._WindowsTimeZone, windowsTimeZone, true) == 0)
                {
                    return e._ICalTimeZone;
                }
            }

            return null;
        }

        /// <summary>
        /// A null name matches no entry, because GetAttribute yields empty strings rather than null
        /// for missing attributes.
        /// </summary>
        public static string ToOutlookTimeZone(string icalTimeZone)
        {
            EnumTable();

            foreach (var e in _iCalTimeZoneTable)
            {
                if (string.Compare(e._ICalTimeZone, icalTimeZone, true) == 0)
                {
                    return e._WindowsTimeZone;
                }
            }

            return null;
        }
        #endregion

        #region Private Methods

        private static void AddToTable(string value, string key)
        {
            if (_iCalTimeZoneTable == null)
            {
                _iCalTimeZoneTable = new List<TimeZoneEntry>();
            }

            // Keeps only the first Windows id for each iCal name. The nested lookup re-enters
            // EnumTable, which returns at once because the list was created just above.
            if (ToOutlookTimeZone(key) == null)
            {
                TimeZoneEntry entry = new TimeZoneEntry()
                {
                    _ICalTimeZone = key,
                    _WindowsTimeZone = value
                };

                _iCalTimeZoneTable.Add(entry);
            }
        }

        private static void AddToTable2(string value, string key)
        {
            if (_OutlookTimeZoneTable == null)
            {
                _OutlookTimeZoneTable = new List<TimeZoneEntry>();
            }

            TimeZoneEntry entry = new TimeZoneEntry()
            {
                _ICalTimeZone = key,
                _WindowsTimeZone = value
            };
            _OutlookTimeZoneTable.Add(entry);
        }

        private static void EnumTable()
        {
            // A non-null iCal list marks loading as done. It is created when the first
            // TimeZoneEntry element is added.
            if (_iCalTimeZoneTable != null)
            {
                return;
            }

            var doc = new XmlDocument();
            doc.LoadXml(WebDavLib.Resource1.timezone);

            var nodes = doc.SelectNodes("//TimeZoneEntry");
            foreach (XmlElement element in nodes)
            {
                // Argument order matters: the id attribute is the Windows zone and ical is the
                // lookup key.
                AddToTable(element.GetAttribute("id"), element.GetAttribute("ical"));
            }

            nodes = doc.SelectNodes("//OutlookTimeZone");
            foreach (XmlElement element in nodes)
            {
                // Unlike AddToTable, this keeps duplicates.
                AddToTable2(element.GetAttribute("id"), element.GetAttribute("ical"));
            }
        }

        #endregion

        #region TimeZoneEntry Class

        public class TimeZoneEntry
        {
            #region Fields
            public string _ICalTimeZone;
            public string _WindowsTimeZone;
            #endregion
        }
        #endregion
    }
}
