/*
 * Serializable attendee of an event, linked through parentEvent, with contact details, role flags
 * and a response status; uid and lastUpdated come from PIEntity.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    // Event attendees
    [XmlRoot("attendees")]
    public class PIAttendee : PIEntity
    {
        public const String CALENDAR_DEFAULT = "InternalTaskCalendarUID";

        public PIAttendee() : base() {}

        /// <summary>
        /// Written under the name event, a C# keyword that cannot name the property without an @
        /// prefix.
        /// </summary>
        [XmlElement("event"), JsonProperty("event")]
        public string parentEvent { get; set; }
        [XmlElement]
        public string address { get; set; }
        [XmlElement]
        public string name { get; set; }
        [XmlElement]
        public string email { get; set; }
        [XmlElement]
        public bool isOrganizer { get; set; }
        [XmlElement]
        public bool isRequired { get; set; }
        [XmlElement]
        public bool isResource { get; set; }
        [XmlElement]
        public PIAttendeeStatusEnum status { get; set; }
    }
}
