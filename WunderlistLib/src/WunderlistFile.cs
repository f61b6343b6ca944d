/*
 * Describes a file attached to a task, written to XML as a "file" element with public fields.
 */
using System;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("file")]
    public class WunderlistFile : WunderlistEntity
    {
        /// <summary>
        /// -1 marks an id or size that has not been set.
        /// </summary>
        [XmlElement]
        public long task_id = -1;
        [XmlElement]
        public long list_id = -1;
        [XmlElement]
        public long user_id = -1;
        [XmlElement]
        public string url;
        [XmlElement]
        public string file_name;
        [XmlElement]
        public string content_type;
        [XmlElement]
        public long file_size = -1;
        [XmlElement]
        public DateTime? local_created_at;
	}
}
