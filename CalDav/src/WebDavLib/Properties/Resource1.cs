using System;
using System.Linq;
using System.Security;
using System.Text;
using TimeZoneConverter;

namespace WebDavLib.Properties
{
    /// <summary>
    /// The time zone table read by TimeZoneMap: a TimeZoneEntry for each zone of the system, its id
    /// as the system (and Outlook on it) names it, its calendar (IANA) name from the
    /// TimeZoneConverter data (Windows ids are mapped; on Mono the ids are IANA names already), and
    /// an OutlookTimeZone for each zone's standard name.
    /// </summary>
    public static class Resource1
    {
        static string _timezone;

        public static string timezone
        {
            get
            {
                if (_timezone == null)
                {
                    // "UTC" is the name a UTC time without TZID is looked up under.
                    var sb = new StringBuilder("<TimeZones><TimeZoneEntry id=\"UTC\" ical=\"UTC\"/>");
                    var zones = TimeZoneInfo.GetSystemTimeZones();
                    foreach (var zone in zones)
                    {
                        string iana;
                        if (!TZConvert.TryWindowsToIana(zone.Id, out iana))
                        {
                            iana = zone.Id;
                        }
                        sb.AppendFormat("<TimeZoneEntry id=\"{0}\" ical=\"{1}\"/>", SecurityElement.Escape(zone.Id), SecurityElement.Escape(iana));
                        // A zone named by its standard name (as Outlook's time zone names are)
                        // maps too, unless that name is some zone's id.
                        if (!string.IsNullOrEmpty(zone.StandardName) && zone.StandardName != "UTC" && !zones.Any(x => x.Id == zone.StandardName))
                        {
                            sb.AppendFormat("<OutlookTimeZone id=\"{0}\" ical=\"{1}\"/>", SecurityElement.Escape(zone.StandardName), SecurityElement.Escape(iana));
                        }
                    }
                    _timezone = sb.Append("</TimeZones>").ToString();
                }
                return _timezone;
            }
        }
    }
}
