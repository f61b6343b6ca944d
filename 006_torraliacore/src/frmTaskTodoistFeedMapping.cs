using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObjectCache;
using TodoistLib;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Outlook tasks to and from a Todoist project.
	/// </summary>
	public class frmTaskTodoistFeedMapping : frmServiceFeedMapping
	{
		private TaskFeedMapping _mapping;
		private CheckBox chkReminders;

		public frmTaskTodoistFeedMapping(Outlook._Application outlook, TaskFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Todoist", false, "Todoist project", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToService.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			chkReminders = AddOption("Reminders", _mapping.SyncReminders);
			SetFolder(_mapping.OutlookFolderId, _mapping.OutlookStoreId);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		/// <summary>
		/// An account without a stored token signs in first (Todoist's page in the browser).
		/// </summary>
		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			using (var cache = new JsonObjectCache(Path.Combine(Controller.WorkingDir, @"Cache\Todoist", user), JsonObjectCache.CacheMode.Persistent, "cache"))
			{
				var service = new TodoistService(Controller.WorkingDir, new TodoistContext() { Username = user, Cache = cache },
					_settings != null && _settings.USE_NATIVE_AUTH_BROWSER7 ? AuthMode.Native : AuthMode.Web) { Proxy = Controller.Proxy };
				if (!service.IsAuthorized())
					service.Authorize();
				service.Sync();
				return service.GetProjects().Select(x => new ListItem(x.name, x.id)).ToList();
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
			_mapping.Sync2Google = chkToService.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			_mapping.SyncReminders = chkReminders.Checked;
			return _mapping;
		}
	}
}
