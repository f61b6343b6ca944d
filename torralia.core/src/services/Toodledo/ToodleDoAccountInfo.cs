/*
 * Holds an account record read by XmlSerializer from an <account> element, one public string field
 * per child element. The read-only DateTime properties convert the numeric timestamp strings on
 * demand through ToodleDoService.ConvertFromUnixTimestamp. XmlSerializer skips them because they
 * have no setter, and JsonIgnore keeps them out of JSON, so only the raw strings are stored and
 * serialized.
 */
using System;

namespace torralia.core.services.Toodledo
{
    using System;
    using System.Xml.Serialization;
    using Newtonsoft.Json;

    [XmlRoot("account")]
    public class ToodleDoAccountInfo
    {
        /// <summary>
        /// Each getter runs int.Parse on every read, so it throws while its field is null or not an
        /// integer, and a value past int range such as 3000000000 throws rather than wrapping.
        /// LastListDueDate reads hotlistduedate, not a lastedit field.
        /// </summary>
        [JsonIgnore]
        public DateTime LastListDueDate { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(hotlistduedate)); } }

        [JsonIgnore]
        public DateTime LastEditFolder { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(lastedit_folder)); } }

        [JsonIgnore]
        public DateTime LastEditContext { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(lastedit_context)); } }

        [JsonIgnore]
        public DateTime LastEditGoal { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(lastedit_goal)); } }

        [JsonIgnore]
        public DateTime LastEditLocation { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(lastedit_location)); } }

        [JsonIgnore]
        public DateTime LastEditTask { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(lastedit_task)); } }

        [JsonIgnore]
        public DateTime LastDeleteTask { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(lastdelete_task)); } }

        [JsonIgnore]
        public DateTime LastEditNotebook { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(lastedit_notebook)); } }

        [JsonIgnore]
        public DateTime LastDeleteNotebook { get { return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(lastdelete_notebook)); } }

        /// <summary>
        /// Fields start as null and stay null when the element is absent from the XML, which the
        /// date getters above cannot parse.
        /// </summary>
        [XmlElement]
        public string userid = null;
        [XmlElement]
        public string alias = null;
        [XmlElement]
        public string pro = null;
        [XmlElement]
        public string dateformat = null;
        [XmlElement]
        public string hidemonths = null;
        [XmlElement]
        public string hotlistpriority = null;
        [XmlElement]
        public string hotlistduedate = null;
        [XmlElement]
        public string hotliststar = null;
        [XmlElement]
        public string hotliststatus = null;
        [XmlElement]
        public string showtabnums = null;
        [XmlElement]
        public string lastedit_folder = null;
        [XmlElement]
        public string lastedit_context = null;
        [XmlElement]
        public string lastedit_goal = null;
        [XmlElement]
        public string lastedit_location = null;
        [XmlElement]
        public string lastedit_task = null;
        [XmlElement]
        public string lastdelete_task = null;
        [XmlElement]
        public string lastedit_notebook = null;
        [XmlElement]
        public string lastdelete_notebook = null;

    }
}
