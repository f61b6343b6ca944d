using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// SimpleNote notes with a tag (or all notes) to an Outlook notes folder.
	/// </summary>
	public class frmNotesSimplenoteFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;
		private CheckBox chkTags;

		public frmNotesSimplenoteFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Simplenote", true, "Tag", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			chkTags = AddOption("Tags as categories", _mapping.AutoSyncCategoryWithTags);
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			txtPassword.Text = _mapping.Password;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToService.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			SetFolder(_mapping.OutlookFolderId, _mapping.OutlookStoreId);
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		/// <summary>
		/// "All notes" (no tag) and the account's tags; the account is checked with a fresh login.
		/// </summary>
		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			var mapping = new NotesFeedMapping { Username = user, Password = password };
			NotesSimplenoteController.ValidateAccount(_outlook, _settings, mapping);
			var controller = new NotesSimplenoteController(NotesSimplenoteController.CreateContext(_outlook, _settings, mapping));
			return new[] { new ListItem("All notes", "") }.Concat(controller.GetTags().Select(x => new ListItem(x, x))).ToList();
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.Password = txtPassword.Text;
			_mapping.GoogleAccountType = "Simplenote";
			_mapping.DocumentFolderName = Remote.StringValue;
			_mapping.DocumentFolderUri = Remote.StringValue;
			_mapping.OutlookFolderId = _folder.EntryID;
			_mapping.OutlookStoreId = _folder.StoreID;
			_mapping.Sync2Outlook = chkToOutlook.Checked;
			_mapping.Sync2Google = chkToService.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			_mapping.AutoSyncCategoryWithTags = chkTags.Checked;
			return _mapping;
		}
	}
}
