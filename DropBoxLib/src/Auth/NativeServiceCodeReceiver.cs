/*
 * Runs the OAuth2 authorization-code flow for a desktop app. GetAuthToken builds an authorize URL
 * with a random state and opens it with launchBrowser, which reads the default browser from the
 * registry. It then blocks on an HttpListener at the redirect address until one request arrives. A
 * waiting dialog runs on a background task; aborting it sends a short-timeout request to the
 * redirect address so the listener wakes. The code from the redirect is kept only if its state
 * matches, and GetAccessToken trades it at the token endpoint for tokens.
 */
using Dropbox.Api;
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DropBoxLib.Auth
{
    /// <summary>
    /// OAuth2 authorization code receiver via native app.
    /// </summary>
    /// <see cref="https://www.dropbox.com/developers/reference/oauth-guide#auths-from-installed-apps"/>
    public class NativeServiceCodeReceiver
    {
        /// <summary>
        /// Sent back to the browser after the redirect; its script tries to close the tab, once at
        /// once and again after one second.
        /// </summary>
        private const string ClosePageResponse = @"<html>
          <head><title>OAuth 2.0 Authentication Token Received</title></head>
          <body>
            Received verification code. Closing...
            <script type='text/javascript'>
              window.setTimeout(function() {
                  window.open('', '_self', ''); 
                  window.close(); 
                }, 1000);
              // if (window.opener) { window.opener.checkToken(); }
              window.close();
            </script>
          </body>
        </html>";

        public NativeServiceCodeReceiver()
        {

        }


        /// <summary>
        /// Sends the code as a form POST with grant_type authorization_code and the same
        /// redirect_uri used in the authorize URL. The client id and secret go both as WebClient
        /// credentials and as form fields.
        /// </summary>
        public AccessTokenResponse GetAccessToken(string code)
        {
            //The OAuth 2 token endpoint where the native app can exchange the authorization code for token.
            var tokenEndpoint = "https://api.dropboxapi.com/oauth2/token";
            using (var client = new WebClient())
            {
                client.Credentials = new NetworkCredential(DropboxAccessKeys.CLIENT_ID, DropboxAccessKeys.CLIENT_SECRET);
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";//for post

                var response = client.UploadValues(tokenEndpoint, new NameValueCollection()
                {
                    { "code", code},
                    { "grant_type", "authorization_code"},
                    { "redirect_uri", DropboxAccessKeys.REDIRECT},
                    { "client_id", DropboxAccessKeys.CLIENT_ID},
                    { "client_secret", DropboxAccessKeys.CLIENT_SECRET}
                });
                // UploadValues throws WebException on an error status, so this only parses a
                // success body; DropBoxNotesService.Authorize turns that exception into a readable
                // message.
                var item = (Newtonsoft.Json.Linq.JObject)Newtonsoft.Json.JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(response));
                return new AccessTokenResponse
                {
                    access_token = (string)item["access_token"],
                    refresh_token = (string)item["refresh_token"],
                    expires_in = DateTime.Now.AddSeconds((int)item["expires_in"]),
                    uid = (string)item["uid"],
                    account_id = (string)item["account_id"],
                    token_type = (string)item["token_type"]
                };
              
            }
        }

        /// <summary>
        /// Blocks the calling thread until the browser redirect or the dialog's abort reaches the
        /// listener, then returns the exchanged tokens.
        /// </summary>
        public AccessTokenResponse GetAuthToken()
        {
            // The "N" format gives 32 hex digits with no dashes; the value is compared with the
            // state returned on the redirect.
            var state = Guid.NewGuid().ToString("N");
            // Offline access asks Dropbox to issue a refresh token along with the access token.
            var authorizeUri = DropboxOAuth2Helper.GetAuthorizeUri(
                OAuthResponseType.Code, DropboxAccessKeys.CLIENT_ID, new Uri(DropboxAccessKeys.REDIRECT), state,
                tokenAccessType: TokenAccessType.Offline);
           
             // Starts empty so the state lookup below yields null instead of throwing if listening
             // fails.
             var qs=    new NameValueCollection();

            // Set on the background task and read on this thread; it can still be null here if the
            // form hasn't been created yet.
            AuthorizeWait authWait = null;
            using (var http = new HttpListener())
            {
                // The OAuth 2 endpoint where the native app can get the authorization code.
                http.Prefixes.Add(DropboxAccessKeys.REDIRECT);
                try
                {
                    Task.Factory.StartNew(() =>
                    {
                
                        authWait = new AuthorizeWait();
                        authWait.StartPosition = FormStartPosition.CenterScreen;
                        // On Abort, a GET to the redirect address with a 2-second timeout gives
                        // GetContext a request to return; it carries no state, so the code below
                        // is null.
                        if (authWait.ShowDialog() == DialogResult.Abort)
                        {
                            using (var wb = new MyWebClient())
                            {
                                wb.DownloadStringAsync(new Uri(DropboxAccessKeys.REDIRECT));
                            }
                        }

                    });
                    var proc = launchBrowser(authorizeUri.ToString());
                    if (proc != null)
                    {
                        proc.EnableRaisingEvents = true;
                    }
                    http.Start();
                    // Waits for exactly one request; only the first one to arrive is handled.
                    var ctx = http.GetContext();
                    
                     qs = ctx.Request.QueryString;

                    // Passing true sends the close page synchronously before the connection is
                    // closed.
                    ctx.Response.Close(Encoding.UTF8.GetBytes(ClosePageResponse), true);
                    if (authWait != null)
                    {
                        if (authWait.Visible)
                        {
                            // The form belongs to the task's thread, so Close must run there
                            // through Invoke.
                            authWait.Invoke(new MethodInvoker(() => authWait.Close()));
                            
                        }
                   
                    }
                    if (proc != null)
                    {
                        if (!proc.HasExited)
                        {
                            // Asks the launched browser to close its main window; proc is null
                            // when no new process was started.
                            proc.CloseMainWindow();
                        }
                    }
                }
              
                catch (Exception ex)
                {
                    // Errors are shown and swallowed; the flow goes on with whatever query string
                    // was captured.
                    MessageBox.Show(ex.StackTrace);
                    MessageBox.Show(ex.Message);
                }
                finally
                {
                    // Closing frees the URL prefix so a later run can listen on the same port.
                    http.Close();
                }
                // Ordinal match against the original state; a missing or different state gives a
                // null code.
                var code = string.Equals(qs["state"], state, StringComparison.Ordinal) ? qs["code"] : null;
                return GetAccessToken(code);
            }

        }
        /// <summary>
        /// Caps requests at 2000 ms so the abort request cannot hang the dialog's thread.
        /// </summary>
        private class MyWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest w = base.GetWebRequest(uri);
                w.Timeout = 2000;
                return w;
            }
        }

        public Process launchBrowser(string url)
        {
            string browserPath = null;
            string arguments = null;

            // UserChoice's Progid names the user's default handler for http links.
            using (var userKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                        @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (userKey != null)
                {
                    string openCommand = null;
                    object progId = userKey.GetValue("Progid");
                    // The default value of <Progid>\shell\open\command is that handler's command
                    // line.
                    using (var cmdKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(
                         string.Format(@"{0}\shell\open\command", progId)))
                    {
                        if (cmdKey != null)
                        {
                            openCommand = cmdKey.GetValue(null) as string;
                        }
                    }
                    if (!string.IsNullOrEmpty(openCommand))
                    {
                        // Takes the first token, quoted or bare, as the executable, e.g.
                        // "\"C:\\App\\app.exe\" -- \"%1\"" gives C:\App\app.exe.
                        browserPath = System.Text.RegularExpressions.Regex.Match(
                            openCommand, "\"{0,1}([^\"]*)\"{0,1}\\s*(.*)").Groups[1].Value;
                    }
                    // An empty or missing executable path falls back to shell launch below.
                    if (string.IsNullOrEmpty(browserPath) || !File.Exists(browserPath))
                    {
                        browserPath = null;
                    }
                    if (progId != null)
                    {
                        // Three known ProgIDs get a new-window flag; any other ProgID gets no
                        // extra argument.
                        switch (progId.ToString().ToLower())
                        {
                            case "chromehtml":
                                arguments = "--new-window ";
                                break;
                            case "firefoxurl":
                                arguments = "-new-window ";
                                break;
                            case "ie.http":
                                arguments = "-noframemerging";
                                break;
                            default:
                                
                                break;
                        }
                    }
                }
            }
            Process proc = null;
            if (!string.IsNullOrEmpty(browserPath))
            {
                // The URL is quoted after the flags; UseShellExecute false runs the executable
                // directly.
                proc = Process.Start(new ProcessStartInfo(browserPath, arguments +
                                                                        " \"" + url + "\"")
                { UseShellExecute = false });
            }
            else
            {
                // Shell launch by URL association; Process.Start can return null if an existing
                // process handles it.
                proc = Process.Start(url);
            }

            return proc;
        }
    }
}
