/*
 * Reply shape holding a status string, a lastSeen timestamp and an array of ids; it is not a
 * PIEntity.
 */
using System;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("response")]
    public class PIResponse {
        [XmlElement]
        public String status { get; set; }
        [XmlElement]
        public DateTime lastSeen { get; set; }
        [XmlElement]
        public String[] ids { get; set; }
    }
}
