/*
 * Tests three areas against the shared OutlookUser fixture. The first is text cleanup for notes,
 * phone numbers and event availability. The second is the sync table's handling of a name with an
 * apostrophe, together with the trace log's caller tags. The third is the tray's auto sync on
 * startup without a default profile, the backup dialog's proposed file name, and a backup and
 * restore round trip. The tray checks reach frmMain's private handlers and fields through Call,
 * Field and StartTray, imported statically from TrayJobsTests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Win32;
using torralia.core;
using torralia.core.configuration;
using torralia.core.utility;
using torralia.TrayClient;
using Xunit;
using static torralia.Tests.Core.TrayJobsTests;
using GoogleIcal = Google.Apis.Calendar.v3.Data;

namespace torralia.Tests.Core
{
    /// <summary>
    /// Sharing an xUnit collection with the other Outlook-dependent classes makes xUnit run them
    /// one after another. They all write the same Controller files, registry keys and process-wide
    /// Trace listeners.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class ConversionLogAndBackupTests
    {
        /// <summary>
        /// Flags for the private instance members of frmMain and SyncProcess that the tray test
        /// reads by reflection.
        /// </summary>
        private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        // What a note, a contact's phone number or an event's availability becomes for the service.
        [Fact]
        public void NotesPhonesAndAvailabilityGoToTheServicesAsWritten()
        {
            // Three line breaks in a row collapse to two, which leaves a single blank line between
            // the two lines.
            Assert.Equal("Shopping\r\n\r\nMilk", ParseUtil.TrimNewLinesAndClearNotes("Shopping\r\n\r\n\r\nMilk"));
            // Each label followed by a URL in angle brackets collapses to the bare URL. A
            // duplicate label goes, and a host-only label gives way to the full address.
            Assert.Equal("see http://www.example.com/\nor http://example.org/",
                ParseUtil.CleanupNotes("see http://www.example.com/ <http://www.example.com/>\nor example.org <http://example.org/>"));
            // Brackets and the dash are dropped, so 123-4567 becomes 1234567, and the extension
            // marker x is replaced by the ';' separator passed in.
            Assert.Equal("+1 555 1234567 ;12", ParseUtil.FormatPhoneNumber("+1 (555) 123-4567 x12", true, false, ";"));
            // A tentative status outranks opaque transparency, so BusyStatus reports tentative
            // rather than busy.
            Assert.Equal("tentative", new GoogleIcal.Event { Status = "tentative", Transparency = "opaque" }.BusyStatus());
        }

        /// <summary>
        /// NoInlining keeps First and Second as real stack frames, so each log entry can name them
        /// as its caller rather than the test method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void First() { EventLogger.Trace("one"); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Second() { EventLogger.TraceError("two"); }

        // A list's name keeps its quote in the sync table, and each log entry names its own caller.
        [Fact]
        public void SyncTableKeepsTheNameAsGiven_AndTheLogNamesEachCaller()
        {
            using (new OutlookUser(outlook: false))
            {
                SyncTable table = new SyncTable(Controller.SyncTableFile);
                // The apostrophe is what is tested: the name must come back exactly as it was
                // stored.
                SyncEntry entry = new SyncEntry { FEEDID = "f", OUTLOOK_ENTRYID = "o", GOOGLE_ENTRYID = "g", GOOGLE_ENTRY_NAME = "Mom's side" };
                // The second Set on the same ids must update the one row; Single() would throw if
                // a second row had been added.
                table.Set(entry);
                Assert.Equal("Mom's side", table.GetSyncEntries("f").Single().GOOGLE_ENTRY_NAME);
                entry.GOOGLE_ENTRY_NAME = "Dad's side";
                table.Set(entry);
                Assert.Equal("Dad's side", table.GetSyncEntries("f").Single().GOOGLE_ENTRY_NAME);
            }

            StringWriter log = new StringWriter();
            TextWriterTraceListener listener = new TextWriterTraceListener(log);
            // Trace.Listeners is process-wide, so the listener is removed in finally even if a
            // trace call throws; otherwise it would keep capturing other tests' output.
            System.Diagnostics.Trace.Listeners.Add(listener);
            try
            {
                First();
                Second();
            }
            finally
            {
                // The listener is flushed before the writer is read, so any text it still holds is
                // in the log.
                listener.Flush();
                System.Diagnostics.Trace.Listeners.Remove(listener);
            }
            Assert.Contains("[ConversionLogAndBackupTests::First]", log.ToString());
            Assert.Contains("[ConversionLogAndBackupTests::Second]", log.ToString());
        }

        // Without a default Outlook profile the 5-second refresh leaves auto sync off; Backup's
        // name is on the 24-hour clock (a 12-hour name differs only from 13:00 to 00:59, e.g. under
        // TZ=Asia/Tokyo); Restore takes back what Backup wrote beside the sign-in files.
        [Fact]
        public void TrayAutoSyncStaysOffWithoutAProfile_BackupIsNamedByTheHour_AndRestores()
        {
            // This is the per-user mail profile list. Its DefaultProfile value is removed so the
            // tray sees no default profile, and it is put back in finally.
            const string profiles = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles";
            using (var user = new OutlookUser(outlook: false))
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(profiles))
            {
                object before = key.GetValue("DefaultProfile");
                if (before != null) key.DeleteValue("DefaultProfile");
                // AutoSync is stored as on first, so staying off afterwards comes from the missing
                // profile and not from the setting.
                TrayClientSettings.Set(new TrayClientSettings.TraySettings { AutoSync = true });
                string name = null;
                try
                {
                    using (var tray = StartTray())
                    {
                        // Setting _lastRefresh to MinValue makes the next tick treat the 5-second
                        // refresh as overdue, so it runs now.
                        typeof(frmMain).GetField("_lastRefresh", Private).SetValue(tray, DateTime.MinValue);
                        Call(tray, "OnTrayIconAnimTimer", null, EventArgs.Empty);
                        // Reads _enabled on the tray's m_syncProcess; false means auto sync was
                        // not switched on.
                        Assert.False((bool)typeof(SyncProcess).GetField("_enabled", Private).GetValue(Field<SyncProcess>(tray, "m_syncProcess")));

                        // The file name box of the Backup dialog.
                        Func<Control, string> find = null;
                        // Searches the control tree depth first for the first text ending in .tar.
                        // find is declared before it is assigned so the lambda can call itself.
                        find = c => c.Text.EndsWith(".tar") ? c.Text : c.Controls.Cast<Control>().Select(find).FirstOrDefault(t => t != null);
                        // OnExportAppSettings blocks in a modal dialog. A WinForms timer still
                        // ticks in that dialog's message loop, so it reads the name and closes the
                        // dialog, and the call then returns.
                        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 300 };
                        timer.Tick += delegate
                        {
                            Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && f.Visible);
                            // On early ticks the dialog may not be shown yet; the timer simply
                            // tries again 300 ms later.
                            if (dialog == null) return;
                            name = find(dialog);
                            dialog.Close();
                        };
                        timer.Start();
                        Call(tray, "OnExportAppSettings", null, EventArgs.Empty);
                        timer.Stop();
                    }
                }
                finally
                {
                    if (before != null) key.SetValue("DefaultProfile", before);
                }
                // HH is the 24-hour hour. Matching only up to the hour keeps a change of minute
                // between the dialog and this line from mattering.
                Assert.StartsWith("torraLiaSettings_" + DateTime.Now.ToString("yyyy-MM-dd-HH-"), name);

                // Round trip: 45 is saved and backed up, 90 then overwrites it, and the restore
                // must bring back 45.
                UserSettings settings = new UserSettings(Controller.SettingsFile) { SYNCTASK_INTERVAL = 45 };
                settings.Save();
                File.WriteAllText(Path.Combine(Controller.WorkingDir, "Todoist.me.dat"), "code\nrefresh\naccess\n2099-01-01");
                string tar = Path.Combine(user.Dir, "backup.tar");
                Controller.ExportApplicationSettings(tar);
                settings.SYNCTASK_INTERVAL = 90;
                settings.Save();
                Controller.ImportApplicationSettings(tar);
                Assert.Equal(45, user.Settings.SYNCTASK_INTERVAL);
            }
        }
    }
}
