using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("label")]
    public class TodoistLabel
        : TodoistObject
    {
        public string color { get; set; }
        public Nullable<Int64> count { get; set; }
        public Nullable<Int64> uid { get; set; }
        public string name { get; set; }
        public Nullable<Int64> item_order { get; set; }
        public Nullable<bool> is_deleted { get; set; }
        public Nullable<bool> is_favorite { get; set; }
    }
}
