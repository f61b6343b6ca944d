/*
 * Edits the mapping between the Outlook notes folder and one folder of a remote notes service,
 * offering the remote folders as choices. The base form is built first with the labels and the
 * Outlook folder type. Exchange is then called with false on the mapping, and with true only in
 * GetNotesFeedMapping. The dialog therefore changes nothing until the caller asks for the result.
 */
using System.Collections.Generic;
using System.Linq;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Outlook notes to and from a Pocket Informant folder.
	/// </summary>
	public class frmNotesPocketInformantFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;

		public frmNotesPocketInformantFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Pocket Informant Mapping", "Pocket Informant", false, true, "Folder", Outlook.OlDefaultFolders.olFolderNotes)
		{
			// A null mapping means a new row, so a fresh mapping is edited, and no folder is
			// signed in to or preselected.
			_mapping = mapping ?? new NotesFeedMapping();
			Exchange(false, _mapping);
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			// ToList runs the query before the using block disposes the cache, so the folders are
			// read while the cache is still open.
			using (var cache = SyncProcess.InformantCache(user))
			{
				var controller = new NotesInformantController(_outlook, SyncProcess.InformantService(user, password, cache));
				return controller.GetFolders().Select(x => new ListItem(x.title, x.uid)).ToList();
			}
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			// Copies the form's values into the mapping and returns the same object the
			// constructor was given, or the new one it made.
			Exchange(true, _mapping);
			return _mapping;
		}
	}
}
