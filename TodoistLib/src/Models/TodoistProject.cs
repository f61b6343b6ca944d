/*
 * Project model exchanged with sync. The constructor seeds defaults for a new project: indent 1,
 * order 1, not deleted, archived or collapsed, no colour and no parent. Newtonsoft.Json calls that
 * constructor before applying reply values, so any key missing from a reply keeps these defaults
 * rather than null.
 */
using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("project")]
    public class TodoistProject
        : TodoistObject
    {
        public Nullable<Int64> user_id { get; set; }
        public Nullable<Int64> legacy_id { get; set; }
        public string name { get; set; }
        public string color { get; set; }
        public Nullable<Int64> indent { get; set; }
        public Nullable<Int64> item_order { get; set; }
        public Nullable<bool> collapsed { get; set; }
        public Nullable<bool> shared { get; set; }
        public Nullable<bool> is_deleted { get; set; }
        public Nullable<bool> is_archived { get; set; }
        public Nullable<bool> is_favorite { get; set; }
        public string archived_date { get; set; }
        public Nullable<Int64> archived_timestamp { get; set; }
        /// <summary>
        /// parent_id is numeric here, while the inherited id is a string.
        /// </summary>
        public Nullable<Int64> parent_id { get; set; }
        public Nullable<Int64> legacy_parent_id { get; set; }
        public Nullable<Int64> child_order { get; set; }
        public Nullable<bool> inbox_project { get; set; }
        public Nullable<bool> team_inbox { get; set; }

        public TodoistProject()
            : base()
        {
            indent = 1;
            color = null;
            item_order = 1;
            is_deleted = false;
            is_archived = false;
            collapsed = false;
            parent_id = null;
        }
    }
}
