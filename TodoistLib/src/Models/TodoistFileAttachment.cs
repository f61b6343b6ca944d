using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    /// <summary>
    /// See Todoist documentation for details.
    /// API documentation http://developer.Todoist.com/#sync .
    /// </summary>
    [JsonObject("file_attachment")]
    public class TodoistFileAttachment
    {
        public string file_type { get; set; }
        public string file_name { get; set; }
        public Nullable<Int64> file_size { get; set; }
        public string file_url { get; set; }
        public string upload_state { get; set; }
    }
}
