/*
 * Holds a comment's text and the id of the task it belongs to.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("task_comment")]
    public class WunderlistTaskComment : WunderlistEntity
    {
        [XmlElement]
        public long task_id = -1;
        [XmlElement]
        public string text;
    }
}
