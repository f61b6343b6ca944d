/*
 * Full sync payload: SyncState plus one array per resource kind, filled by Newtonsoft.Json from
 * the matching keys. A kind absent from the reply leaves its array null, not empty, so check it
 * before iterating.
 */
using System;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("sync")]
    public class Sync
        : SyncState
    {
        public Nullable<Int64> LiveNotificationsLastRead { get; set; }
        public Nullable<double> LiveNotification { get; set; }
        public Nullable<double> DayOrdersTimestamp { get; set; }

        public TodoistCollaboratorState[] collaborator_states { get; set; }
        public TodoistNote[] notes { get; set; }
        public TodoistFilter[] filters { get; set; }
        public TodoistItem[] items { get; set; }
        public TodoistLabel[] labels { get; set; }
        public TodoistProject[] projects { get; set; }
        public TodoistReminder[] reminders { get; set; }
        public TodoistCollaborator[] collaborators { get; set; }
        public TodoistLiveNotification[] live_notifications { get; set; }

        /// <summary>
        /// Each location is itself an array of strings, giving a jagged array.
        /// </summary>
        public string[][] locations { get; set; }
    }
}
