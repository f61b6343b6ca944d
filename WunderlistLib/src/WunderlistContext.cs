/*
 * Holds one session's credentials, tokens, cookies and cache as plain get/set properties, with no
 * checks or locking, so callers set and read each value directly.
 */
using System;
using Newtonsoft.Json;
using System.Net;

using ObjectCache;

namespace WunderlistLib
{
    public class WunderlistContext
    {
        private string _appToken = "YOUR_APP_TOKEN";
        
        private string _key;
        private string _token;
        private string _refreshToken;
        private NetworkCredential _credentials = new NetworkCredential();
        private CookieCollection _cookies = new CookieCollection();
        
        /// <summary>
        /// Starts at DateTime.MinValue, so an unset expiry compares earlier than any real time; it
        /// is exposed as RefreshTokenExpiry.
        /// </summary>
        private DateTime _tokenExpiry = DateTime.MinValue;
        
        private JsonObjectCache _cache;

        public CookieCollection Cookies
        {
            get { return _cookies; }
            set { _cookies = value; }
        }

        public DateTime RefreshTokenExpiry
        {
            get { return _tokenExpiry; }
            set { _tokenExpiry = value; }
        }

        public string Token
        {
            get
            {
                return _token;
            }
            set { _token = value; }
        }

        public string RefreshToken
        {
            get { return _refreshToken; }
            set { _refreshToken = value; }
        }
        
        /// <summary>
        /// Read-only: only the field initializer sets this value, since no setter or constructor
        /// assigns it.
        /// </summary>
        public string AppToken
        {
            get
            {
                return _appToken;
            }
        }

        public string Key
        {
            get
            {
                return _key;
            }
            set { _key = value; }
        }

        /// <summary>
        /// Null until a caller assigns one; no default cache is created.
        /// </summary>
        public JsonObjectCache Cache
        {
            get
            {
                return _cache;
            }
            set { _cache = value; }
        }

        public string Username { get; set; }
    }
}
