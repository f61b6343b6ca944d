/*
 * Edits a two-way mapping between an Outlook calendar and a Pocket Informant calendar. The
 * constructor loads the shared fields, adds the reminder and attendee options and, for an existing
 * mapping, signs in with its stored calendar. ReadRemote lists the account's calendars, and
 * GetFeedMapping writes the controls and options back.
 */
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
			: base(outlook, settings, "Pocket Informant Mapping", "Pocket Informant", false, true, "Calendar", Outlook.OlDefaultFolders.olFolderCalendar)
		{
			_mapping = mapping ?? new CalendarFeedMapping();
			Exchange(false, _mapping);
			chkReminders = AddOption("Reminders", _mapping.SyncReminders);
			chkParticipants = AddOption("Attendees", _mapping.SyncParticipants);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			// The cache lives only for this listing; ToList runs inside the using block, so every
			// calendar is read before the cache is disposed.
			using (var cache = SyncProcess.InformantCache(user))
			{
				var controller = new CalendarInformantController(_outlook, SyncProcess.InformantService(user, password, cache));
				// Shows each calendar's title and keeps its uid as the value.
				return controller.GetCalendars().Select(x => new ListItem(x.title, x.uid)).ToList();
			}
		}

		public CalendarFeedMapping GetFeedMapping()
		{
			Exchange(true, _mapping);
			_mapping.SyncReminders = chkReminders.Checked;
			_mapping.SyncParticipants = chkParticipants.Checked;
			return _mapping;
		}
	}
}
