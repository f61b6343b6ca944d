using Newtonsoft.Json;

namespace TodoistLib.Models
{
    /// <summary>
    /// See Todoist documentation for details.
    /// API documentation http://developer.Todoist.com/#sync .
    /// </summary>
    [JsonObject("collaborator")]
    public class TodoistCollaborator
        : TodoistObject
    {
        public string timezone { get; set; }
        public string image_id { get; set; }
        public string full_name { get; set; }
        public string email { get; set; }
    }
}
