using System.Collections.Generic;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Outlook notes to and from the notes of a Google Keep account (all of them: Keep has no
	/// folders; categories can go as labels).
	/// </summary>
	public class frmNotesKeepFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;
		private System.Windows.Forms.CheckBox chkUncategorized, chkPin, chkLabels;

		public frmNotesKeepFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Google Keep", true, "Notes", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			txtPassword.Text = _mapping.Password;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToService.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			chkUncategorized = AddOption("Only sync uncategorized notes", _mapping.OnlySyncUncategorizedItems);
			chkPin = AddOption("Pin new notes", _mapping.PinNotes);
			chkLabels = AddOption("Categories as labels", _mapping.AutoSyncCategoryWithFolder);
			SetFolder(_mapping.OutlookFolderId, _mapping.OutlookStoreId);
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		/// <summary>
		/// Signs the account in; its notes are the one place to sync with.
		/// </summary>
		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			NotesKeepController.ValidateAccount(_outlook, _settings, new NotesFeedMapping { Username = user, Password = password });
			return new[] { new ListItem("Keep notes", "root") };
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.Password = txtPassword.Text;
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
			_mapping.PinNotes = chkPin.Checked;
			_mapping.AutoSyncCategoryWithFolder = chkLabels.Checked;
			return _mapping;
		}
	}
}
