/*
 * Collects a name, email and licence key and passes them trimmed to Controller.Register. On
 * success the dialog thanks the user and closes with OK. On an exception it shows the message and
 * stays open for another try. Cancel or Esc closes with Cancel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace torralia.core
{
	/// <summary>
	/// Takes the registrant's name, email and licence key and has the licence server check them.
	/// </summary>
	public class frmRegister : Form
	{
		private Label lblName;
		private Label lblEmail;
		private Label lblKey;
		private TextBox txtName;
		private TextBox txtEmail;
		private TextBox txtKey;
		private Button btnRegister;
		private Button btnCancel;

		public frmRegister()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.lblName = new Label();
			this.lblEmail = new Label();
			this.lblKey = new Label();
			this.txtName = new TextBox();
			this.txtEmail = new TextBox();
			this.txtKey = new TextBox();
			this.btnRegister = new Button();
			this.btnCancel = new Button();
			this.lblName.Text = "Name:";
			this.lblName.Location = new Point(12, 15);
			this.lblName.Size = new Size(90, 20);
			this.lblEmail.Text = "Email:";
			this.lblEmail.Location = new Point(12, 45);
			this.lblEmail.Size = new Size(90, 20);
			this.lblKey.Text = "LICENSE KEY:";
			this.lblKey.Location = new Point(12, 75);
			this.lblKey.Size = new Size(90, 20);
			this.txtName.Name = "txtName";
			this.txtName.Location = new Point(105, 12);
			this.txtName.Size = new Size(260, 20);
			this.txtEmail.Name = "txtEmail";
			this.txtEmail.Location = new Point(105, 42);
			this.txtEmail.Size = new Size(260, 20);
			this.txtKey.Name = "txtKey";
			this.txtKey.Location = new Point(105, 72);
			this.txtKey.Size = new Size(260, 20);
			this.btnRegister.Name = "btnRegister";
			this.btnRegister.Text = "Register";
			this.btnRegister.Location = new Point(209, 108);
			this.btnRegister.Click += new EventHandler(this.OnRegister);
			this.btnCancel.Text = "Cancel";
			this.btnCancel.Location = new Point(290, 108);
			this.btnCancel.DialogResult = DialogResult.Cancel;
			this.AcceptButton = this.btnRegister;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new Size(377, 143);
			this.Controls.AddRange(new Control[] { this.lblName, this.lblEmail, this.lblKey, this.txtName, this.txtEmail, this.txtKey, this.btnRegister, this.btnCancel });
			this.FormBorderStyle = FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "torraLia - Register";
		}

		private void OnRegister(object sender, EventArgs e)
		{
			try
			{
				// Register reports failure by throwing, so the thanks message and OK result are
				// reached only when it returns.
				Controller.Register(txtName.Text.Trim(), txtEmail.Text.Trim(), txtKey.Text.Trim());
				MessageBox.Show(this, "Thank you for registering torraLia.", "torraLia");
				this.DialogResult = DialogResult.OK;
			}
			catch (Exception ex)
			{
				MessageBox.Show(this, "Registration failed. " + ex.Message, "torraLia", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
