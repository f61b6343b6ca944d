using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using GoogleLib.Service;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// A Google Drive folder of documents to an Outlook notes folder, both ways.
	/// </summary>
	public class frmNotesFeedMapping : frmGoogleFeedMapping
	{
		private NotesFeedMapping _mapping;
		private CheckBox chkConversion = new CheckBox { Text = "Create new notes as Google documents", AutoSize = true };

		public frmNotesFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Google Drive Notes", "Drive folder", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			Options.Controls.Add(chkConversion);
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToGoogle.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			chkConversion.Checked = _mapping.AllowConversion;
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		/// <summary>
		/// "My Drive" (the root, an empty folder id) and the account's folders.
		/// </summary>
		protected override IEnumerable<ListItem> ReadRemote(string user)
		{
			var service = new DocumentService();
			service.AuthMode = AuthMode;
			service.Initialize(user);
			return new[] { new ListItem("My Drive", "") }.Concat(service.GetFolders().Select(x => new ListItem(x.Title, x.Id))).ToList();
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.GoogleNotesSource = NotesFeedMapping.NotesSource.GDocs;
			_mapping.DocumentFolderName = Remote.ToString();
			_mapping.DocumentFolderUri = Remote.StringValue;
			_mapping.OutlookFolderId = _folder.EntryID;
			_mapping.OutlookStoreId = _folder.StoreID;
			_mapping.Sync2Outlook = chkToOutlook.Checked;
			_mapping.Sync2Google = chkToGoogle.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			_mapping.AllowConversion = chkConversion.Checked;
			return _mapping;
		}
	}
}
