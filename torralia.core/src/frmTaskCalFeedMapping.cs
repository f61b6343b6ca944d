/*
 * Lets the user pick a Google calendar for an Outlook task folder. The constructor loads the
 * mapping into the shared form and, for an existing mapping, signs in again with its stored feed
 * path. ReadRemote supplies the calendar list, and GetTaskFeedMapping writes the form back into
 * the same mapping object.
 */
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
	public class frmTaskCalFeedMapping : frmServiceFeedMapping
	{
		private TaskFeedMapping _mapping;

		public frmTaskCalFeedMapping(Outlook._Application outlook, TaskFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Google Calendar Tasks", "Google", false, false, "Google calendar", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			Exchange(false, _mapping);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			using (var service = CalendarService.CreateInstance(Controller.WorkingDir, user))
			{
				service.AuthMode = NativeAuth ? AuthMode.Native : AuthMode.InternetExplorer;
				service.Initialize(user);
				// ToList runs the query before the service is disposed.
				return service.GetCalendarList(true).Select(x => new ListItem(x.Summary, x.Id)).ToList();
			}
		}

		public TaskFeedMapping GetTaskFeedMapping()
		{
			Exchange(true, _mapping);
			return _mapping;
		}
	}
}
