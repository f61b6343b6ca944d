/*
 * Base for the record types here. It gives each new instance a GUID uid and a UTC lastUpdated
 * stamp, which deserialization then overwrites with stored values. refid appears in XML only,
 * because JSON skips it.
 */
using System;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("user")]
    public class PIEntity
    {
        public PIEntity()
        {
            this.uid = System.Guid.NewGuid().ToString();
            this.lastUpdated = DateTime.UtcNow;
        }

        [XmlElement]
        public string uid { get; set; }
        [XmlElement]
        public DateTime lastUpdated { get; set; }
        [XmlElement]
        public string title { get; set; }
        [XmlElement, JsonIgnore]
        public string refid { get; set; }
    }
}
