/*
 * Per-login state bag: credentials, cookies, the user, the session record, a JsonObjectCache, and
 * a fixed app token exposed as ApiKey.
 */
using System;
using System.Xml.Serialization;
using System.Net;

using ObjectCache;

namespace PocketInformantLib
{
    [XmlRoot("contexts")]
	public class PISessionContext
	{
		/// <summary>
		/// ApiKey reads this field and has no setter, so the token can change only here.
		/// </summary>
		String _appToken = "YOUR_APP_TOKEN";
        NetworkCredential _credentials = new NetworkCredential();
		CookieCollection _cookies = new CookieCollection();
        /// <summary>
        /// User, Session and the cache stay null until they are assigned, while Credentials and
        /// Cookies start as empty objects.
        /// </summary>
        PIUser _user;
        PISession _session;
        JsonObjectCache _objectCache;

        public JsonObjectCache Cache
        {
            get { return this._objectCache; }
            set { this._objectCache = value; }
        }
        public PISession Session
        {
            get { return this._session; }
            set { this._session = value; }
        }
		public CookieCollection Cookies {
			get { return _cookies; }
			set { this._cookies = value; }
		}
		public PIUser User {
			get { return _user; }
			set { _user = value; }
		}
		public String ApiKey {
			get { return _appToken; }
		}
		public NetworkCredential Credentials {
			get { return _credentials; }
			set { this._credentials = value; }
		}
	}
}
