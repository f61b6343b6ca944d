/*
 * Task model sent to and read from the sync API, with typed views layered over raw JSON fields.
 * DueDateTime, DueDate and CompletionDate are skipped by Newtonsoft.Json and translate to and from
 * the strings in due and date_completed. The project_id setter captures the project held before
 * the item's second assignment, which HasMovedProject compares against. force_history, Reminders
 * and _original_project_id are also JSON-ignored, so they travel with the object but are not
 * serialized.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace TodoistLib.Models
{
    [JsonObject("item")]
    public class TodoistItem
        : TodoistObject
    {
        /// <summary>
        /// Backing field for project_id; assign through the property so the original project is
        /// captured.
        /// </summary>
        private string _project_id;
        public TodoistDueDate due;
        [JsonIgnore]
        public bool force_history = false;

        [JsonIgnore]
        public bool HasMovedProject
        {
            // True for a new item (no id) that names a project, or when project_id differs from
            // the captured original. Example: loaded with "A" then set to "B" gives true; setting
            // it back to "A" gives false.
            get { return (id == null && project_id != null) || (_original_project_id != null && _original_project_id != project_id); }
        }

        /// <summary>
        /// Leaves labels and due non-null on a freshly built item; Newtonsoft.Json overwrites them
        /// when the reply includes those keys.
        /// </summary>
        public TodoistItem()
        {
            labels = new string[0];
            due = new TodoistDueDate();
        }

        [JsonIgnore]
        public bool IsRecurring
        {
            get { return (due != null) && due.is_recurring; }
        }

        [JsonIgnore]
        public DateTime? DueDateTime
        {
            get
            {
                if (due == null || due.date == null)
                    return null;

                DateTime datetime;
                // Unparsable text throws a plain Exception quoting it; a stored Z time parses back
                // as local time.
                if (!DateTime.TryParse(due.date, out datetime))
                    throw (new Exception(string.Format("Unexpected due date value [{0}]", due.date)));

                return datetime;
            }
            set
            {
                if (value.HasValue)
                {
                    // Replaces due entirely, so is_recurring and lang reset; the time is stored as
                    // UTC with a Z suffix and copied into the display string.
                    due = new TodoistDueDate();
                    due.date = value.Value.ToUniversalTime().ToString(@"yyyy-MM-dd\THH\:mm\:ss\Z");
                    due._string = due.date;
                    due.timezone = null;
                }
                else
                {
                    due = new TodoistDueDate();
                    due.date = null;
                    due.timezone = null;
                    due._string = null;
                }
            }
        }


        [JsonIgnore]
        public DateTime? DueDate
        {
            // Reads the same field as DueDateTime, so a date-only value parses to midnight.
            get
            {
                if (due == null || due.date == null)
                    return null;

                DateTime datetime;
                if (!DateTime.TryParse(due.date, out datetime))
                    throw (new Exception(string.Format("Unexpected due date value [{0}]", due.date)));

                return datetime;
            }
            set
            {
                if (value.HasValue)
                {
                    due = new TodoistDueDate();
                    // Stores only the local calendar date with no UTC conversion, so a
                    // late-evening time keeps its local day, unlike DueDateTime.
                    due.date = value.Value.Date.ToString(@"yyyy-MM-dd");
                    due._string = due.date;
                    due.timezone = null;
                }
                else
                {
                    due = new TodoistDueDate();
                    due.date = null;
                    due._string = null;
                }
            }
        }

        [JsonIgnore]
        public DateTime? CompletionDate
        {
            get
            {
                if (date_completed == null)
                    return null;

                // Uses DateTime.Parse, which throws FormatException here, unlike the due getters'
                // plain Exception.
                return DateTime.Parse(date_completed);
            }
            set
            {
                if (value.HasValue)
                {
                    date_completed = value.Value.ToUniversalTime().ToString(@"yyyy-MM-dd");
                }
                else
                    date_completed = null;

                // Keeps the checked flag in step: a completion date marks the item checked, and
                // null unchecks it.
                _checked = date_completed != null;
            }
        }
        public Nullable<Int64> user_id { get; set; }
        public string project_id
        {
            get
            {
                return _project_id;
            }
            set
            {
                // Captures the previous value only while no original is stored: the first
                // assignment records null, so the first value becomes the original on the second
                // assignment.
                if (_original_project_id == null)
                    _original_project_id = project_id;
                _project_id = value;
            }
        }
        public string content { get; set; }

        public string description { get; set; }
        public Nullable<Int64> indent { get; set; }
        public Nullable<Int64> priority { get; set; }
        public Nullable<Int64> item_order { get; set; }
        public Nullable<Int64> day_order { get; set; }
        public Nullable<Int64> collapsed { get; set; }
        public string children { get; set; }
        public string[] labels { get; set; }
        public Nullable<Int64> assigned_by_uid { get; set; }
        public string responsible_uid { get; set; }
        [JsonProperty(PropertyName = "checked")]
        public Nullable<bool> _checked { get; set; }
        public Nullable<Int64> in_history { get; set; }
        public Nullable<bool> is_deleted { get; set; }
        public Nullable<bool> is_archived { get; set; }
        public string date_added { get; set; }
        public string meta_data { get; set; }
        public string note_count { get; set; }
        public Nullable<Int64> child_order { get; set; }
        public string section_id { get; set; }
        public Nullable<bool> auto_reminder { get; set; }
        public Nullable<bool> auto_parse_labels { get; set; }
        public string completed_by_uid { get; set; }
        /// <summary>
        /// Newtonsoft.Json neither reads nor writes this, so it is set through CompletionDate or by
        /// direct assignment.
        /// </summary>
        [JsonIgnore]
        public string date_completed { get; set; }
        public Nullable<DateTime> last_modified { get; set; }

        [JsonIgnore]
        public List<TodoistReminder> Reminders { get; set; }

        [JsonIgnore]
        public string _original_project_id { get; set; }
        public Nullable<Int64> legacy_parent_id { get; set; }
    }
}
