using System.Drawing;
using System.Windows.Forms;

namespace GoogleLib.Service
{
	/// <summary>
	/// Shown while the browser sign-in runs. Cancel ends the dialog with Abort, which makes the code
	/// receiver stop waiting; the receiver closes the dialog itself once the browser answers.
	/// </summary>
	internal class AuthorizeWait : Form
	{
		public AuthorizeWait()
		{
			Text = "Google";
			ClientSize = new Size(360, 110);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			var label = new Label { Text = "Waiting for Google authorization in your browser ...", AutoSize = false, Bounds = new Rectangle(12, 15, 336, 40) };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Abort, Bounds = new Rectangle(273, 72, 75, 25) };
			Controls.Add(label);
			Controls.Add(cancel);
			CancelButton = cancel;
		}
	}
}
