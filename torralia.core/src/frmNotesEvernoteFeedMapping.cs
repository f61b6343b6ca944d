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
			: base(outlook, settings, "Evernote Mapping", "Evernote", false, true, "Notebook", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			Exchange(false, _mapping);
			chkTags = AddOption("Tags as categories", _mapping.AutoSyncCategoryWithTags);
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
			Exchange(true, _mapping);
			_mapping.GoogleAccountType = "Evernote";
			_mapping.AutoSyncCategoryWithTags = chkTags.Checked;
			return _mapping;
		}
	}
}
