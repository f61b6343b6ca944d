/*
 * One queued sync command: each instance gets a fresh uuid and temp_id, and a type string built
 * from the target model's JsonObject id and a SyncAction. args carries the payload object.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    public enum SyncAction
    {
        add,
        update,
        move,
        delete,
        archive,
        unarchive,
        update_date_complete,
        uncomplete,
        complete,
        get_all_completed_items,
        sync,
        getMoreHistory,
        close
    }

    public class SyncCommand
    {
        public string type { get; set; }
        public string uuid { get; set; }
        public string temp_id { get; set; }
        public object args { get; set; }

        public SyncCommand(Type objType, SyncAction action)
        {
            temp_id = Guid.NewGuid().ToString();
            uuid = Guid.NewGuid().ToString();

            type = GetObjectId(objType) + "_" + action.ToString();

            if (action == SyncAction.get_all_completed_items)
            {
                type = action.ToString();
            }
        }

        private string GetObjectId(Type t)
        {
            // With inherit set to true, the attribute is also found on a base type.
            var jsonAttr = t.GetCustomAttributes(typeof(JsonObjectAttribute), true).FirstOrDefault() as JsonObjectAttribute;
            return jsonAttr == null ? null : jsonAttr.Id;
        }
    }
}
