/*
 * Maps a <context> element to its id and name strings.
 */
namespace torralia.core.services.Toodledo
{
    using System.Xml.Serialization;

    [XmlRoot("context")]
    public class ToodleDoTaskContext
    {
        [XmlElement]
        public string id = null;
        [XmlElement]
        public string name = null;
    }
}
