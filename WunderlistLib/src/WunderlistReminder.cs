/*
 * Holds a reminder for a task, with both task and list ids and a nullable date that is null when
 * unset.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("reminder")]
    public class WunderlistReminder : WunderlistEntity
    {
        [XmlElement]
        public long task_id = -1;
        [XmlElement]
        public long list_id = -1;
        [XmlElement]
        public DateTime? date;
    }
}
