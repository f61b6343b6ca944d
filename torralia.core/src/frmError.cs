/*
 * Shows a modal error dialog with a message and, when given, the exception's text and stack trace,
 * and writes both to the trace log. A positive auto-close count starts a one-second timer that
 * counts down and closes the dialog at zero.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace torralia.core
{
	/// <summary>
	/// Shows an error message with the exception's details. A positive autoClose closes the dialog
	/// after that many seconds; -1 keeps it open until OK.
	/// </summary>
	public class frmError : Form
	{
		private Label lblMessage;
		private TextBox txtDetails;
		private Button btnOK;
		private Timer timer1;
		private int m_autoClose;

		public frmError(string message, Exception ex) : this(message, ex, -1)
		{
		}

		public frmError(string message, Exception ex, int autoClose)
		{
			InitializeComponent();
			lblMessage.Text = message;
			// A null exception leaves the details box empty, which the static Show overloads
			// always do.
			txtDetails.Text = ex == null ? "" : Controller.GetExceptionMessage(ex) + Environment.NewLine + Environment.NewLine + ex.ToString();
			m_autoClose = autoClose;
			// Zero or a negative count never starts the timer, so the dialog waits for OK.
			if (m_autoClose > 0)
			{
				timer1.Start();
			}
			torralia.core.utility.EventLogger.Trace("Error dialog: " + message + " " + txtDetails.Text);
		}

		public static void Show(string message)
		{
			Show(message, -1);
		}

		public static void Show(string message, int autoClose)
		{
			using (frmError frm = new frmError(message, null, autoClose))
			{
				frm.ShowDialog();
			}
		}

		private void InitializeComponent()
		{
			this.lblMessage = new Label();
			this.txtDetails = new TextBox();
			this.btnOK = new Button();
			this.timer1 = new Timer();
			this.lblMessage.Location = new Point(12, 12);
			this.lblMessage.Size = new Size(460, 40);
			this.txtDetails.Location = new Point(12, 56);
			this.txtDetails.Size = new Size(460, 160);
			this.txtDetails.Multiline = true;
			this.txtDetails.ReadOnly = true;
			this.txtDetails.ScrollBars = ScrollBars.Both;
			this.btnOK.Location = new Point(397, 226);
			this.btnOK.Text = "OK";
			this.btnOK.DialogResult = DialogResult.OK;
			this.timer1.Interval = 1000;
			this.timer1.Tick += new EventHandler(this.OnTimer);
			this.AcceptButton = this.btnOK;
			this.ClientSize = new Size(484, 261);
			this.Controls.AddRange(new Control[] { this.lblMessage, this.txtDetails, this.btnOK });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Text = "torraLia - Error";
		}

		private void OnTimer(object sender, EventArgs e)
		{
			// Decrements once per one-second tick; with autoClose 3 the third tick brings it to 0
			// and closes the dialog after about three seconds.
			if (--m_autoClose <= 0)
			{
				timer1.Stop();
				this.Close();
			}
		}
	}
}
