/*
 * Holds an ordered array of list ids, written to XML as list_position.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("list_position")]
    public class WunderlistListPosition : WunderlistEntity
    {
        [XmlElement]
        public long[] values;
    }
}
