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
			: base(outlook, settings, "Dropbox Mapping", "Dropbox", false, false, "Folder", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			Exchange(false, _mapping);
			chkFileExt = AddOption("Add .txt to file names", _mapping.AppendFileExt);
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
			Exchange(true, _mapping);
			_mapping.GoogleAccountType = "Dropbox";
			_mapping.AppendFileExt = chkFileExt.Checked;
			return _mapping;
		}
	}
}
