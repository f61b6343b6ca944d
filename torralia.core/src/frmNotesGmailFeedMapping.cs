/*
 * Edits a two-way mapping between an Outlook notes folder and a Gmail folder. Next to the shared
 * controls it adds an IMAP server box and port field in the options panel, plus an option for
 * uncategorized notes only. ReadRemote lists the mailbox's folders with the typed server details,
 * and GetNotesFeedMapping stores those details, the Gmail source and the option.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using GoogleLib.GmailNotes;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Outlook notes to and from a Gmail folder (label) read over IMAP; a new mapping starts with
	/// the IMAP server and port of the program's settings.
	/// </summary>
	public class frmNotesGmailFeedMapping : frmServiceFeedMapping
	{
		private NotesFeedMapping _mapping;
		private TextBox txtImapServer = new TextBox { Width = 160 };
		/// <summary>
		/// Limited to the valid TCP port range 1–65535.
		/// </summary>
		private NumericUpDown numPort = new NumericUpDown { Minimum = 1, Maximum = 65535, Width = 70 };
		private CheckBox chkUncategorized;

		public frmNotesGmailFeedMapping(Outlook._Application outlook, NotesFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Gmail Mapping", "Gmail", false, true, "Folder", Outlook.OlDefaultFolders.olFolderNotes)
		{
			// Only its Server and Port are used, and only when no mapping is passed in.
			var defaults = new GmailNotesService();
			_mapping = mapping ?? new NotesFeedMapping { IMAPServer = defaults.Server, IMAPPort = defaults.Port };
			Exchange(false, _mapping);
			txtImapServer.Text = _mapping.IMAPServer;
			// NumericUpDown throws ArgumentOutOfRangeException for a value outside 1–65535, so the
			// stored port has to lie in that range.
			numPort.Value = _mapping.IMAPPort;
			chkUncategorized = AddOption("Only sync uncategorized notes", _mapping.OnlySyncUncategorizedItems);
			var server = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
			server.Controls.AddRange(new Control[] { new Label { Text = "IMAP server", AutoSize = true }, txtImapServer, new Label { Text = "Port", AutoSize = true }, numPort });
			options.Controls.Add(server);
			if (mapping != null) SignIn(mapping.DocumentFolderUri);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			// A temporary mapping built from the typed values, so listing folders leaves _mapping
			// unchanged until GetNotesFeedMapping.
			var account = new NotesFeedMapping { Username = user, Password = password, IMAPServer = txtImapServer.Text.Trim(), IMAPPort = (int)numPort.Value };
			using (var controller = new NotesGmailController(_outlook, account, _settings))
			{
				// Each folder name serves as both the shown text and the value.
				return controller.GetFolderList().Select(x => new ListItem(x, x)).ToList();
			}
		}

		public NotesFeedMapping GetNotesFeedMapping()
		{
			Exchange(true, _mapping);
			_mapping.IMAPServer = txtImapServer.Text.Trim();
			_mapping.IMAPPort = (int)numPort.Value;
			_mapping.GoogleNotesSource = NotesFeedMapping.NotesSource.GMail;
			_mapping.OnlySyncUncategorizedItems = chkUncategorized.Checked;
			return _mapping;
		}
	}
}
