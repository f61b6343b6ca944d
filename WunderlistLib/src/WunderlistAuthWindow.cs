using System;
using System.Drawing;
using System.Web;
using System.Windows.Forms;

namespace WunderlistLib
{
    /// <summary>
    /// Sign-in in an embedded browser window: the code is read from the redirect the authorize
    /// page makes, and the window closes. The window is only built when a sign-in is needed.
    /// </summary>
    class WunderlistAuthWindow : IWunderlistAuthenticator
    {
        public string GetAuth()
        {
            string code = null;
            using (var window = new Form { Text = "Wunderlist Authorization", ClientSize = new Size(640, 600) })
            using (var browser = new WebBrowser { Dock = DockStyle.Fill })
            {
                window.Controls.Add(browser);
                browser.Navigating += (s, e) =>
                {
                    if (!e.Url.ToString().StartsWith(NativeServiceCodeReceiver.LoopbackCallback, StringComparison.OrdinalIgnoreCase)) return;
                    e.Cancel = true;
                    code = HttpUtility.ParseQueryString(e.Url.Query)["code"];
                    window.Close();
                };
                browser.Navigate(NativeServiceCodeReceiver.AuthorizeUrl("1"));
                window.ShowDialog();
            }
            return code;
        }
    }
}
