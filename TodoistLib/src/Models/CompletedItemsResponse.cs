/*
 * Deserialization target for a completed-items reply: the completed items, plus their projects
 * keyed by numeric id.
 */
using System.Collections.Generic;

namespace TodoistLib.Models
{
    public class CompletedItemsResponse
    {
        [Newtonsoft.Json.JsonProperty("items")]
        public List<TodoistItem> Items { get; set; }
        [Newtonsoft.Json.JsonProperty("projects")]
        public Dictionary<long, TodoistProject> Projects { get; set; }
    }
}
