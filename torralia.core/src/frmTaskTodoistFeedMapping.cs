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
			: base(outlook, settings, "Todoist Mapping", "Todoist", false, false, "Todoist project", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			Exchange(false, _mapping);
			chkReminders = AddOption("Reminders", _mapping.SyncReminders);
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
					NativeAuth ? AuthMode.Native : AuthMode.Web) { Proxy = Controller.Proxy };
				// Authorize runs only when no authorization is already held, and NativeAuth picks
				// the native or the web flow.
				if (!service.IsAuthorized())
					service.Authorize();
				// Projects are read after Sync, and ToList materializes them before the cache is
				// disposed.
				service.Sync();
				return service.GetProjects().Select(x => new ListItem(x.name, x.id)).ToList();
			}
		}

		public TaskFeedMapping GetTaskFeedMapping()
		{
			Exchange(true, _mapping);
			_mapping.SyncReminders = chkReminders.Checked;
			return _mapping;
		}
	}
}
