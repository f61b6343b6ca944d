/*
 * Completion arguments for one item; the constructor defaults force_history to 1, and an unset id
 * stays 0.
 */
using System;

namespace TodoistLib.Models
{
    public class TodoistItemComplete
    {
        public TodoistItemComplete()
        {
            force_history = 1;
        }

        public Nullable<long> project_id { get; set; }
        public Int64 id { get; set; }
        public Nullable<int> force_history { get; set; }
    }
}
