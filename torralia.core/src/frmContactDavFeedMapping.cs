/*
 * Edits a two-way mapping between an Outlook contact folder and a CardDAV address book. The
 * constructor loads the shared fields, restores the server URL and the chosen book, and adds the
 * photo and category-group options. ReadRemote lists the books on the server typed in the box, and
 * GetContactFeedMapping stores the controls, the trimmed server URL and the account type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Links an Outlook contact folder to a CardDAV address book. ContactServer holds the server
	/// URL, ContactGroupPath the address book's URL and ContactGroupName its display name.
	/// </summary>
	public class frmContactDavFeedMapping : frmServiceFeedMapping
	{
		private ContactFeedMapping _mapping;
		private CheckBox chkPhotos, chkGroups;

		public frmContactDavFeedMapping(Outlook._Application outlook, ContactFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "CardDav Contact Mapping", "CardDav", true, true, "Address book", Outlook.OlDefaultFolders.olFolderContacts)
		{
			_mapping = mapping ?? new ContactFeedMapping();
			Exchange(false, _mapping);
			txtServer.Text = _mapping.ContactServer;
			SetRemote(_mapping.ContactGroupName, _mapping.ContactGroupPath);
			chkPhotos = AddOption("Photos", _mapping.SyncPhotos);
			chkGroups = AddOption("Categories as groups", _mapping.AutoLinkCategory2Groups);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			var client = new WebDavLib.CardDavClient(null, SyncProcess.DavEndpoint(txtServer.Text.Trim(), user, password));
			// A book with no display name is shown by its URL; the URL string is always the value,
			// matching what ContactGroupPath holds.
			return client.GetAddressBooks().Select(x => new ListItem(x.DisplayName ?? x.Url.ToString(), x.Url.ToString())).ToList();
		}

		public ContactFeedMapping GetContactFeedMapping()
		{
			Exchange(true, _mapping);
			// Trimmed so stray spaces typed around the URL are not saved.
			_mapping.ContactServer = txtServer.Text.Trim();
			_mapping.GoogleAccountType = "CardDav";
			_mapping.SyncPhotos = chkPhotos.Checked;
			_mapping.AutoLinkCategory2Groups = chkGroups.Checked;
			return _mapping;
		}
	}
}
