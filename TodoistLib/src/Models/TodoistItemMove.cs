/*
 * Move-command arguments: item id plus target parent, project or section; unset targets stay null.
 */
using System;

namespace TodoistLib.Models
{
    public class TodoistItemMove
    {
        public Nullable<long> parent_id { get; set; }
        public string project_id { get; set; }
        public string id { get; set; }
        public string section_id { get; set; }
    }
}
