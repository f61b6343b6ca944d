/*
 * Task record whose dates are stored as strings and read through DueDate, StartDate and
 * CompletionDate, which use year 4501 for an absent date. HasDueDate and HasStartDate build on
 * those getters, Completed reads complete, and IsRepeating reads recurrence. Properties marked
 * XmlIgnore and JsonIgnore, such as Reminder and location, are not serialized and must be filled
 * separately.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("tasks")]
    public class PITask : PIEntity
    {
        public PITask() : base()
        {
            this.dueDateHasTime = false;
            this.startDateHasTime = false;
            this.dueDate = null;
            this.startDate = null;
            this.complete = 0;
            this.recurrence = null;
            this.action = PIActionEnum.None;
            this.priority = PIPriorityEnum.None;
            this.tags = new string[] { };
            this.cal = CALENDAR_DEFAULT;
        }

        #region not entities

        [XmlIgnore, JsonIgnore]
        public PIAlarm Reminder
        {
            get;
            set;
        }

        [XmlIgnore, JsonIgnore]
        public Boolean IsRepeating
        {
            get
            {
                // Same rule as PIEvent: a recurrence without creationTz is not repeating, whatever
                // recurrenceType holds.
                return this.recurrence != null && !String.IsNullOrEmpty(this.recurrence.creationTz);
            }
        }

        [XmlIgnore, JsonIgnore]
        public Boolean Completed
        {
            get
            {
                // Only exactly 100 counts; 99 or 101 gives false.
                return this.complete == 100;
            }
        }
        #endregion

        [XmlIgnore, JsonIgnore]
        public Boolean HasDueDate
        {
            // An empty string passes the null check, but DueDate then returns year 4501, so the
            // result is false. A stored year 4000 gives true, and 4001 or later gives false. A
            // string that does not parse throws FormatException.
            get { if (this.dueDate != null) return this.DueDate.Year < 4001; return false; }
            
        }

        [XmlIgnore, JsonIgnore]
        public Boolean HasStartDate
        {
            get { if (this.startDate != null) return this.StartDate.Year < 4001; return false; }
        }

        [XmlElement]
        public string parentTask { get; set; }
        [XmlElement]
        public string startDate { get; set; }
        [XmlElement]
        public string compDate { get; set; }
        [XmlElement]
        public string dueDate { get; set; }

        [XmlIgnore, JsonIgnore]
        public DateTime CompletionDate
        {
            get
            {
                // Absent dates read as year 4501 here, unlike PIEvent's year 1. The setter accepts
                // both, so copying an absent date back keeps the field null.
                if (String.IsNullOrEmpty(this.compDate)) return new DateTime(4501, 1, 1);
                return DateTime.Parse(this.compDate);
            }
            set
            {
                if (value.Year==1||value.Year==4501) this.compDate = null;
                else this.compDate = value.ToString("o");
            }
        }

        [XmlIgnore, JsonIgnore]
        public DateTime StartDate
        {
            get
            {
                if (String.IsNullOrEmpty(this.startDate)) return new DateTime(4501, 1, 1);
                // Parse without RoundtripKind turns a Z string into local time.
                return DateTime.Parse(this.startDate);
            }
            set
            {
                if (value.Year==1||value.Year==4501) this.startDate = null;
                else this.startDate = value.ToString("o");
            }
        }

        [XmlIgnore, JsonIgnore]
        public DateTime DueDate
        {
            get
            {
                if (String.IsNullOrEmpty(this.dueDate)) return new DateTime(4501, 1, 1);
                return DateTime.Parse(this.dueDate);
            }
            set
            {
                if (value.Year==1||value.Year==4501) this.dueDate = null;
                else this.dueDate = value.ToString("o");
            }
        }

        [XmlElement]
        public Boolean startDateHasTime { get; set; }

        /// <summary>
        /// Despite its lower-case name, both serializers ignore this property.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public string location
        {
            get;
            set;
        }
        [XmlElement]
        public string project { get; set; }
        [XmlElement]
        public string note { get; set; }
        [XmlElement]
        public Boolean dueDateHasTime { get; set; }
        [XmlElement]
        public string context { get; set; }

        [XmlElement]
        public string cal { get; set; }
        /// <summary>
        /// Same value as PIEvent.CALENDAR_DEFAULT.
        /// </summary>
        public const string CALENDAR_DEFAULT = "InternalTaskCalendarUID";

        [XmlElement]
        public Int32 complete { get; set; }
        [XmlElement]
        public string icon { get; set; }
        [XmlElement]
        public PIActionEnum action { get; set; }
        /// <summary>
        /// Kept apart from recurrence; IsRepeating does not look at it.
        /// </summary>
        [XmlElement]
        public PIRecurrenceEnum recurrenceType { get; set; }
        [XmlElement]
        public Boolean flagged { get; set; }
        [XmlElement]
        public PISensitivityEnum sensitivity { get; set; }
        [XmlElement]
        public PIRecurrence recurrence { get; set; }
        [XmlElement]
        public PIPriorityEnum priority { get; set; }
        [XmlElement]
        public string fcPriority { get; set; }
        [XmlElement]
        public string[] tags { get; set; }
    }
}
