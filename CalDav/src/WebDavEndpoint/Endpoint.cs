using System.Net;

namespace WebDavEndpoint
{
    /// <summary>
    /// Where and as whom a DAV client connects: the collection or server uri, the credentials and
    /// the User-Agent it sends.
    /// </summary>
    public class Endpoint
    {
        public NetworkCredential credentials;
        public string userAgent;
        public string uri;
    }
}
