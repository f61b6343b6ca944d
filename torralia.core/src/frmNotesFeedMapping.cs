/*
 * Edits a two-way mapping between an Outlook notes folder and a Google Drive folder. The
 * constructor loads the shared fields, adds the conversion option and, for an existing mapping,
 * signs in with its stored folder. ReadRemote offers the Drive root and the account's folders, and
 * GetNotesFeedMapping writes the controls back and sets the Google Docs source.
 */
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
	public class frmNotesFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;
		private CheckBox chkConversion;

		public frmNotesFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Google Drive Notes", "Google", false, false, "Drive folder", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			Exchange(false, _mapping);
			chkConversion = AddOption("Create new notes as Google documents", _mapping.AllowConversion);
			// The stored folder's DocumentFolderUri is what gets preselected after sign-in.
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		/// <summary>
		/// "My Drive" (the root, an empty folder id) and the account's folders.
		/// </summary>
		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			var service = new DocumentService();
			service.AuthMode = NativeAuth ? AuthMode.Native : AuthMode.InternetExplorer;
			service.Initialize(user);
			// The root entry comes first, with an empty id as its value so it can be told apart
			// from real folder ids.
			return new[] { new ListItem("My Drive", "") }.Concat(service.GetFolders().Select(x => new ListItem(x.Title, x.Id))).ToList();
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			Exchange(true, _mapping);
			// Set on every save, so a mapping edited here always uses the Google Docs source.
			_mapping.GoogleNotesSource = NotesFeedMapping.NotesSource.GDocs;
			_mapping.AllowConversion = chkConversion.Checked;
			return _mapping;
		}
	}
}
