/*
 * Holds a user's name and email, written to XML as a user element.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("user")]
    public class WunderlistUser : WunderlistEntity
    {
        [XmlElement]
        public string name;
        [XmlElement]
        public string email;
    }
}
