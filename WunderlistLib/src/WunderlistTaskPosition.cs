/*
 * Holds an ordered array of task ids, written to XML as task_position.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("task_position")]
    public class WunderlistTaskPosition : WunderlistEntity
    {
        [XmlElement]
        public long[] values;
    }
}
