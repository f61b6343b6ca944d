/*
 * Uncomplete-command arguments: string item ids plus an optional restore_state flag; ids starts
 * null.
 */
using System.Collections.Generic;

namespace TodoistLib.Models
{
    public class TodoistItemUncomplete
    {
        public TodoistItemUncomplete()
        {
        }

        public List<string> ids { get; set; }
        public bool? restore_state { get; set; }
    }
}
