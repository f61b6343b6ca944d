/*
 * Picks a Pocket Informant folder for an Outlook task folder, with one extra Reminders option. The
 * constructor fills the form and signs in again for an existing mapping. GetTaskFeedMapping copies
 * the form and the option back into the same mapping.
 */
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
			: base(outlook, settings, "Pocket Informant Mapping", "Pocket Informant", false, true, "Folder", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			Exchange(false, _mapping);
			chkReminders = AddOption("Reminders", _mapping.SyncReminders);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			// A per-user cache backs the service only for this listing, and ToList reads the
			// folders before the cache is disposed.
			using (var cache = SyncProcess.InformantCache(user))
			{
				var controller = new TaskInformantController(_outlook, SyncProcess.InformantService(user, password, cache));
				// Each folder's uid becomes the item's value.
				return controller.GetFolders().Select(x => new ListItem(x.title, x.uid)).ToList();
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
