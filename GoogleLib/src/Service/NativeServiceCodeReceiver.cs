/*
 * Completes the browser step of an OAuth 2.0 sign-in for the Google client library. It picks a
 * loopback redirect URI, starts an HttpListener on it, opens the authorization URL in the user's
 * default browser and waits for the one redirect request that carries the result. A waiting dialog
 * runs on a separate task, and closing it with Abort sends a request to the same redirect URI, so
 * the wait ends with no query values and the method throws. The browser is found through the
 * registry's http association, with a plain Process.Start launch as fallback.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Requests;
using Google.Apis.Auth.OAuth2.Responses;

using System.IO;
using Microsoft.Win32;
using System.Linq;

namespace GoogleLib.Service
{
    /// <summary>
    /// Receives authorization codes using a loopback request from the default browser.
    /// </summary>
    internal class NativeServiceCodeReceiver : ICodeReceiver
    {
        const string LoopbackCallback = "http://localhost:{0}/authorize/";
        /// <summary>
        /// Sent back to the browser after the redirect; its onload handler asks the browser to
        /// close the window.
        /// </summary>
        const string ClosePageResponse =
@"<html>
          <head><title>OAuth 2.0 Authentication Token Received</title></head>
          <body onload=""window.close();"">
            Google account authorization response received. Please close this window. 
          </body>
        </html>";

        /// <summary>
        /// Cached by RedirectUri; null until its first read.
        /// </summary>
        private string redirectUri;

        public AuthMode AuthMode { get; set; } = AuthMode.InternetExplorer;

        /// <summary>
        /// Gets the redirect URI used by this <see cref="NativeServiceCodeReceiver" />.
        /// </summary>
        public string RedirectUri
        {
            // The first read picks a port and caches the URI, so the listener prefix and the
            // cancel request in ReceiveCodeAsync reach the same address.
            get
            {
                // Return the cached URI if it was set.
                if (!string.IsNullOrEmpty(redirectUri))
                {
                    return redirectUri;
                }

                // Create a new redirect URI if one was not cached.
                return redirectUri = string.Format(LoopbackCallback, GetRandomUnusedPort());
            }
        }

        private static bool IsWindowsXP()
        {
            // True for major version 5 with a minor number other than 0, such as 5.1 or 5.2.
            return Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor != 0;
        }

        /// <summary>
        /// Returns a port on the loopback address that is currently not in use.
        /// </summary>
        private static int GetRandomUnusedPort()
        {
            // On this path no socket is opened; the port is chosen at random and not checked for
            // use.
            if (IsWindowsXP())
            {
                // Next(1, 4000) yields 1 to 3999, so the port lies between 8089 and 12087.
                return 8088 + new Random().Next(1, 4000);
            }

            // Port 0 lets the operating system assign a free loopback port, which is read back and
            // then released so HttpListener can bind it.
            TcpListener portListener = new TcpListener(IPAddress.Loopback, 0);
            try
            {
                portListener.Start();
                return ((IPEndPoint)portListener.LocalEndpoint).Port;
            }
            finally
            {
                portListener.Stop();
            }
        }

        public string Username { get; set; }

        /// <summary>
        /// Receives the authorization code.
        /// </summary>
        public async Task<AuthorizationCodeResponseUrl> ReceiveCodeAsync(AuthorizationCodeRequestUrl url, CancellationToken taskCancellationToken)
        {
            // Compose the request
            string authorizationUrl = url.Build().ToString();

            // Stays empty if the listener fails or the wait is cancelled, which leads to the
            // exception below.
            NameValueCollection _authValues = new NameValueCollection();
            AuthorizeWait authWait = null;

            // Creates a redirect URI using an available port on the loopback address.
            using (HttpListener listener = new HttpListener())
            {
                listener.Prefixes.Add(RedirectUri);
                try
                {
                    // The dialog runs modally on a task thread so this method can continue. If it
                    // returns Abort, a request to the redirect URI completes GetContextAsync with
                    // an empty query string.
                    new TaskFactory().StartNew(() =>
                    {
                        authWait = new AuthorizeWait();
                        authWait.StartPosition = FormStartPosition.CenterScreen;
                        if (authWait.ShowDialog() == System.Windows.Forms.DialogResult.Abort)
                        {
                            using (MyWebClient wbCancel = new MyWebClient())
                                wbCancel.DownloadStringAsync(new Uri(RedirectUri));
                        }
                    });

                    // Launches the authorization URL in the default browser.
                    Process authProcess = launchBrowser(authorizationUrl + "&login_hint=" + Uri.EscapeDataString(this.Username ?? string.Empty));
                    // Process.Start can return null when no new process is started, so every later
                    // use of authProcess checks for null.
                    if (authProcess != null)
                        authProcess.EnableRaisingEvents = true;

                    listener.Start();

                    // Waits for the redirect response on the loopback address.
                    // Described in section 5.4 of <see href="http://tools.ietf.org/html/rfc6749#section-5.4">The OAuth 2.0 Authorization Framework</see>
                    HttpListenerContext context = await listener.GetContextAsync().ConfigureAwait(false);

                    // Holds the redirect's query values, such as code and state on success or
                    // error when access is refused.
                    _authValues = context.Request.QueryString;

                    // Sends the close page response.
                    context.Response.Close(Encoding.UTF8.GetBytes(ClosePageResponse), true);

                    // Closes the browser window only when this method started the process and it
                    // is still running.
                    if (authProcess != null && !authProcess.HasExited)
                        authProcess.CloseMainWindow();

                    if (authWait != null && authWait.Visible)
                    {
                        // The dialog was created on the task's thread, so it has to be closed on
                        // that thread through BeginInvoke.
                        authWait.BeginInvoke((MethodInvoker)delegate ()
                        {
                            authWait.Close();
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Errors are shown to the user rather than rethrown; the empty-value check
                    // below then turns them into a failure.
                    System.Windows.Forms.MessageBox.Show(ex.Message);
                }
                finally
                {
                    listener.Close();
                }
            }

            // A cancelled wait and a caught error both arrive here with no values.
            if (_authValues.Count == 0)
            {
                throw new Exception("Failed to receive authorization. Please try again.");
            }
            // Builds the Authorization Code response from the returned data.
            return new AuthorizationCodeResponseUrl(_authValues.AllKeys.ToDictionary(k => k, k => _authValues[k]));
        }

        /// <summary>
        /// Looks up the user's chosen http handler and starts it directly with a new-window flag
        /// when its executable can be found. Otherwise the URL is handed to Process.Start. Returns
        /// the started process or null.
        /// </summary>
        public Process launchBrowser(string url)
        {
            string browserPath = null;
            string arguments = null;

            using (RegistryKey userChoiceKey = Registry.CurrentUser.OpenSubKey($"Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice"))
            {
                if (userChoiceKey != null)
                {
                    string openCommand = null;
                    // Try to look up the desired browser executable's path in the registry.
                    object progId = userChoiceKey.GetValue("Progid");

                    // Reads the handler's open command, whose default value holds the command
                    // line.
                    RegistryKey commandKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey($"{progId}\\shell\\open\\command");
                    if (commandKey != null)
                    {
                        openCommand = commandKey.GetValue(null) as string;
                    }

                    // Try to parse the path out of the above value. If that succeeds, launch the browser.
                    if (!string.IsNullOrEmpty(openCommand))
                    {
                        // Group 1 takes the text inside optional leading quotes, so
                        // "C:\b\chrome.exe" -- "%1" gives C:\b\chrome.exe. An unquoted path
                        // followed by arguments is captured whole, fails File.Exists below and
                        // falls back.
                        browserPath = Regex.Match(openCommand, @"""{0,1}([^""]*)""{0,1}\s*(.*)").Groups[1].Value;
                    }
                    if (string.IsNullOrEmpty(browserPath) || !File.Exists(browserPath))
                    {
                        browserPath = null;
                    }

                    if (progId != null)
                    {
                        // Matching is case-insensitive; any other browser gets no extra argument.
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
                        }
                    }
                }
            }
            Process launchedProcess = null;
            if (!string.IsNullOrEmpty(browserPath))
            {
                // The flag and the quoted URL are joined, giving for example --new-window  "url".
                // Null arguments leave just the quoted URL.
                launchedProcess = System.Diagnostics.Process.Start(new ProcessStartInfo(browserPath, arguments + $" \"{url}\"")
                {
                    UseShellExecute = false
                });
            }
            else
            {
                // Used when no handler executable was found in the registry.
                launchedProcess = System.Diagnostics.Process.Start(url);
            }
            return launchedProcess;
        }

        /// <summary>
        /// Gives each request it creates a 2000 ms timeout; in this class it is used only for the
        /// cancel request.
        /// </summary>
        class MyWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest request = base.GetWebRequest(uri);
                request.Timeout = 2000;
                return request;
            }
        }
    }
}
