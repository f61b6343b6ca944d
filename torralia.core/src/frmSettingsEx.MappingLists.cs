/*
 * Shows the form's sync mappings in per-service list views and adds new mappings through
 * per-service dialogs. UpdateMappingList empties every list, then passes each mapping in each
 * non-null settings collection to the matching Update*ListItem helper. Each helper resolves the
 * mapping's Outlook folder path, writes one row, and appends it if the row is new. OnNewFeed
 * matches the clicked button to a list and applies the unregistered-copy limit. It then opens that
 * service's dialog and, on OK, appends the returned mapping through the same helpers. Rows loaded
 * from settings carry the settings' own mapping objects in their Tag.
 */
using System;
using System.Windows.Forms;
using torralia.core.configuration;
using Microsoft.Office.Interop.Outlook;
using XPExplorerBar;


namespace torralia.core
{
	public partial class frmSettingsEx : Form
	{
		/// <summary>
		/// Rebuilds all 21 mapping list views from m_settings. Each list is cleared once and then
		/// filled from exactly one settings collection. Every block touches only its own list, so
		/// the blocks can be reordered without changing the result.
		/// </summary>
		private void UpdateMappingList()
		{
			// Clearing must come first because every helper call below passes a null row, which
			// always appends a new row. Without the clears, each call would duplicate every
			// existing row.
			feedList.Items.Clear();
			peopleFeedList.Items.Clear();
			taskFeedList.Items.Clear();
			notesFeedList.Items.Clear();
			taskFeedListToodleDo.Items.Clear();
			notesFeedListToodleDo.Items.Clear();
			notesFeedListDropbox.Items.Clear();
			notesFeedListPocketInformant.Items.Clear();
			taskFeedListPocketInformant.Items.Clear();
			calendarFeedListPocketInformant.Items.Clear();
			taskFeedListEvernote.Items.Clear();
			notesGmailFeedList.Items.Clear();
			taskFeedListGoogleCal.Items.Clear();
			contactFeedListDav.Items.Clear();
			calendarFeedListDav.Items.Clear();
			notesFeedListEvernote.Items.Clear();
			taskFeedListTodoist.Items.Clear();
			notesFeedListGoogleKeep.Items.Clear();
			taskFeedListDav.Items.Clear();
			notesFeedListSimplenote.Items.Clear();
			taskFeedListToDo.Items.Clear();

			// A null collection leaves its list empty. An empty collection also leaves the list
			// with nothing selected, because the selection step only runs when at least one row
			// was added.
			if (m_settings.FeedMappings != null)
			{
				// The typed foreach casts each element to CalendarFeedMapping, so an element of
				// another type would throw InvalidCastException and stop the whole rebuild.
				foreach (CalendarFeedMapping fm in m_settings.FeedMappings)
				{
					UpdateCalendarListItem(fm, null, feedList);
				}
				// Only the first row is selected, and only when the list has rows, so each
				// populated list opens with one row already chosen.
				if (feedList.Items.Count > 0)
					feedList.Items[0].Selected = true;
			}
			if (m_settings.CalendarMappingsPocketInformant != null)
			{
				foreach (CalendarFeedMapping fm in m_settings.CalendarMappingsPocketInformant)
				{
					UpdateCalendarListItem(fm, null, calendarFeedListPocketInformant);
				}
				if (calendarFeedListPocketInformant.Items.Count > 0)
					calendarFeedListPocketInformant.Items[0].Selected = true;
			}

			// The CalDAV calendar mappings use the same calendar row layout as the other calendar
			// lists: enabled flag, Outlook folder, then "(user) feed name".
			if (m_settings.CalendarCalDavMapping != null)
			{
				foreach (CalendarFeedMapping fm in m_settings.CalendarCalDavMapping)
				{
					UpdateCalendarListItem(fm, null, calendarFeedListDav);
				}
				if (calendarFeedListDav.Items.Count > 0)
					calendarFeedListDav.Items[0].Selected = true;
			}

			// Contact collections go through UpdateContactListItem, whose third column shows a
			// contact group name instead of a feed name.
			if (m_settings.PeopleMappings != null)
			{
				foreach (ContactFeedMapping fm in m_settings.PeopleMappings)
				{
					UpdateContactListItem(fm, null, peopleFeedList);
				}
				if (peopleFeedList.Items.Count > 0)
					peopleFeedList.Items[0].Selected = true;
			}

			if (m_settings.ContactCardDavMapping != null)
			{
				foreach (ContactFeedMapping fm in m_settings.ContactCardDavMapping)
				{
					UpdateContactListItem(fm, null, contactFeedListDav);
				}
				if (contactFeedListDav.Items.Count > 0)
					contactFeedListDav.Items[0].Selected = true;
			}

			// Task collections from every service share UpdateTaskListItem, so a change to the
			// task row layout affects all eight task lists at once.
			if (m_settings.TaskMappings != null)
			{
				foreach (TaskFeedMapping fm in m_settings.TaskMappings)
				{
					UpdateTaskListItem(fm, null, taskFeedList);
				}
				if (taskFeedList.Items.Count > 0)
					taskFeedList.Items[0].Selected = true;
			}
			if (m_settings.TaskMappingGoogleCal != null)
			{
				foreach (TaskFeedMapping fm in m_settings.TaskMappingGoogleCal)
				{
					UpdateTaskListItem(fm, null, taskFeedListGoogleCal);
				}
				if (taskFeedListGoogleCal.Items.Count > 0)
					taskFeedListGoogleCal.Items[0].Selected = true;
			}
			if (m_settings.TaskMappingsToodleDo != null)
			{
				foreach (TaskFeedMapping fm in m_settings.TaskMappingsToodleDo)
				{
					UpdateTaskListItem(fm, null, taskFeedListToodleDo);
				}
				if (taskFeedListToodleDo.Items.Count > 0)
					taskFeedListToodleDo.Items[0].Selected = true;
			}

			if (m_settings.TaskCalDavMapping != null)
			{
				foreach (TaskFeedMapping fm in m_settings.TaskCalDavMapping)
				{
					UpdateTaskListItem(fm, null, taskFeedListDav);
				}
				if (taskFeedListDav.Items.Count > 0)
					taskFeedListDav.Items[0].Selected = true;
			}

			// Note collections use UpdateNotesListItem, whose third column shows the document
			// folder, or "(default)" when none is set.
			if (m_settings.NotesMappingsToodleDo!= null)
			{
				foreach (NotesFeedMapping fm in m_settings.NotesMappingsToodleDo)
				{
					UpdateNotesListItem(fm, null, notesFeedListToodleDo);
				}
				if (notesFeedListToodleDo.Items.Count > 0)
					notesFeedListToodleDo.Items[0].Selected = true;
			}
			
			if (m_settings.NotesMappingsEvernote != null)
			{
				foreach (NotesFeedMapping fm in m_settings.NotesMappingsEvernote)
				{
					UpdateNotesListItem(fm, null, notesFeedListEvernote);
				}
				if (notesFeedListEvernote.Items.Count > 0)
					notesFeedListEvernote.Items[0].Selected = true;
			}

			if (m_settings.NotesMappingsDropbox != null)
			{
				foreach (NotesFeedMapping fm in m_settings.NotesMappingsDropbox)
				{
					UpdateNotesListItem(fm, null, notesFeedListDropbox);
				}
				if (notesFeedListDropbox.Items.Count > 0)
					notesFeedListDropbox.Items[0].Selected = true;
			}
			if (m_settings.NotesMappingsSimplenote != null)
			{
				foreach (NotesFeedMapping fm in m_settings.NotesMappingsSimplenote)
				{
					UpdateNotesListItem(fm, null, notesFeedListSimplenote);
				}
				if (notesFeedListSimplenote.Items.Count > 0)
					notesFeedListSimplenote.Items[0].Selected = true;
			}
			// NoteMappings fills notesFeedList, the list that the button25 branch of OnNewFeed
			// also appends to.
			if (m_settings.NoteMappings != null)
			{
				foreach (NotesFeedMapping fm in m_settings.NoteMappings)
				{
					UpdateNotesListItem(fm, null, notesFeedList);
				}
				if (notesFeedList.Items.Count > 0)
					notesFeedList.Items[0].Selected = true;
			}
			if (m_settings.NotesMappingsPocketInformant != null)
			{
				foreach (NotesFeedMapping fm in m_settings.NotesMappingsPocketInformant)
				{
					UpdateNotesListItem(fm, null, notesFeedListPocketInformant);
				}
				if (notesFeedListPocketInformant.Items.Count > 0)
					notesFeedListPocketInformant.Items[0].Selected = true;
			}
			if (m_settings.TaskMappingsPocketInformant != null)
			{
				foreach (TaskFeedMapping fm in m_settings.TaskMappingsPocketInformant)
				{
					UpdateTaskListItem(fm, null, taskFeedListPocketInformant);
				}
				if (taskFeedListPocketInformant.Items.Count > 0)
					taskFeedListPocketInformant.Items[0].Selected = true;
			}
			if (m_settings.TaskMappingsEvernote != null)
			{
				foreach (TaskFeedMapping fm in m_settings.TaskMappingsEvernote)
				{
					UpdateTaskListItem(fm, null, taskFeedListEvernote);
				}
				if (taskFeedListEvernote.Items.Count > 0)
					taskFeedListEvernote.Items[0].Selected = true;
			}
			if (m_settings.NotesMappingGmail != null)
			{
				foreach (NotesFeedMapping fm in m_settings.NotesMappingGmail)
				{
					UpdateNotesListItem(fm, null, notesGmailFeedList);
				}
				if (notesGmailFeedList.Items.Count > 0)
					notesGmailFeedList.Items[0].Selected = true;
			}
			if (m_settings.NotesMappingKeep != null)
			{
				foreach (NotesFeedMapping fm in m_settings.NotesMappingKeep)
				{
					UpdateNotesListItem(fm, null, notesFeedListGoogleKeep);
				}
				if (notesFeedListGoogleKeep.Items.Count > 0)
					notesFeedListGoogleKeep.Items[0].Selected = true;
			}
			// TaskMappingsToDo and TaskMappingsTodoist are separate collections feeding separate
			// lists, taskFeedListToDo and taskFeedListTodoist.
			if (m_settings.TaskMappingsToDo != null)
			{
				foreach (TaskFeedMapping fm in m_settings.TaskMappingsToDo)
				{
					UpdateTaskListItem(fm, null, taskFeedListToDo);
				}
				if (taskFeedListToDo.Items.Count > 0)
					taskFeedListToDo.Items[0].Selected = true;
			}

			if (m_settings.TaskMappingsTodoist != null)
			{
				foreach (TaskFeedMapping fm in m_settings.TaskMappingsTodoist)
				{
					UpdateTaskListItem(fm, null, taskFeedListTodoist);
				}
				if (taskFeedListTodoist.Items.Count > 0)
					taskFeedListTodoist.Items[0].Selected = true;
			}
		}

		/// <summary>
		/// Creates a calendar row when lvi is null, or rewrites the given row in place when one is
		/// passed. The row ends with four cells: "Yes"/"No", the Outlook folder path or
		/// "(missing)", "(Username) GoogleFeedName", and FeedName. The row's Tag is set to the
		/// mapping itself.
		/// </summary>
		private void UpdateCalendarListItem(CalendarFeedMapping fm, ListViewItem lvi, ListView listView)
		{
			if (lvi == null)
				lvi = new ListViewItem();

			MAPIFolder folder = null;
			string fullPath = null;
			// An empty OutlookFolderId skips the lookup and leaves fullPath null, so the row shows
			// "(missing)". A null OutlookFolderId is not equal to "", so it still reaches the
			// lookup.
			if (fm.OutlookFolderId != "")
			{
				try
				{
					// Any exception from GetFolder, or from reading FullFolderPath when GetFolder
					// returns null, lands in the catch below and also ends as "(missing)".
					folder = _outlookService.GetFolder(fm.OutlookFolderId, fm.OutlookStoreId);
					fullPath = folder.FullFolderPath;
				}
				catch
				{
					fullPath = null; // we handle this condition
				}
			}

			// In WinForms the first subitem holds the item's Text, so Clear also wipes the Text.
			// Text must therefore be set after this call, and the three Add calls then fill
			// columns 1 to 3 in order.
			lvi.SubItems.Clear();
			// Checked and Text both come from Enabled, so the checkbox and the "Yes"/"No" cell
			// always agree when the row is written.
			lvi.Checked = fm.Enabled;
			lvi.Text = fm.Enabled ? "Yes" : "No";
            lvi.SubItems.Add(fullPath != null ? fullPath : "(missing)");
            // Example: Username "ann" and GoogleFeedName "Work" give "(ann) Work". A null Username
            // concatenates as empty text, giving "() Work".
            lvi.SubItems.Add ("(" + fm.Username + ") " + fm.GoogleFeedName);
			lvi.SubItems.Add(fm.FeedName);
			// Storing the mapping in Tag lets later code get the mapping object back from a
			// selected row.
			lvi.Tag = fm;
			// Index is -1 only for a row that is not in any list yet. This check stops a row that
			// is being refreshed from being added a second time.
			if (lvi.Index == -1)
				listView.Items.Add(lvi);
            // Only columns 0 to 2 are sized to their content; the FeedName column keeps its width.
            // Resizing runs once per row, so a rebuild resizes once for every mapping.
            listView.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);
            listView.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
            listView.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.ColumnContent);
		}
        /// <summary>
        /// Same flow as the calendar helper, with a different third column. Example: Username "ann"
        /// with an empty ContactGroupName shows "(ann) Other Contacts"; with "Family" it shows
        /// "(ann) Family".
        /// </summary>
        private void UpdateContactListItem(ContactFeedMapping fm, ListViewItem lvi, ListView listView)
        {
            if (lvi == null)
                lvi = new ListViewItem();

            MAPIFolder folder = null;
            string fullPath = null;
            // This is the same rule as for calendars: only an empty id skips the lookup, and any
            // lookup failure shows "(missing)".
            if (fm.OutlookFolderId != "")
            {
                try
                {
                    folder = _outlookService.GetFolder(fm.OutlookFolderId, fm.OutlookStoreId);
                    fullPath = folder.FullFolderPath;
                }
                catch
                {
                    fullPath = null; // we handle this condition
                }
            }

            lvi.SubItems.Clear();
            lvi.Checked = fm.Enabled;
            lvi.Text = fm.Enabled ? "Yes" : "No";
            lvi.SubItems.Add(fullPath != null ? fullPath : "(missing)");
            lvi.SubItems.Add("(" + fm.Username + ") " + (String.IsNullOrEmpty(fm.ContactGroupName) ? "Other Contacts" : fm.ContactGroupName));
            lvi.SubItems.Add(fm.FeedName);
            lvi.Tag = fm;
            if (lvi.Index == -1)
                listView.Items.Add(lvi);
            listView.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);
            listView.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
            listView.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.ColumnContent);
        }

        /// <summary>
        /// Its layout matches the calendar helper exactly, with GoogleFeedName in the third column.
        /// The differences between the two are only the parameter type and the catch block without
        /// a comment.
        /// </summary>
        private void UpdateTaskListItem(TaskFeedMapping fm, ListViewItem lvi, ListView listView)
        {
            if (lvi == null)
                lvi = new ListViewItem();

            MAPIFolder folder = null;
            string fullPath = null;
            if (fm.OutlookFolderId != "")
            {
                try
                {
                    folder = _outlookService.GetFolder(fm.OutlookFolderId, fm.OutlookStoreId);
                    fullPath = folder.FullFolderPath;
                }
                catch
                {
                    fullPath = null;
                }
            }

            // Clearing before setting Text matters here as well, because the first subitem is the
            // item's Text.
            lvi.SubItems.Clear();
            lvi.Checked = fm.Enabled;
            lvi.Text = fm.Enabled ? "Yes" : "No";
            lvi.SubItems.Add(fullPath != null ? fullPath : "(missing)");
            lvi.SubItems.Add("(" + fm.Username + ") " + fm.GoogleFeedName);
            lvi.SubItems.Add(fm.FeedName);
            lvi.Tag = fm;
            if (lvi.Index == -1)
                listView.Items.Add(lvi);
            listView.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);
            listView.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
            listView.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.ColumnContent);
        }

		/// <summary>
		/// The notes row matches the other helpers except for the third column. Example: Username
		/// "ann" with a null or empty DocumentFolderName shows "(ann) (default)".
		/// </summary>
		private void UpdateNotesListItem(NotesFeedMapping fm, ListViewItem lvi, ListView listView)
		{
			if (lvi == null)
				lvi = new ListViewItem();

			MAPIFolder folder = null;
			string fullPath = null;
			if (fm.OutlookFolderId != "")
			{
				try
				{
					folder = _outlookService.GetFolder(fm.OutlookFolderId, fm.OutlookStoreId);
					fullPath = folder.FullFolderPath;
				}
				catch
				{
					fullPath = null; // we handle this condition
				}
			}

			lvi.SubItems.Clear();
			lvi.Checked = fm.Enabled;
			lvi.Text = fm.Enabled ? "Yes" : "No";
			lvi.SubItems.Add(fullPath != null ? fullPath : "(missing)");
			// String.IsNullOrEmpty treats null and "" the same, so both fall back to "(default)".
			lvi.SubItems.Add("(" + fm.Username + ") " + (String.IsNullOrEmpty(fm.DocumentFolderName) ? "(default)" : fm.DocumentFolderName));
			lvi.SubItems.Add(fm.FeedName);
			lvi.Tag = fm;
			if (lvi.Index == -1)
				listView.Items.Add(lvi);
			listView.AutoResizeColumn(0, ColumnHeaderAutoResizeStyle.ColumnContent);
			listView.AutoResizeColumn(1, ColumnHeaderAutoResizeStyle.ColumnContent);
			listView.AutoResizeColumn(2, ColumnHeaderAutoResizeStyle.ColumnContent);
		}
        

		/// <summary>
		/// Shared Click handler for every "new mapping" button. Each branch compares sender by
		/// reference to one button field, so a click matches at most one branch. UpdateData(true)
		/// and Controller.InitProxy(m_settings) run for every click, before any registration check
		/// or dialog.
		/// </summary>
		private void OnNewFeed(object sender, EventArgs e)
		{
			UpdateData(true);

			Controller.InitProxy(m_settings);
			// Each branch follows the same pattern: check the limit, build the service's dialog
			// with the Outlook instance and m_settings, show it modally, and on OK append the
			// returned mapping as a new row.
			if (sender == button114)
			{
                // Unregistered copies may add a mapping only while the target list is empty.
                // Example: an unregistered copy with one row in taskFeedListDav gets Count 1 >= 1,
                // so the message is shown and the handler returns without opening a dialog.
                if (!Controller.IsRegistered() && taskFeedListDav.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    // Returning here ends the whole handler. The remaining branches could not
                    // match anyway, since sender is a single button.
                    return;
                }

				frmTaskDavFeedMapping frm = new frmTaskDavFeedMapping(_outlookService.Instance, null, m_settings);
				// Only DialogResult.OK adds a row; a cancelled dialog leaves the list unchanged.
				// This handler appends the row only, and never writes the mapping into m_settings
				// itself.
				if (frm.ShowDialog(this) == DialogResult.OK)
				{
                    UpdateTaskListItem(frm.GetFeedMapping(), null, taskFeedListDav);
                }
			}
			if (sender == button104)
			{
                if (!Controller.IsRegistered() && calendarFeedListDav.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
				frmCalendarDavFeedMapping frm = new frmCalendarDavFeedMapping(_outlookService.Instance, null, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
				{
					// The CalDAV calendar dialog returns its mapping through GetFeedMapping, while
					// the contact, task and note dialogs use GetContactFeedMapping,
					// GetTaskFeedMapping or GetNotesFeedMapping.
					UpdateCalendarListItem(frm.GetFeedMapping(), null, calendarFeedListDav);
				}
			}
			if (sender == button109)
			{
                if (!Controller.IsRegistered() && contactFeedListDav.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmContactDavFeedMapping frm = new frmContactDavFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    // Contact mappings from both the CardDAV and the people dialogs go through
                    // UpdateContactListItem, so they get the "Other Contacts" fallback.
                    UpdateContactListItem(frm.GetContactFeedMapping(), null, contactFeedListDav);
                }
			}
			if (sender == button56)
			{
                if (!Controller.IsRegistered() && peopleFeedList.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmPeopleFeedMapping frm = new frmPeopleFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateContactListItem(frm.GetContactFeedMapping(), null, peopleFeedList);
                }
			}
			if (sender == button5)
			{
                if (!Controller.IsRegistered() && feedList.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }

				// The wait cursor covers only the construction of the calendar dialog and is reset
				// before the dialog is shown.
				Cursor = Cursors.WaitCursor;
				// Unlike the other dialogs, this constructor takes m_settings as its second
				// argument and null as its third.
				frmCalendarFeedMapping frm = new frmCalendarFeedMapping(_outlookService.Instance, m_settings, null);
				Cursor = Cursors.Default;
				if (frm.ShowDialog(this) == DialogResult.OK)
				{
					UpdateCalendarListItem(frm.GetFeedMapping(), null, feedList);
				}
			}
            if (sender == button20)
			{
                if (!Controller.IsRegistered() && taskFeedList.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }

                frmTaskFeedMapping frm = new frmTaskFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateTaskListItem(frm.GetTaskFeedMapping(), null, taskFeedList);
                }
			}
			// The ToodleDo task and ToodleDo notes buttons check separate lists, so each has its
			// own one-row limit for unregistered copies.
			if (sender == button32)
			{
                if (!Controller.IsRegistered() && taskFeedListToodleDo.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmTaskToodleDoFeedMapping frm = new frmTaskToodleDoFeedMapping(_outlookService.Instance, null, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
				{
					UpdateTaskListItem(frm.GetTaskFeedMapping(), null, taskFeedListToodleDo);
				}
			}
			if (sender == button37)
			{
                if (!Controller.IsRegistered() && notesFeedListToodleDo.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmNotesToodleDoFeedMapping frm = new frmNotesToodleDoFeedMapping(_outlookService.Instance, null, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
				{
					UpdateNotesListItem(frm.GetNotesFeedMapping(), null, notesFeedListToodleDo);
				}
			}
			// The limit here counts notesFeedList, the same list that UpdateMappingList fills from
			// NoteMappings.
			if (sender == button25)
			{
                if (!Controller.IsRegistered() && notesFeedList.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmNotesFeedMapping frm = new frmNotesFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateNotesListItem(frm.GetNotesFeedMapping(), null, notesFeedList);
                }
			}
			// The Google Keep, Gmail notes, Evernote, Dropbox and Simplenote branches differ only
			// in the dialog class and the target notes list.
			if (sender == button125)
			{
                if (!Controller.IsRegistered() && notesFeedListGoogleKeep.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmNotesKeepFeedMapping frm = new frmNotesKeepFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateNotesListItem(frm.GetNotesFeedMapping(), null, notesFeedListGoogleKeep);
                }
			}
			if (sender == button86)
			{
                if (!Controller.IsRegistered() && notesGmailFeedList.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmNotesGmailFeedMapping frm = new frmNotesGmailFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateNotesListItem(frm.GetNotesFeedMapping(), null, notesGmailFeedList);
                }
			}
			if (sender == button42)
			{
                if (!Controller.IsRegistered() && notesFeedListEvernote.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmNotesEvernoteFeedMapping frm = new frmNotesEvernoteFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateNotesListItem(frm.GetNotesFeedMapping(), null, notesFeedListEvernote);
                }
			}
			if (sender == button47)
			{
                if (!Controller.IsRegistered() && notesFeedListDropbox.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmNotesDropboxFeedMapping frm = new frmNotesDropboxFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateNotesListItem(frm.GetNotesFeedMapping(), null, notesFeedListDropbox);
                }
			}
			if (sender == button52)
			{
                if (!Controller.IsRegistered() && notesFeedListSimplenote.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmNotesSimplenoteFeedMapping frm = new frmNotesSimplenoteFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateNotesListItem(frm.GetNotesFeedMapping(), null, notesFeedListSimplenote);
                }
			}
			// The three PocketInformant buttons each check and fill their own list: notes, tasks
			// and calendar.
			if (sender == button67)
			{
                if (!Controller.IsRegistered() && notesFeedListPocketInformant.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmNotesPocketInformantFeedMapping frm = new frmNotesPocketInformantFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateNotesListItem(frm.GetNotesFeedMapping(), null, notesFeedListPocketInformant);
                }
			}
			if (sender == button72)
			{
                if (!Controller.IsRegistered() && taskFeedListPocketInformant.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmTaskPocketInformantFeedMapping frm = new frmTaskPocketInformantFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateTaskListItem(frm.GetTaskFeedMapping(), null, taskFeedListPocketInformant);
                }
			}
			// The PocketInformant calendar mapping is added through UpdateCalendarListItem, so it
			// shows GoogleFeedName in its third column like the other calendar rows.
			if (sender == button77)
			{
                if (!Controller.IsRegistered() && calendarFeedListPocketInformant.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmCalendarPocketInformantFeedMapping frm = new frmCalendarPocketInformantFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateCalendarListItem(frm.GetFeedMapping(), null, calendarFeedListPocketInformant);
                }
			}
			if (sender == button81)
			{
                if (!Controller.IsRegistered() && taskFeedListEvernote.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmTaskEvernoteFeedMapping frm = new frmTaskEvernoteFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateTaskListItem(frm.GetTaskFeedMapping(), null, taskFeedListEvernote);
                }
			}
			// The button93 branch opens frmTaskCalFeedMapping and adds its task mapping to
			// taskFeedListGoogleCal, the list loaded from TaskMappingGoogleCal.
			if (sender == button93)
			{
                if (!Controller.IsRegistered() && taskFeedListGoogleCal.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmTaskCalFeedMapping frm = new frmTaskCalFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateTaskListItem(frm.GetTaskFeedMapping(), null, taskFeedListGoogleCal);
                }
			}
			if (sender == button120)
			{
                if (!Controller.IsRegistered() && taskFeedListTodoist.Items.Count >= 1)
                {
                    MessageBox.Show("Feature only available in the registered version.");
                    return;
                }
                frmTaskTodoistFeedMapping frm = new frmTaskTodoistFeedMapping(_outlookService.Instance, null, m_settings);
                if (frm.ShowDialog(this) == DialogResult.OK)
                {
                    UpdateTaskListItem(frm.GetTaskFeedMapping(), null, taskFeedListTodoist);
                }
			}
        }
	}
}
