/*
 * Base class that supplies the id string, serialized as an XML element.
 */
using System.Xml.Serialization;

namespace ToodledoLib
{
    public class ToodleDoEntity
    {
        [XmlElement]
        public string id;
    }
}
