/*
 * Result of a sync call: new sync_token and sequence numbers, temp_id_mapping, and per-command
 * statuses. sync_status arrives as raw JTokens because a value may be the string "ok", an object
 * whose first child is "ok", or error data. The SyncStatus property turns these into SyncStatus
 * records and builds a fresh dictionary on every read.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TodoistLib.Models
{
    public class SyncResponse
    {
        public Dictionary<string, string> temp_id_mapping { get; set; }
        public Nullable<Int64> seq_no_global { get; set; }
        public Nullable<Int64> seq_no { get; set; }
        public Nullable<Int64> UserId { get; set; }
        public string sync_token { get; set; }

        [JsonProperty("sync_status")]
        public Dictionary<string, JToken> _SyncStatus { get; set; }

        [JsonIgnore]
        public Dictionary<string, SyncStatus> SyncStatus
        {
            get
            {
                var statuses = new Dictionary<string, SyncStatus>();
                if (this._SyncStatus != null)
                {
                    foreach (var kv in this._SyncStatus)
                    {
                        // Counts a value as an error only if it is not "ok" and its first child's
                        // first child is not "ok"; for {"x":"ok"}, First.First is "ok", so it
                        // counts as success.
                        if (kv.Value.ToString() != "ok" && kv.Value.First.First.ToString() != "ok" && kv.Value.HasValues)
                        {
                            SyncStatus syncStatus = null;
                            //this next statement can throw 
                            try
                            {
                                // MissingMemberHandling.Error makes this succeed only when every
                                // property of the value maps to a SyncStatus member. sync_id and
                                // success are left at their defaults on this path.
                                var theSyncStatusTest = JsonConvert.DeserializeObject<SyncStatus>(kv.Value.ToString(), new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Error });
                                statuses.Add(kv.Key, theSyncStatusTest);
                                continue;// we're done here as the first one is already processed.
                            }
                            catch
                            {
                                try
                                {
                                    //try a dictionary.
                                    var syncStatuses = JsonConvert.DeserializeObject<Dictionary<string, SyncStatus>>(kv.Value.ToString());
                                    // Handles a value nested one level under inner keys; each
                                    // inner key becomes its own entry. Add throws if that key is
                                    // already present, which lands in the catch below.
                                    foreach (var kbp in syncStatuses)
                                    {
                                        statuses.Add(kbp.Key, kbp.Value);
                                    }
                                    continue;// we're done here as the first one is already processed.
                                }
                                catch (Exception e)
                                {
                                    // Failures here are only written to the console, and control
                                    // falls through to the lenient parse.
                                    Console.WriteLine(e.Message);
                                }
                            }
                            try
                            {
                                // Lenient parse that ignores unknown members; the entry is keyed
                                // by the outer key and marked failed.
                                syncStatus = JsonConvert.DeserializeObject<SyncStatus>(kv.Value.ToString());
                                syncStatus.sync_id = kv.Key;
                                syncStatus.success = false;

                                syncStatus = JsonConvert.DeserializeObject<SyncStatus>(kv.Value.ToString());
                                syncStatus.sync_id = kv.Key;
                                syncStatus.success = false;
                            }
                            catch
                            {
                                // Last resort: parses the first child's value and records the
                                // first child's path as id.
                                syncStatus = JsonConvert.DeserializeObject<SyncStatus>(kv.Value.First.First.ToString());
                                syncStatus.sync_id = kv.Key;
                                syncStatus.success = false;
                                syncStatus.id = kv.Value.First.Path;
                            }

                            statuses.Add(kv.Key, syncStatus);
                        }
                        else
                        {
                            // Success entries carry only the key and the success flag.
                            statuses.Add(kv.Key, new SyncStatus
                            {
                                sync_id = kv.Key,
                                success = true
                            });
                        }
                    }
                }

                return statuses;
            }
        }
    }

    /// <summary>
    /// One command outcome; sync_id and success are filled by SyncResponse.SyncStatus, and the rest
    /// comes from the reply's error data.
    /// </summary>
    public class SyncStatus
    {
        public string sync_id { get; set; }
        public string id { get; set; }

        public bool success { get; set; }

        //The error
        public string error_tag { get; set; }
        public Nullable<Int64> error_code { get; set; }
        public Nullable<Int64> http_code { get; set; }
        public string command_type { get; set; }
        public Dictionary<string, string> error_extra { get; set; }
        public string error { get; set; }
    }
}
