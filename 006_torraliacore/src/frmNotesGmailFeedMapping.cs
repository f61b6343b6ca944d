using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using GoogleLib.GmailNotes;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Outlook notes to and from a Gmail folder (label) read over IMAP; a new mapping starts with
	/// the IMAP server and port of the program's settings.
	/// </summary>
	public class frmNotesGmailFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;
		private TextBox txtServer = new TextBox { Width = 160 };
		private NumericUpDown numPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Width = 70 };
		private CheckBox chkUncategorized;

		public frmNotesGmailFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Gmail", true, "Folder", Outlook.OlDefaultFolders.olFolderNotes)
		{
			var defaults = new GmailNotesService();
			_mapping = mapping ?? new NotesFeedMapping { IMAPServer = defaults.Server, IMAPPort = defaults.Port };
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			txtPassword.Text = _mapping.Password;
			txtServer.Text = _mapping.IMAPServer;
			numPort.Value = _mapping.IMAPPort;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToService.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			chkUncategorized = AddOption("Only sync uncategorized notes", _mapping.OnlySyncUncategorizedItems);
			var server = new FlowLayoutPanel { AutoSize = true };
			server.Controls.AddRange(new Control[] { new Label { Text = "IMAP server", AutoSize = true }, txtServer, new Label { Text = "Port", AutoSize = true }, numPort });
			options.Controls.Add(server);
			SetFolder(_mapping.OutlookFolderId, _mapping.OutlookStoreId);
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			var account = new NotesFeedMapping { Username = user, Password = password, IMAPServer = txtServer.Text.Trim(), IMAPPort = (int)numPort.Value };
			using (var controller = new NotesGmailController(_outlook, account, _settings))
			{
				return controller.GetFolderList().Select(x => new ListItem(x, x)).ToList();
			}
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.Password = txtPassword.Text;
			_mapping.IMAPServer = txtServer.Text.Trim();
			_mapping.IMAPPort = (int)numPort.Value;
			_mapping.GoogleNotesSource = NotesFeedMapping.NotesSource.GMail;
			_mapping.DocumentFolderName = Remote.ToString();
			_mapping.DocumentFolderUri = Remote.StringValue;
			_mapping.OutlookFolderId = _folder.EntryID;
			_mapping.OutlookStoreId = _folder.StoreID;
			_mapping.Sync2Outlook = chkToOutlook.Checked;
			_mapping.Sync2Google = chkToService.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			_mapping.OnlySyncUncategorizedItems = chkUncategorized.Checked;
			return _mapping;
		}
	}
}
