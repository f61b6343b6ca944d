using System.Xml.Serialization;
using Newtonsoft.Json;

namespace WunderlistLib
{
    /// <summary>
    /// Base of every item the service stores: its id and the revision the server keeps for it.
    /// </summary>
    public class WunderlistEntity
    {
        /// <summary>
        /// -1 marks an item not yet created on the server, so an upsert POSTs it.
        /// </summary>
        [XmlElement]
        public long id = -1;
        [XmlElement]
        public long revision;
    }
}
