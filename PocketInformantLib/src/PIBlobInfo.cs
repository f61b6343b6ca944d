/*
 * Metadata for a stored file, carried inside PIAttachment.blobInfo. createDate is kept as a raw
 * string and size as a 64-bit count, and the PIEntity constructor gives each instance a fresh uid.
 */
using System.Xml;
using System.Xml.Serialization;

namespace PocketInformantLib
{
    // Event attachments
    [XmlRoot("blobInfo")]
    public class PIBlobInfo : PIEntity
    {
        public PIBlobInfo() : base()
        {

        }
        [XmlElement]
        public string fileName { get; set; }
        [XmlElement]
        public string createDate { get; set; }
        [XmlElement]
        public string blobKey { get; set; }
        [XmlElement]
        public string contentType { get; set; }
        [XmlElement]
        public long size { get; set; }
        [XmlElement]
        public string highPerfImageURL { get; set; }
    }
}
