/*
 * Handles the settings dialog: moving values between its controls and m_settings, page navigation,
 * and the add, edit, remove and reorder buttons of every mapping list. Each mapping list row
 * carries its mapping object in Tag, and saving rebuilds every mapping list in m_settings from the
 * rows in their shown order. Edits stay in the controls until the form closes with OK. At that
 * point UpdateData(true) copies them into m_settings, and sync table rows of removed feeds are
 * dropped. Edit, proxy test and restore call UpdateData themselves, so m_settings also changes at
 * those points.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using torralia.core.configuration;
using torralia.core.Windows.Controls;
using XPExplorerBar;

namespace torralia.core
{
	public partial class frmSettingsEx
	{
		// Feeds whose mapping was removed in this dialog. Their sync table rows are dropped on OK,
		// so Cancel leaves both the mapping and its rows in place.
		private readonly List<string> m_removedFeeds = new List<string>();

		/// <summary>
		/// save = true copies the controls into m_settings; false fills the controls (and the
		/// mapping lists) from m_settings.
		/// </summary>
		private void UpdateData(bool save)
		{
			if (save)
			{
				m_settings.SYNCTASK_BACKGROUND = cbAutoSync.Checked;
				int minutes;
				// An interval entry that does not parse as a whole number leaves the stored
				// interval unchanged.
				if (int.TryParse(cbSyncInterval.SelectedItem as string, out minutes))
					m_settings.SYNCTASK_INTERVAL = minutes;
				m_settings.SYNCTASK_CONTACTS = cbAutoContactSync.Checked;
				m_settings.SYNCTASK_CALENDARS = cbAutoCalendarSync.Checked;
				m_settings.SYNCTASK_TASKS = cbAutoTaskSync.Checked;
				m_settings.SYNCTASK_NOTES = cbAutoNotesSync.Checked;
				m_settings.SYNCTASK_FRAME_FROM = dtSyncFrameFrom.Value;
				m_settings.SYNCTASK_FRAME_TO = dtSyncFrameTo.Value;
				m_settings.SYNCTASK_SHOWPROG = cbsShowStatus.Checked;
				m_settings.SYNCTASK_MINPROG = cbMinProgBox.Checked;
				m_settings.SYNC_ONSENDRECEIVE = cbSyncOnSendReceive.Checked;
				m_settings.SYNC_ONSTARTUP = cbSyncOnStartup.Checked;
				m_settings.SYNC_ONSHUTDOWN = cbSyncOnExit.Checked;
				m_settings.SYNC_FROM_TRAY = cbSyncFromTray.Checked;
				m_settings.SYNC_CONTACTS_DAILY = cbSyncContactsDailyOnly.Checked;
				m_settings.SYNC_ONFOLDERCHANGE = cbSyncOnFolderChange.Checked;
				m_settings.SYNC_FOLDERCHANGE_DELAY = (int)ChangeDelay.Value;
				m_settings.SYNC_ONBATTERY = cbSyncOnBattery.Checked;

				m_settings.SYNC_USEALLITEMS = rbSyncAll.Checked;
				m_settings.SYNC_USEDAYRANGE = rbDateRange.Checked;
				m_settings.SYNC_DAYRANGE_START = (long)byDayStart.Value;
				m_settings.SYNC_DAYRANGE_END = (long)byDayEnd.Value;
				m_settings.SYNC_STARTRANGE = startDate.Value.Date;
				m_settings.SYNC_ENDRANGE = endDate.Value.Date;
				m_settings.SYNC_ALLOWDAYRANGEDELETES = cbAllowDayRangeDeletes.Checked;

				m_settings.SYNC_WHENOFFLINE = cbSyncWhenOffline.Checked;
				m_settings.USE_SHUTDOWN_ASSIST2 = cbShutdownAssist.Checked;
				m_settings.CHECK4UPDATES2 = cbxCheckForUpdates.Checked;
				m_settings.CHECK4BETAUPDATES = cbxCheckForBetaUpdates.Checked;
				m_settings.ENABLE_LOG = cbEnableLogging.Checked;
				m_settings.MAX_LOG_SIZE_MB = (int)maxLogSize.Value;
				// With no level chosen the stored level is kept; the entries are TraceLevel names,
				// so Enum.Parse matches them.
				if (cbLogLevel.SelectedItem != null)
					m_settings.LOG_LEVEL = (TraceLevel)Enum.Parse(typeof(TraceLevel), (string)cbLogLevel.SelectedItem);
				m_settings.ERRORDLG_AUTOCLOSE = cbEnablErrorTimeout.Checked;
				m_settings.ERRORDLG_TIMEOUT = (int)numErrorTimeout.Value;
				m_settings.USE_CUSTOM_APPDATA = useCustomAppDataPath.Checked;
				m_settings.CUSTOM_APPDATA_PATH = appDataPath.Text;
				m_settings.DISABLE_CERT_VALIDATION = cbDisableCertificateValidation.Checked;
				m_settings.ENABLE_EXPERIMENTAL = cbEnableExperimental.Checked;

				// Proxy type 0 is no proxy, 2 is the manual proxy and 1 is the remaining
				// auto-detect choice. For example, with rbNotProxy unchecked and cbxUseProxy
				// checked the value is 2.
				m_settings.PROXY_TYPE = rbNotProxy.Checked ? 0 : (cbxUseProxy.Checked ? 2 : 1);
				m_settings.PROXY_HOST = txtProxyHost.Text;
				m_settings.PROXY_PORT = (int)txtProxyPort.Value;
				m_settings.PROXY_USER = txtProxyUsername.Text;
				m_settings.PROXY_PASSWORD = txtProxyPassword.Text;
				m_settings.PROXY_DOMAIN = txtProxyDomain.Text;
				m_settings.PROXY_VERIFY = cbVerifyProxySettings.Checked;
				m_settings.TEST_CONNECTION = cbTestConnection.Checked;
				m_settings.TEST_CONNECTION_URI = txtTestConnectionURI.Text;
				m_settings.USE_UNSAFE_HEADER_PARSING = cbUseUnsafeHeaderParsing.Checked;

				// The lists are the mappings: rows in their shown order, each row's Tag its mapping.
				m_settings.FeedMappings = GetMappings<CalendarFeedMapping>(feedList);
				m_settings.CalendarMappingsPocketInformant = GetMappings<CalendarFeedMapping>(calendarFeedListPocketInformant);
				m_settings.CalendarCalDavMapping = GetMappings<CalendarFeedMapping>(calendarFeedListDav);
				m_settings.PeopleMappings = GetMappings<ContactFeedMapping>(peopleFeedList);
				m_settings.ContactCardDavMapping = GetMappings<ContactFeedMapping>(contactFeedListDav);
				m_settings.TaskMappings = GetMappings<TaskFeedMapping>(taskFeedList);
				m_settings.TaskMappingGoogleCal = GetMappings<TaskFeedMapping>(taskFeedListGoogleCal);
				m_settings.TaskMappingsToodleDo = GetMappings<TaskFeedMapping>(taskFeedListToodleDo);
				m_settings.TaskCalDavMapping = GetMappings<TaskFeedMapping>(taskFeedListDav);
				m_settings.TaskMappingsPocketInformant = GetMappings<TaskFeedMapping>(taskFeedListPocketInformant);
				m_settings.TaskMappingsEvernote = GetMappings<TaskFeedMapping>(taskFeedListEvernote);
				m_settings.TaskMappingsToDo = GetMappings<TaskFeedMapping>(taskFeedListToDo);
				m_settings.TaskMappingsTodoist = GetMappings<TaskFeedMapping>(taskFeedListTodoist);
				m_settings.NoteMappings = GetMappings<NotesFeedMapping>(notesFeedList);
				m_settings.NotesMappingsToodleDo = GetMappings<NotesFeedMapping>(notesFeedListToodleDo);
				m_settings.NotesMappingsEvernote = GetMappings<NotesFeedMapping>(notesFeedListEvernote);
				m_settings.NotesMappingsDropbox = GetMappings<NotesFeedMapping>(notesFeedListDropbox);
				m_settings.NotesMappingsSimplenote = GetMappings<NotesFeedMapping>(notesFeedListSimplenote);
				m_settings.NotesMappingsPocketInformant = GetMappings<NotesFeedMapping>(notesFeedListPocketInformant);
				m_settings.NotesMappingGmail = GetMappings<NotesFeedMapping>(notesGmailFeedList);
				m_settings.NotesMappingKeep = GetMappings<NotesFeedMapping>(notesFeedListGoogleKeep);
			}
			else
			{
				cbAutoSync.Checked = m_settings.SYNCTASK_BACKGROUND;
				// The interval is matched as text, so the stored minutes must equal one of the
				// list's entries to be shown selected.
				cbSyncInterval.SelectedItem = m_settings.SYNCTASK_INTERVAL.ToString();
				cbAutoContactSync.Checked = m_settings.SYNCTASK_CONTACTS;
				cbAutoCalendarSync.Checked = m_settings.SYNCTASK_CALENDARS;
				cbAutoTaskSync.Checked = m_settings.SYNCTASK_TASKS;
				cbAutoNotesSync.Checked = m_settings.SYNCTASK_NOTES;
				dtSyncFrameFrom.Value = m_settings.SYNCTASK_FRAME_FROM;
				dtSyncFrameTo.Value = m_settings.SYNCTASK_FRAME_TO;
				cbsShowStatus.Checked = m_settings.SYNCTASK_SHOWPROG;
				cbMinProgBox.Checked = m_settings.SYNCTASK_MINPROG;
				cbSyncOnSendReceive.Checked = m_settings.SYNC_ONSENDRECEIVE;
				cbSyncOnStartup.Checked = m_settings.SYNC_ONSTARTUP;
				cbSyncOnExit.Checked = m_settings.SYNC_ONSHUTDOWN;
				cbSyncFromTray.Checked = m_settings.SYNC_FROM_TRAY;
				cbSyncContactsDailyOnly.Checked = m_settings.SYNC_CONTACTS_DAILY;
				cbSyncOnFolderChange.Checked = m_settings.SYNC_ONFOLDERCHANGE;
				// Assigning a NumericUpDown a value outside its range throws
				// ArgumentOutOfRangeException, so stored values are clamped first. For example, a
				// stored value above Maximum is shown as Maximum and saved that way on OK.
				ChangeDelay.Value = Math.Min(ChangeDelay.Maximum, Math.Max(ChangeDelay.Minimum, m_settings.SYNC_FOLDERCHANGE_DELAY));
				cbSyncOnBattery.Checked = m_settings.SYNC_ONBATTERY;
				// DateTime.MinValue marks a sync that has never run.
				lblLastSync.Text = m_settings.SYNCTASK_LASTSYNC == DateTime.MinValue ? "Never" : m_settings.SYNCTASK_LASTSYNC.ToString();

				// The radio buttons are set so exactly one is on: all items wins over the day
				// range, and the fixed range is the case left when both flags are false.
				rbSyncAll.Checked = m_settings.SYNC_USEALLITEMS;
				rbDateRange.Checked = !m_settings.SYNC_USEALLITEMS && m_settings.SYNC_USEDAYRANGE;
				rbFixedSync.Checked = !m_settings.SYNC_USEALLITEMS && !m_settings.SYNC_USEDAYRANGE;
				byDayStart.Value = Math.Min(byDayStart.Maximum, Math.Max(byDayStart.Minimum, m_settings.SYNC_DAYRANGE_START));
				byDayEnd.Value = Math.Min(byDayEnd.Maximum, Math.Max(byDayEnd.Minimum, m_settings.SYNC_DAYRANGE_END));
				startDate.Value = m_settings.SYNC_STARTRANGE;
				endDate.Value = m_settings.SYNC_ENDRANGE;
				cbAllowDayRangeDeletes.Checked = m_settings.SYNC_ALLOWDAYRANGEDELETES;

				// Auto start is read from the Run key rather than m_settings, and SetAutoStart
				// writes it back on OK.
				RegistryKey run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
				cbAutoStart.Checked = run != null && run.GetValue("torraLia") != null;
				cbSyncWhenOffline.Checked = m_settings.SYNC_WHENOFFLINE;
				cbShutdownAssist.Checked = m_settings.USE_SHUTDOWN_ASSIST2;
				cbxCheckForUpdates.Checked = m_settings.CHECK4UPDATES2;
				cbxCheckForBetaUpdates.Checked = m_settings.CHECK4BETAUPDATES;
				cbEnableLogging.Checked = m_settings.ENABLE_LOG;
				maxLogSize.Value = Math.Min(maxLogSize.Maximum, Math.Max(maxLogSize.Minimum, m_settings.MAX_LOG_SIZE_MB));
				cbLogLevel.SelectedItem = m_settings.LOG_LEVEL.ToString();
				cbEnablErrorTimeout.Checked = m_settings.ERRORDLG_AUTOCLOSE;
				numErrorTimeout.Value = Math.Min(numErrorTimeout.Maximum, Math.Max(numErrorTimeout.Minimum, m_settings.ERRORDLG_TIMEOUT));
				useCustomAppDataPath.Checked = m_settings.USE_CUSTOM_APPDATA;
				appDataPath.Text = m_settings.CUSTOM_APPDATA_PATH;
				cbDisableCertificateValidation.Checked = m_settings.DISABLE_CERT_VALIDATION;
				cbEnableExperimental.Checked = m_settings.ENABLE_EXPERIMENTAL;

				rbNotProxy.Checked = m_settings.PROXY_TYPE == 0;
				cbxProxyAutoDetect.Checked = m_settings.PROXY_TYPE == 1;
				cbxUseProxy.Checked = m_settings.PROXY_TYPE == 2;
				txtProxyHost.Text = m_settings.PROXY_HOST;
				txtProxyPort.Value = Math.Min(txtProxyPort.Maximum, Math.Max(txtProxyPort.Minimum, m_settings.PROXY_PORT));
				txtProxyUsername.Text = m_settings.PROXY_USER;
				txtProxyPassword.Text = m_settings.PROXY_PASSWORD;
				txtProxyDomain.Text = m_settings.PROXY_DOMAIN;
				cbVerifyProxySettings.Checked = m_settings.PROXY_VERIFY;
				cbTestConnection.Checked = m_settings.TEST_CONNECTION;
				txtTestConnectionURI.Text = m_settings.TEST_CONNECTION_URI;
				cbUseUnsafeHeaderParsing.Checked = m_settings.USE_UNSAFE_HEADER_PARSING;

				// These handlers are called directly so that enabled states and the next sync
				// label match the loaded values even where a Checked value did not change.
				UpdateMappingList();
				OnCheckAutoSync(null, EventArgs.Empty);
				OnCheckFolderSync(null, EventArgs.Empty);
				OnSyncStateChanged(null, EventArgs.Empty);
				OnCheckProxy(null, EventArgs.Empty);
				OnCheckChanged(null, EventArgs.Empty);
				OnCheckExperimental(null, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Returns a new list on every call, empty for an empty ListView; the rows keep their Tag
		/// objects, so the settings share the same mapping instances as the list.
		/// </summary>
		private static List<T> GetMappings<T>(ListView list)
		{
			List<T> mappings = new List<T>();
			foreach (ListViewItem lvi in list.Items)
				mappings.Add((T)lvi.Tag);
			return mappings;
		}

		private void OnFormLoad(object sender, EventArgs e)
		{
			// The level names are added before UpdateData(false), so setting SelectedItem to the
			// stored level finds a matching entry.
			cbLogLevel.Items.AddRange(Enum.GetNames(typeof(TraceLevel)));
			// The label text is a format string: slot 0 takes the assembly version, slot 1 the
			// unregistered note or an empty string.
			lblVersion.Text = String.Format(lblVersion.Text, GetType().Assembly.GetName().Version, Controller.IsRegistered() ? "" : "(Unregistered)");
			label7.Text = String.Format(label7.Text, DateTime.Now.Year);
			UpdateData(false);
			UpdateRegistrationState();
			// The dialog opens on the first page of the first group.
			expando1.Collapsed = false;
			wizard1.PageIndex = wizard1.Pages.IndexOf(wizardPage1);
		}

		/// <summary>
		/// Closing with OK, by the button or otherwise, keeps the dialog's edits: the controls are
		/// written to m_settings, which the caller then saves.
		/// </summary>
		private void OnFormClosing(object sender, FormClosingEventArgs e)
		{
			// Cancel or any other result leaves m_settings, the sync table and the Run key as they
			// were.
			if (DialogResult != DialogResult.OK)
				return;
			UpdateData(true);
			// Removed feeds are purged only here, after the mappings are saved, so the sync table
			// never loses rows for a mapping that Cancel keeps.
			if (m_removedFeeds.Count > 0)
			{
				SyncTable syncTable = new SyncTable(Controller.SyncTableFile);
				foreach (string feedId in m_removedFeeds)
					syncTable.RemoveByFeedId(feedId);
				m_removedFeeds.Clear();
			}
			SetAutoStart(cbAutoStart.Checked);
		}

		/// <summary>Auto start is the "torraLia" value under the HKCU Run key, as the tray sets it.</summary>
		private static void SetAutoStart(bool on)
		{
			// A missing Run key leaves auto start unchanged.
			RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
			if (key == null) return;
			// The value is written or deleted only when it differs from the wanted state, so an
			// existing entry's path is left as it is.
			if (on && key.GetValue("torraLia") == null)
				key.SetValue("torraLia", Path.Combine(Path.GetDirectoryName(typeof(frmSettingsEx).Assembly.Location), "torraLia.exe"));
			else if (!on && key.GetValue("torraLia") != null)
				key.DeleteValue("torraLia");
		}

		// The add-in shows this dialog modeless, where a DialogResult alone does not close it.
		private void OnOK(object sender, EventArgs e)
		{
			DialogResult = DialogResult.OK;
			Close();
		}

		private void OnCloseForm(object sender, EventArgs e)
		{
			DialogResult = DialogResult.Cancel;
			Close();
		}

		private void OnClickTaskItem(object sender, EventArgs e)
		{
			// Every task item wired to this handler needs an entry, or the lookup throws
			// KeyNotFoundException.
			Dictionary<object, WizardPage> pages = new Dictionary<object, WizardPage>
			{
				{ taskItem1, wizardPage1 }, { taskItem10, wizardPage19 }, { taskItem4, wizardPage7 }, { taskItem23, wizardPage27 },
				{ taskItem3, wizardPage10 }, { taskItem22, wizardPage25 }, { taskItem29, wizardPage38 },
				{ taskItem24, wizardPage30 }, { taskItem26, wizardPage31 }, { taskItem28, wizardPage34 },
				{ taskItem5, wizardPage14 }, { taskItem6, wizardPage12 }, { taskItem25, wizardPage28 }, { taskItem27, wizardPage36 },
				{ taskItem18, wizardPage21 }, { taskItem19, wizardPage22 }, { taskItem20, wizardPage23 },
				{ taskItem7, wizardPage15 }, { taskItem16, wizardPage6 }, { taskItem2, wizardPage8 }, { taskItem8, wizardPage16 },
				{ taskItem12, wizardPage2 }, { taskItem21, wizardPage24 }, { taskItem14, wizardPage11 }, { taskItem13, wizardPage3 },
				{ taskItem15, wizardPage4 }, { taskItem17, wizardPage5 }
			};
			wizard1.PageIndex = wizard1.Pages.IndexOf(pages[sender]);
		}

		/// <summary>One group is open at a time: expanding one collapses the others.</summary>
		private void OnExpandoChanged(object sender, ExpandoEventArgs e)
		{
			// Collapsing a group changes nothing else, so all groups may be closed at once.
			if (e.Expando.Collapsed)
				return;
			foreach (Expando expando in taskPane1.Expandos)
			{
				if (expando != e.Expando)
					expando.Collapsed = true;
			}
		}

		/// <summary>The list on the same page as the clicked button.</summary>
		private static ListView GetPageList(object button)
		{
			// Returns the first ListView among the button's siblings, so every page holds one
			// list; null when there is none, and callers then fail on their first use of it.
			foreach (Control c in ((Control)button).Parent.Controls)
			{
				if (c is ListView)
					return (ListView)c;
			}
			return null;
		}

		private void OnEditFeed(object sender, EventArgs e)
		{
			ListView list = GetPageList(sender);
			// Edit works on the first selected row only and does nothing with none.
			if (list.SelectedItems.Count == 0)
				return;
			ListViewItem lvi = list.SelectedItems[0];
			// The current controls are saved first so the mapping dialog sees the proxy and other
			// settings as they stand now, not as they were when this dialog opened.
			UpdateData(true);
			Controller.InitProxy(m_settings);
			Microsoft.Office.Interop.Outlook._Application app = _outlookService.Instance;

			// Each dialog edits the row's mapping; OK refreshes the row in place.
			if (list == feedList)
			{
				// Only the block whose list matches runs. On OK the row's text is refreshed with
				// the returned mapping, and on Cancel the row is left alone.
				frmCalendarFeedMapping frm = new frmCalendarFeedMapping(app, m_settings, (CalendarFeedMapping)lvi.Tag);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateCalendarListItem(frm.GetFeedMapping(), lvi, list);
			}
			if (list == calendarFeedListPocketInformant)
			{
				frmCalendarPocketInformantFeedMapping frm = new frmCalendarPocketInformantFeedMapping(app, (CalendarFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateCalendarListItem(frm.GetFeedMapping(), lvi, list);
			}
			if (list == calendarFeedListDav)
			{
				frmCalendarDavFeedMapping frm = new frmCalendarDavFeedMapping(app, (CalendarFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateCalendarListItem(frm.GetFeedMapping(), lvi, list);
			}
			if (list == peopleFeedList)
			{
				frmPeopleFeedMapping frm = new frmPeopleFeedMapping(app, (ContactFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateContactListItem(frm.GetContactFeedMapping(), lvi, list);
			}
			if (list == contactFeedListDav)
			{
				frmContactDavFeedMapping frm = new frmContactDavFeedMapping(app, (ContactFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateContactListItem(frm.GetContactFeedMapping(), lvi, list);
			}
			if (list == taskFeedList)
			{
				frmTaskFeedMapping frm = new frmTaskFeedMapping(app, (TaskFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateTaskListItem(frm.GetTaskFeedMapping(), lvi, list);
			}
			if (list == taskFeedListGoogleCal)
			{
				frmTaskCalFeedMapping frm = new frmTaskCalFeedMapping(app, (TaskFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateTaskListItem(frm.GetTaskFeedMapping(), lvi, list);
			}
			if (list == taskFeedListDav)
			{
				frmTaskDavFeedMapping frm = new frmTaskDavFeedMapping(app, (TaskFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateTaskListItem(frm.GetFeedMapping(), lvi, list);
			}
			if (list == taskFeedListToodleDo)
			{
				frmTaskToodleDoFeedMapping frm = new frmTaskToodleDoFeedMapping(app, (TaskFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateTaskListItem(frm.GetTaskFeedMapping(), lvi, list);
			}
			if (list == taskFeedListPocketInformant)
			{
				frmTaskPocketInformantFeedMapping frm = new frmTaskPocketInformantFeedMapping(app, (TaskFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateTaskListItem(frm.GetTaskFeedMapping(), lvi, list);
			}
			if (list == taskFeedListEvernote)
			{
				frmTaskEvernoteFeedMapping frm = new frmTaskEvernoteFeedMapping(app, (TaskFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateTaskListItem(frm.GetTaskFeedMapping(), lvi, list);
			}
			if (list == taskFeedListTodoist)
			{
				frmTaskTodoistFeedMapping frm = new frmTaskTodoistFeedMapping(app, (TaskFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateTaskListItem(frm.GetTaskFeedMapping(), lvi, list);
			}
			if (list == notesFeedList)
			{
				frmNotesFeedMapping frm = new frmNotesFeedMapping(app, (NotesFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateNotesListItem(frm.GetNotesFeedMapping(), lvi, list);
			}
			if (list == notesFeedListToodleDo)
			{
				frmNotesToodleDoFeedMapping frm = new frmNotesToodleDoFeedMapping(app, (NotesFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateNotesListItem(frm.GetNotesFeedMapping(), lvi, list);
			}
			if (list == notesFeedListEvernote)
			{
				frmNotesEvernoteFeedMapping frm = new frmNotesEvernoteFeedMapping(app, (NotesFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateNotesListItem(frm.GetNotesFeedMapping(), lvi, list);
			}
			if (list == notesFeedListDropbox)
			{
				frmNotesDropboxFeedMapping frm = new frmNotesDropboxFeedMapping(app, (NotesFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateNotesListItem(frm.GetNotesFeedMapping(), lvi, list);
			}
			if (list == notesFeedListSimplenote)
			{
				frmNotesSimplenoteFeedMapping frm = new frmNotesSimplenoteFeedMapping(app, (NotesFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateNotesListItem(frm.GetNotesFeedMapping(), lvi, list);
			}
			if (list == notesFeedListPocketInformant)
			{
				frmNotesPocketInformantFeedMapping frm = new frmNotesPocketInformantFeedMapping(app, (NotesFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateNotesListItem(frm.GetNotesFeedMapping(), lvi, list);
			}
			if (list == notesGmailFeedList)
			{
				frmNotesGmailFeedMapping frm = new frmNotesGmailFeedMapping(app, (NotesFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateNotesListItem(frm.GetNotesFeedMapping(), lvi, list);
			}
			if (list == notesFeedListGoogleKeep)
			{
				frmNotesKeepFeedMapping frm = new frmNotesKeepFeedMapping(app, (NotesFeedMapping)lvi.Tag, m_settings);
				if (frm.ShowDialog(this) == DialogResult.OK)
					UpdateNotesListItem(frm.GetNotesFeedMapping(), lvi, list);
			}
		}

		/// <summary>
		/// Drops the selected row. Its feed's sync table rows are dropped when the dialog closes
		/// with OK.
		/// </summary>
		private void OnRemoveFeed(object sender, EventArgs e)
		{
			ListView list = GetPageList(sender);
			if (list.SelectedItems.Count == 0)
				return;
			ListViewItem lvi = list.SelectedItems[0];
			int index = lvi.Index;
			object fm = lvi.Tag;
			// The feed id is read by the mapping's type; anything not calendar, contact or task is
			// cast as a notes mapping.
			string feedId = fm is CalendarFeedMapping ? ((CalendarFeedMapping)fm).FeedId
				: fm is ContactFeedMapping ? ((ContactFeedMapping)fm).FeedId
				: fm is TaskFeedMapping ? ((TaskFeedMapping)fm).FeedId
				: ((NotesFeedMapping)fm).FeedId;
			// A mapping with no feed id has no sync table rows to purge.
			if (!String.IsNullOrEmpty(feedId))
				m_removedFeeds.Add(feedId);
			list.Items.Remove(lvi);
			// The row that took its place (or the new last row) becomes the current one.
			if (list.Items.Count > 0)
				list.Items[Math.Min(index, list.Items.Count - 1)].Selected = true;
		}

		private void OnMoveItemUp(object sender, EventArgs e)
		{
			MoveSelectedItem(GetPageList(sender), -1);
		}

		private void OnMoveItemDown(object sender, EventArgs e)
		{
			MoveSelectedItem(GetPageList(sender), 1);
		}

		/// <summary>Moves the selected row one place; the list order is the order mappings sync in.</summary>
		private static void MoveSelectedItem(ListView list, int step)
		{
			if (list.SelectedItems.Count == 0)
				return;
			ListViewItem lvi = list.SelectedItems[0];
			// For example, moving row 0 up gives -1 and does nothing, and moving the last row down
			// gives Count, which is also refused.
			int index = lvi.Index + step;
			if (index < 0 || index >= list.Items.Count)
				return;
			// Remove then Insert keeps the same ListViewItem, so its Tag and check state travel
			// with it.
			list.Items.Remove(lvi);
			list.Items.Insert(index, lvi);
			// The item loses its selection when removed, so it is selected again and scrolled into
			// view.
			lvi.Selected = true;
			lvi.EnsureVisible();
		}

		/// <summary>The row's check box switches its mapping on and off.</summary>
		private void OnListItemChecked(object sender, ItemCheckedEventArgs e)
		{
			object fm = e.Item.Tag;
			if (fm is CalendarFeedMapping)
				((CalendarFeedMapping)fm).Enabled = e.Item.Checked;
			else if (fm is ContactFeedMapping)
				((ContactFeedMapping)fm).Enabled = e.Item.Checked;
			else if (fm is TaskFeedMapping)
				((TaskFeedMapping)fm).Enabled = e.Item.Checked;
			else if (fm is NotesFeedMapping)
				((NotesFeedMapping)fm).Enabled = e.Item.Checked;
			// The row text mirrors the check box, so the first column reads Yes or No.
			e.Item.Text = e.Item.Checked ? "Yes" : "No";
		}

		private void OnExportSettings(object sender, EventArgs e)
		{
			SaveFileDialog fileDlg = new SaveFileDialog();
			// The default name carries the current time down to seconds, so repeated backups do
			// not overwrite each other.
			fileDlg.FileName = "torraLiaSettings_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".tar";
			fileDlg.Filter = "torraLia Settings (*.tar)|*.tar";
			fileDlg.FilterIndex = 1;
			fileDlg.Title = "torraLia - Backup Settings";
			fileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			if (fileDlg.ShowDialog(this) == DialogResult.OK)
			{
				try
				{
					// Any failure in writing the backup is shown in the error dialog and leaves
					// the settings untouched.
					Controller.ExportApplicationSettings(fileDlg.FileName);
				}
				catch (Exception ex)
				{
					new frmError("Error backing up settings. ", ex).ShowDialog();
				}
			}
		}

		private void OnImportSettings(object sender, EventArgs e)
		{
			OpenFileDialog fileDlg = new OpenFileDialog();
			// Restore accepts the .tar backups written by Backup as well as a single .dat settings
			// file.
			fileDlg.Filter = "torraLia Settings (*.tar)|*.tar|torraLia Settings File (*.dat)|*.dat";
			fileDlg.Title = "torraLia - Restore Settings";
			fileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			fileDlg.FilterIndex = 1;
			if (fileDlg.ShowDialog(this) == DialogResult.OK)
			{
				try
				{
					Controller.ImportApplicationSettings(fileDlg.FileName);
					// The restored file is read back, so the OK the button closes with keeps its values.
					m_settings.Load();
					m_removedFeeds.Clear();
					UpdateData(false);
				}
				catch (Exception ex)
				{
					new frmError("Error restoring settings. ", ex).ShowDialog();
				}
			}
		}

		/// <summary>The interval, kinds and time frame apply only with automatic sync on.</summary>
		private void OnCheckAutoSync(object sender, EventArgs e)
		{
			cbSyncInterval.Enabled = cbAutoSync.Checked;
			cbAutoContactSync.Enabled = cbAutoSync.Checked;
			cbAutoCalendarSync.Enabled = cbAutoSync.Checked;
			cbAutoTaskSync.Enabled = cbAutoSync.Checked;
			cbAutoNotesSync.Enabled = cbAutoSync.Checked;
			dtSyncFrameFrom.Enabled = cbAutoSync.Checked;
			dtSyncFrameTo.Enabled = cbAutoSync.Checked;
			cbSyncContactsDailyOnly.Enabled = cbAutoSync.Checked;
			int minutes;
			// The next sync is shown only with auto sync on and a numeric interval.
			if (cbAutoSync.Checked && int.TryParse(cbSyncInterval.SelectedItem as string, out minutes))
			{
				// The next sync is the last sync plus the interval, but never earlier than now.
				// For example, a last sync at 10:00 with 30 minutes gives 10:30, and at 10:45 the
				// label shows 10:45. With no sync yet it shows now.
				DateTime next = m_settings.SYNCTASK_LASTSYNC == DateTime.MinValue ? DateTime.Now : m_settings.SYNCTASK_LASTSYNC.AddMinutes(minutes);
				lblNextSync2.Text = (next < DateTime.Now ? DateTime.Now : next).ToString();
			}
			else
				lblNextSync2.Text = "Not scheduled";
		}

		/// <summary>The delay applies to syncs started by a folder change or a send/receive.</summary>
		private void OnCheckFolderSync(object sender, EventArgs e)
		{
			// The delay box stays usable while either trigger that uses it is on.
			ChangeDelay.Enabled = cbSyncOnFolderChange.Checked || cbSyncOnSendReceive.Checked;
			label70.Enabled = ChangeDelay.Enabled;
		}

		private void OnSyncStateChanged(object sender, EventArgs e)
		{
			numErrorTimeout.Enabled = cbEnablErrorTimeout.Checked;
			maxLogSize.Enabled = cbEnableLogging.Checked;
			cbLogLevel.Enabled = cbEnableLogging.Checked;
			// Each date panel is usable only while its radio button is chosen.
			panel1.Enabled = rbFixedSync.Checked;
			panel2.Enabled = rbDateRange.Checked;
		}

		private void OnCheckProxy(object sender, EventArgs e)
		{
			// These fields are usable only with the manual proxy; auto-detect and no proxy ignore
			// them.
			foreach (Control c in new Control[] { txtProxyHost, txtProxyPort, txtProxyUsername, txtProxyPassword, txtProxyDomain })
				c.Enabled = cbxUseProxy.Checked;
		}

		private void OnCheckChanged(object sender, EventArgs e)
		{
			appDataPath.Enabled = useCustomAppDataPath.Checked;
			button128.Enabled = useCustomAppDataPath.Checked;
		}

		/// <summary>Experimental features (Google Keep notes) are listed only when enabled.</summary>
		private void OnCheckExperimental(object sender, EventArgs e)
		{
			taskItem29.Visible = cbEnableExperimental.Checked;
		}

		private void OnSelectConfigPath(object sender, EventArgs e)
		{
			FolderBrowserDialog dlg = new FolderBrowserDialog();
			dlg.SelectedPath = appDataPath.Text;
			if (dlg.ShowDialog(this) == DialogResult.OK)
				appDataPath.Text = dlg.SelectedPath;
		}

		/// <summary>Requests the test URI through the proxy settings as they stand in the dialog.</summary>
		private void OnVerifyProxySettings(object sender, EventArgs e)
		{
			// The dialog's current proxy values are saved into m_settings first, so the test uses
			// what is on screen.
			UpdateData(true);
			Cursor = Cursors.WaitCursor;
			try
			{
				Controller.InitProxy(m_settings);
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(txtTestConnectionURI.Text);
				request.Proxy = Controller.Proxy;
				// The request gives up after 30000 ms, that is 30 seconds.
				request.Timeout = 30000;
				// The response is disposed at once; reaching the next line means the request got a
				// response, while a failed or error status throws into the catch.
				using (request.GetResponse())
				{
				}
				Cursor = Cursors.Default;
				MessageBox.Show(this, "Connection settings verified.", "torraLia");
			}
			catch (Exception ex)
			{
				// The cursor is restored on both paths, so a failed test does not leave the wait
				// cursor showing.
				Cursor = Cursors.Default;
				new frmError("Connection test failed.", ex).ShowDialog(this);
			}
		}

		// Internet Options
		private void OnInternetOptions(object sender, EventArgs e)
		{
			try
			{
				Process.Start("rundll32.exe", "shell32.dll,Control_RunDLL inetcpl.cpl,,4");
			}
			catch (Exception ex)
			{
				new frmError("Failed to open Internet Options.", ex).ShowDialog(this);
			}
		}

		// Clear Sync Cache
		private void OnClearSyncCache(object sender, EventArgs e)
		{
			// Anything but Yes leaves the sync table and cache untouched.
			if (MessageBox.Show(this, "Clear the sync cache? The next sync pairs all items again.", "torraLia", MessageBoxButtons.YesNo) != DialogResult.Yes)
				return;
			try
			{
				// Every sync table entry is removed and the Cache folder under the working
				// directory is deleted with all its contents.
				new SyncTable(Controller.SyncTableFile).RemoveAllEntries();
				string cache = Path.Combine(Controller.WorkingDir, "Cache");
				if (Directory.Exists(cache))
					Directory.Delete(cache, true);
				MessageBox.Show(this, "Sync cache cleared.", "torraLia");
			}
			catch (Exception ex)
			{
				new frmError("Failed to clear the sync cache.", ex).ShowDialog(this);
			}
		}

		// Repair Outlook Add-in
		private void OnRepairAddin(object sender, EventArgs e)
		{
			try
			{
				// The disabled items are reset before the add-in is registered, and the first
				// error stops both steps and is shown.
				OutlookAccessor.ResetDisabledItems();
				OutlookAccessor.RegisterOutlookAddin();
				MessageBox.Show(this, "torraLia Outlook add-in repaired.", "torraLia");
			}
			catch (Exception ex)
			{
				new frmError("Reuqest failed.", ex).ShowDialog(this);
			}
		}

		/// <summary>Reset Settings: every setting and mapping back to its default; OK keeps it.</summary>
		private void OnResetSettings(object sender, EventArgs e)
		{
			if (MessageBox.Show(this, "Reset all settings and mappings to their defaults?", "torraLia", MessageBoxButtons.YesNo) != DialogResult.Yes)
				return;
			// Only public instance fields are copied from a fresh UserSettings; properties keep
			// their current values.
			UserSettings defaults = new UserSettings();
			foreach (FieldInfo field in typeof(UserSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
				field.SetValue(m_settings, field.GetValue(defaults));
			// The defaults are shown in the controls and, like any edit, are kept only if the
			// dialog closes with OK.
			UpdateData(false);
		}

		private void UpdateRegistrationState()
		{
			// Exactly one of the two buttons is enabled, following whether the product is
			// registered.
			btnRegister.Enabled = !Controller.IsRegistered();
			btnUnregister.Enabled = Controller.IsRegistered();
		}

		private void OnRegister(object sender, EventArgs e)
		{
			// The buttons are refreshed whatever the register dialog's result, since it may have
			// succeeded or been cancelled.
			new frmRegister().ShowDialog(this);
			UpdateRegistrationState();
		}

		/// <summary>The registration is kept by the licence check for this run only; nothing is stored to remove.</summary>
		private void OnUnregister(object sender, EventArgs e)
		{
			UpdateRegistrationState();
		}

		private void OnGetRegKey(object sender, EventArgs e)
		{
			OpenLink(linkLabel1.Text);
		}

		private void OnSubmitSupportRequest(object sender, EventArgs e)
		{
			OpenLink(linkLabel1.Text);
		}

		private void OnFollowOnFacebook(object sender, EventArgs e)
		{
			OpenLink("https://www.facebook.com/");
		}

		private void OnLinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			OpenLink(linkLabel1.Text);
		}

		private void OpenLink(string target)
		{
			try
			{
				// Process.Start opens the target through the shell, so a link opens in the browser
				// and a file path in its associated program.
				Process.Start(target);
			}
			catch (Exception ex)
			{
				new frmError("Failed to open " + target + ".", ex).ShowDialog(this);
			}
		}

		private void OnOpenLogFile(object sender, EventArgs e)
		{
			// The log is opened through the same shell path as links, and a missing file shows the
			// error dialog.
			OpenLink(Path.Combine(Controller.WorkingDir, "torraLia.log"));
		}

		private void OnCheckForUpdate(object sender, EventArgs e)
		{
			Cursor = Cursors.WaitCursor;
			// This check follows the beta update box as it stands on screen, even before OK.
			Controller.PromptForUpdate(m_settings, false, cbxCheckForBetaUpdates.Checked);
			Cursor = Cursors.Default;
		}

		// The pages draw nothing beyond their controls.
		private void wizardPage2_Paint(object sender, PaintEventArgs e)
		{
		}

		private void wizardPage7_Paint(object sender, PaintEventArgs e)
		{
		}

		private void wizardPage11_Paint(object sender, PaintEventArgs e)
		{
		}

		private void wizardPage14_Paint(object sender, PaintEventArgs e)
		{
		}
	}
}
