/*
 * Data object for a saved filter's query, name, color, order and deletion flag, serialized by
 * Json.NET.
 */
using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("filter")]
    public class TodoistFilter
        : TodoistObject
    {
        /// <summary>
        /// Nullable types let a missing or null JSON value stay null rather than become zero or
        /// false.
        /// </summary>
        public Nullable<Int64> user_id { get; set; }
        public string name { get; set; }
        public string color { get; set; }
        public Nullable<bool> is_deleted { get; set; }
        public Nullable<Int64> item_order { get; set; }
        public string query { get; set; }
    }
}
