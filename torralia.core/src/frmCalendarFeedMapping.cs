/*
 * Edits a mapping that pulls a Google calendar into an Outlook calendar folder. Sending changes to
 * the service is switched off and locked, and an existing mapping signs in at once so its calendar
 * can be preselected.
 */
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
	public class frmCalendarFeedMapping : frmServiceFeedMapping
	{
		private CalendarFeedMapping _mapping;

		public frmCalendarFeedMapping(Outlook._Application outlook, UserSettings settings, CalendarFeedMapping mapping)
			: base(outlook, settings, "Google Calendar", "Google", false, false, "Google calendar", Outlook.OlDefaultFolders.olFolderCalendar)
		{
			_mapping = mapping ?? new CalendarFeedMapping();
			Exchange(false, _mapping);
			// Events go from Google to Outlook only.
			chkToService.Checked = false;
			chkToService.Enabled = false;
			// Only an existing mapping has a stored calendar id to sign in with; a new one waits
			// for the user.
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			using (var service = CalendarService.CreateInstance(Controller.WorkingDir, user))
			{
				service.AuthMode = NativeAuth ? AuthMode.Native : AuthMode.InternetExplorer;
				service.Initialize(user);
				// Each entry shows "Summary (AccessRole)" and keeps the calendar Id as its value;
				// ToList builds the list before the using block disposes the service, which a lazy
				// Select would still need.
				return service.GetCalendarList(true).Select(x => new ListItem(string.Format("{0} ({1})", x.Summary, x.AccessRole), x.Id)).ToList();
			}
		}

		public CalendarFeedMapping GetFeedMapping()
		{
			Exchange(true, _mapping);
			return _mapping;
		}
	}
}
