/*
 * Close-command arguments listing numeric item ids; given this type, SyncCommand builds "item_"
 * plus the action.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("item")]
    public class TodoistItemClose
    {
        public List<Int64> ids { get; set; }
    }
}
