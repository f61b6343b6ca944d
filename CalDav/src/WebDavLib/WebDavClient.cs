/*
 * Builds and sends WebDAV requests over HttpWebRequest and turns each reply into a WebDavResponse
 * holding the status, the headers, the raw text and, for XML content, a parsed document. Every
 * public call goes through Request, which adds the authorization header, an optional Depth header
 * and any extra headers, writes the body, and hands the reply to ReadResponse. PROPFIND and REPORT
 * bodies are built from WebDavProperty lists in two steps. Prefixes gives each distinct namespace
 * one prefix, and PropertyXml needs that same prefix map. The endpoint and credentials are shared
 * fields, so set them through SetServer and SetAuthentication before any request that relies on
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace WebDavLib
{
    /// <summary>
    /// Plain WebDAV calls over HttpWebRequest. Basic credentials are sent up front (and through
    /// NetworkCredential for a challenge), or an OAuth2 token when no user is set. Calls that read
    /// XML (PROPFIND, REPORT, OPTIONS) let the WebException of an error status escape; Query
    /// returns the status instead; Add throws WebDavException naming the status.
    /// </summary>
    public class WebDavClient
    {
        /// <summary>
        /// Sent as the User-Agent of every request; because the field is static, changing it
        /// affects all instances at once.
        /// </summary>
        public static string UserAgent = "WebDavLib";
        public const string authorizationHeaderName = "Authorization";

        /// <summary>
        /// Read by HostAddress and by the parameterless GetPrincipal, where building the Uri throws
        /// if the value is null or not an absolute address.
        /// </summary>
        protected string endpointUri;
        protected string username;
        protected string password;
        /// <summary>
        /// The "user:password" pair that Request base64-encodes for the Basic header; while it is
        /// non-empty, the OAuth2 token is never sent.
        /// </summary>
        protected string authentication;
        /// <summary>
        /// Sent by Request as "&lt;token type&gt; &lt;token&gt;" ("Bearer" by default), and only
        /// when authentication is null or empty.
        /// </summary>
        protected string oAuth2AccessToken;
        protected string oAuth2TokenType = "Bearer";

        public WebDavClient()
        {
        }

        public string EndpointUri
        {
            get { return endpointUri; }
            set { endpointUri = value; }
        }

        /// <summary>
        /// "scheme://host[:port]" of the endpoint, no trailing slash.
        /// </summary>
        public string HostAddress
        {
            // Keeps the scheme, the host and any non-default port, and drops the path and query.
            get { return new Uri(endpointUri).GetLeftPart(UriPartial.Authority); }
        }

        public void SetServer(string url)
        {
            endpointUri = url;
        }

        /// <summary>
        /// Both parts are kept separately so that NetworkCredential can answer a challenge as well
        /// as supplying the header that is sent up front.
        /// </summary>
        public void SetAuthentication(string user, string pwd)
        {
            username = user;
            password = pwd;
            // Even null or empty user and password give ":" here, which is non-empty, so once this
            // method has run the Basic branch in Request always wins over OAuth2.
            authentication = user + ":" + pwd;
        }

        #region requests

        /// <summary>
        /// Central sender for all requests. A null depth leaves out the Depth header, null headers
        /// means none, and a null body sends no content and leaves ContentType unset. With
        /// throwOnError false, an HTTP error status is read like a success. A failure that has no
        /// HTTP response is always rethrown.
        /// </summary>
        protected WebDavResponse Request(Uri uri, string method, string body, string contentType, int? depth,
                                         IDictionary<string, string> headers, bool throwOnError)
        {
            var request = (HttpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.UserAgent = UserAgent;
            if (!string.IsNullOrEmpty(authentication))
            {
                // The header is added before sending so the server need not challenge first;
                // Credentials covers servers that challenge anyway.
                request.Headers.Add(authorizationHeaderName, "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(authentication)));
                request.Credentials = new NetworkCredential(username, password);
            }
            else if (!string.IsNullOrEmpty(oAuth2AccessToken))
            {
                request.Headers.Add(authorizationHeaderName, string.Format("{0} {1}", oAuth2TokenType, oAuth2AccessToken));
            }
            if (depth.HasValue)
            {
                request.Headers.Add("Depth", depth.Value.ToString());
            }
            // Assigning through the indexer replaces a header of the same name. For example, a
            // "Depth" entry in headers overrides the Depth added from the depth argument.
            foreach (var header in headers ?? new Dictionary<string, string>())
            {
                request.Headers[header.Key] = header.Value;
            }
            if (body != null)
            {
                // ContentLength must be the UTF-8 byte count, not the character count: "é" is one
                // character but two bytes.
                var bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = contentType ?? "text/xml; charset=utf-8";
                request.ContentLength = bytes.Length;
                // The body has to be fully written and the stream closed before GetResponse is
                // called.
                using (var stream = request.GetRequestStream())
                {
                    stream.Write(bytes, 0, bytes.Length);
                }
            }
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    return ReadResponse(response);
                }
            }
            catch (WebException e)
            {
                // A WebException without an HttpWebResponse (name resolution, connection or
                // timeout failure) has no status to return, so it is rethrown even when
                // throwOnError is false.
                if (throwOnError || !(e.Response is HttpWebResponse))
                {
                    throw;
                }
                using (var response = (HttpWebResponse)e.Response)
                {
                    return ReadResponse(response);
                }
            }
        }

        /// <summary>
        /// Copies the status and headers and reads the whole body as UTF-8, whatever charset the
        /// server declares. The body is parsed into Content only when the Content-Type mentions xml
        /// and the body is not blank.
        /// </summary>
        static WebDavResponse ReadResponse(HttpWebResponse response)
        {
            var result = new WebDavResponse { StatusCode = response.StatusCode };
            foreach (string key in response.Headers.AllKeys)
            {
                result.Headers.Add(new KeyValuePair<string, string>(key, response.Headers[key]));
            }
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                result.Payload = reader.ReadToEnd();
            }
            // Content stays null for non-XML replies, for empty bodies and for XML that fails to
            // parse; callers that read Content must allow for that.
            if ((response.ContentType ?? "").Contains("xml") && !string.IsNullOrWhiteSpace(result.Payload))
            {
                // A parse failure is swallowed, so Payload still comes back as raw text.
                try
                {
                    var doc = new XmlDocument();
                    doc.LoadXml(result.Payload);
                    result.Content = doc;
                }
                catch (XmlException)
                {
                }
            }
            return result;
        }

        /// <summary>
        /// Sends an XML body; an error status escapes as WebException.
        /// </summary>
        public WebDavResponse SendRequest(Uri uri, string method, string body, int depth)
        {
            // Always uses the XML content type and always sends a Depth header.
            return Request(uri, method, body, "text/xml; charset=utf-8", depth, null, true);
        }

        /// <summary>
        /// Any request; an error status comes back in the response rather than as an exception.
        /// </summary>
        public WebDavResponse Query(string url, string method, string body, string contentType,
                                    IDictionary<string, string> headers, int? depth)
        {
            return Request(new Uri(url), method, body, contentType, depth, headers, false);
        }

        #endregion

        #region properties

        /// <summary>
        /// Emits "&lt;prefix:name/&gt;" for each property, or
        /// "&lt;prefix:name&gt;value&lt;/prefix:name&gt;" when Value is set, with the value
        /// XML-escaped. The prefixes map must come from Prefixes over the same properties, or the
        /// lookup throws KeyNotFoundException.
        /// </summary>
        static string PropertyXml(IEnumerable<WebDavProperty> properties, Dictionary<string, string> prefixes)
        {
            var sb = new StringBuilder();
            foreach (var p in properties)
            {
                var prefix = prefixes[WebDavProperty.GetNamespace(p.Specification)];
                sb.AppendFormat(p.Value == null ? "<{0}:{1}/>" : "<{0}:{1}>{2}</{0}:{1}>", prefix, p.Name, System.Security.SecurityElement.Escape(p.Value));
            }
            return sb.ToString();
        }

        static Dictionary<string, string> Prefixes(IEnumerable<WebDavProperty> properties, out string declarations)
        {
            // DAV: is always declared as D, because the envelope elements (propfind, prop,
            // sync-collection) use it even when no property does.
            var prefixes = new Dictionary<string, string> { { "DAV:", "D" } };
            foreach (var ns in properties.Select(x => WebDavProperty.GetNamespace(x.Specification)).Distinct())
            {
                if (!prefixes.ContainsKey(ns))
                {
                    // Prefixes are numbered by the map's size at the moment of insertion: with
                    // DAV: already mapped to D, the first other namespace becomes N1 and the next
                    // one N2.
                    prefixes[ns] = "N" + prefixes.Count;
                }
            }
            // Produces the attribute text for the root element, for example xmlns:D="DAV:"
            // followed by one xmlns:N1="…" entry per further namespace.
            declarations = string.Join(" ", prefixes.Select(x => string.Format("xmlns:{0}=\"{1}\"", x.Value, x.Key)));
            return prefixes;
        }

        public WebDavResponse GetProperty(Uri uri, WebDavProperty property, int depth)
        {
            return GetProperty(uri, new[] { property }, depth);
        }

        /// <summary>
        /// Depth 0 asks about the resource itself, and depth 1 adds its direct members; the
        /// multistatus answer arrives in the response's Content.
        /// </summary>
        public WebDavResponse GetProperty(Uri uri, WebDavProperty[] properties, int depth)
        {
            string declarations;
            var prefixes = Prefixes(properties, out declarations);
            var body = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind {0}><D:prop>{1}</D:prop></D:propfind>",
                                     declarations, PropertyXml(properties, prefixes));
            return SendRequest(uri, "PROPFIND", body, depth);
        }

        /// <summary>
        /// Lists a collection and its members (PROPFIND, Depth 1).
        /// </summary>
        public WebDavResponse Get(Uri uri)
        {
            return GetProperty(uri, new[] {
                new WebDavProperty("resourcetype", Specification.WEBDAV),
                new WebDavProperty("displayname", Specification.WEBDAV),
                new WebDavProperty("getetag", Specification.WEBDAV),
                new WebDavProperty("getcontenttype", Specification.WEBDAV),
                new WebDavProperty("getlastmodified", Specification.WEBDAV),
            }, 1);
        }

        /// <summary>
        /// REPORT sync-collection: the SYNCTOKEN properties (sync-token, sync-level) are sent with
        /// their values, the others are asked for.
        /// </summary>
        public WebDavResponse GetSyncCollection(Uri uri, WebDavProperty[] properties, int depth)
        {
            string declarations;
            var prefixes = Prefixes(properties, out declarations);
            // SYNCTOKEN properties go before <D:prop> as top-level elements that carry their
            // value. A null value becomes "", so the element is written with opening and closing
            // tags instead of the self-closing form. The prefix map covers them because Prefixes
            // ran over all the properties.
            var body = string.Format("<?xml version=\"1.0\" encoding=\"utf-8\"?><D:sync-collection {0}>{1}<D:prop>{2}</D:prop></D:sync-collection>",
                                     declarations,
                                     PropertyXml(properties.Where(x => x.Specification == Specification.SYNCTOKEN).Select(x => new WebDavProperty(x.Name, x.Specification, x.Value ?? "")), prefixes),
                                     PropertyXml(properties.Where(x => x.Specification != Specification.SYNCTOKEN), prefixes));
            return SendRequest(uri, "REPORT", body, depth);
        }

        public string GetPrincipal()
        {
            return GetPrincipal(new Uri(endpointUri));
        }

        /// <summary>
        /// The current-user-principal URL, absolute; the uri itself when the server names none.
        /// </summary>
        public string GetPrincipal(Uri uri)
        {
            // Depth 0 asks only about the resource itself.
            var response = GetProperty(uri, new WebDavProperty("current-user-principal", Specification.WEBDAV), 0);
            // The D prefix used in the XPath below must be bound by the namespace manager that
            // AddNamespaces returns.
            var nsmgr = WebDavProperty.AddNamespaces(response.Content.NameTable);
            var node = response.Content.SelectSingleNode("//D:current-user-principal/D:href", nsmgr);
            // A relative href is resolved against the request uri, so a path-only href keeps the
            // request's scheme and host.
            return node != null ? new Uri(uri, node.InnerText.Trim()).ToString() : uri.ToString();
        }

        public WebDavOptions GetOptions(Uri uri)
        {
            // OPTIONS carries no body and no depth; the answer is in the reply headers, and an
            // error status throws.
            var response = Request(uri, "OPTIONS", null, null, null, null, true);
            // Collects every header whose name matches case-insensitively, splits comma-separated
            // lists and drops blank entries. For example, "1, 2, calendar-access" gives three
            // entries.
            Func<string, List<string>> values = name => response.Headers.Where(x => string.Compare(x.Key, name, true) == 0)
                .SelectMany(x => x.Value.Split(',')).Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            return new WebDavOptions { DAV = values("DAV"), Allow = values("Allow") };
        }

        #endregion

        #region resources

        /// <summary>
        /// An ETag as the If-Match header wants it: quoted.
        /// </summary>
        protected static string Quote(string eTag)
        {
            // Values that are already quoted, weak (W/) or the wildcard pass through unchanged,
            // and a bare value gets quotes: abc becomes "abc". A null eTag throws, so callers
            // check for null first.
            return eTag.StartsWith("\"") || eTag.StartsWith("W/") || eTag == "*" ? eTag : "\"" + eTag + "\"";
        }

        /// <summary>
        /// PUT. An empty eTag creates (If-None-Match: *), a null one writes unconditionally, any
        /// other must match the server's (If-Match).
        /// </summary>
        public WebDavResponse Add(Uri uri, string body, string contentType, string eTag)
        {
            var headers = new Dictionary<string, string>();
            // Empty and null mean different things here. Using string.IsNullOrEmpty would merge
            // the create case with the unconditional-write case.
            if (eTag == "")
            {
                headers["If-None-Match"] = "*";
            }
            else if (eTag != null)
            {
                headers["If-Match"] = Quote(eTag);
            }
            // For vCard bodies only, removes each line starting with X-DAV- together with its
            // folded continuation lines, which begin with a space or tab. RegexOptions.Multiline
            // lets ^ match at the start of every line.
            if ((contentType ?? "").StartsWith("text/vcard"))
            {
                // The card's server identity lines are for the local cache only.
                body = System.Text.RegularExpressions.Regex.Replace(body, "^X-DAV-[^\r\n]*\r?\n([ \t][^\r\n]*\r?\n)*", "", System.Text.RegularExpressions.RegexOptions.Multiline);
            }
            // throwOnError is false so that an error status comes back as a response and is turned
            // into a WebDavException below. An example is 412 when the If-Match ETag no longer
            // matches.
            var response = Request(uri, "PUT", body, contentType, null, headers, false);
            // Any 2xx status counts as success, such as 201 for a new resource or 204 for an
            // overwrite.
            if ((int)response.StatusCode < 200 || (int)response.StatusCode > 299)
            {
                throw new WebDavException(string.Format("WebDav request failed: Status [{0}]", response.StatusCode));
            }
            return response;
        }

        /// <summary>
        /// DELETE, with If-Match when an eTag is given. True when the resource is gone (deleted or
        /// already missing).
        /// </summary>
        public bool Delete(string href, string eTag)
        {
            var headers = new Dictionary<string, string>();
            // Unlike Add, an empty eTag is treated the same as null here: no condition is sent.
            if (!string.IsNullOrEmpty(eTag))
            {
                headers["If-Match"] = Quote(eTag);
            }
            var response = Request(new Uri(href), "DELETE", null, null, null, headers, false);
            // A 404 counts as success because the resource is gone either way. A 412 from a stale
            // eTag, or any other error status, returns false.
            return ((int)response.StatusCode >= 200 && (int)response.StatusCode <= 299) || response.StatusCode == HttpStatusCode.NotFound;
        }

        #endregion
    }
}
