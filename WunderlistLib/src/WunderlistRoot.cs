/*
 * Holds one user id, which is -1 until set, as a root XML element.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("root")]
    public class WunderlistRoot : WunderlistEntity
    {
        [XmlElement]
        public long user_id = -1;
    }
}
