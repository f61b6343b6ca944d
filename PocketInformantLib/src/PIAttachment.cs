/*
 * Serializable record that ties an item reference to stored file metadata in PIBlobInfo. It
 * inherits uid and lastUpdated from PIEntity, whose constructor supplies fresh values.
 */
using System.Xml;
using System.Xml.Serialization;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("attachments")]
    public class PIAttachment : PIEntity
    {
        public PIAttachment():base()
        {

        }

        [XmlElement]
        public string item { get; set; }
        [XmlElement, JsonProperty("blobInfo")]
        public PIBlobInfo blobInfo { get; set; }
        [XmlElement]
        public string type { get; set; }
        [XmlElement]
        public string seq { get; set; }
        [XmlElement]
        public string contactUid { get; set; }
    }
}
