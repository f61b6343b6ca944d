/*
 * Timezone name and value pair with the JsonObject id "timezone".
 */
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("timezone")]
    public class TodoistTimeZone
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
