using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// An Outlook calendar to and from a Pocket Informant calendar.
	/// </summary>
	public class frmCalendarPocketInformantFeedMapping : frmServiceFeedMapping
	{
		private CalendarFeedMapping _mapping;
		private CheckBox chkReminders, chkParticipants;

		public frmCalendarPocketInformantFeedMapping(Outlook._Application outlook, CalendarFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Pocket Informant", true, "Calendar", Outlook.OlDefaultFolders.olFolderCalendar)
		{
			_mapping = mapping ?? new CalendarFeedMapping();
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			txtPassword.Text = _mapping.Password;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToService.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			chkReminders = AddOption("Reminders", _mapping.SyncReminders);
			chkParticipants = AddOption("Attendees", _mapping.SyncParticipants);
			SetFolder(_mapping.OutlookFolderId, _mapping.OutlookStoreId);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			using (var cache = SyncProcess.InformantCache(user))
			{
				var controller = new CalendarInformantController(_outlook, SyncProcess.InformantService(user, password, cache));
				return controller.GetCalendars().Select(x => new ListItem(x.title, x.uid)).ToList();
			}
		}

		public CalendarFeedMapping GetFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.Password = txtPassword.Text;
			_mapping.GoogleFeedName = Remote.ToString();
			_mapping.GoogleFeedPath = Remote.StringValue;
			_mapping.OutlookFolderId = _folder.EntryID;
			_mapping.OutlookStoreId = _folder.StoreID;
			_mapping.Sync2Outlook = chkToOutlook.Checked;
			_mapping.Sync2Google = chkToService.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			_mapping.SyncReminders = chkReminders.Checked;
			_mapping.SyncParticipants = chkParticipants.Checked;
			return _mapping;
		}
	}
}
