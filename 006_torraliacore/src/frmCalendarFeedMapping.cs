using System.Collections.Generic;
using System.Linq;
using torralia.core.configuration;
using GoogleLib.Service;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// A Google calendar to an Outlook calendar folder (events come from Google to Outlook).
	/// </summary>
	public class frmCalendarFeedMapping : frmGoogleFeedMapping
	{
		private CalendarFeedMapping _mapping;

		public frmCalendarFeedMapping(Outlook._Application outlook, UserSettings settings, CalendarFeedMapping mapping)
			: base(outlook, settings, "Google Calendar", "Google calendar", Outlook.OlDefaultFolders.olFolderCalendar)
		{
			_mapping = mapping ?? new CalendarFeedMapping();
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			// Events go from Google to Outlook only.
			chkToGoogle.Checked = false;
			chkToGoogle.Enabled = false;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user)
		{
			using (var service = CalendarService.CreateInstance(Controller.WorkingDir, user))
			{
				service.AuthMode = AuthMode;
				service.Initialize(user);
				return service.GetCalendarList(true).Select(x => new ListItem(string.Format("{0} ({1})", x.Summary, x.AccessRole), x.Id)).ToList();
			}
		}

		public CalendarFeedMapping GetFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.GoogleFeedName = Remote.ToString();
			_mapping.GoogleFeedPath = Remote.StringValue;
			_mapping.OutlookFolderId = _folder.EntryID;
			_mapping.OutlookStoreId = _folder.StoreID;
			_mapping.Sync2Outlook = chkToOutlook.Checked;
			_mapping.Sync2Google = chkToGoogle.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			return _mapping;
		}
	}
}
