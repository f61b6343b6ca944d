/*
 * Runs an OAuth sign-in in a modal window that holds a WebBrowser, and returns the code from the
 * redirect. GetAuth sets a fresh random state, loads the authorize page and blocks in ShowDialog.
 * OnNavigating checks every navigation; when one reaches the registered redirect address, it
 * cancels it, keeps the code only if the state matches, and closes the window.
 */
using System;
using System.Web;
using System.Windows.Forms;

namespace TodoistLib
{
    /// <summary>
    /// Sign-in inside an embedded browser window: the window closes itself when Todoist redirects
    /// to the registered address, and the code is read from that address.
    /// </summary>
    class TodoistAuthWindow : Form, ITodoistAuthenticator
    {
        private WebBrowser _browser;
        private string _code;
        private string _state;

        public TodoistAuthWindow()
        {
            this.Text = "Todoist";
            this.Width = 800;
            this.Height = 640;
            this.StartPosition = FormStartPosition.CenterScreen;
            _browser = new WebBrowser() { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
            _browser.Navigating += OnNavigating;
            this.Controls.Add(_browser);
        }

        public string GetAuth()
        {
            _code = null;
            // A new 32-hex-digit value for each call, so a redirect left over from an earlier
            // attempt fails the state check.
            _state = Guid.NewGuid().ToString("N");
            _browser.Navigate(TodoistService.AuthorizeUrl(_state));
            this.ShowDialog();
            return _code;
        }

        private void OnNavigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if (!e.Url.ToString().StartsWith(TodoistAccessKeys.REDIRECT, StringComparison.OrdinalIgnoreCase))
                return;

            e.Cancel = true;
            var query = HttpUtility.ParseQueryString(e.Url.Query);
            if (query["state"] == _state)
                _code = query["code"];
            // The close is queued through BeginInvoke rather than made inside the Navigating
            // handler itself.
            this.BeginInvoke(new CloseWindowHandler(this.Close));
        }
    }
}
