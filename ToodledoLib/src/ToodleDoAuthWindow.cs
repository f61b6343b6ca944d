using System;
using System.Drawing;
using System.Web;
using System.Windows.Forms;

namespace ToodledoLib
{
    /// <summary>
    /// Sign-in in an embedded browser window: the code is read from the redirect the authorize
    /// page makes, and the window closes. The window is only built when a sign-in is needed.
    /// </summary>
    class ToodleDoAuthWindow : IToodledoAuthenticator
    {
        private const string Callback = "http://localhost:8012/auth/";

        public string GetAuth()
        {
            string code = null;
            using (var window = new Form { Text = "Toodledo Authorization", ClientSize = new Size(640, 600) })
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
                browser.Navigate("https://api.toodledo.com/3/account/authorize.php?response_type=code&client_id="
                    + "YOUR_CLIENT_ID" + "&state=1234&scope=tasks%20notes%20write");
                window.ShowDialog();
            }
            return code;
        }
    }
}
