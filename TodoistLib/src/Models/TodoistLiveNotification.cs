using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("live_notification")]
    public class TodoistLiveNotification
    {
        public string promo_img { get; set; }
        public Nullable<DateTime> created { get; set; }
        public Nullable<Int64> seq_no { get; set; }
        public string notification_key { get; set; }
        public string notification_type { get; set; }
        public Nullable<bool> is_deleted { get; set; }
        public Nullable<Int64> karma_level { get; set; }
    }
}
