/*
 * Context record that adds only a lastSeen string to PIEntity's fields.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("contexts")]
    public class PIContext : PIEntity
    {
        [XmlElement]
        public string lastSeen { get; set; }
    }
}
