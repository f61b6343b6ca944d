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
        private const string Callback = "http://localhost:8095/auth/";

        public string GetAuth()
        {
            string code = null;
            using (var window = new Form { Text = "Wunderlist Authorization", ClientSize = new Size(640, 600) })
            using (var browser = new WebBrowser { Dock = DockStyle.Fill })
            {
                window.Controls.Add(browser);
                browser.Navigating += (s, e) =>
                {
                    if (!e.Url.ToString().StartsWith(Callback, StringComparison.OrdinalIgnoreCase)) return;
                    e.Cancel = true;
                    code = HttpUtility.ParseQueryString(e.Url.Query)["code"];
                    window.Close();
                };
                browser.Navigate(string.Format("https://www.wunderlist.com/oauth/authorize?client_id={0}&redirect_uri={1}&state=1",
                    WunderlistAccessKeys.CLIENT_ID, Uri.EscapeDataString(Callback)));
                window.ShowDialog();
            }
            return code;
        }
    }
}
