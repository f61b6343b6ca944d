/*
 * Sync bookkeeping that Sync inherits: sequence numbers, sync_token, user profile and last run
 * time, each null when the reply omits it.
 */
using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("sync_state")]
    public class SyncState
    {
        public Nullable<Int64> seq_no_global { get; set; }
        public Nullable<Int64> UserId { get; set; }
        public Nullable<Int64> seq_no { get; set; }
        public string sync_token { get; set; }
        public TodoistUser User { get; set; }
        public Nullable<DateTime> last_run { get; set; }
    }
}
