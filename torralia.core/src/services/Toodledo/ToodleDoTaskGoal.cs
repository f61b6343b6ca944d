/*
 * Maps a <goal> element to raw strings; contributes and level stay as unparsed text.
 */
namespace torralia.core.services.Toodledo
{
    using System.Xml.Serialization;

    [XmlRoot("goal")]
    public class ToodleDoTaskGoal
    {
        [XmlElement]
        public string id = null;
        [XmlElement]
        public string name = null;
        [XmlElement]
        public string note = null;
        [XmlElement]
        public string contributes = null;
        [XmlElement]
        public string level = null;
    }
}
