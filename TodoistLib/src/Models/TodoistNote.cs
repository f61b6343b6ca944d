using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("note")]
    public class TodoistNote
        : TodoistObject
    {
        public string posted_uid { get; set; }
        public string project_id { get; set; }
        public string item_id { get; set; }
        public string content { get; set; }
        public TodoistFileAttachment file_attachment { get; set; }
        public string[] uids_to_notify { get; set; }
        public Nullable<bool> is_deleted { get; set; }
        public Nullable<bool> is_archived { get; set; }
        public string posted { get; set; }
    }
}
