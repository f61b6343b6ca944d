using System.Collections.Generic;
using System.Linq;
using System.Net;
using Microsoft.Office.Interop.Outlook;
using torralia.core.configuration;

namespace torralia.core
{
    /// <summary>
    /// Links an Outlook contact folder to a CardDAV address book. ContactServer holds the server
    /// URL, ContactGroupPath the address book's URL and ContactGroupName its display name.
    /// </summary>
    public class frmContactDavFeedMapping : frmDavFeedMapping
    {
        readonly ContactFeedMapping _feedMapping;
        readonly System.Windows.Forms.CheckBox chkPhotos, chkGroups;

        public frmContactDavFeedMapping(_Application outlook, ContactFeedMapping feedMapping, UserSettings settings)
            : base(outlook, "CardDav Contact Mapping", "Address book:")
        {
            _feedMapping = feedMapping ?? new ContactFeedMapping();
            tbServer.Text = _feedMapping.ContactServer;
            tbUsername.Text = _feedMapping.Username;
            tbPassword.Text = _feedMapping.Password;
            SetCollection(_feedMapping.ContactGroupPath, _feedMapping.ContactGroupName);
            SetFolder(_feedMapping.OutlookFolderId, _feedMapping.OutlookStoreId, OlDefaultFolders.olFolderContacts);
            tbFeedName.Text = _feedMapping.FeedName;
            chkToOutlook.Checked = _feedMapping.Sync2Outlook;
            chkToServer.Checked = _feedMapping.Sync2Google;
            chkAllowDeletes.Checked = _feedMapping.AllowDeletes;
            chkConfirmDeletes.Checked = _feedMapping.ConfirmDeletes;
            chkPhotos = AddOption("Photos", _feedMapping.SyncPhotos);
            chkGroups = AddOption("Categories as groups", _feedMapping.AutoLinkCategory2Groups);
        }

        protected override Dictionary<string, string> ListCollections()
        {
            var client = new WebDavLib.CardDavClient(null, new WebDavEndpoint.Endpoint { uri = tbServer.Text.Trim(), credentials = new NetworkCredential(tbUsername.Text, tbPassword.Text) });
            return client.GetAddressBooks().GroupBy(x => x.DisplayName ?? x.Url.ToString()).ToDictionary(x => x.Key, x => x.First().Url.ToString());
        }

        protected override void Apply()
        {
            _feedMapping.ContactServer = tbServer.Text.Trim();
            _feedMapping.Username = tbUsername.Text.Trim();
            _feedMapping.Password = tbPassword.Text;
            _feedMapping.ContactGroupPath = CollectionUrl;
            _feedMapping.ContactGroupName = CollectionName;
            _feedMapping.GoogleAccountType = "CardDav";
            _feedMapping.OutlookFolderId = _folder.EntryID;
            _feedMapping.OutlookStoreId = _folder.StoreID;
            _feedMapping.FeedName = tbFeedName.Text;
            _feedMapping.Sync2Outlook = chkToOutlook.Checked;
            _feedMapping.Sync2Google = chkToServer.Checked;
            _feedMapping.AllowDeletes = chkAllowDeletes.Checked;
            _feedMapping.ConfirmDeletes = chkConfirmDeletes.Checked;
            _feedMapping.SyncPhotos = chkPhotos.Checked;
            _feedMapping.AutoLinkCategory2Groups = chkGroups.Checked;
        }

        public ContactFeedMapping GetContactFeedMapping()
        {
            return _feedMapping;
        }
    }
}
