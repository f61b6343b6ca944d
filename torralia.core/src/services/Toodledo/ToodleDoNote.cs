/*
 * Holds one Toodledo note as raw strings that XML serialization and Json.NET fill by element or
 * property name. The two DateTime properties turn the Unix-timestamp strings into dates when read,
 * and they are left out of JSON.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.XPath;
using Newtonsoft.Json;

namespace torralia.core.services.Toodledo
{
    /// <summary>
    /// Defines Toodledo notes
    /// </summary>
    [XmlRoot("notebook")]
    public class ToodleDoNote
    {
        [XmlElement]
        public string id = null;

        [XmlElement]
        public string title = null;

        [XmlElement]
        public string folder = null;

        [XmlElement]
        public string context = null; 

        [XmlElement]
        public string modified = null;

        [JsonIgnore]
        public DateTime ModifiedDate
        {
            get
            {
                // A null or empty value returns DateTime.MinValue, but any non-numeric text makes
                // int.Parse throw.
                if (string.IsNullOrEmpty(modified)) return DateTime.MinValue;
                return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(modified));
            }
        }

        /// <summary>
        /// The XmlElement name maps the "private" element onto this field, because private is a C#
        /// keyword.
        /// </summary>
        [XmlElement("private")]
        public string _private = null; 

        [XmlElement]
        public string added = null;

        [JsonIgnore]
        public DateTime Created
        {
            get
            {
                if (string.IsNullOrEmpty(added)) return DateTime.MinValue;
                return ToodleDoService.ConvertFromUnixTimestamp(int.Parse(added));
            }
        }

        [XmlElement]
        public string text = null;

        /// <summary>
        /// Both attributes map "ref" onto this field, because ref is a C# keyword.
        /// </summary>
        [XmlElement("ref")]
        [JsonProperty("ref")]
        public string refid = null;
    }
}
