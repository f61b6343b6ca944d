/*
 * Location record with coordinates, a radius kept as a string, and a bookmark flag.
 */
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("locations"), JsonObject]
    public class PILocation : PIEntity
    {
        /// <summary>
        /// New locations get radius -1 and are not bookmarks; deserialized values replace these
        /// defaults.
        /// </summary>
        public PILocation(): base()
        {
            this.radius = "-1";
            this.isBookmark = false;
        }

        [XmlElement]
        public string item { get; set; }
        [XmlElement]
        public string desc { get; set; }
        [XmlElement]
        public string context { get; set; }
        /// <summary>
        /// Coordinates are written under the short names lat and long in both XML and JSON.
        /// </summary>
        [XmlElement("lat"), JsonProperty("lat")]
        public double latitude { get; set; }
        [XmlElement("long"), JsonProperty("long")]
        public double longitude { get; set; }
        [XmlElement]
        public string radius { get; set; }
        [XmlElement]
        public bool isBookmark { get; set; }
    }
}
