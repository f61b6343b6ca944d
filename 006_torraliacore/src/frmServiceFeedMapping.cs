using System;
using System.Collections.Generic;
using System.Windows.Forms;
using torralia.core.utility;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// What the Todoist and Pocket Informant mapping dialogs share: the name, the account (with
	/// its password where the service asks for one; Sign in lists what it holds), the project,
	/// folder or calendar, the Outlook folder, the directions, the delete and conflict options and
	/// the dialog's own options. Each dialog reads its list and builds its mapping.
	/// </summary>
	public abstract class frmServiceFeedMapping : Form
	{
		protected Outlook._Application _outlook;
		protected UserSettings _settings;
		protected TextBox txtName = new TextBox();
		protected TextBox txtUser = new TextBox();
		protected TextBox txtPassword = new TextBox { UseSystemPasswordChar = true };
		protected Button btnSignIn = new Button { Text = "Sign in", AutoSize = true };
		protected ComboBox cboRemote = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		protected TextBox txtFolder = new TextBox { ReadOnly = true };
		protected Button btnFolder = new Button { Text = "Choose ...", AutoSize = true };
		protected CheckBox chkToOutlook = new CheckBox { AutoSize = true };
		protected CheckBox chkToService = new CheckBox { AutoSize = true };
		protected CheckBox chkDeletes = new CheckBox { Text = "Allow deletes", AutoSize = true };
		protected CheckBox chkConfirmDeletes = new CheckBox { Text = "Confirm deletes", AutoSize = true };
		protected CheckBox chkOverwrite = new CheckBox { Text = "On conflict the newer item wins", AutoSize = true };
		protected FlowLayoutPanel options = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
		protected Outlook.MAPIFolder _folder;

		protected frmServiceFeedMapping(Outlook._Application outlook, UserSettings settings, string service, bool askPassword, string remoteLabel, Outlook.OlDefaultFolders folderKind)
		{
			_outlook = outlook;
			_settings = settings;
			Text = service + " Mapping";
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			chkToOutlook.Text = service + " to Outlook";
			chkToService.Text = "Outlook to " + service;

			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Padding = new Padding(8) };
			Action<string, Control, Control> row = (label, control, extra) =>
			{
				int at = table.RowCount++;
				table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, at);
				table.Controls.Add(control, 1, at);
				if (extra != null) table.Controls.Add(extra, 2, at);
			};
			row("Name", txtName, null);
			row(service + " account", txtUser, askPassword ? null : btnSignIn);
			if (askPassword) row("Password", txtPassword, btnSignIn);
			row(remoteLabel, cboRemote, null);
			row("Outlook folder", txtFolder, btnFolder);
			foreach (var check in new[] { chkToOutlook, chkToService, chkDeletes, chkConfirmDeletes, chkOverwrite })
				row("", check, null);
			row("", options, null);
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			table.Controls.Add(buttons, 0, table.RowCount++);
			table.SetColumnSpan(buttons, 3);
			Controls.Add(table);
			AcceptButton = ok;
			CancelButton = cancel;
			txtName.Width = txtUser.Width = txtPassword.Width = cboRemote.Width = txtFolder.Width = 260;

			btnSignIn.Click += (s, e) => SignIn(null);
			btnFolder.Click += (s, e) =>
			{
				var folder = _outlook.Session.PickFolder();
				if (folder != null) SetFolder(folder);
			};
			ok.Click += (s, e) =>
			{
				if (cboRemote.SelectedItem == null || _folder == null)
				{
					MessageBox.Show(this, "Sign in, then choose what to sync and the Outlook folder.", Text);
					DialogResult = DialogResult.None;
				}
			};
			if (_outlook != null)
			{
				SetFolder(_outlook.Session.GetDefaultFolder(folderKind));
			}
		}

		protected CheckBox AddOption(string text, bool value)
		{
			var check = new CheckBox { Text = text, AutoSize = true, Checked = value };
			options.Controls.Add(check);
			return check;
		}

		/// <summary>
		/// The folder of the mapping, or Outlook's default folder when it is gone.
		/// </summary>
		protected void SetFolder(string folderId, string storeId)
		{
			if (string.IsNullOrEmpty(folderId)) return;
			try
			{
				var folder = new OutlookService(_outlook).GetFolder(folderId, storeId);
				if (folder != null) SetFolder(folder);
			}
			catch (Exception e)
			{
				EventLogger.TraceError("Outlook folder not found.", e);
			}
		}

		protected void SetFolder(Outlook.MAPIFolder folder)
		{
			_folder = folder;
			txtFolder.Text = folder == null ? "" : folder.FolderPath;
		}

		/// <summary>
		/// Signs the account in and lists what it holds; the item whose value is selectedValue is
		/// selected.
		/// </summary>
		protected void SignIn(string selectedValue)
		{
			if (string.IsNullOrEmpty(txtUser.Text)) return;
			Cursor = Cursors.WaitCursor;
			try
			{
				Controller.InitProxy(_settings);
				cboRemote.Items.Clear();
				foreach (var item in ReadRemote(txtUser.Text.Trim(), txtPassword.Text))
				{
					cboRemote.Items.Add(item);
					if (item.StringValue == selectedValue) cboRemote.SelectedItem = item;
				}
				if (cboRemote.SelectedItem == null && cboRemote.Items.Count > 0) cboRemote.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				EventLogger.TraceError("Sign in failed. ", ex);
				MessageBox.Show(this, Controller.GetExceptionMessage(ex), Text);
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// The account's projects, folders or calendars, named and valued for the list.
		/// </summary>
		protected abstract IEnumerable<ListItem> ReadRemote(string user, string password);

		protected ListItem Remote { get { return cboRemote.SelectedItem as ListItem; } }
	}
}
