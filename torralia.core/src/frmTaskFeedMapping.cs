/*
 * Picks a Google Tasks list for an Outlook task folder. The constructor fills the shared form from
 * the mapping and signs in again for an existing one. ReadRemote lists the account's task lists,
 * and GetTaskFeedMapping writes the form back into the same object.
 */
using System.Collections.Generic;
using System.Linq;
using torralia.core.configuration;
using GoogleLib.Service;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// A Google Tasks list to an Outlook task folder, both ways.
	/// </summary>
	public class frmTaskFeedMapping : frmServiceFeedMapping
	{
		private TaskFeedMapping _mapping;

		public frmTaskFeedMapping(Outlook._Application outlook, TaskFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Google Tasks", "Google", false, false, "Task list", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			Exchange(false, _mapping);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			using (var service = TaskService.CreateInstance(Controller.WorkingDir, user))
			{
				service.AuthMode = NativeAuth ? AuthMode.Native : AuthMode.InternetExplorer;
				service.Initialize(user);
				// The cache is refreshed before the lists are read, and ToList runs before the
				// service is disposed.
				service.RefreshCache();
				return service.GetTaskLists().Select(x => new ListItem(x.Title, x.Id)).ToList();
			}
		}

		public TaskFeedMapping GetTaskFeedMapping()
		{
			Exchange(true, _mapping);
			return _mapping;
		}
	}
}
