/*
 * Drives the tray application's frmMain without a user. StartTray builds the form and runs its
 * private InitApp; each test then calls a private menu handler by name, with the arguments a click
 * would pass. The effects are checked in the tray settings, the registry, the add-in's sync or the
 * window list that OutlookUser records. Registry values that a test changes are saved first and
 * restored or deleted in finally.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using torralia.core;
using torralia.TrayClient;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Core
{
    /// <summary>
    /// The tray menu's jobs, each run through frmMain's own handler as a click runs it.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class TrayJobsTests
    {
        /// <summary>
        /// Invokes a private instance method of frmMain by name. The args must match its
        /// parameters, and an exception thrown by the handler arrives wrapped in
        /// TargetInvocationException.
        /// </summary>
        internal static object Call(frmMain tray, string method, params object[] args)
        {
            return typeof(frmMain).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, args);
        }

        /// <summary>
        /// Reads a private instance field of frmMain and casts it to T; an unknown name or a wrong
        /// type ends in an exception.
        /// </summary>
        internal static T Field<T>(frmMain tray, string name)
        {
            return (T)typeof(frmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
        }

        internal static frmMain StartTray()
        {
            // InitApp is called directly, so the form is set up without being shown; afterwards
            // m_syncProcess exists, as the first test checks.
            var tray = new frmMain();
            Call(tray, "InitApp");
            return tray;
        }

        [Fact]
        public void TrayStartsAndItsTooltipShowsTheLastSync()
        {
            using (new OutlookUser(outlook: false))
            {
                var s = new UserSettings(Controller.SettingsFile);
                s.SYNCTASK_LASTSYNC = new DateTime(2026, 1, 2, 3, 4, 5);
                s.Save();
                using (var tray = StartTray())
                {
                    Assert.NotNull(Field<SyncProcess>(tray, "m_syncProcess"));
                    // One tick of the animation timer refreshes the tooltip from the saved
                    // last-sync time.
                    Call(tray, "OnTrayIconAnimTimer", null, EventArgs.Empty);
                    // The expected text uses DateTime's default formatting, which the tooltip must
                    // also use for Equal to pass.
                    Assert.Equal("torraLia - Last Sync [" + s.SYNCTASK_LASTSYNC + "]", Field<NotifyIcon>(tray, "notifyIcon1").Text);
                }
            }
        }

        [Fact]
        public void AutoSyncFlipsTheTraySwitch()
        {
            using (new OutlookUser(outlook: false))
            using (var tray = StartTray())
            {
                // Each call toggles the switch: the first turns it on, storing it and checking the
                // menu item, and the second turns it off.
                Call(tray, "OnMenuAutoSync", null, EventArgs.Empty);
                Assert.True(TrayClientSettings.Get().AutoSync);
                Assert.True(Field<MenuItem>(tray, "mnuAutoSync").Checked);
                Call(tray, "OnMenuAutoSync", null, EventArgs.Empty);
                Assert.False(TrayClientSettings.Get().AutoSync);
            }
        }

        [Fact]
        public void SyncProfileIsStored_DefaultAsNone()
        {
            using (new OutlookUser(outlook: false))
            using (var tray = StartTray())
            {
                // The handler takes the profile from the clicked item's text; (default) is stored
                // as no profile, that is, null.
                Call(tray, "OnMenuProfileClick", new MenuItem("Work"), EventArgs.Empty);
                Assert.Equal("Work", TrayClientSettings.Get().ProfileName);
                Call(tray, "OnMenuProfileClick", new MenuItem("(default)"), EventArgs.Empty);
                Assert.Null(TrayClientSettings.Get().ProfileName);
            }
        }

        [Fact]
        public void AutoStartTogglesTheRunEntry()
        {
            const string run = @"Software\Microsoft\Windows\CurrentVersion\Run";
            using (new OutlookUser(outlook: false))
            using (var tray = StartTray())
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(run))
            {
                // Any existing Run value is saved, removed for the test and put back in finally,
                // so the user's own autostart entry survives.
                object before = key.GetValue("torraLia");
                try
                {
                    if (before != null) key.DeleteValue("torraLia");
                    Call(tray, "OnMenuAutoStart", null, EventArgs.Empty);
                    // The first call writes a Run value that points at torraLia.exe; the second
                    // call removes it.
                    Assert.EndsWith("torraLia.exe", (string)Registry.CurrentUser.OpenSubKey(run).GetValue("torraLia"));
                    Call(tray, "OnMenuAutoStart", null, EventArgs.Empty);
                    Assert.Null(Registry.CurrentUser.OpenSubKey(run).GetValue("torraLia"));
                }
                finally
                {
                    if (before != null) key.SetValue("torraLia", before);
                }
            }
        }

        [Fact]
        public void SyncAsksTheAddInInOutlook_WhichSyncsAfterTheNag()
        {
            using (var outlook = new OutlookUser(addin: true))
            using (var tray = StartTray())
            {
                // since is taken before the click, so AssertSyncedAfterNag can require a sync
                // newer than it.
                DateTime since = DateTime.Now;
                Call(tray, "OnSyncManual", null, EventArgs.Empty);
                outlook.AssertSyncedAfterNag(since);
            }
        }

        // The profile chosen under Sync Profile: the tray's Sync starts Outlook in it, and the
        // add-in's sync writes that profile's settings and sync table.
        [Fact]
        public void TraySyncRunsInTheChosenProfile()
        {
            // A Profiles subkey named Work makes that profile exist for the tray; it is deleted in
            // finally.
            const string work = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Work";
            using (var outlook = new OutlookUser(outlook: false, addin: true))
            {
                Registry.CurrentUser.CreateSubKey(work).Dispose();
                try
                {
                    TrayClientSettings.Set(new TrayClientSettings.TraySettings { ProfileName = "Work" });
                    DateTime since = DateTime.Now;
                    using (var tray = StartTray())
                    {
                        Call(tray, "OnSyncManual", null, EventArgs.Empty);
                        // A new Application object is taken after the click, and its session must
                        // be in the Work profile the tray started.
                        outlook.App = new Outlook.Application();

                        Assert.Equal("Work", outlook.App.Session.CurrentProfileName);
                        outlook.AssertSyncedAfterNag(since);
                        // With a profile chosen, the settings file and the sync table both carry
                        // the profile name.
                        Assert.Equal(Path.Combine(Controller.WorkingDir, "settings.Work.dat"), Controller.SettingsFile);
                        Assert.True(File.Exists(Path.Combine(Controller.WorkingDir, "synctable.Work.db")));
                    }
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKey(work);
                }
            }
        }

        // One settings editor at a time: while the add-in's (modeless) settings are open the tray's
        // Settings says so and opens none; once they are closed it opens its own.
        [Fact]
        public void SettingsWaitForTheAddinsSettingsToClose()
        {
            using (var outlook = new OutlookUser(addin: true))
            using (var tray = StartTray())
            {
                // The add-in's settings window is modeless, so DoSettings returns while it is
                // still open.
                outlook.Connect.DoSettings();
                Call(tray, "OnSettings", null, EventArgs.Empty);
                // The recorded windows must be the add-in's frmSettingsEx and then a message box,
                // with no second frmSettingsEx; balloon windows are left out. The list is read
                // under a lock on itself.
                lock (outlook.Windows) Assert.Equal(new[] { "frmSettingsEx", "MessageBoxForm" }, outlook.Windows.Select(w => w.Split(':')[0]).Where(w => w != "BalloonWindow"));

                // Closing the add-in's window frees the single editor, so the second OnSettings
                // opens its own frmSettingsEx.
                Application.OpenForms.OfType<frmSettingsEx>().Single().Close();
                Call(tray, "OnSettings", null, EventArgs.Empty);
                lock (outlook.Windows) Assert.Equal("frmSettingsEx", outlook.Windows.Last().Split(':')[0]);
            }
        }

        [Fact]
        public void RepairRegistersTheAddInWithOutlook()
        {
            const string addins = @"Software\Microsoft\Office\Outlook\Addins";
            using (var outlook = new OutlookUser(addin: true))
            using (var tray = StartTray())
            {
                try
                {
                    Call(tray, "OnRepairAddin", null, EventArgs.Empty);
                    using (RegistryKey key = Registry.CurrentUser.OpenSubKey(addins + @"\torraLia.Connect"))
                    {
                        // LoadBehavior 3 is Office's value for an add-in that is loaded when
                        // Outlook starts.
                        Assert.Equal(3, key.GetValue("LoadBehavior"));
                    }
                    lock (outlook.Windows) Assert.Contains("MessageBoxForm: torraLia", outlook.Windows);
                }
                finally
                {
                    // With false, DeleteSubKeyTree does not throw on a missing key, so cleanup
                    // also runs when repair wrote nothing.
                    Registry.CurrentUser.DeleteSubKeyTree(addins + @"\torraLia.Connect", false);
                }
            }
        }
    }
}
