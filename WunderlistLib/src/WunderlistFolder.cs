/*
 * Holds a folder's title and the ids of the lists it groups.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("folder")]
    public class WunderlistFolder : WunderlistEntity
    {
        [XmlElement]
        public string title;
        [XmlElement]
        public long[] list_ids;
    }
}
