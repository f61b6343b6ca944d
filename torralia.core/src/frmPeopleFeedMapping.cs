/*
 * Edits a mapping between a Google contact group and an Outlook contact folder. It adds one extra
 * option for keeping distribution lists as groups. The base form lists the remote groups through
 * ReadRemote and shows the Outlook contact folders. The constructor loads the mapping into the
 * controls and adds the check box. GetContactFeedMapping writes the controls back, including the
 * check box. The caller reads the result only after the dialog closes with OK.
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
	/// A Google contact group to an Outlook contact folder, both ways, with distribution lists
	/// kept as Google groups when asked.
	/// </summary>
	public class frmPeopleFeedMapping : frmServiceFeedMapping
	{
		private ContactFeedMapping _mapping;
		private CheckBox chkDistLists;

		public frmPeopleFeedMapping(Outlook._Application outlook, ContactFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Google Contacts", "Google", false, false, "Contact group", Outlook.OlDefaultFolders.olFolderContacts)
		{
			_mapping = mapping ?? new ContactFeedMapping();
			Exchange(false, _mapping);
			// The option starts from the mapping's SyncDistLists, so a new mapping shows the
			// default of a fresh ContactFeedMapping.
			chkDistLists = AddOption("Sync distribution lists with groups", _mapping.SyncDistLists);
			if (mapping != null) SignIn(mapping.ContactGroupPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			// The service runs its own sync before it lists groups, so the list reflects the
			// server, not just what is stored locally.
			using (var service = PersonService.CreateInstance(Controller.WorkingDir, user))
			{
				service.AuthMode = NativeAuth ? AuthMode.Native : AuthMode.InternetExplorer;
				service.Initialize(user);
				service.Sync();
				// A group with no formatted name falls back to its plain name; the resource name
				// is the value stored in the mapping.
				return service.GetContactGroups().Select(x => new ListItem(x.FormattedName ?? x.Name, x.ResourceName)).ToList();
			}
		}

		public ContactFeedMapping GetContactFeedMapping()
		{
			Exchange(true, _mapping);
			// One check box sets both flags, so SyncDistListsAll never differs from SyncDistLists
			// after this dialog.
			_mapping.SyncDistLists = _mapping.SyncDistListsAll = chkDistLists.Checked;
			return _mapping;
		}
	}
}
