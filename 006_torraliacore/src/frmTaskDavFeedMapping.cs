using System.Collections.Generic;
using System.Net;
using Microsoft.Office.Interop.Outlook;
using torralia.core.configuration;

namespace torralia.core
{
    /// <summary>
    /// Links an Outlook task folder to a CalDAV task list (a calendar taking VTODO). WebDavServer
    /// holds the list's URL and GoogleFeedName its display name.
    /// </summary>
    public class frmTaskDavFeedMapping : frmDavFeedMapping
    {
        readonly TaskFeedMapping _feedMapping;
        readonly System.Windows.Forms.CheckBox chkReminders, chkUserProps;

        public frmTaskDavFeedMapping(_Application outlook, TaskFeedMapping feedMapping, UserSettings settings)
            : base(outlook, "CalDav Task Mapping", "Task list:")
        {
            _feedMapping = feedMapping ?? new TaskFeedMapping();
            tbServer.Text = _feedMapping.GoogleFeedPath;
            tbUsername.Text = _feedMapping.Username;
            tbPassword.Text = _feedMapping.Password;
            SetCollection(_feedMapping.WebDavServer, _feedMapping.GoogleFeedName);
            SetFolder(_feedMapping.OutlookFolderId, _feedMapping.OutlookStoreId, OlDefaultFolders.olFolderTasks);
            tbFeedName.Text = _feedMapping.FeedName;
            chkToOutlook.Checked = _feedMapping.Sync2Outlook;
            chkToServer.Checked = _feedMapping.Sync2Google;
            chkAllowDeletes.Checked = _feedMapping.AllowDeletes;
            chkConfirmDeletes.Checked = _feedMapping.ConfirmDeletes;
            chkReminders = AddOption("Reminders", _feedMapping.SyncReminders);
            chkUserProps = AddOption("User-defined fields", _feedMapping.SyncUserDefinedProps);
        }

        protected override Dictionary<string, string> ListCollections()
        {
            var client = new WebDavLib.CalDavClient(new WebDavEndpoint.Endpoint { uri = tbServer.Text.Trim(), credentials = new NetworkCredential(tbUsername.Text, tbPassword.Text) });
            return client.GetCalendars("VTODO");
        }

        protected override void Apply()
        {
            _feedMapping.GoogleFeedPath = tbServer.Text.Trim();
            _feedMapping.Username = tbUsername.Text.Trim();
            _feedMapping.Password = tbPassword.Text;
            _feedMapping.WebDavServer = CollectionUrl;
            _feedMapping.GoogleFeedName = CollectionName;
            _feedMapping.GoogleAccountType = "CalDav";
            _feedMapping.OutlookFolderId = _folder.EntryID;
            _feedMapping.OutlookStoreId = _folder.StoreID;
            _feedMapping.FeedName = tbFeedName.Text;
            _feedMapping.Sync2Outlook = chkToOutlook.Checked;
            _feedMapping.Sync2Google = chkToServer.Checked;
            _feedMapping.AllowDeletes = chkAllowDeletes.Checked;
            _feedMapping.ConfirmDeletes = chkConfirmDeletes.Checked;
            _feedMapping.SyncReminders = chkReminders.Checked;
            _feedMapping.SyncUserDefinedProps = chkUserProps.Checked;
        }

        public TaskFeedMapping GetFeedMapping()
        {
            return _feedMapping;
        }
    }
}
