/*
 * Base for synced models, supplying a string id and sync_id.
 */
namespace TodoistLib.Models
{
    public class TodoistObject
    {
        public string id { get; set; }

        public string sync_id { get; set; }
    }

}
