using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// The notes of an Evernote notebook to an Outlook notes folder. No controller syncs this list
	/// yet: the mapping is kept and shown.
	/// </summary>
	public class frmNotesEvernoteFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;
		private CheckBox chkTags;

		public frmNotesEvernoteFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Evernote", true, "Notebook", Outlook.OlDefaultFolders.olFolderNotes)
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
		/// The account's notebooks, after a fresh sign-in.
		/// </summary>
		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			var service = new EvernoteLib.EverNoteService { Proxy = Controller.Proxy, DataPath = Controller.WorkingDir, Credentials = new NetworkCredential(user, password) };
			service.Authorize(true);
			return service.GetNoteBooks().Select(x => new ListItem(x.Name, x.Guid)).ToList();
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.Password = txtPassword.Text;
			_mapping.GoogleAccountType = "Evernote";
			_mapping.DocumentFolderName = Remote.ToString();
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
