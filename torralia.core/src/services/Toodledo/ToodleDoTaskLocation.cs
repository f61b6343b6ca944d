/*
 * Maps a <location> element to its id, name and description as raw strings.
 */
namespace torralia.core.services.Toodledo
{
    using System.Xml.Serialization;

    [XmlRoot("location")]
    public class ToodleDoTaskLocation
    {
        [XmlElement]
        public string id = null;
        [XmlElement]
        public string name = null;
        [XmlElement]
        public string description = null;
    }
}
