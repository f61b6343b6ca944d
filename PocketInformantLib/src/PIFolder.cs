/*
 * Folder record that adds an integer seq and a compDate timestamp to PIEntity.
 */
using System;
using System.Xml.Serialization;

namespace PocketInformantLib
{
    [XmlRoot("folders")]
    public class PIFolder : PIEntity
    {
        [XmlElement]
        public int seq { get; set; }
        [XmlElement]
        public DateTime compDate { get; set; }
    }
}
