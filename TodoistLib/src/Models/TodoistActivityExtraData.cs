/*
 * Extra event details nested under an activity's extra_data: due dates, content and client, all
 * kept as raw strings.
 */
namespace TodoistLib.Models
{
    [Newtonsoft.Json.JsonObject("extra_data")]
    internal class TodoistActivityExtraData
    {
        public string last_due_date { get; set; }

        public string due_date { get; set; }
        public string content { get; set; }
        public string client { get; set; }

    }
}
