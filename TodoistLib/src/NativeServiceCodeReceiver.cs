using System;
using System.Diagnostics;
using System.Net;
using System.Text;

namespace TodoistLib
{
    /// <summary>
    /// Sign-in through the user's own browser: opens Todoist's authorize page and waits on the
    /// loopback redirect for the code.
    /// </summary>
    class NativeServiceCodeReceiver : ITodoistAuthenticator
    {
        private const string ClosePageResponse =
      @"<html>
          <head><title>OAuth 2.0 Authentication Token Received</title></head>
          <body>
            Authorization response received. Please close window. 
          </body>
        </html>";

        /// <summary>
        /// Returns the code, or null when the answer carries none or its state does not match.
        /// </summary>
        public string GetAuth()
        {
            string state = Guid.NewGuid().ToString("N");
            string authorizeUrl = TodoistService.AuthorizeUrl(state);

            using (HttpListener listen = new HttpListener())
            {
                listen.Prefixes.Add(TodoistAccessKeys.REDIRECT);
                listen.Start();
                Process.Start(authorizeUrl);

                // GetContext blocks until the browser comes back to the redirect address.
                HttpListenerContext context = listen.GetContext();
                var query = context.Request.QueryString;
                context.Response.Close(Encoding.UTF8.GetBytes(ClosePageResponse), true);

                return query["state"] == state ? query["code"] : null;
            }
        }
    }
}
