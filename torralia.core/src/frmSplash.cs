/*
 * A topmost modal dialog whose one-second timer first counts down to enable Continue, then counts
 * down again to close itself with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace torralia.core
{
	/// <summary>
	/// The nag shown before each sync of an unregistered copy. Continue is enabled after
	/// m_countDown seconds; an unattended splash closes itself 10 seconds later.
	/// </summary>
	public class frmSplash : Form
	{
		public int m_countDown = 10;
		private int m_closeIn = 10;
		private Label lblMessage;
		private Button btnContinue;
		private Button btnRegister;
		private Timer timer1;

		public frmSplash()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.lblMessage = new Label();
			this.btnContinue = new Button();
			this.btnRegister = new Button();
			this.timer1 = new Timer();
			this.lblMessage.Location = new Point(12, 12);
			this.lblMessage.Size = new Size(360, 60);
			this.lblMessage.Text = "This copy of torraLia is not registered.\n\nUnregistered copies never delete items, sync one mapping per service and stop each sync pass after a few items.";
			this.btnContinue.Location = new Point(297, 80);
			this.btnContinue.Text = "Continue";
			this.btnContinue.DialogResult = DialogResult.OK;
			this.btnRegister.Location = new Point(216, 80);
			this.btnRegister.Text = "Register";
			this.btnRegister.Click += new EventHandler(this.OnRegister);
			this.timer1.Interval = 1000;
			this.timer1.Tick += new EventHandler(this.OnTimer);
			this.ClientSize = new Size(384, 115);
			this.Controls.AddRange(new Control[] { this.lblMessage, this.btnRegister, this.btnContinue });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.ControlBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.TopMost = true;
			this.Text = "torraLia - Unregistered";
			this.Load += new EventHandler(this.OnFormLoad);
		}

		private void OnFormLoad(object sender, EventArgs e)
		{
			btnContinue.Enabled = m_countDown <= 0;
			timer1.Start();
		}

		private void OnTimer(object sender, EventArgs e)
		{
			// With both counters at 10, tick 10 enables Continue and drops m_closeIn to 9, and
			// tick 19 closes the dialog.
			if (--m_countDown <= 0)
			{
				btnContinue.Enabled = true;
				if (--m_closeIn <= 0)
				{
					timer1.Stop();
					this.DialogResult = DialogResult.OK;
				}
			}
		}

		private void OnRegister(object sender, EventArgs e)
		{
			// Time spent in the register dialog is not counted.
			timer1.Stop();
			new frmRegister().ShowDialog(this);
			timer1.Start();
		}
	}
}
