/*
 * Note record that sits in the notes calendar by default; its CALENDAR_DEFAULT differs from the
 * one that tasks and events use.
 */
using System;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("notes")]
    public class PINote : PIEntity
    {
        public const String CALENDAR_DEFAULT = "InternalNotesCalendarUID";

        [XmlElement]
        public string note { get; set; }
        [XmlElement]
        public string cal
        {
            get { return _cal; }
            set { this._cal = value; }
        }
        /// <summary>
        /// The class has no constructor, so field initializers supply the default calendar and an
        /// empty tags array; a setter may still store null.
        /// </summary>
        private string _cal = CALENDAR_DEFAULT;
        [XmlElement]
        public bool flagged { get; set; }
        [XmlElement]
        public string folder { get; set; }
        [XmlElement]
        public string[] tags
        {
            get { return _tags; }
            set { this._tags = value; }
        }
        private string[] _tags = new string[] { };
    }
}
