/*
 * Holds a titled subtask tied to its parent task by task_id, with its own completed flag.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("subtask")]
    public class WunderlistSubtask : WunderlistEntity
    {
        [XmlElement]
        public long task_id = -1;
        [XmlElement]
        public string title;
        [XmlElement]
        public bool completed;
    }
}
