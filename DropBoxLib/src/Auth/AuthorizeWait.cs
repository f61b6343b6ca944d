using System.Drawing;
using System.Windows.Forms;

namespace DropBoxLib.Auth
{
    /// <summary>
    /// Shown while the sign-in runs in the browser. Cancel closes it with DialogResult.Abort; the
    /// receiver then wakes its listener. The receiver closes it when the reply has come.
    /// </summary>
    public class AuthorizeWait : Form
    {
        public AuthorizeWait()
        {
            Text = "Authorization";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 110);
            var label = new Label { Text = "Waiting for the authorization in your web browser. Sign in there and allow access.", Location = new Point(12, 12), Size = new Size(336, 44) };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Abort, Location = new Point(273, 72), Size = new Size(75, 25) };
            Controls.Add(label);
            Controls.Add(cancel);
            CancelButton = cancel;
        }
    }
}
