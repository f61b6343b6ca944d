/*
 * Tag record that adds a color and an icon string to PIEntity.
 */
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("tags")]
    public class PITag : PIEntity
    {
        [XmlElement]
        public string color { get; set; }
        [XmlElement]
        public string icon { get; set; }
    }
}
