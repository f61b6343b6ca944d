/*
 * Shows a fixed About dialog; at construction the version line is read from this assembly's
 * version and the licence line from Controller.IsRegistered().
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace torralia.core
{
	/// <summary>
	/// Product name, version and licence state.
	/// </summary>
	public class frmAbout : Form
	{
		private Label lblProduct;
		private Label lblVersion;
		private Label lblLicense;
		private Button btnOK;

		public frmAbout()
		{
			InitializeComponent();
			lblVersion.Text = "Version " + typeof(frmAbout).Assembly.GetName().Version;
			lblLicense.Text = Controller.IsRegistered() ? "Registered copy" : "Unregistered copy";
		}

		private void InitializeComponent()
		{
			this.lblProduct = new Label();
			this.lblVersion = new Label();
			this.lblLicense = new Label();
			this.btnOK = new Button();
			this.lblProduct.Location = new Point(12, 12);
			this.lblProduct.Size = new Size(300, 24);
			this.lblProduct.Font = new Font(this.Font.FontFamily, 12, FontStyle.Bold);
			this.lblProduct.Text = "torraLia";
			this.lblVersion.Location = new Point(12, 44);
			this.lblVersion.Size = new Size(300, 20);
			this.lblLicense.Location = new Point(12, 68);
			this.lblLicense.Size = new Size(300, 20);
			this.btnOK.Location = new Point(237, 100);
			this.btnOK.Text = "OK";
			this.btnOK.DialogResult = DialogResult.OK;
			this.AcceptButton = this.btnOK;
			this.ClientSize = new Size(324, 135);
			this.Controls.AddRange(new Control[] { this.lblProduct, this.lblVersion, this.lblLicense, this.btnOK });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "About torraLia";
		}
	}
}
