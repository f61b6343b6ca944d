/*
 * Gets an authorization code by sending the user's browser to the authorize page and listening on
 * a loopback address for the redirect. GetAuth shows a waiting dialog on a background task, starts
 * the browser through launchBrowser, then blocks on the listener until one request arrives, whose
 * query string supplies the code. Cancelling the dialog sends a request to the loopback address
 * through MyWebClient, which wakes the blocked listener. After a request arrives, the dialog and
 * the launched browser window are closed.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;

namespace ToodledoLib
{
    using System.Net;
    using Microsoft.Win32;
    using System.Diagnostics;
    using System.Collections.Specialized;

    class NativeServiceCodeReceiver : IToodledoAuthenticator
    {
        private const string LoopbackCallback = "http://localhost:8012/auth/";
        private const string ClosePageResponse =
      @"<html>
          <head><title>OAuth 2.0 Authentication Token Received</title></head>
          <body>
            Authorization response received. Please close window. 
          </body>
        </html>";
        public AuthMode AuthMode { get; set; }


        public NativeServiceCodeReceiver() {
            
            this.AuthMode = AuthMode.InternetExplorer;
        }


        public string Username{ get; set;}

        public string GetAuth()
        {
            string authorizeUrl = "https://api.toodledo.com/3/account/authorize.php?response_type=code&client_id="
                                    + "YOUR_CLIENT_ID" + "&state=1234&scope=tasks%20notes%20write";

            // Starts empty so that when the listener fails, the catch and finally still reach the
            // return, and query["code"] gives null instead of throwing.
            NameValueCollection query = new NameValueCollection();
            // Assigned on the dialog's task, so the main thread must allow for it still being
            // null.
            AuthorizeWait authWait = null;

            using(HttpListener listen = new HttpListener())
            {
                listen.Prefixes.Add(LoopbackCallback);

                try
                {

                    TaskFactory taskFactory = new TaskFactory();
                    // The dialog runs its own ShowDialog loop on a task thread, leaving this
                    // thread free to block in GetContext.
                    taskFactory.StartNew(() =>
                    {
                        authWait = new AuthorizeWait();
                        authWait.StartPosition = FormStartPosition.CenterScreen;
                        if (authWait.ShowDialog() == DialogResult.Abort)
                        {
                            // On cancel, a plain request to the loopback prefix makes GetContext
                            // return; it carries no code, so GetAuth returns null.
                            using (MyWebClient client = new MyWebClient())
                            {
                                client.DownloadStringAsync(new Uri(LoopbackCallback));
                            }
                        }
                    });
                    Process p = this.launchBrowser(authorizeUrl);
                    
                    if (p != null)
                    {
                        p.EnableRaisingEvents = true;
                    }
                    listen.Start();

                    // Note: The GetContext method blocks while waiting for a request. 
                    HttpListenerContext context = listen.GetContext();
                    
                    query = context.Request.QueryString;

                    context.Response.Close(Encoding.UTF8.GetBytes(NativeServiceCodeReceiver.ClosePageResponse), true);
                     // Invoke runs Close on the thread that created the dialog, as WinForms
                     // requires.
                     if (authWait != null && authWait.Visible)
                            authWait.Invoke((MethodInvoker)delegate {
                                authWait.Close();
                            });
                    // Process.Start with a bare URL may return null, so only a started process
                    // that is still running is asked to close.
                    if (p != null && !p.HasExited)
                        p.CloseMainWindow();
                    
                }
                catch (Exception e)
                {
                    MessageBox.Show(e.StackTrace);
                    MessageBox.Show(e.Message);
                }
                finally
                {
                    listen.Close();
                }
              
            }
            return query["code"];
        }

        
        

        


        /// <summary>
        /// Takes the executable from the open command of the user's chosen http ProgId and adds a
        /// new-window switch for known ProgIds; without an existing executable, the URL is handed
        /// to the shell.
        /// </summary>
        public Process launchBrowser(string url)
        {
            string browserPath = null;
            string arguments = null;
            using (RegistryKey userChoiceKey =
                   Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice"))
            {
                if (userChoiceKey != null)
                {
                    // determine the http association
                    string command = null;
                    object progIdValue = userChoiceKey.GetValue("Progid");
                    RegistryKey cmdKey = Registry.ClassesRoot.OpenSubKey(string.Format(@"{0}\shell\open\command", progIdValue));
                        if (cmdKey != null)
                        {
                            command = cmdKey.GetValue(null) as string;
                        }
                    // The pattern takes the first token, quoted or not: for "\"C:\\b\\x.exe\" --
                    // \"%1\"" group 1 is C:\b\x.exe.
                    if (!string.IsNullOrEmpty(command))
                    {
                        // get the path to the executable
                        browserPath = System.Text.RegularExpressions.Regex.Match(command, "\"{0,1}([^\"]*)\"{0,1}\\s*(.*)").Groups[1].Value;
                    }
                    if (string.IsNullOrEmpty(browserPath) || !File.Exists(browserPath))
                    {
                        // not found?
                        browserPath = null;
                    }

                    if (progIdValue != null)
                    {
                        // Compared in lowercase; any other ProgId gets no extra arguments.
                        switch (progIdValue.ToString().ToLower())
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
            Process p = null;
            if (!string.IsNullOrEmpty(browserPath))
            {
                // Without shell execute the executable runs directly, with the URL quoted after
                // the arguments.
                p = Process.Start(new ProcessStartInfo(browserPath, arguments + " \"" + url + "\"") { UseShellExecute = false });
            }
            else
            {
                p = Process.Start(url);
            }

            return p;
        }//end launch browser
        class MyWebClient : WebClient
        {
            protected override WebRequest GetWebRequest(Uri uri)
            {
                WebRequest request = base.GetWebRequest(uri);
                // Two seconds keeps the cancel request from hanging when nothing answers on the
                // loopback address.
                request.Timeout = 2000;
                return request;
            }
        }
    }
}
