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
	public class frmPeopleFeedMapping : frmGoogleFeedMapping
	{
		private ContactFeedMapping _mapping;
		private CheckBox chkDistLists = new CheckBox { Text = "Sync distribution lists with groups", AutoSize = true };

		public frmPeopleFeedMapping(Outlook._Application outlook, ContactFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Google Contacts", "Contact group", Outlook.OlDefaultFolders.olFolderContacts)
		{
			_mapping = mapping ?? new ContactFeedMapping();
			Options.Controls.Add(chkDistLists);
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToGoogle.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			chkDistLists.Checked = _mapping.SyncDistLists;
			if (mapping != null) SignIn(mapping.ContactGroupPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user)
		{
			using (var service = PersonService.CreateInstance(Controller.WorkingDir, user))
			{
				service.AuthMode = AuthMode;
				service.Initialize(user);
				service.Sync();
				return service.GetContactGroups().Select(x => new ListItem(x.FormattedName ?? x.Name, x.ResourceName)).ToList();
			}
		}

		public ContactFeedMapping GetContactFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.ContactGroupName = Remote.ToString();
			_mapping.ContactGroupPath = Remote.StringValue;
			_mapping.OutlookFolderId = _folder.EntryID;
			_mapping.OutlookStoreId = _folder.StoreID;
			_mapping.Sync2Outlook = chkToOutlook.Checked;
			_mapping.Sync2Google = chkToGoogle.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			_mapping.SyncDistLists = _mapping.SyncDistListsAll = chkDistLists.Checked;
			return _mapping;
		}
	}
}
