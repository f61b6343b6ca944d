/*
 * Holds a task's list, assignee and assigner ids, title, flags, due date and recurrence fields;
 * Notes and Reminders are in-memory lists that JSON skips.
 */
using System;
using System.Xml.Serialization;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("task")]
    public class WunderlistTask : WunderlistEntity
    {
        [XmlElement]
        public long list_id = -1;
        [XmlElement]
        public long assignee_id = -1;
        [XmlElement]
        public long assigner_id = -1;
        [XmlElement]
        public string title;
        [XmlElement]
        public bool starred = false;
        [XmlElement]
        public bool completed = false;
        [XmlElement]
        public DateTime? due_date;
        
        [XmlElement]
        public string recurrence_type;
        [XmlElement]
        public int? recurrence_count;

        
        
        /// <summary>
        /// Computed, not stored: true when recurrence_type is non-empty, whatever recurrence_count
        /// holds; JsonIgnore keeps it out of JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsRecurring
        {
            get { return !String.IsNullOrEmpty(recurrence_type); }
        }
        
        
        
        /// <summary>
        /// These start empty rather than null, so callers can add notes and reminders without a
        /// null check.
        /// </summary>
        [JsonIgnore]
        public List<WunderlistNote> Notes = new List<WunderlistNote>();
        [JsonIgnore]
        public List<WunderlistReminder> Reminders = new List<WunderlistReminder>();
    }
}
