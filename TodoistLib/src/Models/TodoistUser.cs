using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("user")]
    public class TodoistUser
            : TodoistObject
    {
        public string api_token { get; set; }
        public string notifo { get; set; }
        public string start_page { get; set; }
        public Nullable<Int64> completed_today { get; set; }
        public Nullable<bool> is_premium { get; set; }
        public Nullable<Int64> sort_order { get; set; }
        public string full_name { get; set; }
        public Nullable<Int64> auto_reminder { get; set; }
        public string has_push_reminders { get; set; }
        public Nullable<Int64> next_week { get; set; }
        public Nullable<Int64> completed_count { get; set; }
        /// <summary>
        /// tz_offset is a string array rather than a single value.
        /// </summary>
        public string[] tz_offset { get; set; }
        public string timezone { get; set; }
        public string email { get; set; }
        public double karma { get; set; }

        public Nullable<Int64> start_day { get; set; }
        public Nullable<Int64> date_format { get; set; }
        public Nullable<Int64> inbox_project { get; set; }
        public Nullable<Int64> time_format { get; set; }
        public string image_id { get; set; }
        public Nullable<Int64> beta { get; set; }

        public string karma_trend { get; set; }
        public string business_account_id { get; set; }
        public string mobile_number { get; set; }
        public string mobile_host { get; set; }
        public Nullable<Int64> is_dummy { get; set; }
        public string premium_until { get; set; }
        public Nullable<bool> guide_mode { get; set; }
        public string join_date { get; set; }
        public string token { get; set; }
        public Nullable<bool> is_biz_admin { get; set; }
        public string default_reminder { get; set; }
        /// <summary>
        /// days_off holds integers and stays null when the reply omits it.
        /// </summary>
        public List<int> days_off { get; set; }
    }
}
