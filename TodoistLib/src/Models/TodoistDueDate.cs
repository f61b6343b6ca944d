/*
 * Due-date value as the server sends it: raw date text, timezone, display string, language and
 * recurrence flag. DueDate, ignored by JSON, parses date on read and rewrites date on write.
 */
using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("due")]
    public class TodoistDueDate
    {
        public string date { get; set; }
        public string timezone { get; set; }
        [JsonProperty("string")]
        public string _string { get; set; }
        public string lang { get; set; }
        public bool is_recurring { get; set; }

        [JsonIgnore]
        public DateTime? DueDate
        {
            get
            {
                if (date == null)
                    return null;

                // DateTime.Parse throws FormatException on text it cannot read, rather than
                // returning null.
                return DateTime.Parse(date);
            }
            set
            {
                if (value.HasValue)
                {
                    // Converts to UTC first, so a local 10:00 two hours ahead of UTC is stored as
                    // 08:00 with a trailing Z.
                    date = value.Value.ToUniversalTime().ToString(@"yyyy-MM-dd\THH\:mm\:ss\Z");
                }
                else
                {
                    date = null;
                }
            }
        }
    }
}
