using System.Windows.Forms;

namespace GoogleLib.Authentication
{
	/// <summary>
	/// The embedded-browser sign-in window that UsernameHandler names; sign-in runs in the system
	/// browser (NativeServiceCodeReceiver), so nothing opens this window.
	/// </summary>
	public class AuthorizeWindow : Form
	{
	}
}
