using System.Drawing;
using System.Windows.Forms;

namespace torralia.core
{
	/// <summary>
	/// The sync status window: the text, the active item and "index of total" the controllers raise
	/// through OnStatus. It belongs to the sync thread, which paints it on each status.
	/// </summary>
	public class frmSyncStatus : Form
	{
		private Label lblStatus;
		private Label lblActive;
		private Label lblCount;

		public frmSyncStatus(bool minimized)
		{
			InitializeComponent();
			if (minimized)
			{
				this.WindowState = FormWindowState.Minimized;
			}
		}

		public void SetStatus(string statusMessage, string activeEvent, long index, long total)
		{
			lblStatus.Text = statusMessage;
			lblActive.Text = activeEvent;
			lblCount.Text = total > 0 ? index + " of " + total : "";
			Application.DoEvents();
		}

		private void InitializeComponent()
		{
			this.lblStatus = new Label();
			this.lblActive = new Label();
			this.lblCount = new Label();
			this.lblStatus.Location = new Point(12, 12);
			this.lblStatus.Size = new Size(360, 20);
			this.lblActive.Location = new Point(12, 36);
			this.lblActive.Size = new Size(360, 20);
			this.lblCount.Location = new Point(12, 60);
			this.lblCount.Size = new Size(360, 20);
			this.ClientSize = new Size(384, 92);
			this.Controls.AddRange(new Control[] { this.lblStatus, this.lblActive, this.lblCount });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "torraLia - Sync";
		}
	}
}
