using System;
using System.Diagnostics;
using System.Net;
using System.Text;

namespace WunderlistLib
{
    /// <summary>
    /// Sign-in through the default browser: the authorize page redirects to a listener on
    /// localhost, whose request carries the code.
    /// </summary>
    class NativeServiceCodeReceiver : IWunderlistAuthenticator
    {
        internal const string LoopbackCallback = "http://localhost:8095/auth/";
        private const string ClosePageResponse =
            "<html><head><title>Authorization received</title></head><body>Authorization response received. Please close window.</body></html>";

        /// <summary>
        /// The authorize page, redirecting to LoopbackCallback with the given state.
        /// </summary>
        internal static string AuthorizeUrl(string state)
        {
            return string.Format("https://www.wunderlist.com/oauth/authorize?client_id={0}&redirect_uri={1}&state={2}",
                WunderlistAccessKeys.CLIENT_ID, Uri.EscapeDataString(LoopbackCallback), state);
        }

        public string GetAuth()
        {
            var state = Guid.NewGuid().ToString("N");
            var authorizeUrl = AuthorizeUrl(state);

            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(LoopbackCallback);
                listener.Start();
                Process.Start(authorizeUrl);
                var context = listener.GetContext();
                var query = context.Request.QueryString;
                context.Response.Close(Encoding.UTF8.GetBytes(ClosePageResponse), true);
                // A reply for another request is not taken.
                return query["state"] == state ? query["code"] : null;
            }
        }
    }
}
