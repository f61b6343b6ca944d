/*
 * Calendar event record whose dates travel as ISO strings, while StartDateUTC and EndDateUTC
 * convert them to and from DateTime. Both serializers skip the properties in the not-entities
 * region (Location, Reminder, Attendees, Attachments, IsRepeating), so those must be filled and
 * saved separately. PIEventException reuses the same shape under the exceptions XML root.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("events")]
    public class PIEvent : PIEntity
    {
        public const String CALENDAR_DEFAULT = "InternalTaskCalendarUID";

        /// <summary>
        /// A new event starts with no start date or recurrence, an empty tags array and the default
        /// calendar id. Attendees is already an empty list from its initializer, while Reminder and
        /// Attachments stay null.
        /// </summary>
        public PIEvent(): base()
        {
            this.startDate = null;
            this.recurrence = null;
            this.tags = new string[] { };
            this.cal = CALENDAR_DEFAULT;
        }

        #region not entities
        /// <summary>
        /// This is separate from _location, which serializers write as location; nothing here
        /// copies one into the other.
        /// </summary>
        [XmlIgnore, JsonIgnore]
        public String Location
        {
            get;
            set;
        }

        [XmlIgnore, JsonIgnore]
        public PIAlarm[] Reminder
        {
            get;
            set;
        }

        [XmlIgnore, JsonIgnore]
        public List<PIAttendee> Attendees
        {
            get;
            set;
        } = new List<PIAttendee>();

        [XmlIgnore, JsonIgnore]
        public PIAttachment[] Attachments
        {
            get;
            set;
        }

        [XmlIgnore, JsonIgnore]
        public Boolean IsRepeating
        {
            get
            {
                // A recurrence without a creationTz does not count, so an empty PIRecurrence gives
                // false.
                return this.recurrence != null && !String.IsNullOrEmpty(recurrence.creationTz);
            }
        }
        #endregion

        /// <summary>Event start date. FORMAT: YYYY-MM-DDTHH:mm:ss.SSSZ</summary>
        [XmlElement]
        public string startDate { get; set; }
        /// <summary>Time zone that the startDate is in.</summary>
        [XmlElement]
        public string startDateTz { get; set; }

        [XmlIgnore, JsonIgnore]
        public DateTime StartDateUTC
        {
            get
            {
                if (String.IsNullOrEmpty(this.startDate)) return new DateTime(1, 1, 1);
                // RoundtripKind keeps the string's kind: a Z suffix gives Utc, no suffix gives
                // Unspecified, and an offset gives Local.
                return DateTime.Parse(this.startDate, null, System.Globalization.DateTimeStyles.RoundtripKind);
            }
            set
            {
                // The value is written as given, with no conversion to UTC, so its Kind decides
                // the suffix; years 1 and 4501 clear the field.
                if (value.Year==1||value.Year==4501) this.startDate = null;
                else this.startDate = value.ToString("o");
            }
        }

        /// <summary>FORMAT: YYYY-MM-DDTHH:mm:ss.SSSZ</summary>
        [XmlElement]
        public string endDate { get; set; }
        /// <summary>time zone that the endDate is in</summary>
        [XmlElement]
        public string endDateTz { get; set; }

        [XmlIgnore, JsonIgnore]
        public DateTime EndDateUTC
        {
            get
            {
                if (String.IsNullOrEmpty(this.endDate)) return new DateTime(1, 1, 1);
                // Parses the same way as StartDateUTC; an empty endDate reads as year 1.
                return DateTime.Parse(this.endDate, null, System.Globalization.DateTimeStyles.RoundtripKind);
            }
            set
            {
                if (value.Year==1||value.Year==4501) this.endDate = null;
                else this.endDate = value.ToString("o");
            }
        }

        [XmlElement("location"), JsonProperty("location")]
        public string _location { get; set; }

        [XmlElement]
        public bool isAllDay { get; set; }
        [XmlElement]
        public PIEventStatusEnum eventStatus { get; set; }
        [XmlElement]
        public PIBusyStatusEnum busyStatus { get; set; }
        [XmlElement]
        public string note { get; set; }

        [XmlElement]
        public string cal { get; set; }
        [XmlElement]
        public string icon { get; set; }
        [XmlElement]
        public PISensitivityEnum sensitivity { get; set; }
        [XmlElement]
        public PIRecurrence recurrence { get; set; }
        [XmlElement]
        public string[] tags { get; set; }

        /// <summary>
        /// Written under the name event, a C# keyword.
        /// </summary>
        [XmlElement("event"), JsonProperty("event")]
        public string parentEvent { get; set; }

        [XmlElement]
        public DateTime occurrence { get; set; }
        /// <summary>
        /// 1 when occurrence carries the instance's start time, 0 for a date only.
        /// </summary>
        [XmlElement]
        public int occurrenceHasTime { get; set; }
        [XmlElement]
        public bool isDeleted { get; set; }
    }

    [XmlRoot("exceptions")]
    public class PIEventException : PIEvent
    {
        /// <summary>
        /// PIEvent's constructor runs first, so an exception also gets a fresh uid, a null
        /// recurrence and an empty Attendees list.
        /// </summary>
        public PIEventException()
        {
            this.startDate = null;
            this.tags = new string[] { };
            this.cal = CALENDAR_DEFAULT;
        }
    }
}
