using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using torralia.core.utility;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// What the Google mapping dialogs share: the feed name, the Google account (Sign in lists what
	/// it holds), the remote calendar/list/group/folder, the Outlook folder, the directions and the
	/// delete and conflict options. Each dialog adds the list it reads and builds its mapping.
	/// </summary>
	public abstract class frmGoogleFeedMapping : Form
	{
		protected Outlook._Application _outlook;
		protected UserSettings _settings;
		protected TextBox txtName = new TextBox();
		protected TextBox txtUser = new TextBox();
		protected Button btnSignIn = new Button { Text = "Sign in", AutoSize = true };
		protected ComboBox cboRemote = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
		protected TextBox txtFolder = new TextBox { ReadOnly = true };
		protected Button btnFolder = new Button { Text = "Choose ...", AutoSize = true };
		protected CheckBox chkToOutlook = new CheckBox { Text = "Google to Outlook", AutoSize = true };
		protected CheckBox chkToGoogle = new CheckBox { Text = "Outlook to Google", AutoSize = true };
		protected CheckBox chkDeletes = new CheckBox { Text = "Allow deletes", AutoSize = true };
		protected CheckBox chkConfirmDeletes = new CheckBox { Text = "Confirm deletes", AutoSize = true };
		protected CheckBox chkOverwrite = new CheckBox { Text = "On conflict the newer item wins", AutoSize = true };
		protected Outlook.MAPIFolder _folder;
		private TableLayoutPanel _table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Padding = new Padding(8) };
		private FlowLayoutPanel _buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
		/// <summary>
		/// The mapping's check boxes; a dialog adds its own here.
		/// </summary>
		protected FlowLayoutPanel Options = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };

		protected frmGoogleFeedMapping(Outlook._Application outlook, UserSettings settings, string title, string remoteLabel, Outlook.OlDefaultFolders folderKind)
		{
			_outlook = outlook;
			_settings = settings;
			Text = title;
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			AddRow("Name", txtName, null);
			AddRow("Google account", txtUser, btnSignIn);
			AddRow(remoteLabel, cboRemote, null);
			AddRow("Outlook folder", txtFolder, btnFolder);
			Options.Controls.AddRange(new Control[] { chkToOutlook, chkToGoogle, chkDeletes, chkConfirmDeletes, chkOverwrite });
			AddRow("Options", Options, null);
			AddRow("", _buttons, null);
			_table.SetColumnSpan(_buttons, 2);
			var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			_buttons.Controls.Add(cancel);
			_buttons.Controls.Add(ok);
			Controls.Add(_table);
			AcceptButton = ok;
			CancelButton = cancel;
			txtName.Width = txtUser.Width = cboRemote.Width = txtFolder.Width = 260;

			btnSignIn.Click += (s, e) => SignIn();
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

		private void AddRow(string label, Control control, Control extra)
		{
			int row = _table.RowCount++;
			_table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, row);
			_table.Controls.Add(control, 1, row);
			if (extra != null) _table.Controls.Add(extra, 2, row);
		}

		protected void SetFolder(Outlook.MAPIFolder folder)
		{
			_folder = folder;
			txtFolder.Text = folder == null ? "" : folder.FolderPath;
		}

		/// <summary>
		/// Signs the account in (a stored token needs no browser) and lists what it holds; the
		/// item whose value is selectedValue is selected.
		/// </summary>
		protected void SignIn(string selectedValue = null)
		{
			if (string.IsNullOrEmpty(txtUser.Text)) return;
			Cursor = Cursors.WaitCursor;
			try
			{
				cboRemote.Items.Clear();
				foreach (var item in ReadRemote(txtUser.Text.Trim()))
				{
					cboRemote.Items.Add(item);
					if (item.StringValue == selectedValue) cboRemote.SelectedItem = item;
				}
				if (cboRemote.SelectedItem == null && cboRemote.Items.Count > 0) cboRemote.SelectedIndex = 0;
			}
			catch (Exception ex)
			{
				EventLogger.TraceError("Google sign in failed. ", ex);
				MessageBox.Show(this, Controller.GetExceptionMessage(ex), Text);
			}
			finally
			{
				Cursor = Cursors.Default;
			}
		}

		protected GoogleLib.Service.AuthMode AuthMode
		{
			get { return _settings != null && _settings.USE_NATIVE_AUTH_BROWSER7 ? GoogleLib.Service.AuthMode.Native : GoogleLib.Service.AuthMode.InternetExplorer; }
		}

		/// <summary>
		/// The account's calendars, lists, groups or folders, named and valued for the list.
		/// </summary>
		protected abstract IEnumerable<ListItem> ReadRemote(string user);

		protected ListItem Remote { get { return cboRemote.SelectedItem as ListItem; } }
	}
}
