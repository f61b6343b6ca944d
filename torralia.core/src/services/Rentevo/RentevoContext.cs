/*
 * Holds the session state for the service: credentials, cookies, a key and a token that callers
 * set and read, plus a fixed application token that is read-only.
 */
using System;
using System.Net;
using System.Windows.Forms;
using torralia.core;
using torralia.core.services;


namespace torralia.core.services.Rentevo
{
    public class RentevoContext
    {
        /// <summary>
        /// Credentials and cookies start as empty objects rather than null, so readers can use them
        /// before anything is assigned.
        /// </summary>
        private NetworkCredential _credentials = new NetworkCredential();
        private CookieCollection _cookies = new CookieCollection();
        private string _appToken = "YOUR_RENTEVO_APP_TOKEN";
        private string _key;
        private string _token;

        public CookieCollection Cookies { set { _cookies = value; } get { return _cookies; } }
        public string Token { set { _token = value; } get { return _token; } }
        public String AppToken { get { return _appToken; } }
        public NetworkCredential Credentials { set { _credentials = value; } get { return _credentials; } }
        public String Key { set { _key = value; } get { return _key; } }
    }
}
