using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    /// <summary>
    /// See Todoist documentation for details.
    /// API documentation http://developer.Todoist.com/#sync .
    /// </summary>
    [JsonObject("collaborator_state")]
    public class TodoistCollaboratorState
    {
        public Nullable<bool> is_deleted { get; set; }
        public string state { get; set; }
        public string project_id { get; set; }
        public Nullable<Int64> user_id { get; set; }
    }
}
