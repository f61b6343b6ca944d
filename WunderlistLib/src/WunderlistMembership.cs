/*
 * Links a user to a list, with the membership state, an owner string and a muted flag.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("membership")]
    public class WunderlistMembership : WunderlistEntity
    {
        [XmlElement]
        public long user_id = -1;
        [XmlElement]
        public long list_id = -1;
        [XmlElement]
        public string state;
        [XmlElement]
        public string owner;
        [XmlElement]
        public bool muted;
    }
}
