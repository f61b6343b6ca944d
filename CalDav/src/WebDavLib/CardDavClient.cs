/*
 * Implements a CardDAV contact client on top of WebDavClient that finds a user's address books,
 * copies their cards into a local JSON object cache, and answers most lookups from that cache.
 * Discovery requests the host's /.well-known/carddav redirect and then walks principal,
 * address-book home set and root book, storing each result in a static dictionary shared by every
 * instance. RefreshCache is the sync path: it lists card metadata by sync-collection or
 * addressbook-query REPORT, or by a plain listing when the server answers REPORT with 400,
 * refetches cards whose eTag changed, and prunes deleted ones. GetCards, GetGroups, FindContact
 * and GetCard without a uri read only the cache, so they show nothing new until a refresh or Save
 * has stored cards. Save changes the cache only after the server call returns a response. Delete
 * changes it only after the server delete succeeds, unless the card has no HREF, in which case
 * only the cache is touched.
 */
using System;
using System.Net;
using System.Xml;
using System.Drawing;
using System.Text;
using System.IO;
using System.Xml.Xsl;
using System.Text.RegularExpressions;

using CardDav.Card;
using CardDav.Response;
using WebDavEndpoint;
using System.Collections.Generic;
using System.Linq;
using ObjectCache;

namespace WebDavLib
{
	/// <summary>
	/// carddav is a webDav extension that access and stores contacts and groups.
	/// 
	/// vCard
	/// guid = UID
	/// url = HREF
	/// etag = ETAG
	/// 
	/// basic operations:
	/// 1. Discovery
	/// 2. getting permissions and features of server
	/// 3. query or free-busy-query to find calendar
	/// 4. sync to update
	/// 5. addressbook-query to list cards
	/// 6. multiget to get details of cards
	/// </summary>
	public class CardDavClient : WebDavClient, IDisposable
	{
		/// <summary>
		/// Set only by the Endpoint constructor. GetOptions without a fallback and GetAddressBooks
		/// pass it to Discover, which reads its credentials, so those calls need an instance built
		/// from an Endpoint.
		/// </summary>
		private WebDavEndpoint.Endpoint _endPoint = null;
		/// <summary>
		/// Local store of card metadata, vCard text and per-book sync tokens, owned by this
		/// instance and disposed in Dispose. It is null for the parameterless and url-only
		/// constructors, so cache-reading methods need a cache-backed instance.
		/// </summary>
		private ObjectCache.JsonObjectCache _cache = null;
        //check paths for well-known overrides.
        private static Dictionary<string, string> _discoveryCache = new Dictionary<string, string>();

        private static string Discover(Uri uri, Endpoint endPoint)
        {
            //has to be domain of address.
            String key = endPoint.credentials.UserName + ";" + uri.ToString();
            String ret = null;
            // TryGetValue leaves ret null on a miss; stored values are never null, so null means
            // the host has not been discovered yet for this user.
            _discoveryCache.TryGetValue(key, out ret);
            if (ret != null)
            {
                return ret;
            }
            // Only scheme and host are kept; the path, query and any explicit port of the input
            // are dropped.
            uri = new Uri(string.Format("{0}://{1}/.well-known/carddav", uri.Scheme, uri.Host));
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                request.Credentials = new NetworkCredential(endPoint.credentials.UserName, endPoint.credentials.Password); 
                request.UserAgent = endPoint.userAgent;
                // Redirects must not be followed, because the target URL is read from the Location
                // header of this very response.
                request.AllowAutoRedirect = false;
                request.Headers.Add("Depth", "0");
                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    string location = response.Headers["Location"];
                    if (!string.IsNullOrEmpty(location))
                    {
                        if(location.StartsWith("/"))
                        {
                            ret = new Uri(uri, location).ToString();
                        }
                        else
                        {
                            ret = location;
                        }
                        _discoveryCache[key] = ret;
                        return ret;
                    }
                }

            }
            catch(Exception)
            {
            }
            // Reached when the probe threw or returned no Location; the well-known URL itself
            // becomes the service URL.
            ret = uri.ToString();
            _discoveryCache[key] = ret;
            return ret;
        }

        /// <summary>
        /// The root is the root of a set of address books. To get the addressbooks use the Get method on uri.
        /// </summary>
        /// <param name="uri"></param>
        /// <param name="endpoint"></param>
        /// <returns></returns>
        public static string DiscoveryRootAddressBook(System.Uri uri, Endpoint endpoint)
		{
            //has to be domain of address.
            String key = "root;" + endpoint.credentials.UserName + ";" + uri.ToString();
            // Stored under a key with a "root;" prefix so it does not collide with the Discover
            // entry for the same user and uri.
            String ret = null;
            _discoveryCache.TryGetValue(key, out ret);
            if(ret != null)
            {
                return ret;
            }
            // Runs the full chain with a temporary client that has no cache: well-known discovery,
            // then the user's principal, then its address-book home set, then the single root book
            // found there. Each step's URL feeds the next step.
            string _url = Discover(uri, endpoint);
            CardDavClient client = new CardDavClient(null, _url, endpoint.credentials);
            string principal = client.GetPrincipal();
            string homeSet = client.GetAddressBookHomeSet(new Uri(principal));
            ret = client.GetRootAddressBook(new Uri(homeSet));
            _discoveryCache[key] = ret;
            return ret;
        }

        public CardDavClient()
            : base()
        {

        }

        /// <summary>
        /// Leaves _cache and _endPoint null and does not call SetAuthentication, so only server
        /// calls that need neither the cache nor credentials can be used.
        /// </summary>
        public CardDavClient(string url)
        {
            SetServer(url);
        }

        /// <summary>
        /// Construct a CardDAV client based on endpoint data.
        /// </summary>
        /// <param name="cache"></param>
        /// <param name="endpoint"></param>
        public CardDavClient(JsonObjectCache cache, Endpoint endpoint)
        {
			_endPoint = endpoint;
            _cache = cache;
            // UserAgent is static on WebDavClient, so this sets the agent string for every client
            // in the process, not just this one.
            WebDavClient.UserAgent = endpoint.userAgent;
            SetServer(endpoint.uri);
            SetAuthentication(endpoint.credentials.UserName, endpoint.credentials.Password);
        }

        //has to be oauth.
		//use 'dictionary' approach to avoid partially defined Endpoints.
        private CardDavClient(JsonObjectCache cache, string url, string oAuth2AccessToken, string userAgent)
        {
            _cache = cache;
            WebDavClient.UserAgent = userAgent;
            SetServer(url);
            // The token takes the place of user and password authentication; _endPoint stays null
            // for instances built this way.
            this.oAuth2AccessToken = oAuth2AccessToken;
        }

        private CardDavClient(JsonObjectCache cache, string url, NetworkCredential credentials)
        {
            _cache = cache;
            // A null url leaves the server unset. This constructor does not touch the static
            // UserAgent, so whatever value was last set stays in effect.
            if (url != null)
            {
                SetServer(url);
            }
            SetAuthentication(credentials.UserName, credentials.Password);
        }

        private CardDavClient(JsonObjectCache cache, string url, string username, string password, string userAgent)
        {
            _cache = cache;
            WebDavClient.UserAgent = userAgent;
            SetServer(url);
            SetAuthentication(username, password);
        }

		/// <summary>
		/// Also empties the static discovery dictionary, which drops the stored URLs for every
		/// other instance as well. Afterwards _cache is null, so GetCards, Save, RefreshCache and
		/// the other cache users fail on this instance.
		/// </summary>
		public void Dispose()
		{
			if (_cache != null)
			{
				_cache.Dispose();
			}
            _discoveryCache.Clear();
			_cache = null;
		}

		/// <summary>
		/// Creates an instance of a DAV client.
		/// </summary>
		/// <param name="cacheDir"></param>
		/// <param name="endPoint"></param>
		/// <param name="fipsComplaint"></param>
		/// <returns></returns>
		public static CardDavClient CreateInstance(string cacheDir, Endpoint endPoint, bool fipsComplaint = true)
		{
			// Each user name gets its own cache folder under cacheDir\Cache\CardDav, so the
			// entries of different accounts are kept apart. The fipsComplaint flag is passed
			// straight to the cache's fipsCompliance setting.
			return new CardDavClient(
				new JsonObjectCache(Path.Combine(cacheDir, @"Cache\CardDav", endPoint.credentials.UserName), JsonObjectCache.CacheMode.Binary, "cache")
				{
					ObjectType = JsonObjectCache.CacheObjectType.Json,
					fipsCompliance = fipsComplaint,
				}
			, endPoint);
		}

		/// <summary>
		/// Determines if the collection is an addressbook.
		/// </summary>
		/// <param name="uri">uri of the collection.</param>
		/// <returns>true if the collection is an addressbook.</returns>
		public bool IsAddressBook(string uri)
		{
			// Depth 1 returns the collection and its direct children, and the XPath matches any
			// response, so the result is also true when only a child is typed as an addressbook.
			var webDav = GetProperty(new Uri(uri), new WebDavProperty("resourcetype", Specification.WEBDAV), 1);
			var nsmgr = WebDavProperty.AddNamespaces(webDav.Content.NameTable);
			var node = webDav.Content.SelectSingleNode(
				   "//D:multistatus/D:response/D:propstat/D:prop/D:resourcetype/C:addressbook", nsmgr);
			return node != null;
		}

		/// <summary>
		/// Gets all the groups the contact is a member of.
		/// </summary>
		/// <param name="card"></param>
		/// <returns></returns>
		public System.Collections.Generic.IEnumerable<vCard> GetGroupMembership(CardDav.Card.vCard card)
		{
			// Groups come from the cache only; each group's own membership test decides.
			// Evaluation is deferred until the result is enumerated.
			return this.GetGroups().Where(x => x.IsGroupMember(card));
		}

        public string GetAddressBookHomeSet(Uri uri)
        {
            WebDavResponse webDav = null;
			try
			{
				// Any failure of the property request makes the given uri itself the home set.
				webDav = GetProperty(uri, new WebDavProperty("addressbook-home-set", Specification.CARDDAV), 1);
			}
			catch
			{
				return uri.ToString();
			}
            var nsmgr = WebDavProperty.AddNamespaces(webDav.Content.NameTable);
            var node = webDav.Content.SelectSingleNode(
                   "//D:multistatus/D:response/D:propstat/D:prop/C:addressbook-home-set/D:href", nsmgr);
            // A missing href also falls back to the input uri. A relative href is made absolute by
            // prefixing HostAddress as a string, so /dav/books/ becomes HostAddress followed by
            // /dav/books/.
            string uriStr = node != null ? node.InnerText : uri.ToString();
			if (uriStr != null && !uriStr.StartsWith("http"))
			{
				uriStr = HostAddress + uriStr;
			}
			return uriStr;
        }

		/// <summary>
		/// Gets the capabilities of the server.
		/// </summary>
		/// <returns></returns>
		public new WebDavOptions GetOptions(Uri fallbackUri = null)
		{
			if (fallbackUri == null)
			{
                //Endpoint could be a domain or a specific address book. if it had an address we have to strip it back.
                UriBuilder builder = new UriBuilder(endpointUri);
                String url = Discover(new Uri(string.Format("{0}://{1}", builder.Scheme, builder.Host)), _endPoint);
                return GetOptions(new Uri(url));
			}
			return base.GetOptions(fallbackUri);
		}

		/// <summary>
		/// Reset the cache.
		/// </summary>
		public void ResetCache()
		{
			_cache.ResetCache();
		}

		/// <summary>
		/// Progress callback for RefreshCache: count runs from 1 to total over every entry the
		/// server listed, deleted entries included.
		/// </summary>
		public delegate void RefreshStatus(long count, long total);

        /// <summary>
        /// Refreshes the cache.
        /// </summary>
        public void RefreshCache(RefreshStatus refreshStatus = null)
        {
            // Treats the configured endpoint URL as the address book to sync.
            RefreshCache(new Uri(endpointUri), refreshStatus);
        }

		public string GetRootAddressBook(Uri uri)
		{
			var webDav = Get(uri);
			var nsmgr = WebDavProperty.AddNamespaces(webDav.Content.NameTable);
            XmlNode node = null;
            // More than one addressbook response means no single root exists, so the configured
            // endpoint is returned. Exactly one response gives that book's href prefixed with
            // HostAddress, and none returns the input uri.
            if (webDav.Content.SelectNodes("//D:multistatus/D:response[D:propstat/D:prop/D:resourcetype/C:addressbook]/D:href", nsmgr).Count > 1)
            {
                return endpointUri;
            }
            else
            {

                node = webDav.Content.SelectSingleNode(
                       "//D:multistatus/D:response[D:propstat/D:prop/D:resourcetype/C:addressbook]/D:href", nsmgr);
                if (node != null)
                {
                    return HostAddress + node.InnerText;
                }
            }
			return uri.ToString();
		}

		/// <summary>
		/// Gets all the addressbooks.
		/// </summary>
		/// <returns></returns>
		public List<AddressBookElement> GetAddressBooks()
		{
            // Discovery starts from the full endpoint URL here, not from a host-only URL as in
            // GetOptions, so the two calls use different cache keys.
            string url = Discover(new Uri(EndpointUri), _endPoint);
            //This is a better way to get Principal
            string principalUri = GetPrincipal(new Uri(url));

			// Depth 1 on the principal; the first addressbook-home-set href found names the
			// collection that holds the books. If it is absent, the result is an empty list.
			var webDav = GetProperty(new Uri(principalUri), new WebDavProperty("addressbook-home-set", Specification.CARDDAV), 1);
			var nsmgr = WebDavProperty.AddNamespaces(webDav.Content.NameTable);
			var node = webDav.Content.SelectSingleNode(
				   "//D:multistatus/D:response/D:propstat/D:prop/C:addressbook-home-set/D:href", nsmgr);
			if (node == null)
			{
				return new List<AddressBookElement>();
			}
			string hrstr = node.InnerText;
            Uri hrefUri = null;
            // A relative href is resolved against HostAddress by Uri rules, so a leading slash
            // replaces any path that HostAddress carries.
            if (!hrstr.StartsWith("http"))  
            {
                hrefUri = new Uri(new Uri(HostAddress), hrstr);
            }
            else
            {
                hrefUri = new Uri(hrstr);
            }
            // Lists the home set's children with resourcetype and displayname. Only responses
            // typed as addressbook are kept, so plain collections are skipped.
            var webDavAB = GetProperty(
                        hrefUri,
                        new WebDavProperty[2] {
                        new WebDavProperty("resourcetype", Specification.WEBDAV),
                        new WebDavProperty("displayname", Specification.WEBDAV)
                        }, 1);
            var nodes = webDavAB.Content.SelectNodes(
                   "//D:multistatus/D:response[D:propstat/D:prop/D:resourcetype/C:addressbook]", nsmgr);
			List<AddressBookElement> dirs = new List<AddressBookElement>();
			foreach (XmlElement abnode in nodes)
			{
				XmlNode node1;
				AddressBookElement ab = new AddressBookElement();
				node1 = abnode.SelectSingleNode("D:href", nsmgr);
				// A missing href gives a null Url and a missing displayname gives a null
				// DisplayName; the element is still added to the list.
				ab.Url = node1 != null ? new Uri(new Uri(HostAddress), node1.InnerText) : null;
				node1 = abnode.SelectSingleNode("D:propstat/D:prop/D:displayname", nsmgr);
				ab.DisplayName = node1 != null ? node1.InnerText : null;
				dirs.Add(ab);
			}
			return dirs;
		}

        public List<vCard> GetGroups()
        {
            List<vCard> ret = new List<vCard>();
            // Parses every cached card. The kind check is an exact, case-sensitive match on the
            // value group.
            foreach (vCard card in GetCards(true))
            {
                Item group = card.Items.GetFirst("X-ADDRESSBOOKSERVER-KIND", null);                
                if (group != null && group.Value == "group")
                {
                    ret.Add(card);
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets the medberships from a group.
        /// </summary>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public List<vCard> GetGroupMembers(string groupId)
        {
            // Both the group and its members come from the cache. Member ids are matched against
            // card UIDs, and ids with no cached card are skipped. Because cards is a lazy
            // sequence, each lookup reads and parses the cached cards again.
            List<string> members = GetGroups().FirstOrDefault(x => x.UID == groupId).GetGroupMembers();
            var cards = GetCards(true);
            List<vCard> ret = new List<vCard>();
            foreach(string membersId in members)
            {
                vCard card = cards.FirstOrDefault(x => x.UID == membersId);
                if (card != null)
                {
                    ret.Add(card);
                }
            }
            return ret;
        }

        /// <summary>
        /// Gets a stream of cards sorted by Sort Name locally.
        /// </summary>
        /// <param name="includeGroups"></param>
        /// <returns></returns>
        public System.Collections.Generic.IEnumerable<vCard> GetCards(bool includeGroups = true)
		{
            // Lazy iterator: nothing is read from the cache until the result is enumerated, and
            // every enumeration parses the stored vCard text again. Cards come in cache order; no
            // sorting happens here.
            foreach(string str in _cache.GetObjects<string>(CACHE_VCARD_DATA))
            {
                vCard card = vCard.FromString(str);
                if (includeGroups)
                {
                    yield return card;
                }
                else if (!IsGroup(card))
                {
                    yield return card;
                }
            }
        }

        /// <summary>
        /// Identifies if a card is a group.
        /// </summary>
        /// <param name="card"></param>
        /// <returns></returns>
        public bool IsGroup(vCard card)
        {
            // Same test as GetGroups: the first X-ADDRESSBOOKSERVER-KIND item must equal group
            // exactly.
            Item group = card.Items.GetFirst("X-ADDRESSBOOKSERVER-KIND", null);
            if (group != null && group.Value == "group")
            {
                return true;
            }
            return false;
        }

        /// <summary>
		/// Gets a card from the server.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="uri"></param>
		/// <param name="etag"></param>
		/// <returns></returns>
        public vCard GetCardReport(string id, Uri uri = null, string etag = null)
        {
            // Without a uri the card comes only from the cache, keyed by id; null means no vCard
            // text was cached under that id.
            if (uri == null)
            {
                string xml = _cache.GetObject<string>(id, CACHE_VCARD_DATA);
                if (xml == null)
                {
                    return null;
                }
                return vCard.FromString(xml);
            }
            StringBuilder requestBody = new StringBuilder();
            requestBody.AppendLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
            requestBody.AppendLine(@"<card:addressbook-multiget xmlns:d=""DAV:"" xmlns:card=""urn:ietf:params:xml:ns:carddav"">");
            requestBody.AppendLine(@"  <d:prop>");
            requestBody.AppendLine(@"    <d:getetag/>");
            requestBody.AppendLine(@"    <card:address-data/>");
            requestBody.AppendLine(@"  </d:prop>");
            // SecurityElement.Escape replaces XML special characters, so a path such as
            // /ab/a&b.vcf keeps the body well-formed. Only the path part of the uri is sent.
            requestBody.AppendLine(@"  <d:href>" + System.Security.SecurityElement.Escape(uri.AbsolutePath) + @"</d:href>");
            requestBody.AppendLine(@"</card:addressbook-multiget>");
            // Depth 1 REPORT. Only the first address-data and getetag in the multistatus are read,
            // so one card is returned even if more responses come back.
            WebDavResponse response = SendRequest(uri, "REPORT", requestBody.ToString(), 1);
            if (response.StatusCode == HttpStatusCode.OK && response.Content != null)
            {
                var nsmgr = WebDavProperty.AddNamespaces(response.Content.NameTable);
                response.Payload = 
                    response.Content.SelectSingleNode("//D:multistatus/D:response/D:propstat/D:prop/C:address-data", nsmgr).InnerText;
                var eTagNode = response.Content.SelectSingleNode("//D:multistatus/D:response/D:propstat/D:prop/D:getetag", nsmgr);
                StringReader sr = new StringReader(response.Payload);
                vCard v = new vCard();
                v.Parse(sr);
                v.HREF = uri.ToString();
                v.ID = Path.GetFileNameWithoutExtension(uri.ToString());
                // Falls back to the caller's eTag when the response carries none or an empty one.
                v.eTag = eTagNode != null && !string.IsNullOrEmpty(eTagNode.InnerText) ? eTagNode.InnerText : etag;
                return v;
            }
            //REPORTS statusCode should be OK, Status from response has to be checked.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                // A 404 maps to null; any other status that is not OK, or an OK without content,
                // throws WebDavException.
                return null;
            }
            throw new WebDavException(string.Format("WebDav request failed: Status [{0}]", response.StatusCode));
        }

		/// <summary>
		/// Gets a card from the server.
		/// </summary>
		/// <param name="id"></param>
		/// <param name="uri"></param>
		/// <returns></returns>
		public vCard GetCard(string id, Uri uri = null)
		{
            if (uri == null)
            {
                string xml = _cache.GetObject<string>(id, CACHE_VCARD_DATA);
                if (xml == null)
                {
                    return null;
                }
                return vCard.FromString(xml);
            }
            // Plain GET of the card resource; the response body is the vCard text itself.
            var response = Query(uri.ToString(), "GET", null, null, null, null);
			if(response.StatusCode == HttpStatusCode.OK)
			{
				vCard v = new vCard();
				// An empty body still yields a vCard that holds only HREF, ID and eTag.
				if (!string.IsNullOrEmpty(response.Payload))
				{
					StringReader sr = new StringReader(response.Payload);
					v.Parse(sr);
				}
				v.HREF = uri.ToString();
				v.ID = id;
				// Header names are matched case-insensitively. With no ETag header the eTag stays
				// null, and Save then reads the card back.
				v.eTag = response.Headers.Any(x => string.Compare(x.Key, "etag", true) == 0) ? 
					response.Headers.First(x => string.Compare(x.Key, "etag", true) == 0).Value : null;
				return v;
			}
			//REPORTS statusCode should be OK, Status from response has to be checked.
			if (response.StatusCode == HttpStatusCode.NotFound)
			{
				return null;
			}
			throw new WebDavException(string.Format("WebDav request failed: Status [{0}]", response.StatusCode));
		}

		/// <summary>
		/// Saves an address to a uri.
		/// </summary>
		/// <param name="vcard"></param>
        /// <param name="addressBook"></param>
		/// <returns></returns>
        public vCard Save(System.Uri addressBook, vCard vcard)
        {
            CardElement card = null;
			// A missing UID is generated so that the resource name below can be built from it.
			if (string.IsNullOrEmpty(vcard.UID))
			{
				vcard.UID = Guid.NewGuid().ToString();
			}
			if (vcard.ID != null)
			{
				// Cached metadata, when present, supplies the previous eTag and Id.
				card = _cache.GetObject<CardElement>(vcard.ID, CACHE_VCARD_ELEMENT);
			}

			if (vcard.HREF == null)
			{
				string _abid = addressBook.ToString();
				if (!string.IsNullOrEmpty(_abid))
				{
					_abid = _abid.EndsWith("/") ? _abid : _abid+"/";
				}
				vcard.HREF = _abid + Uri.EscapeUriString(vcard.UID) + ".vcf";
			}

			// Aligns quoting: when the caller's eTag is quoted but the cached one is not, the
			// cached value abc is wrapped in double quotes.
			if (vcard.eTag != null && vcard.eTag.StartsWith("\"") && card != null && card.eTag != null && !card.eTag.StartsWith("\""))
			{
				card.eTag = "\"" + card.eTag + "\"";
			}

            var response = Add(new Uri(vcard.HREF), vcard.ToString(), "text/vcard", vcard != null ? vcard.eTag : card.eTag);
            // Add sends the vCard text as text/vcard together with an eTag. On a null response
            // nothing is cached and the input card is returned.
            if (response != null)
			{
				if (card == null)
				{
					card = new CardElement();
				}
				// Id and ID fall back to the UID only when unset, so existing cache keys stay as
				// they are.
				if (card.Id == null)
				{
					card.Id = vcard.UID;
				}
				if (vcard.ID == null)
				{
					vcard.ID = vcard.UID;
				}
				// The new eTag comes from the ETag header of the save response, matched
				// case-insensitively, and is copied onto the returned card.
				card.eTag = response.Headers.Any(x => string.Compare(x.Key, "etag", true) == 0) ?
					response.Headers.First(x => string.Compare(x.Key, "etag", true) == 0).Value : null;
				card.Url = new Uri(addressBook, card.Id);
				vcard.eTag = card.eTag;

                //some servers (fastmail) will not return an eTag. so we will have to reread the card.
				if(card.eTag == null)
				{
					// Without an eTag the card is read back by GET, and vcard is replaced by the
					// server copy. Both cache entries then hold the eTag the server reports.
					vcard = GetCard(card.Id, new Uri(vcard.HREF));
					if (vcard == null)
					{
                        throw new Exception("Failed to read VCARD after saving. VCARD possibly read-only.");
					}
					card.eTag = vcard.eTag;
				}
				// Metadata is cached under card.Id and the vCard text under vcard.ID. These are
				// the keys that GetCards, GetCard and RefreshCache read.
				_cache.AddObject(card.Id, card, CACHE_VCARD_ELEMENT);
				_cache.AddObject(vcard.ID, vcard.ToString(), CACHE_VCARD_DATA);
			}
			return vcard;
		}

		#region "Helper Process"
		/// <summary>
		/// Turns a multistatus listing into CardElements lazily, one for each response whose href
		/// has a file name. Collection entries such as /ab/ give an empty Id and are skipped. Every
		/// element gets the same document-wide sync-token, because the //D:multistatus path
		/// searches from the document root, not from the response node.
		/// </summary>
		private IEnumerable<CardElement> ParseCards(WebDavResponse contet)
		{
			var nsmgr = WebDavProperty.AddNamespaces(contet.Content.NameTable);
			XmlNodeList responseList = contet.Content.GetElementsByTagName("response", "DAV:");
			CardDavResponse response = new CardDavResponse();
			foreach (XmlNode node in responseList)
			{
				XmlNode tokenNode = node.SelectSingleNode("//D:multistatus/D:sync-token", nsmgr);
				string syncToken = tokenNode != null ? tokenNode.InnerText : null;
				XmlNode hNode = node.SelectSingleNode("D:href", nsmgr);
                string href = hNode.InnerText;
                if (href != null)
                {
                    href = Uri.UnescapeDataString(href);
                    CardElement card = new CardElement();
                    // The localhost prefix only makes a parseable Uri, so LocalPath and the
                    // file-name helpers can split the href: /ab/x1.vcf gives Id x1 and DavName
                    // x1.vcf.
                    Uri hrefUri = new Uri("https://localhost/" + href);
                    card.SyncToken = syncToken;
                    card.Id = Path.GetFileNameWithoutExtension(hrefUri.LocalPath);
					card.DavName = Path.GetFileName(hrefUri.LocalPath);
                    if (card.Id != "")
                    {
                        XmlNode statusNode =
                            node.SelectSingleNode("D:status", nsmgr) ?? node.SelectSingleNode("D:status", nsmgr);
                        string status = statusNode != null ? statusNode.InnerText : "";
                        // A status text containing 404 marks the card as deleted; RefreshCache
                        // then removes it from the cache.
                        card.Deleted = status.Contains("404");
                        Uri endPointUri = new Uri(endpointUri);
                        // Url is rebuilt from the endpoint's scheme and authority plus the
                        // unescaped href, so every card URL points at the endpoint host.
                        card.Url = new Uri(endPointUri.Scheme + "://" + endPointUri.Authority + href);
                        XmlNode eTagNode = node.SelectSingleNode("D:propstat/D:prop/D:getetag", nsmgr);
                        if (eTagNode != null)
                        {
                            card.eTag = eTagNode.InnerText;
                        }
                        if (!string.IsNullOrEmpty(card.eTag))
                        {
                            //Google returns Etags="blah", bad.
                            card.eTag = card.eTag.Replace("\"", "");
                        }
                        string strModified = XmlHelper.GetNodeContents(node, "getlastmodified", null).FirstOrDefault();
                        if (!string.IsNullOrEmpty(strModified))
                        {
                            // If parsing fails, TryParse sets dt to DateTime.MinValue, so an
                            // unparsable date is stored as MinValue. Only a missing date uses the
                            // current time.
                            DateTime dt = DateTime.Now;
                            DateTime.TryParse(strModified, out dt);
                            card.Modified = dt;
                        }
                        else
                        {
                            card.Modified = DateTime.Now;
                        }
                        yield return card;
                    }
                }
			}
		}

		/// <summary>
		/// Parser used when REPORT is rejected: keeps responses whose href ends in vcf or whose
		/// content type is exactly text/vcard. Id, Url and eTag are handled as in ParseCards, but
		/// SyncToken and Deleted are not set.
		/// </summary>
		private IEnumerable<CardElement> ReadAddressBookVCF(WebDavResponse contet)
		{
			var nsmgr = WebDavProperty.AddNamespaces(contet.Content.NameTable);
			XmlNodeList responseList = contet.Content.GetElementsByTagName("response", "DAV:");
			CardDavResponse response = new CardDavResponse();
			foreach (XmlNode node in responseList)
			{
                // The path is relative to node.
                XmlNode cTypeNode = node.SelectSingleNode("D:propstat/D:prop/D:getcontenttype", nsmgr);
                string contentType = cTypeNode != null ? cTypeNode.InnerText : "";
				XmlNode hNode = node.SelectSingleNode("D:href", nsmgr);
				string href = hNode.InnerText;
				if (href != null)
				{
					href = Uri.UnescapeDataString(href);
                    //fallback to figure out if it is a vcard.
					if(href.EndsWith("vcf") || contentType == "text/vcard")
					{
						CardElement card = new CardElement();
						Uri hrefUri = new Uri("https://localhost/" + href);
						// Every .vcf occurrence is removed from the file name, not only the
						// extension.
						card.Id = Path.GetFileName(hrefUri.LocalPath).Replace(".vcf","");
						card.DavName = Path.GetFileName(hrefUri.LocalPath);
						Uri endPointUri = new Uri(endpointUri);
						card.Url = new Uri(endPointUri.Scheme + "://" + endPointUri.Authority + href);
						XmlNode eTagNode = node.SelectSingleNode("D:propstat/D:prop/D:getetag", nsmgr);
						if (eTagNode != null)
						{
							card.eTag = eTagNode.InnerText;
						}
						if(!string.IsNullOrEmpty(card.eTag))
						{
							//Google returns Etags="blah", bad.
							card.eTag = card.eTag.Replace("\"","");
						}
						string strModified = XmlHelper.GetNodeContents(node, "getlastmodified", null).FirstOrDefault();
						if (!string.IsNullOrEmpty(strModified))
						{
							// DateTime.Parse throws on an unparsable date, which ends the
							// enumeration at that entry.
							card.Modified = DateTime.Parse(strModified);
						}
						else
						{
							card.Modified = DateTime.Now;
						}
						yield return card;
					}
				}
			}
        }

        /// <summary>
        /// Uses a one-off WebClient with the static user agent and this client's authorization. It
        /// sends Basic from the authentication string when that is present, otherwise the OAuth2
        /// token with its type; with neither, the request carries no authorization.
        /// </summary>
        private vCard Download(Uri uri)
        {
            WebClient client = new WebClient();
            client.Headers["User-Agent"] = WebDavClient.UserAgent;
            if (!string.IsNullOrEmpty(authentication))
            {
                client.Headers.Add(WebDavClient.authorizationHeaderName, "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(authentication)));
                client.Credentials = new NetworkCredential(username, password);
            }
            else if (!string.IsNullOrEmpty(oAuth2AccessToken))
            {
                client.Headers.Add(WebDavClient.authorizationHeaderName, string.Format("{0} {1}", oAuth2TokenType, oAuth2AccessToken));
            }
            
            return vCard.FromString(client.DownloadString(uri));
        }
        #endregion

        #region "cache"

        public void RefreshCache(Uri addressBookUri, RefreshStatus refreshStatus = null)
		{
			// Read before the sync so that the 400 fallback below can remove REPORT from Allow.
			// That removal makes every changed card use GET instead of multiget.
			WebDavOptions options = GetOptions();
            // Address-book metadata is dropped on every refresh; only card entries are synced step
            // by step.
            _cache.RemoveAllObjects<AddressBookElement>(CACHE_ADDRESSBOOK_ELEMENT);

			// Starts with every cached card id. Ids listed as alive are removed from it, and when
			// the run ends without a sync-token the remaining ids are deleted from the cache.
			Dictionary<string, CardElement> vcardsToRemove = new Dictionary<string, CardElement>();
            foreach (var vcard in _cache.GetObjects<CardElement>(CACHE_VCARD_ELEMENT))
			{
				if (!vcardsToRemove.ContainsKey(vcard.Id))
				{
					vcardsToRemove.Add(vcard.Id, vcard);
				}
			}

            IEnumerable<CardElement> ret = null;
			string syncToken = null;
			bool recacheFromBeginning = false;
			try
			{
				// Errors from the token lookup or the options call are swallowed, so the listing
				// still runs with whatever token value was reached.
				try
				{
					// The cache key is the whole address book uri, so each book keeps its own token.
					string addressBookId = addressBookUri.AbsoluteUri;
					// Get the last sync-token that was created for the specific addressBook.
					syncToken = _cache.GetObject<string>("sync-token", addressBookId + "-sync-token");
                    //if it is null we need to clear the cache.
					if (syncToken == null)
					{
						// A missing token marks a full resync; below, this drops the token again
						// if the listing came back empty.
						recacheFromBeginning = true;
					}
					WebDavOptions webDavOptions = GetOptions();
					// Needs the DAV header to list sync-collection; otherwise the token stays null
					// and ReadAddressBook uses addressbook-query.
					if (syncToken == null && webDavOptions.DAV.Contains("sync-collection"))
					{
						// Set to "" because GetAddressBook requires a non-null value if server supports sync-collection.
						syncToken = "";
					}
				}
				catch
				{
				}
				// Any non-null token, the empty one included, selects sync-collection in
				// ReadAddressBook; null selects addressbook-query.
				ret = ReadAddressBook(addressBookUri.ToString(), syncToken);
			}
			catch(Exception e)
			{
				// Only errors whose message contains 400 fall back to a plain listing read by
				// ReadAddressBookVCF; any other failure propagates.
				if(e.Message.Contains("400"))
				{
					options.Allow.Remove("REPORT");
					ret = ReadAddressBookVCF(Get(addressBookUri));
				}
				else
				{
					throw;
				}				
			}

			long count = 0;
			// ret is lazy, so Count, the loop and the deleted-card pass below each rerun the parse
			// over the same response.
			long total = ret.Count();

			// Chooses multiget REPORT or GET for each changed card. After the first failed REPORT
			// it stays off for the rest of this run.
			bool usingREPORTS = options.Allow.Contains("REPORT");

			foreach (CardElement card in ret)
			{
				count++;

                if (refreshStatus != null)
                {
                    refreshStatus(count, total);
                }
                //The last response from the server must contain the sync-token which is no longer null.
                syncToken = card.SyncToken;
                if (!card.Deleted)
                {
                    // An entry listed as alive leaves the prune set, so the full-listing cleanup
                    // below keeps it.
                    vcardsToRemove.Remove(card.Id);
                    // Get fresh copy of the CardElement if it is cached otherwise get the card from the server.
                    CardElement cachedElement = _cache.GetObject<CardElement>(card.Id, CACHE_VCARD_ELEMENT);
                    // The card is refetched only when there is no cached metadata, no cached eTag,
                    // or the eTags differ after quotes are stripped. A quoted a1 and a bare a1
                    // count as equal, so that card is not downloaded.
                    if (cachedElement == null || cachedElement.eTag == null || cachedElement.eTag.Replace("\"", "") != card.eTag.Replace("\"", ""))
                    {
						vCard cachedVCard = null;
						if (usingREPORTS)
						{
							try
							{
								// On failure usingREPORTS becomes false, and the GET branch below
								// runs for this same card.
								cachedVCard = this.GetCardReport(card.Id, card.Url, card.eTag);
							}
							catch
							{
								//Google's idea of REPORTS has bugs.
								usingREPORTS = false;
							}
						}
						if(!usingREPORTS)
						{
							cachedVCard = this.GetCard(card.Id, card.Url);
						}
						// Both cache entries are written only when a card came back. A null
						// result, as for 404, leaves any old entries untouched.
						if (cachedVCard != null)
						{
							_cache.AddObject(card.Id, card, CACHE_VCARD_ELEMENT);
							_cache.AddObject(card.Id, cachedVCard.ToString(), CACHE_VCARD_DATA);
						}
					}
                }
            }

            // With a sync-token, only entries the server flagged as deleted are removed. Without
            // one, every cached id that was not listed as alive is removed.
            if (syncToken != null)
            {
                foreach (var card in ret.Where(x => x.Deleted))
                {
                    _cache.RemoveObject<CardElement>(card.Id, CACHE_VCARD_ELEMENT);
                    _cache.RemoveObject<vCard>(card.Id, CACHE_VCARD_DATA);
                }
            }
            else
            {
                foreach (var id in vcardsToRemove.Keys)
                {
                    _cache.RemoveObject<CardElement>(id, CACHE_VCARD_ELEMENT);
                    _cache.RemoveObject<vCard>(id, CACHE_VCARD_DATA);
                }
            }

            // The token of the last listed card is stored under this book's URL; an empty token is
            // never stored.
            if (!string.IsNullOrEmpty(syncToken))
            {
				string addressBookId = addressBookUri.AbsoluteUri;
				_cache.AddObject("sync-token", syncToken, addressBookId + "-sync-token");
            }

			// When no token existed at the start and nothing was listed, any token entry for this
			// book is removed, so the next refresh again starts without one.
			if (recacheFromBeginning && total == 0)
			{
				string addressBookId = addressBookUri.AbsoluteUri;
				_cache.RemoveObject<string>("sync-token", addressBookId + "-sync-token");
			}
        }

        #endregion

        #region "query"

        private IEnumerable<CardElement> ReadCardElements(String uri)
		{
			// Plain listing parsed by ParseCards, so entries get the document's sync-token, if
			// any, and the 404 deleted flag.
			return ParseCards(Get(new Uri(uri)));
		}

		/// <summary>
		/// Reads the meta data from a collection.
		/// </summary>
		/// <param name="uri"></param>
		/// <param name="syncToken"></param>
		/// <param name="includeAddressData"></param>
		/// <returns></returns>
		private IEnumerable<CardElement> ReadAddressBook(string uri, string syncToken = null, bool includeAddressData = false)
        {

			// Only the sync-collection branch sends these properties. The sync-level is infinite,
			// and the token is the last stored sync point or empty for a first sync.
			WebDavProperty[] props = new WebDavProperty[] {
                                                new WebDavProperty("sync-level", Specification.SYNCTOKEN, "infinite"),
                                                new WebDavProperty("sync-token", Specification.SYNCTOKEN, syncToken),
						new WebDavProperty("getcontenttype", Specification.WEBDAV),
                                                new WebDavProperty("displayname", Specification.WEBDAV),
                                                new WebDavProperty("getetag", Specification.WEBDAV),
                                                new WebDavProperty("getlastmodified", Specification.WEBDAV),
                                                new WebDavProperty("resourcetype", Specification.WEBDAV),
                                                new WebDavProperty("address-data", Specification.CARDDAV),
                                             };

			var nsmgr = WebDavProperty.AddNamespaces(new NameTable());

			WebDavResponse webDav = null;
			if (syncToken != null)
			{
                webDav = GetSyncCollection(new System.Uri(uri), props, 1);
			}
			else
			{
                webDav = GetAddressBookCollection(new Uri(uri), includeAddressData);
			}
			return ParseCards(webDav).Where(x=>!uri.Contains(x.Url.ToString()));
		}

        /// <summary>
        /// Sends an addressbook-query REPORT at depth 1 with no filter element, asking for eTag and
        /// last-modified and, when requested, the vCard text.
        /// </summary>
        private WebDavResponse GetAddressBookCollection(Uri uri, bool includeAddressData)
        {
            StringBuilder requestBody = new StringBuilder();
            requestBody.AppendLine(@"<C:addressbook-query xmlns:d=""DAV:"" xmlns:C=""urn:ietf:params:xml:ns:carddav"">");
            requestBody.AppendLine(@"    <d:prop>");
            requestBody.AppendLine(@"        <d:getetag />");
            requestBody.AppendLine(@"        <d:getlastmodified />");
            if (includeAddressData)
            {
                requestBody.AppendLine(@"        <C:address-data />");
            }
            requestBody.AppendLine(@"    </d:prop>");
            requestBody.AppendLine(@"</C:addressbook-query>");
            return SendRequest(uri, "REPORT", requestBody.ToString(), 1);
        }
		/// <summary>
		/// Cache regions, both keyed by card id: element entries hold metadata (Id, Url, eTag,
		/// sync-token) and data entries hold vCard text. Sync tokens live in a separate region
		/// named after the book URL.
		/// </summary>
		private const string CACHE_VCARD_ELEMENT = "vcard-element";
		private const string CACHE_ADDRESSBOOK_ELEMENT = "adrbook-element";
		private const string CACHE_VCARD_DATA = "vcard-data";
        #endregion

        /// <summary>
        /// Deletes a vcard.
        /// </summary>
        /// <param name="card"></param>
        public void Delete(vCard card)
		{
			// A card with no HREF has no server resource, so only the cache is cleared. Otherwise
			// the server delete is sent with the card's eTag, and the cache is cleared only when
			// that call returns true.
			if (card.HREF == null || Delete(card.HREF, card.eTag))
			{
				_cache.RemoveObject<CardElement>(card.ID, CACHE_VCARD_ELEMENT);
				_cache.RemoveObject<vCard>(card.ID, CACHE_VCARD_DATA);
			}
		}

		/// <summary>
		/// Adds a new group.
		/// </summary>
		/// <param name="groupName"></param>
        /// <param name="addressBook"></param>
		/// <returns></returns>
		public vCard AddGroup(Uri addressBook, string groupName)
		{
			vCard card = new vCard();
			card.FormattedName = groupName;
			card.Name = new CardDav.Card.Name(groupName);
			// Marks the card as a group with the same kind item that GetGroups and IsGroup look
			// for.
			card.Items.Add("X-ADDRESSBOOKSERVER-KIND", "", "group");
			// ID equals UID, so Save caches the group under its UID and builds its HREF from the
			// book URL.
			card.UID = Guid.NewGuid().ToString("d");
			card.ID = card.UID;
            return Save(addressBook, card);
		}

		/// <summary>
		/// Finds a contact given a list of search criterial.
		/// </summary>
		/// <param name="emailAddress"></param>
		/// <param name="fullName"></param>
		/// <param name="firstName"></param>
		/// <param name="lastName"></param>
		/// <param name="companyName"></param>
		/// <param name="fileAs"></param>
		/// <returns></returns>
		public List<vCard> FindContact(List<string> emailAddress, string fullName, string firstName, string lastName, string companyName, string fileAs)
		{
			// Searches only cached cards that are not groups. Null text criteria become empty, and
			// empty criteria match empty card fields.
			IEnumerable<vCard> allContacts = this.GetCards(false);
			fullName = fullName != null ? fullName : "";
			firstName = firstName != null ? firstName : "";
			lastName = lastName != null ? lastName : "";
			companyName = companyName != null ? companyName : "";
			fileAs = fileAs != null ? fileAs : "";
			return allContacts.Where(x =>
			{
				IEnumerable<EmailAddress> eAddresses = x.EmailAddresses.Cast<EmailAddress>();
				// Email passes when any card address equals any given address (trimmed,
				// case-insensitive), or when every given address is empty and the card has none.
				// An empty list counts as all empty.
				bool emailIsOk = eAddresses.Any(y => emailAddress.Any(z => Compare(z, y.Email))) || (emailAddress.All(string.IsNullOrEmpty) && x.EmailAddresses.Count == 0);
				if (!emailIsOk)
				{
					return false;
				}
				// This reassigns the captured fullName, so from the second card on the already
				// normalized value is normalized again.
				fullName = GetNormalizedContactName(fullName);
				string contactName = x.Name != null && !string.IsNullOrEmpty(x.FormattedName) ? x.FormattedName : "";
				string orgName = x.Organization.OrganizationName;
				// The preferred address, or else the first one, serves as the primary email. A
				// match on it alone satisfies the name part of the test.
				EmailAddress primaryEmail = eAddresses.FirstOrDefault(y => y.EmailType == EmailAddressType_enum.Preferred);
				if (primaryEmail == null)
				{
					primaryEmail = eAddresses.FirstOrDefault();
				}
				bool primaryEmailMatchIncoming = primaryEmail != null && !string.IsNullOrEmpty(primaryEmail.Email) && emailAddress.Any(z => Compare(z,primaryEmail.Email));
				bool fullNameCompare = CompareContactNames(fullName, contactName);
				bool fileAsCompare = CompareContactNames(fileAs, contactName);
				// An empty companyName matches only cards whose organization is null, empty or
				// blank, because both sides are trimmed to empty before comparing.
				bool organizationNameCompare = Compare(orgName, companyName);
				bool nameOk = x.Name != null && Compare(x.Name.FirstName, firstName) && Compare(x.Name.LastName, lastName);
				//This is because a company name can be an organization or a pickled name. In our backend we affix the company name with a "," as backend is outlook.
				if (!string.IsNullOrEmpty(fullName) && !string.IsNullOrEmpty(orgName) && CompareContactNames(fullName, orgName))
				{
					// A full name that equals the card's organization under CompareContactNames
					// also counts as a name match.
					fullNameCompare = true;
				}
				//We match: 1) all emails in the list and organization and contact name.
				return emailIsOk && (organizationNameCompare && (fullNameCompare || fileAsCompare || nameOk || primaryEmailMatchIncoming));
			}).ToList();
		}

		/// <summary>
		/// Compares two strings.
		/// </summary>
		/// <param name="strA"></param>
		/// <param name="strB"></param>
		/// <param name="ignoreCase"></param>
		/// <returns></returns>
		private bool Compare(string strA, string strB, bool ignoreCase = true)
		{
			// Nulls become empty and both sides are trimmed, then compared case-insensitively:
			// null and blank compare equal, as do " Bob " and "bob".
			strA = strA != null ? strA : "";
			strB = strB != null ? strB : "";
			strA = strA.Trim();
			strB = strB.Trim();
			return string.Compare(strA, strB, true) == 0;
		}
		/// <summary>
		/// Takes the fullname and tries to standize it.
		/// </summary>
		/// <param name="fullname"></param>
		/// <returns></returns>
		private string GetNormalizedContactName(string fullname)
		{
			if (string.IsNullOrEmpty(fullname))
			{
				return fullname;
			}

			// The patterns are tried in order and the first match wins. Each one rewrites the name
			// as the part after a comma, a space, then the part before it: "A, B (C)" gives "B A",
			// "X (A, B)" gives "B A", "Org", newline, "A, B" gives "B A", and "A, B", newline, "X"
			// gives "B A".
			var m = Regex.Match(fullname, @"(.*),(.*)\((.*)\)");
			// fullname contains lastname, emailDomain (displayname)
			if (m.Success)
			{
				fullname = m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
			}
			else
			{
				m = Regex.Match(fullname, @"(.*)\((.*),(.*)\)");
				// fullname contains emailDomain (LastName, FirstName)
				if (m.Success)
				{
					fullname = m.Groups[3].Value.Trim() + " " + m.Groups[2].Value.Trim();
				}
				else
				{
					m = Regex.Match(fullname, @"(.*)([\r\n]+)(.*),(.*)");
					// fullname contains organization \n lastname, firstname
					if (m.Success)
					{
						fullname = m.Groups[4].Value.Trim() + " " + m.Groups[3].Value.Trim();
					}
					else
					{
						m = Regex.Match(fullname, @"(.*),(.*)([\r\n]+)(.*)"); // fullname containslastname, firstname"\n"emailDomain 
						if (m.Success)
						{
							fullname = m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
						}
					}
				}
			}
			// fullname contains lastname, firstname
			if (fullname != null && fullname.Contains(","))
			{
				// A remaining comma form swaps its first two parts, and anything after a second
				// comma is dropped: "A, B, C" gives "B A".
				string[] words = fullname.Split(new char[] { ',' });
				fullname = words[1].Trim() + " " + words[0].Trim();
				return fullname.Trim();
			}
			if (!string.IsNullOrEmpty(fullname))
			{
				return fullname.Trim();
			}
			return fullname;
		}

		/// <summary>
		/// Compares two contact names.
		/// </summary>
		/// <param name="fullname1"></param>
		/// <param name="fullname2"></param>
		/// <returns></returns>
		private bool CompareContactNames(string fullname1, string fullname2)
		{
			// Commas and spaces are stripped before normalizing, so the comma patterns can no
			// longer match and normalization only trims. Word order must then agree: "A, B" and "A
			// B" both become "ab", while "B A" becomes "ba".
			if (!string.IsNullOrEmpty(fullname1))
			{
				fullname1 = fullname1.Replace(",", "");
				fullname1 = fullname1.Replace(" ", "");
			}
			if (!string.IsNullOrEmpty(fullname2))
			{
				fullname2 = fullname2.Replace(",", "");
				fullname2 = fullname2.Replace(" ", "");
			}
			fullname1 = GetNormalizedContactName(fullname1);
			fullname2 = GetNormalizedContactName(fullname2);

			if (!string.IsNullOrEmpty(fullname1))
			{
				fullname1 = fullname1.Trim().ToLower();
			}
			if (!string.IsNullOrEmpty(fullname2))
			{
				fullname2 = fullname2.Trim().ToLower();
			}
			// Two empty names count as equal, so an empty criterion matches a card without a
			// formatted name.
			if (string.IsNullOrEmpty(fullname1) && string.IsNullOrEmpty(fullname2))
			{
				return true;
			}
			return string.Compare(fullname1, fullname2, true) == 0;
		}

		/// <summary>
		/// Downloads the photo from the contact card.
		/// </summary>
		/// <param name="card"></param>
		/// <returns></returns>
		public Image DownloadPhoto(vCard card)
        {
            if (card.HasPhoto)
            {
                // A photo URI that does not start with http is returned from the card's embedded
                // Photo; http and https links are downloaded.
                if (!card.GetPhotoUri().StartsWith("http"))
                {
                    return card.Photo;
                }
                Uri photoUri = new Uri(card.GetPhotoUri());
                using (WebClient client = new WebClient())
                {
                    // Credentials are sent only to the configured server, so a photo hosted
                    // elsewhere is fetched without them.
                    if (IsEndpointServer(photoUri))
                    {
                        client.Credentials = new NetworkCredential(username, password);
                    }
                    return Image.FromStream(new MemoryStream(client.DownloadData(photoUri)));
                }
            }
            return null;
        }

        /// <summary>
        /// Determines if the uri points to the same scheme, host and port as the configured endpoint.
        /// </summary>
        /// <param name="uri"></param>
        /// <returns></returns>
        private bool IsEndpointServer(Uri uri)
        {
            Uri server;
            if (string.IsNullOrEmpty(endpointUri) || !Uri.TryCreate(endpointUri, UriKind.Absolute, out server))
            {
                return false;
            }
            return Uri.Compare(uri, server, UriComponents.SchemeAndServer, UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;
        }
    }
}
