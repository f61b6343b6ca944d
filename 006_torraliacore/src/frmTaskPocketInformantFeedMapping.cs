using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Outlook tasks to and from a Pocket Informant folder.
	/// </summary>
	public class frmTaskPocketInformantFeedMapping : frmServiceFeedMapping
	{
		private TaskFeedMapping _mapping;
		private CheckBox chkReminders;

		public frmTaskPocketInformantFeedMapping(Outlook._Application outlook, TaskFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Pocket Informant", true, "Folder", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			txtPassword.Text = _mapping.Password;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToService.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			chkReminders = AddOption("Reminders", _mapping.SyncReminders);
			SetFolder(_mapping.OutlookFolderId, _mapping.OutlookStoreId);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			using (var cache = SyncProcess.InformantCache(user))
			{
				var controller = new TaskInformantController(_outlook, SyncProcess.InformantService(user, password, cache));
				return controller.GetFolders().Select(x => new ListItem(x.title, x.uid)).ToList();
			}
		}

		public TaskFeedMapping GetTaskFeedMapping()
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
			return _mapping;
		}
	}
}
