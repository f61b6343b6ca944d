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
			: base(outlook, settings, "Google Keep Mapping", "Google Keep", false, true, "Notes", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			Exchange(false, _mapping);
			chkUncategorized = AddOption("Only sync uncategorized notes", _mapping.OnlySyncUncategorizedItems);
			chkPin = AddOption("Pin new notes", _mapping.PinNotes);
			chkLabels = AddOption("Categories as labels", _mapping.AutoSyncCategoryWithFolder);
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
			Exchange(true, _mapping);
			_mapping.OnlySyncUncategorizedItems = chkUncategorized.Checked;
			_mapping.PinNotes = chkPin.Checked;
			_mapping.AutoSyncCategoryWithFolder = chkLabels.Checked;
			return _mapping;
		}
	}
}
