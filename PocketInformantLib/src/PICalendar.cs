/*
 * Calendar record with a color, notes and a time zone string, plus the fields inherited from
 * PIEntity.
 */
using System.Xml.Serialization;

namespace PocketInformantLib
{
    [XmlRoot("calendars")]
    public class PICalendar : PIEntity
    {
        [XmlElement]
        public string color { get; set; }
        [XmlElement]
        public string notes { get; set; }
        [XmlElement]
        public string tz { get; set; }
    }
}
