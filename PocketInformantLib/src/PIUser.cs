/*
 * User account record with an id, email details, names, a lastSeen string and a locale. It also
 * inherits uid from PIEntity, so each instance carries both id and a freshly generated uid;
 * nothing here links the two.
 */
using System;
using System.Xml;
using System.Xml.Serialization;
using System.Security.Cryptography;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    [XmlRoot("user")]
    public class PIUser : PIEntity
    {
        [XmlElement]
        public string id { get; set; }
        [XmlElement]
        public string email { get; set; }
        [XmlElement]
        public Int32 emailOptedOut { get; set; }
        [XmlElement]
        public Int32 emailVer { get; set; }
        [XmlElement]
        public string firstName { get; set; }
        [XmlElement]
        public string lastName { get; set; }
        [XmlElement]
        public string lastSeen { get; set; }
        [XmlElement]
        public string locale { get; set; }
    }
}
