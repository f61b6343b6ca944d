/*
 * Session record holding session, user and device ids, a ver number, and a pair of last-edit and
 * last-delete timestamps for each record kind: calendars, contexts, tags, folders, tasks, events,
 * notes, both template kinds, exceptions, recurrences, alarms and locations. Its members are
 * public fields rather than properties; XmlSerializer and Json.NET handle both kinds. Because it
 * is a PIEntity, it also carries uid, lastUpdated, title and refid.
 */
using System;
using System.Xml;
using System.Xml.Serialization;

namespace PocketInformantLib
{
    [XmlRoot("session")]
    public class PISession : PIEntity
    {
        //attributes
        [XmlElement]
        public string sessionID;
        [XmlElement]
        public string userID;
        [XmlElement]
        public string deviceID;
        [XmlElement]
        public Int32 ver;
        /// <summary>
        /// Each timestamp stays DateTime.MinValue until it is assigned; nothing in this class sets
        /// them.
        /// </summary>
        [XmlElement]
        public DateTime lastCalendarEdit;
        [XmlElement]
        public DateTime lastCalendarDelete;
        [XmlElement]
        public DateTime lastContextEdit;
        [XmlElement]
        public DateTime lastContextDelete;
        [XmlElement]
        public DateTime lastTagEdit;
        [XmlElement]
        public DateTime lastTagDelete;
        [XmlElement]
        public DateTime lastFolderEdit;
        [XmlElement]
        public DateTime lastFolderDelete;
        [XmlElement]
        public DateTime lastTaskEdit;
        [XmlElement]
        public DateTime lastTaskDelete;
        [XmlElement]
        public DateTime lastEventEdit;
        [XmlElement]
        public DateTime lastEventDelete;
        [XmlElement]
        public DateTime lastNoteEdit;
        [XmlElement]
        public DateTime lastNoteDelete;
        [XmlElement]
        public DateTime lastTaskTemplateEdit;
        [XmlElement]
        public DateTime lastTaskTemplateDelete;
        [XmlElement]
        public DateTime lastEventTemplateEdit;
        [XmlElement]
        public DateTime lastEventTemplateDelete;
        [XmlElement]
        public DateTime lastExceptionEdit;
        [XmlElement]
        public DateTime lastExceptionDelete;
        [XmlElement]
        public DateTime lastRecurrenceEdit;
        [XmlElement]
        public DateTime lastRecurrenceDelete;
        [XmlElement]
        public DateTime lastAlarmEdit;
        [XmlElement]
        public DateTime lastAlarmDelete;
        [XmlElement]
        public DateTime lastLocationEdit;
        [XmlElement]
        public DateTime lastLocationDelete;
    }
}
