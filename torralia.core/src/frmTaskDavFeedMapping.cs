/*
 * Picks a CalDAV task list for an Outlook task folder. Unlike the Google forms, it does not sign
 * in on construction; it puts the stored server URL and list straight into the form. ReadRemote
 * queries the server typed in txtServer for calendars that accept VTODO.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// Links an Outlook task folder to a CalDAV task list (a calendar taking VTODO). GoogleFeedPath
	/// holds the server URL, WebDavServer the list's URL and GoogleFeedName its display name.
	/// </summary>
	public class frmTaskDavFeedMapping : frmServiceFeedMapping
	{
		private TaskFeedMapping _mapping;
		private CheckBox chkReminders, chkUserProps;

		public frmTaskDavFeedMapping(Outlook._Application outlook, TaskFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "CalDav Task Mapping", "CalDav", true, true, "Task list", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			Exchange(false, _mapping);
			txtServer.Text = _mapping.GoogleFeedPath;
			SetRemote(_mapping.GoogleFeedName, _mapping.WebDavServer);
			chkReminders = AddOption("Reminders", _mapping.SyncReminders);
			chkUserProps = AddOption("User-defined fields", _mapping.SyncUserDefinedProps);
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			// Uses the current text box, so an edited server is listed without saving first.
			var client = new WebDavLib.CalDavClient(SyncProcess.DavEndpoint(txtServer.Text.Trim(), user, password));
			return client.GetCalendars("VTODO").Select(x => new ListItem(x.Key, x.Value)).ToList();
		}

		public TaskFeedMapping GetFeedMapping()
		{
			Exchange(true, _mapping);
			// After Exchange(true), GoogleFeedPath holds the chosen list's URL, so it must move to
			// WebDavServer before GoogleFeedPath is overwritten with the server URL.
			_mapping.WebDavServer = _mapping.GoogleFeedPath;
			_mapping.GoogleFeedPath = txtServer.Text.Trim();
			_mapping.GoogleAccountType = "CalDav";
			_mapping.SyncReminders = chkReminders.Checked;
			_mapping.SyncUserDefinedProps = chkUserProps.Checked;
			return _mapping;
		}
	}
}
