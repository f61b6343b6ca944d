/*
 * Contact record whose whole content is kept as one vCard string.
 */
using System.Xml;
using System.Xml.Serialization;

namespace PocketInformantLib
{
    [XmlRoot("contacts")]
    public class PIContact : PIEntity
    {
        [XmlElement]
        public string vCard { get; set; }
    }
}
