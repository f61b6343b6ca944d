using System.Collections.Generic;
using System.Net;
using Microsoft.Office.Interop.Outlook;
using torralia.core.configuration;

namespace torralia.core
{
    /// <summary>
    /// Links an Outlook calendar folder to a CalDAV calendar. WebDavServer holds the calendar
    /// collection's URL and GoogleFeedName its display name.
    /// </summary>
    public class frmCalendarDavFeedMapping : frmDavFeedMapping
    {
        readonly CalendarFeedMapping _feedMapping;
        readonly System.Windows.Forms.CheckBox chkSubject, chkBody, chkLocation, chkReminders, chkCategories, chkAccepted, chkUtc;

        public frmCalendarDavFeedMapping(_Application outlook, CalendarFeedMapping feedMapping, UserSettings settings)
            : base(outlook, "CalDav Calendar Mapping", "Calendar:")
        {
            _feedMapping = feedMapping ?? new CalendarFeedMapping();
            tbServer.Text = _feedMapping.GoogleFeedPath;
            tbUsername.Text = _feedMapping.Username;
            tbPassword.Text = _feedMapping.Password;
            SetCollection(_feedMapping.WebDavServer, _feedMapping.GoogleFeedName);
            SetFolder(_feedMapping.OutlookFolderId, _feedMapping.OutlookStoreId, OlDefaultFolders.olFolderCalendar);
            tbFeedName.Text = _feedMapping.FeedName;
            chkToOutlook.Checked = _feedMapping.Sync2Outlook;
            chkToServer.Checked = _feedMapping.Sync2Google;
            chkAllowDeletes.Checked = _feedMapping.AllowDeletes;
            chkConfirmDeletes.Checked = _feedMapping.ConfirmDeletes;
            chkSubject = AddOption("Subject", _feedMapping.SyncSubject);
            chkBody = AddOption("Description", _feedMapping.SyncBody);
            chkLocation = AddOption("Location", _feedMapping.SyncLocation);
            chkReminders = AddOption("Reminders", _feedMapping.SyncReminders);
            chkCategories = AddOption("Categories", _feedMapping.SyncCategories);
            chkAccepted = AddOption("Only accepted meetings", _feedMapping.OnlySyncAcceptedMeetings);
            chkUtc = AddOption("Send times as UTC only", _feedMapping.SyncAsUTCOnly);
        }

        protected override Dictionary<string, string> ListCollections()
        {
            var client = new WebDavLib.CalDavClient(new WebDavEndpoint.Endpoint { uri = tbServer.Text.Trim(), credentials = new NetworkCredential(tbUsername.Text, tbPassword.Text) });
            return client.GetCalendars("VEVENT");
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
            _feedMapping.SyncSubject = chkSubject.Checked;
            _feedMapping.SyncBody = chkBody.Checked;
            _feedMapping.SyncLocation = chkLocation.Checked;
            _feedMapping.SyncReminders = chkReminders.Checked;
            _feedMapping.SyncCategories = chkCategories.Checked;
            _feedMapping.OnlySyncAcceptedMeetings = chkAccepted.Checked;
            _feedMapping.SyncAsUTCOnly = chkUtc.Checked;
        }

        public CalendarFeedMapping GetFeedMapping()
        {
            return _feedMapping;
        }
    }
}
