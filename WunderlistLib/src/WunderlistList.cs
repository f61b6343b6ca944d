/*
 * Describes a list with title, owner and type fields, written to XML as a "list" element.
 */
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    [XmlRoot("list")]
    public class WunderlistList : WunderlistEntity
    {
        [XmlElement]
        public string title;
        [XmlElement]
        public long owner_id = -1;
        [XmlElement]
        public string owner_type;
        
        [XmlElement]
        public string list_type;
        
        /// <summary>
        /// public is a C# keyword, so JSON maps this field to the name public.
        /// </summary>
        [JsonProperty(PropertyName = "public")]
        public bool? _public = false;
    }
}
