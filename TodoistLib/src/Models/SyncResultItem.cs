/*
 * Plain public-field record pairing a success flag with an id and sync_id.
 */
namespace TodoistLib.Models
{
    public class SyncResultItem
    {
        public bool success;
        public string id;
        public string sync_id;
    }
}
