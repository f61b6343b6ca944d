using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// The text files of a Dropbox folder to an Outlook notes folder. The account signs in in the
	/// browser; the user name names its kept sign-in. No controller syncs this list yet: the mapping
	/// is kept and shown.
	/// </summary>
	public class frmNotesDropboxFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;
		private CheckBox chkFileExt;

		public frmNotesDropboxFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Dropbox", false, "Folder", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			chkFileExt = AddOption("Add .txt to file names", _mapping.AppendFileExt);
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToService.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			SetFolder(_mapping.OutlookFolderId, _mapping.OutlookStoreId);
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		/// <summary>
		/// The account's top folder and the folders in it.
		/// </summary>
		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			var service = new DropBoxLib.DropBoxNotesService { Proxy = Controller.Proxy, DataPath = Controller.WorkingDir, Credentials = new NetworkCredential(user, "") };
			service.Authorize();
			return new[] { new ListItem("/", "") }.Concat(service.getFolders("", false).Select(x => new ListItem(x, x))).ToList();
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.GoogleAccountType = "Dropbox";
			_mapping.DocumentFolderName = Remote.ToString();
			_mapping.DocumentFolderUri = Remote.StringValue;
			_mapping.OutlookFolderId = _folder.EntryID;
			_mapping.OutlookStoreId = _folder.StoreID;
			_mapping.Sync2Outlook = chkToOutlook.Checked;
			_mapping.Sync2Google = chkToService.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			_mapping.AppendFileExt = chkFileExt.Checked;
			return _mapping;
		}
	}
}
