/*
 * Arguments for completing a recurring item: item id, new UTC date text, date string and forward
 * flag.
 */
using System;


namespace TodoistLib.Models
{
    public class TodoistItemRecurringComplete
    {
        public string id { get; set; }
        public string new_date_utc { get; set; }
        public string date_string { get; set; }
        public Nullable<long> is_forward { get; set; }
    }
}
