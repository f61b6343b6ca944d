using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Serialization;
using torralia.core;
using torralia.core.configuration;
using Xunit;

namespace torralia.Tests.Settings
{
    // The settings dialog (needs a display: CI starts Xvfb). Handlers are reached the way the
    // buttons reach them, with the page's own button as sender.
    [Collection("Outlook stand-in")]
    public class SettingsDialogTests
    {
        /// <summary>
        /// Non-public instance members; every private field and method below is looked up with
        /// these flags.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>
        /// Reads a private field by name and casts it; a wrong name makes GetField return null, and
        /// the GetValue call then fails.
        /// </summary>
        internal static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, Private).GetValue(form);
        }

        /// <summary>
        /// Invokes a private method; an exception thrown inside it arrives wrapped in a
        /// TargetInvocationException.
        /// </summary>
        internal static void Call(frmSettingsEx form, string method, params object[] args)
        {
            typeof(frmSettingsEx).GetMethod(method, Private).Invoke(form, args);
        }

        /// <summary>
        /// Calls a click handler as its button would, with the button's field as sender and empty
        /// event args.
        /// </summary>
        internal static void Click(frmSettingsEx form, string handler, string button)
        {
            Call(form, handler, Field<object>(form, button), EventArgs.Empty);
        }

        /// <summary>
        /// Whole settings serialized to XML text, so two objects compare field by field with one
        /// string equality.
        /// </summary>
        private static string Xml(UserSettings settings)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(typeof(UserSettings)).Serialize(writer, settings);
            return writer.ToString();
        }

        private static TaskFeedMapping Task(string name)
        {
            return new TaskFeedMapping { FeedName = name, Username = "user" };
        }

        // Opens the dialog on the Todoist task page, as its task item does.
        private static frmSettingsEx Open(UserSettings settings)
        {
            frmSettingsEx form = new frmSettingsEx(ref settings, null);
            form.Show();
            Click(form, "OnClickTaskItem", "taskItem27");
            Application.DoEvents();
            return form;
        }

        // Every value the dialog shows comes back unchanged from its controls into a fresh
        // settings object, so the fields are neither dropped, swapped nor clamped.
        [Fact]
        public void UpdateDataWritesBackWhatItShowed()
        {
            DateTime day = DateTime.Today;
            // Both range flags false select the third calendar range, the explicit start and end
            // dates; PROXY_TYPE 2 is likewise the third proxy choice the loop below leaves out.
            UserSettings shown = new UserSettings
            {
                SYNCTASK_BACKGROUND = false, SYNCTASK_INTERVAL = 120, SYNCTASK_CONTACTS = false, SYNCTASK_CALENDARS = true,
                SYNCTASK_TASKS = false, SYNCTASK_NOTES = true, SYNCTASK_FRAME_FROM = day.AddHours(8), SYNCTASK_FRAME_TO = day.AddHours(18).AddMinutes(30),
                SYNCTASK_SHOWPROG = false, SYNCTASK_MINPROG = true, SYNC_ONSENDRECEIVE = true, SYNC_ONSTARTUP = true, SYNC_ONSHUTDOWN = true,
                SYNC_FROM_TRAY = true, SYNC_CONTACTS_DAILY = true, SYNC_ONFOLDERCHANGE = true, SYNC_FOLDERCHANGE_DELAY = 45, SYNC_ONBATTERY = false,
                SYNC_USEALLITEMS = false, SYNC_USEDAYRANGE = false, SYNC_DAYRANGE_START = 7, SYNC_DAYRANGE_END = 90,
                SYNC_STARTRANGE = day.AddDays(-3), SYNC_ENDRANGE = day.AddDays(40), SYNC_ALLOWDAYRANGEDELETES = true,
                SYNC_WHENOFFLINE = false, USE_SHUTDOWN_ASSIST2 = true, CHECK4UPDATES2 = true, CHECK4BETAUPDATES = true, ENABLE_LOG = true,
                MAX_LOG_SIZE_MB = 12, LOG_LEVEL = TraceLevel.Verbose, ERRORDLG_AUTOCLOSE = true, ERRORDLG_TIMEOUT = 15,
                USE_CUSTOM_APPDATA = true, CUSTOM_APPDATA_PATH = "/tmp/conf", DISABLE_CERT_VALIDATION = true, ENABLE_EXPERIMENTAL = true,
                PROXY_TYPE = 2, PROXY_HOST = "127.0.0.1", PROXY_PORT = 3128, PROXY_USER = "u", PROXY_PASSWORD = "p", PROXY_DOMAIN = "d",
                PROXY_VERIFY = true, TEST_CONNECTION = true, TEST_CONNECTION_URI = "http://127.0.0.1:8901/", USE_UNSAFE_HEADER_PARSING = true,
            };
            // One mapping in each list, the Keep one disabled, so the lists and their Enabled
            // flags are compared too.
            shown.TaskMappingsTodoist.Add(Task("a"));
            shown.NotesMappingKeep.Add(new NotesFeedMapping { FeedName = "k", Enabled = false });
            shown.PeopleMappings.Add(new ContactFeedMapping { FeedName = "p" });
            shown.FeedMappings.Add(new CalendarFeedMapping { FeedName = "c" });

            frmSettingsEx form = Open(shown);
            try
            {
                // m_settings is swapped for an empty object and UpdateData(true) copies the
                // controls into it; the XML comparison then shows any field lost or altered on the
                // way.
                UserSettings written = new UserSettings();
                typeof(frmSettingsEx).GetField("m_settings", Private).SetValue(form, written);
                typeof(frmSettingsEx).GetMethod("UpdateData", Private).Invoke(form, new object[] { true });
                Assert.Equal(Xml(shown), Xml(written));

                // The other two calendar ranges read back as well.
                foreach (int type in new[] { 0, 1 })
                {
                    // Type 0 is all items and type 1 the day range, with PROXY_TYPE following the
                    // same index. UpdateData(false) loads shown into the controls, then
                    // UpdateData(true) reads them into written, which still holds the values from
                    // the first pass.
                    shown.SYNC_USEALLITEMS = type == 0;
                    shown.SYNC_USEDAYRANGE = type == 1;
                    shown.PROXY_TYPE = type;
                    typeof(frmSettingsEx).GetField("m_settings", Private).SetValue(form, shown);
                    typeof(frmSettingsEx).GetMethod("UpdateData", Private).Invoke(form, new object[] { false });
                    typeof(frmSettingsEx).GetField("m_settings", Private).SetValue(form, written);
                    typeof(frmSettingsEx).GetMethod("UpdateData", Private).Invoke(form, new object[] { true });
                    Assert.Equal(Xml(shown), Xml(written));
                }
            }
            finally
            {
                // Closed in finally so a failed assertion doesn't leave the form open for later
                // tests.
                form.Close();
            }
        }

        // Move Up/Down change the order mappings are written back in and stop at the ends; the
        // check box switches the mapping; Remove drops the row and, only once OK closes the dialog,
        // the feed's sync table rows.
        [Fact]
        public void ListButtonsEditTheMappingsAndRemoveDropsSyncRowsOnOK()
        {
            // A new user's sync table.
            using (new OutlookUser(outlook: false))
            {
                // Rows are set for feed b, which will be removed, and feed a, which is kept; their
                // Outlook and Google ids are built from the feed id.
                UserSettings settings = new UserSettings();
                settings.TaskMappingsTodoist.AddRange(new[] { Task("a"), Task("b"), Task("c") });
                SyncTable syncTable = new SyncTable(Controller.SyncTableFile);
                string removedFeed = settings.TaskMappingsTodoist[1].FeedId, keptFeed = settings.TaskMappingsTodoist[0].FeedId;
                foreach (string feed in new[] { removedFeed, keptFeed })
                    syncTable.Set(new SyncEntry { FEEDID = feed, OUTLOOK_ENTRYID = "o-" + feed, GOOGLE_ENTRYID = "g-" + feed });

                frmSettingsEx form = Open(settings);
                ListView list = Field<ListView>(form, "taskFeedListTodoist");
                // The written-back order as one string, for example "abc".
                Func<string> order = () => string.Join("", settings.TaskMappingsTodoist.ConvertAll(m => m.FeedName));
                // UpdateData(true) writes the list's order into settings; each order check runs
                // after it.
                Action save = () => typeof(frmSettingsEx).GetMethod("UpdateData", Private).Invoke(form, new object[] { true });

                // Clears the selection first so only row i is selected.
                Action<int> select = i => { list.SelectedItems.Clear(); list.Items[i].Selected = true; };
                select(2);
                Assert.Single(list.SelectedItems);
                // c moves up: abc becomes acb.
                Click(form, "OnMoveItemUp", "button119");
                save();
                Assert.Equal("acb", order());
                // Two more moves up: acb becomes cab, then c is already at the top and stays.
                Click(form, "OnMoveItemUp", "button119");
                Click(form, "OnMoveItemUp", "button119");
                save();
                Assert.Equal("cab", order());
                // Three moves down: cab becomes acb, then abc, and the third leaves c at the
                // bottom.
                Click(form, "OnMoveItemDown", "button118");
                Click(form, "OnMoveItemDown", "button118");
                Click(form, "OnMoveItemDown", "button118");
                save();
                Assert.Equal("abc", order());

                // Unchecking the row switches the mapping off at once, without UpdateData, and its
                // first column shows "No".
                list.Items[0].Checked = false;
                Assert.False(settings.TaskMappingsTodoist[0].Enabled);
                Assert.Equal("No", list.Items[0].Text);

                // Removes b; the list keeps two rows and selects the one that moved into b's
                // place.
                select(1);
                Click(form, "OnRemoveFeed", "button122");
                Assert.Equal(2, list.Items.Count);
                Assert.True(list.Items[1].Selected);
                // b's sync row remains while the dialog is open.
                Assert.Single(syncTable.GetSyncEntries(removedFeed));

                // Closing with OK writes the order and deletes only b's rows; a's row stays.
                form.DialogResult = DialogResult.OK;
                form.Close();
                Assert.Equal("ac", order());
                Assert.Empty(syncTable.GetSyncEntries(removedFeed));
                Assert.Single(syncTable.GetSyncEntries(keptFeed));
            }
        }

        // Cancel keeps the removed feed's sync rows.
        [Fact]
        public void CancelKeepsTheSyncRowsOfARemovedMapping()
        {
            // A new user's sync table.
            using (new OutlookUser(outlook: false))
            {
                UserSettings settings = new UserSettings();
                settings.TaskMappingsTodoist.Add(Task("a"));
                SyncTable syncTable = new SyncTable(Controller.SyncTableFile);
                string feed = settings.TaskMappingsTodoist[0].FeedId;
                syncTable.Set(new SyncEntry { FEEDID = feed, OUTLOOK_ENTRYID = "o-" + feed, GOOGLE_ENTRYID = "g-" + feed });

                frmSettingsEx form = Open(settings);
                // The only mapping is removed and the dialog is closed with Cancel.
                Click(form, "OnRemoveFeed", "button122");
                form.DialogResult = DialogResult.Cancel;
                form.Close();
                Assert.Single(syncTable.GetSyncEntries(feed));
            }
        }

        // An unregistered copy is told "registered version only" and gets no second mapping.
        [Fact]
        public void UnregisteredCopyIsRefusedASecondMapping()
        {
            // Precondition: this test run has no registration.
            Assert.False(Controller.IsRegistered());
            UserSettings settings = new UserSettings();
            settings.TaskMappingsTodoist.Add(Task("a"));
            frmSettingsEx form = Open(settings);
            bool told = false;
            // A Windows Forms timer ticks on the UI thread every 200 ms while the handler's modal
            // window is open; it closes the first modal form other than the dialog and records
            // that one was shown.
            Timer closer = new Timer { Interval = 200 };
            closer.Tick += delegate
            {
                foreach (Form open in Application.OpenForms)
                {
                    if (open != form && open.Modal)
                    {
                        told = true;
                        open.Close();
                        return;
                    }
                }
            };
            closer.Start();
            try
            {
                // Tries to add a second mapping; this returns once the timer has closed the modal
                // window.
                Click(form, "OnNewFeed", "button120");
            }
            finally
            {
                // The timer is stopped and the dialog closed even when the handler throws.
                closer.Stop();
                form.Close();
            }
            Assert.True(told);
            // The list still holds only mapping a.
            Assert.Single(Field<ListView>(form, "taskFeedListTodoist").Items);
        }
    }
}
