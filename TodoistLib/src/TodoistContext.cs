using System;
using System.Net;

using ObjectCache;

namespace TodoistLib
{
    /// <summary>
    /// Sign-in state and local cache of one Todoist account. Key is the access token sent as the
    /// Bearer header; Token holds the authorization code it was exchanged for.
    /// </summary>
    public class TodoistContext
    {
        private CookieCollection _cookies = new CookieCollection();
        private DateTime _tokenExpiry = DateTime.MinValue;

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

        public string Token { get; set; }

        public string RefreshToken { get; set; }

        public string Key { get; set; }

        /// <summary>
        /// Stays null until assigned; TodoistService refuses a context without one.
        /// </summary>
        public JsonObjectCache Cache { get; set; }

        public string Username { get; set; }
    }
}
