using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("reminder")]
    public class TodoistReminder
        : TodoistObject
    {
        public Nullable<long> notify_uid { get; set; }
        public string item_id { get; set; }
        public string service { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public string loc_lat { get; set; }
        public string loc_long { get; set; }
        public string loc_trigger { get; set; }
        public Nullable<Int64> radius { get; set; }
        public Nullable<Int64> mm_offset { get; set; }
        public Nullable<bool> is_deleted { get; set; }
        public TodoistDueDate due { get; set; }

        public TodoistReminder()
        {
            // Leaves due non-null on a new reminder; a reply containing due overwrites it.
            due = new TodoistDueDate();
        }

        [JsonIgnore]
        public DateTime? DueDate
        {
            get
            {
                if (due == null || due.date == null)
                    return null;

                DateTime datetime;
                // Unparsable text throws a plain Exception quoting the value.
                if (!DateTime.TryParse(due.date, out datetime))
                    throw (new Exception(string.Format("Unexpected due date value [{0}]", due.date)));

                return datetime;
            }
            set
            {
                if (value.HasValue)
                {
                    due = new TodoistDueDate();
                    due.date = value.Value.ToUniversalTime().ToString(@"yyyy-MM-dd\THH\:mm\:ss\Z");
                }
                else
                {
                    due = new TodoistDueDate();
                    due.date = null;
                }
            }
        }
    }
}
