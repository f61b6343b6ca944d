/*
 * Internal deserialization target for one activity-log event: the object it touched, event type
 * and date, parent ids, initiator, and event-specific details in extra_data. All scalar fields are
 * strings.
 */
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("activity")]
    internal class TodoistActivity
    {
        public string id { get; set; }
        public string object_type { get; set; }
        public string object_id { get; set; }
        public string event_type { get; set; }
        public string event_date { get; set; }
        public string parent_project_id { get; set; }
        public string parent_item_id { get; set; }
        public string initiator_id { get; set; }
        public TodoistActivityExtraData extra_data { get; set; }
    }

}
