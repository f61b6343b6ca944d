/*
 * Edits one Outlook-calendar-to-CalDAV mapping on top of the shared frmServiceFeedMapping form.
 * The constructor loads the mapping into the base controls with Exchange(false, ...), then fills
 * the server box, preselects the stored calendar and adds one checkbox per sync option. ReadRemote
 * lists the server's event calendars for the remote picker. GetFeedMapping writes the controls
 * back with Exchange(true, ...), rearranges the URL fields and copies the checkboxes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Links an Outlook calendar folder to a CalDAV calendar. GoogleFeedPath holds the server URL,
	/// WebDavServer the calendar collection's URL and GoogleFeedName its display name.
	/// </summary>
	public class frmCalendarDavFeedMapping : frmServiceFeedMapping
	{
		private CalendarFeedMapping _mapping;
		private CheckBox chkSubject, chkBody, chkLocation, chkReminders, chkCategories, chkAccepted, chkUtc;

		public frmCalendarDavFeedMapping(Outlook._Application outlook, CalendarFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "CalDav Calendar Mapping", "CalDav", true, true, "Calendar", Outlook.OlDefaultFolders.olFolderCalendar)
		{
			// With no mapping given, a new one is made, so GetFeedMapping then returns a fresh
			// mapping to add.
			_mapping = mapping ?? new CalendarFeedMapping();
			Exchange(false, _mapping);
			txtServer.Text = _mapping.GoogleFeedPath;
			SetRemote(_mapping.GoogleFeedName, _mapping.WebDavServer);
			chkSubject = AddOption("Subject", _mapping.SyncSubject);
			chkBody = AddOption("Description", _mapping.SyncBody);
			chkLocation = AddOption("Location", _mapping.SyncLocation);
			chkReminders = AddOption("Reminders", _mapping.SyncReminders);
			chkCategories = AddOption("Categories", _mapping.SyncCategories);
			chkAccepted = AddOption("Only accepted meetings", _mapping.OnlySyncAcceptedMeetings);
			chkUtc = AddOption("Send times as UTC only", _mapping.SyncAsUTCOnly);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			// Uses the server box as it stands when the list is read, so a changed URL takes
			// effect without reopening the form.
			var client = new WebDavLib.CalDavClient(SyncProcess.DavEndpoint(txtServer.Text.Trim(), user, password));
			// Only calendars that hold VEVENT components are offered; each key/value pair of the
			// result becomes one list entry.
			return client.GetCalendars("VEVENT").Select(x => new ListItem(x.Key, x.Value)).ToList();
		}

		public CalendarFeedMapping GetFeedMapping()
		{
			Exchange(true, _mapping);
			// Order matters: the value Exchange just left in GoogleFeedPath is moved to
			// WebDavServer before GoogleFeedPath is overwritten with the server URL; swapping the
			// two lines would lose the calendar's URL.
			_mapping.WebDavServer = _mapping.GoogleFeedPath;
			_mapping.GoogleFeedPath = txtServer.Text.Trim();
			_mapping.GoogleAccountType = "CalDav";
			_mapping.SyncSubject = chkSubject.Checked;
			_mapping.SyncBody = chkBody.Checked;
			_mapping.SyncLocation = chkLocation.Checked;
			_mapping.SyncReminders = chkReminders.Checked;
			_mapping.SyncCategories = chkCategories.Checked;
			_mapping.OnlySyncAcceptedMeetings = chkAccepted.Checked;
			_mapping.SyncAsUTCOnly = chkUtc.Checked;
			return _mapping;
		}
	}
}
