using System;
using System.Windows.Forms;

namespace GoogleLib.Authentication
{
	/// <summary>
	/// Sign-in inside an embedded browser: opens the authorization address, tells the owner which
	/// account signs in (Username), and closes itself when the browser reaches the redirect address,
	/// leaving the answer's address in ResponseUri.
	/// </summary>
	public class AuthorizeWindow : Form
	{
		private readonly WebBrowser _browser;
		private readonly string _redirectUri;

		public event UsernameHandler OnUsername;
		public string Username { get; set; }
		public Uri ResponseUri { get; private set; }

		public AuthorizeWindow(string authorizationUrl, string redirectUri)
		{
			Text = "Google";
			Width = 800;
			Height = 640;
			StartPosition = FormStartPosition.CenterScreen;
			_redirectUri = redirectUri;
			_browser = new WebBrowser { Dock = DockStyle.Fill, ScriptErrorsSuppressed = true };
			_browser.Navigating += (s, e) =>
			{
				if (!e.Url.ToString().StartsWith(_redirectUri, StringComparison.OrdinalIgnoreCase)) return;
				e.Cancel = true;
				ResponseUri = e.Url;
				BeginInvoke(new CloseWindowHandler(Close));
			};
			Controls.Add(_browser);
			Shown += (s, e) =>
			{
				OnUsername?.Invoke(this);
				_browser.Navigate(authorizationUrl + (string.IsNullOrEmpty(Username) ? "" : "&login_hint=" + Uri.EscapeDataString(Username)));
			};
		}
	}
}
