/*
 * Maps a <folder> element to raw string fields; element "private", a C# keyword, is read into the
 * field Private.
 */
namespace torralia.core.services.Toodledo
{
    using System.Xml.Serialization;

    [XmlRoot("folder")]
    public class ToodleDoFolder
    {
        [XmlElement]
        public string id = null;
        [XmlElement("private")]
        public string Private = null;
        [XmlElement]
        public string archived = null;
        [XmlElement]
        public string order = null;
        [XmlElement]
        public string name = null;
    }
}
