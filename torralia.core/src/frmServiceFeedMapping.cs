using System;
using System.Collections.Generic;
using System.Windows.Forms;
using torralia.core.configuration;
using torralia.core.utility;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// What every mapping dialog shares: the name, the server (CalDAV/CardDAV), the account (with
	/// its password where the service asks for one; Sign in lists what it holds), the calendar,
	/// list, folder or address book, the Outlook folder, the directions, the delete and conflict
	/// options and the dialog's own options. Each dialog reads its list and builds its mapping.
	/// </summary>
	public abstract class frmServiceFeedMapping : Form
	{
		protected Outlook._Application _outlook;
		protected UserSettings _settings;
		protected TextBox txtServer = new TextBox();
		protected CheckBox chkToService = new CheckBox { AutoSize = true };
		protected CheckBox chkOverwrite = new CheckBox { Text = "On conflict the newer item wins", AutoSize = true };
		protected FlowLayoutPanel options = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
		private TextBox txtName = new TextBox();
		private TextBox txtUser = new TextBox();
		private TextBox txtPassword = new TextBox { UseSystemPasswordChar = true };
		private ComboBox cboRemote = new ComboBox();
		private TextBox txtFolder = new TextBox { ReadOnly = true };
		private CheckBox chkToOutlook = new CheckBox { AutoSize = true };
		private CheckBox chkDeletes = new CheckBox { Text = "Allow deletes", AutoSize = true };
		private CheckBox chkConfirmDeletes = new CheckBox { Text = "Confirm deletes", AutoSize = true };
		private Outlook.MAPIFolder _folder;

		/// <summary>
		/// askServer: a CalDAV/CardDAV server, whose collection can also be typed in as its URL.
		/// </summary>
		protected frmServiceFeedMapping(Outlook._Application outlook, UserSettings settings, string title, string service, bool askServer, bool askPassword, string remoteLabel, Outlook.OlDefaultFolders folderKind)
		{
			_outlook = outlook;
			_settings = settings;
			Text = title;
			StartPosition = FormStartPosition.CenterParent;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = MinimizeBox = false;
			AutoSize = true;
			AutoSizeMode = AutoSizeMode.GrowAndShrink;
			cboRemote.DropDownStyle = askServer ? ComboBoxStyle.DropDown : ComboBoxStyle.DropDownList;
			chkToOutlook.Text = service + " to Outlook";
			chkToService.Text = "Outlook to " + service;
			// The CalDAV/CardDAV jobs have no conflict option.
			chkOverwrite.Visible = !askServer;
			var btnSignIn = new Button { Text = "Sign in", AutoSize = true };
			var btnFolder = new Button { Text = "Choose ...", AutoSize = true };

			var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, AutoSize = true, Padding = new Padding(8) };
			Action<string, Control, Control> row = (label, control, extra) =>
			{
				int at = table.RowCount++;
				table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left }, 0, at);
				table.Controls.Add(control, 1, at);
				if (extra != null) table.Controls.Add(extra, 2, at);
			};
			row("Name", txtName, null);
			if (askServer) row("Server URL", txtServer, null);
			row(service + " account", txtUser, askPassword ? null : btnSignIn);
			if (askPassword) row("Password", txtPassword, btnSignIn);
			row(remoteLabel, cboRemote, null);
			row("Outlook folder", txtFolder, btnFolder);
			options.Controls.AddRange(new Control[] { chkToOutlook, chkToService, chkDeletes, chkConfirmDeletes, chkOverwrite });
			row("Options", options, null);
			var ok = new Button { Text = "OK" };
			var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
			var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
			buttons.Controls.Add(cancel);
			buttons.Controls.Add(ok);
			table.Controls.Add(buttons, 0, table.RowCount++);
			table.SetColumnSpan(buttons, 3);
			Controls.Add(table);
			AcceptButton = ok;
			CancelButton = cancel;
			txtName.Width = txtServer.Width = txtUser.Width = txtPassword.Width = cboRemote.Width = txtFolder.Width = 260;

			btnSignIn.Click += (s, e) => SignIn(null);
			btnFolder.Click += (s, e) =>
			{
				var folder = _outlook.Session.PickFolder();
				if (folder != null) SetFolder(folder);
			};
			ok.Click += (s, e) =>
			{
				if (Remote == null && !Uri.IsWellFormedUriString(RemoteValue, UriKind.Absolute) || _folder == null)
				{
					MessageBox.Show(this, "Sign in, then choose what to sync and the Outlook folder.", Text);
				}
				else DialogResult = DialogResult.OK;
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

		protected void Exchange(bool save, CalendarFeedMapping m)
		{
			Exchange(save, ref m.FeedName, ref m.Username, ref m.Password, ref m.GoogleFeedName, ref m.GoogleFeedPath, ref m.OutlookFolderId, ref m.OutlookStoreId,
				ref m.Sync2Outlook, ref m.Sync2Google, ref m.AllowDeletes, ref m.ConfirmDeletes, ref m.OverwriteOlderEntries);
		}

		protected void Exchange(bool save, TaskFeedMapping m)
		{
			Exchange(save, ref m.FeedName, ref m.Username, ref m.Password, ref m.GoogleFeedName, ref m.GoogleFeedPath, ref m.OutlookFolderId, ref m.OutlookStoreId,
				ref m.Sync2Outlook, ref m.Sync2Google, ref m.AllowDeletes, ref m.ConfirmDeletes, ref m.OverwriteOlderEntries);
		}

		protected void Exchange(bool save, NotesFeedMapping m)
		{
			Exchange(save, ref m.FeedName, ref m.Username, ref m.Password, ref m.DocumentFolderName, ref m.DocumentFolderUri, ref m.OutlookFolderId, ref m.OutlookStoreId,
				ref m.Sync2Outlook, ref m.Sync2Google, ref m.AllowDeletes, ref m.ConfirmDeletes, ref m.OverwriteOlderEntries);
		}

		protected void Exchange(bool save, ContactFeedMapping m)
		{
			Exchange(save, ref m.FeedName, ref m.Username, ref m.Password, ref m.ContactGroupName, ref m.ContactGroupPath, ref m.OutlookFolderId, ref m.OutlookStoreId,
				ref m.Sync2Outlook, ref m.Sync2Google, ref m.AllowDeletes, ref m.ConfirmDeletes, ref m.OverwriteOlderEntries);
		}

		/// <summary>
		/// Shows what every mapping holds, or (save) writes the controls back into it. A dialog
		/// without a password or conflict option keeps the mapping's value. The chosen list item
		/// is written; showing it is the dialog's part (SignIn or SetRemote).
		/// </summary>
		private void Exchange(bool save, ref string name, ref string user, ref string password, ref string remoteName, ref string remotePath, ref string folderId, ref string storeId,
			ref bool toOutlook, ref bool toService, ref bool deletes, ref bool confirmDeletes, ref bool overwrite)
		{
			if (save)
			{
				name = txtName.Text;
				user = txtUser.Text.Trim();
				password = txtPassword.Text;
				remoteName = Remote != null ? Remote.ToString() : RemoteValue;
				remotePath = RemoteValue;
				folderId = _folder.EntryID;
				storeId = _folder.StoreID;
				toOutlook = chkToOutlook.Checked;
				toService = chkToService.Checked;
				deletes = chkDeletes.Checked;
				confirmDeletes = chkConfirmDeletes.Checked;
				overwrite = chkOverwrite.Checked;
				return;
			}
			txtName.Text = name;
			txtUser.Text = user;
			txtPassword.Text = password;
			SetFolder(folderId, storeId);
			chkToOutlook.Checked = toOutlook;
			chkToService.Checked = toService;
			chkDeletes.Checked = deletes;
			chkConfirmDeletes.Checked = confirmDeletes;
			chkOverwrite.Checked = overwrite;
		}

		/// <summary>
		/// The folder of the mapping, or Outlook's default folder when it has none or it is gone.
		/// </summary>
		private void SetFolder(string folderId, string storeId)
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

		private void SetFolder(Outlook.MAPIFolder folder)
		{
			_folder = folder;
			txtFolder.Text = folder == null ? "" : folder.FolderPath;
		}

		/// <summary>
		/// Shows the mapping's collection (its name, or its URL when it has none) without asking
		/// the server.
		/// </summary>
		protected void SetRemote(string name, string url)
		{
			if (!string.IsNullOrEmpty(url))
				cboRemote.SelectedIndex = cboRemote.Items.Add(new ListItem(string.IsNullOrEmpty(name) ? url : name, url));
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
		/// The account's calendars, lists, folders or collections, named and valued for the list.
		/// </summary>
		protected abstract IEnumerable<ListItem> ReadRemote(string user, string password);

		/// <summary>
		/// The listed item chosen; null when something else is typed in.
		/// </summary>
		private ListItem Remote
		{
			get { var item = cboRemote.SelectedItem as ListItem; return item != null && cboRemote.Text == "" + item ? item : null; }
		}

		private string RemoteValue { get { return Remote != null ? Remote.StringValue : cboRemote.Text.Trim(); } }

		protected bool NativeAuth { get { return _settings != null && _settings.USE_NATIVE_AUTH_BROWSER7; } }
	}
}
