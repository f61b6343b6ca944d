using System.Linq;
using System.Xml.Linq;
using TimeZoneConverter;

namespace torralia.core.Resources
{
	/// <summary>
	/// The timezone table TimeZoneMap reads: one TimeZoneEntry (id = Windows zone, ical = IANA
	/// zone) per Windows zone, made from the CLDR mapping TimeZoneConverter carries.
	/// </summary>
	internal static class Resource1
	{
		internal static string timezone
		{
			get
			{
				return new XElement("TimeZones", TZConvert.KnownWindowsTimeZoneIds.Select(id =>
					new XElement("TimeZoneEntry", new XAttribute("id", id), new XAttribute("ical", TZConvert.WindowsToIana(id))))).ToString();
			}
		}
	}
}
