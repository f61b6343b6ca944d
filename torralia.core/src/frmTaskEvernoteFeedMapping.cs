/*
 * Maps an Evernote notebook to an Outlook task folder, with five options stored on
 * TaskFeedMapping. The constructor fills the shared form and the option boxes from the mapping and
 * signs in again for an existing one. ReadRemote lists notebooks for the credentials it is given.
 * GetTaskFeedMapping copies the form and the boxes back into the same mapping object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// The notes of an Evernote notebook, as tasks (their reminders), to an Outlook task folder.
	/// </summary>
	public class frmTaskEvernoteFeedMapping : frmServiceFeedMapping
	{
		private TaskFeedMapping _mapping;
		private CheckBox chkBusiness, chkReminder, chkLink, chkNotebook, chkTags;

		public frmTaskEvernoteFeedMapping(Outlook._Application outlook, TaskFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Evernote Mapping", "Evernote", false, true, "Notebook", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			Exchange(false, _mapping);
			// The account type is stored as the string "Business" or as empty, and it round-trips
			// through this checkbox.
			chkBusiness = AddOption("Evernote Business account", _mapping.GoogleAccountType == "Business");
			chkReminder = AddOption("The note's reminder is the task's reminder (else its due date)", _mapping.SyncTasksByReminderDateTime);
			chkLink = AddOption("Add a link to the note in the task", _mapping.IncludeEvernoteLink);
			chkNotebook = AddOption("Notebook as category", _mapping.AutoSyncCategoryWithFolder);
			chkTags = AddOption("Tags as categories", _mapping.AutoSyncCategoryWithTags);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		/// <summary>
		/// The account's notebooks, after a fresh sign-in.
		/// </summary>
		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			// A throwaway mapping carries the typed credentials and the current Business box, so
			// the listing reflects unsaved choices and leaves _mapping untouched.
			var mapping = new TaskFeedMapping { Username = user, Password = password, GoogleAccountType = chkBusiness.Checked ? "Business" : "" };
			// The account is validated before a controller is built on the same mapping.
			TaskEvernoteController.ValidateEvernoteAccount(_outlook, _settings, mapping);
			var controller = new TaskEvernoteController(TaskEvernoteController.CreateContext(_outlook, _settings, mapping));
			// Each notebook's Guid becomes the item's value.
			return controller.GetEvernoteNotebooks().Select(x => new ListItem(x.Name, x.Guid)).ToList();
		}

		public TaskFeedMapping GetTaskFeedMapping()
		{
			Exchange(true, _mapping);
			_mapping.GoogleAccountType = chkBusiness.Checked ? "Business" : "";
			_mapping.SyncTasksByReminderDateTime = chkReminder.Checked;
			_mapping.IncludeEvernoteLink = chkLink.Checked;
			_mapping.AutoSyncCategoryWithFolder = chkNotebook.Checked;
			_mapping.AutoSyncCategoryWithTags = chkTags.Checked;
			return _mapping;
		}
	}
}
