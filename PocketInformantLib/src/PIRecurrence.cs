/*
 * Describes how an event or task repeats: a rule type, an interval, an optional end by count or
 * date, and day, month and nth-weekday selections. It is not a PIEntity, so it has no uid and
 * travels nested inside its owner.
 */
using System;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("recurrence")]
    public class PIRecurrence
    {
        /// <summary>
        /// New rules start with no end: no end date and a count of -1.
        /// </summary>
        public PIRecurrence()
        {
            this.endDate = null;
            this.count = -1;
        }

        [XmlElement]
        public string creationTz { get; set; }
        [XmlElement]
        public PIRecurrenceRuleEnum type { get; set; }
        [XmlElement]
        public int interval { get; set; }
        /// <summary>The number of occurrences. If not set or set to -1, occurs forever</summary>
        [XmlElement]
        public Int32 count { get; set; }
        /// <summary>The inclusive date on which the recurrence ends. FORMAT: YYYY-MM-DDTHH:mm:ss.SSSZ</summary>
        [XmlElement]
        public string endDate { get; set; }
        [XmlElement]
        public Int32[] daysOfWeek { get; set; }
        [XmlElement]
        public Int32[] daysOfMonth { get; set; }
        [XmlElement]
        public Int32[] monthsOfYear { get; set; }
        [XmlElement]
        public nthWeekDays[] nthWeekDays { get; set; }

        [XmlIgnore, JsonIgnore]
        public DateTime EndDate
        {
            get
            {
                if (String.IsNullOrEmpty(this.endDate)) return new DateTime(1, 1, 1);
                // Unlike PIEvent's dates, this parse has no RoundtripKind, so a Z string comes
                // back as local time; an empty string reads as year 1.
                return DateTime.Parse(this.endDate);
            }
            set
            {
                if (value.Year==1||value.Year==4501) this.endDate = null;
                else this.endDate = value.ToString("o");
            }
        }
    }

    /// <summary>
    /// Pairs a dayOfWeek with a weekNumber; both are plain integers with no range check here.
    /// </summary>
    public class nthWeekDays
    {
        [XmlElement]
        public Int32 dayOfWeek { get; set; }
        [XmlElement]
        public Int32 weekNumber { get; set; }
    }
}
