using System.Collections.Generic;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// The notes of a Toodledo folder (or of all) to an Outlook notes folder. No controller syncs
	/// this list yet: the mapping is kept and shown.
	/// </summary>
	public class frmNotesToodleDoFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;
		private CheckBox chkFolder;

		public frmNotesToodleDoFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Toodledo Mapping", "Toodledo", false, false, "Folder", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			Exchange(false, _mapping);
			chkFolder = AddOption("Folder as category", _mapping.AutoSyncCategoryWithFolder);
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			return frmTaskToodleDoFeedMapping.ReadFolders(user, NativeAuth);
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			Exchange(true, _mapping);
			_mapping.GoogleAccountType = "Toodledo";
			_mapping.AutoSyncCategoryWithFolder = chkFolder.Checked;
			return _mapping;
		}
	}
}
