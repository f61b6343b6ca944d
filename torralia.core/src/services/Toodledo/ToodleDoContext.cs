using System.Net;

namespace torralia.core.services.Toodledo
{
    /// <summary>
    /// Provides a typesafe way to pass context info around for Toodledo web service.
    /// Maintaining state information is necessary because ToodleDo enforces sessions.
    /// </summary>
    public class ToodleDoContext
    {
        // ToodleDo API_dev_key (live dev key)
        private string _appToken = "YOUR_TOODLEDO_APP_TOKEN";

        //official username
        private NetworkCredential _credentials = new NetworkCredential();
        
        //session cookies used for calls into ToodleDo API
        private CookieCollection _cookies = new CookieCollection();

        //session token used for calls into ToodleDo API
        private string _token;
        public CookieCollection Cookies { get { return _cookies; } set { _cookies = value; } }
        public string Token { get { return _token; } set { _token = value; } }

        /// <summary>
        /// Read-only; the app token is fixed for every session built from this context.
        /// </summary>
        public string AppToken { get { return _appToken; } }
        public NetworkCredential Credentials { get { return _credentials; } set { _credentials = value; } }

        /// <summary>
        /// Set per session and kept apart from Token.
        /// </summary>
        private string _key;
        public string Key { get { return _key; } set { _key = value; } }
    }
}
