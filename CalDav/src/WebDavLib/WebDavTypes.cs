using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Xml;

namespace WebDavLib
{
    public class WebDavResponse
    {
        public HttpStatusCode StatusCode { get; set; }
        /// <summary>
        /// The body parsed as XML, or null when it is not XML.
        /// </summary>
        public XmlDocument Content { get; set; }
        public string Payload { get; set; }
        public List<KeyValuePair<string, string>> Headers { get; set; }

        public WebDavResponse()
        {
            Headers = new List<KeyValuePair<string, string>>();
        }
    }

    /// <summary>
    /// The DAV compliance classes and the allowed methods from an OPTIONS reply.
    /// </summary>
    public class WebDavOptions
    {
        public List<string> DAV { get; set; }
        public List<string> Allow { get; set; }
    }

    /// <summary>
    /// A property to ask for (or, for sync-token/sync-level, a value to send) and its namespace.
    /// </summary>
    public class WebDavProperty
    {
        public string Name { get; set; }
        public Specification Specification { get; set; }
        public string Value { get; set; }

        public WebDavProperty(string name, Specification specification) : this(name, specification, null)
        {
        }

        public WebDavProperty(string name, Specification specification, string value)
        {
            Name = name;
            Specification = specification;
            Value = value;
        }

        public static string GetNamespace(Specification specification)
        {
            switch (specification)
            {
                case Specification.CALDAV: return "urn:ietf:params:xml:ns:caldav";
                case Specification.CARDDAV: return "urn:ietf:params:xml:ns:carddav";
                case Specification.APPLEICAL: return "http://apple.com/ns/ical/";
                case Specification.CALSVR: return "http://calendarserver.org/ns/";
                case Specification.APPLEMOBILEME:
                case Specification.APPLECALLME: return "http://me.com/_namespace/";
                default: return "DAV:";
            }
        }

        /// <summary>
        /// D = DAV:, C = CardDAV, CAL = CalDAV.
        /// </summary>
        public static XmlNamespaceManager AddNamespaces(XmlNameTable nameTable)
        {
            var nsmgr = new XmlNamespaceManager(nameTable);
            nsmgr.AddNamespace("D", "DAV:");
            nsmgr.AddNamespace("C", GetNamespace(Specification.CARDDAV));
            nsmgr.AddNamespace("CAL", GetNamespace(Specification.CALDAV));
            return nsmgr;
        }
    }

    public class WebDavException : Exception
    {
        public WebDavException(string message) : base(message)
        {
        }
    }

    public static class XmlHelper
    {
        /// <summary>
        /// The text of every element under node with the local name (and namespace, when given).
        /// </summary>
        public static IEnumerable<string> GetNodeContents(XmlNode node, string localName, string ns)
        {
            return node.SelectNodes(".//*").Cast<XmlNode>()
                       .Where(x => x.LocalName == localName && (ns == null || x.NamespaceURI == ns))
                       .Select(x => x.InnerText);
        }
    }

    public class AddressBookElement
    {
        public Uri Url { get; set; }
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// A card as listed by the server; kept in the client's cache as JSON.
    /// </summary>
    public class CardElement
    {
        public string Id { get; set; }
        public string DavName { get; set; }
        public Uri Url { get; set; }
        public string eTag { get; set; }
        public string SyncToken { get; set; }
        public bool Deleted { get; set; }
        public DateTime Modified { get; set; }
    }
}
