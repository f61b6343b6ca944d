using System.Collections.Generic;
using System.Linq;
using torralia.core.configuration;
using GoogleLib.Service;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Outlook tasks to and from events of a Google calendar.
	/// </summary>
	public class frmTaskCalFeedMapping : frmGoogleFeedMapping
	{
		private TaskFeedMapping _mapping;

		public frmTaskCalFeedMapping(Outlook._Application outlook, TaskFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Google Calendar Tasks", "Google calendar", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToGoogle.Checked = _mapping.Sync2Google;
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
				return service.GetCalendarList(true).Select(x => new ListItem(x.Summary, x.Id)).ToList();
			}
		}

		public TaskFeedMapping GetTaskFeedMapping()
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
