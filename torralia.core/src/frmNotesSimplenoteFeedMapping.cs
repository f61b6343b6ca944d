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
			: base(outlook, settings, "Simplenote Mapping", "Simplenote", false, true, "Tag", Outlook.OlDefaultFolders.olFolderNotes)
		{
			_mapping = mapping ?? new NotesFeedMapping();
			Exchange(false, _mapping);
			chkTags = AddOption("Tags as categories", _mapping.AutoSyncCategoryWithTags);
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

		/// <summary>
		/// The folder name is the tag ("" for all notes).
		/// </summary>
		public NotesFeedMapping GetNotesFeedMapping()
		{
			Exchange(true, _mapping);
			_mapping.GoogleAccountType = "Simplenote";
			_mapping.DocumentFolderName = _mapping.DocumentFolderUri;
			_mapping.AutoSyncCategoryWithTags = chkTags.Checked;
			return _mapping;
		}
	}
}
