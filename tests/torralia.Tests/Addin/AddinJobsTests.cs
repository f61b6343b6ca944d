using System;
using System.IO;
using System.Linq;
using Microsoft.Office.Core;
using torralia.core;
using Xunit;

namespace torralia.Tests.Addin
{
    /// <summary>
    /// The add-in's jobs, each through Connect as Outlook (the stand-in) calls it, for a new,
    /// unregistered user with no sync mapping yet.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class AddinJobsTests
    {
        // Load: Outlook connects the add-in and hands its object to other programs; with the ribbon
        // (Outlook 2010 and later) no toolbar is added.
        [Fact]
        public void LoadConnectsTheAddin()
        {
            using (var outlook = new OutlookUser(addin: true))
            {
                Assert.True(outlook.AddIn.Connect);
                Assert.NotNull(outlook.Connect);
                Assert.True(outlook.Connect.IsExplorerVisible());
                Assert.Equal(0, outlook.App.ActiveExplorer().CommandBars.Count);
            }
        }

        // Without the ribbon (Outlook 2007) the explorer gets the torraLia toolbar; its Sync button
        // runs a sync.
        [Fact]
        public void ToolbarSyncButtonSyncs()
        {
            using (var outlook = new OutlookUser(addin: true, version: "12.0.0.6680"))
            {
                // OnStartupComplete after OnConnection (the explorer was already there) adds no second bar.
                Assert.Equal(1, outlook.App.ActiveExplorer().CommandBars.Count);
                CommandBar bar = outlook.App.ActiveExplorer().CommandBars["torraLia"];
                Assert.True(bar.Visible);
                Assert.Equal(new[] { "Sync", "Settings", "More" }, bar.Controls.Cast<CommandBarControl>().Select(c => c.Caption));
                Assert.Equal(new[] { "Sync Calendars", "Sync Contacts", "Sync Tasks", "Sync Notes", "Remove Duplicates", "Help" },
                    ((CommandBarPopup)bar.Controls[3]).Controls.Cast<CommandBarControl>().Select(c => c.Caption));

                DateTime start = DateTime.Now;
                ((CommandBarButton)bar.Controls[1]).Execute();
                outlook.AssertSyncedAfterNag(start);
            }
        }

        // Outlook 2010 and later show the ribbon the add-in gives (GetCustomUI), with the toolbar's
        // commands. Its Sync (the onAction callback): the nag of the unregistered copy first, then
        // every kind; with no mapping the sync ends cleanly and records its time.
        [Fact]
        public void RibbonSyncButtonShowsTheNagThenSyncs()
        {
            using (var outlook = new OutlookUser(addin: true))
            {
                var ribbon = outlook.App.ActiveExplorer().Ribbon;
                Assert.Equal(new[] { "Sync", "Settings", "Sync Calendars", "Sync Contacts", "Sync Tasks", "Sync Notes", "Remove Duplicates", "Help" }, ribbon.Select(b => b.Label));

                DateTime start = DateTime.Now;
                ribbon.First(b => b.Label == "Sync").Execute();
                outlook.AssertSyncedAfterNag(start);
            }
        }

        // Remove duplicates is for registered copies: the unregistered user is told so and no
        // dialog opens.
        [Fact]
        public void RemoveDuplicatesIsRefusedUnregistered()
        {
            using (var outlook = new OutlookUser(addin: true))
            {
                outlook.Connect.OnRemoveDuplicates();
                outlook.WaitForSync();
                Assert.Single(outlook.Windows);
                Assert.DoesNotContain(outlook.Windows, w => w.StartsWith("frmDupRemover"));
                Assert.False(Controller.IsSyncRunning());
            }
        }

        // Help hands the help page to the desktop (here a stand-in xdg-open that notes it); where the
        // desktop cannot open it the user is told the operation failed.
        [Fact]
        public void HelpOpensTheHelpPage()
        {
            using (var outlook = new OutlookUser(addin: true))
            {
                string opened = Path.Combine(outlook.Dir, "opened");
                File.WriteAllText(Path.Combine(outlook.Dir, "xdg-open"), "#!/bin/sh\necho \"$@\" > '" + opened + "'\n");
                System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(outlook.Dir, "xdg-open")).WaitForExit();
                outlook.SetEnv("PATH", outlook.Dir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

                outlook.Connect.OnHelp();
                for (int i = 0; i < 20 && !File.Exists(opened); i++) System.Threading.Thread.Sleep(100);

                if (File.Exists(opened))
                    Assert.Equal("http://www.alnotrosoftware.com/software/torralia/help.shtml", File.ReadAllText(opened).Trim());
                else
                    Assert.Equal(new[] { "MessageBoxForm: " }, outlook.Windows);
            }
        }

        // Other programs (the tray client) send commands through OnAddInsUpdate; the automatic sync
        // reloads the settings first ("torraLia.Sync" is the tray's manual sync, TrayJobsTests).
        [Fact]
        public void AutoSyncCommandSyncs()
        {
            using (var outlook = new OutlookUser(addin: true))
            {
                DateTime start = DateTime.Now;
                Array custom = new object[] { "torraLia.Sync.Auto" };
                outlook.Connect.OnAddInsUpdate(ref custom);
                outlook.AssertSyncedAfterNag(start);
            }
        }

        [Fact]
        public void AbortCommandStopsTheSync()
        {
            using (var outlook = new OutlookUser(addin: true))
            {
                Array sync = new object[] { "torraLia.Sync" };
                outlook.Connect.OnAddInsUpdate(ref sync);
                Array abort = new object[] { "torraLia.Sync.Abort" };
                outlook.Connect.OnAddInsUpdate(ref abort);
                outlook.WaitForSync();
                Assert.DoesNotContain(outlook.Windows, w => w.StartsWith("frmError"));
            }
        }

        [Fact]
        public void SettingsCommandOpensTheSettings()
        {
            using (var outlook = new OutlookUser(addin: true))
            {
                Array custom = new object[] { "torraLia.Settings" };
                outlook.Connect.OnAddInsUpdate(ref custom);
                // A second request brings the open dialog forward instead of opening another.
                outlook.Connect.OnAddInsUpdate(ref custom);
                // The dialog is modeless: Outlook's message loop runs it.
                for (int i = 0; i < 100 && System.Windows.Forms.Application.OpenForms.Count > 0; i++)
                {
                    System.Windows.Forms.Application.DoEvents();
                    System.Threading.Thread.Sleep(50);
                }
                Assert.StartsWith("frmSettingsEx", Assert.Single(outlook.Windows));
            }
        }

        // Sync on startup: a minute after Outlook has started.
        [Fact]
        public void SyncsOnStartupWhenAsked()
        {
            DateTime start = DateTime.Now;
            using (var outlook = new OutlookUser(addin: true, settings: s => s.SYNC_ONSTARTUP = true))
            {
                for (int i = 0; i < 900 && outlook.Settings.SYNCTASK_LASTSYNC < start; i++) System.Threading.Thread.Sleep(100);
                outlook.AssertSyncedAfterNag(start);
            }
        }

        // Sync when the last Outlook window closes.
        [Fact]
        public void SyncsOnLastExplorerCloseWhenAsked()
        {
            using (var outlook = new OutlookUser(addin: true, settings: s => s.SYNC_ONSHUTDOWN = true))
            {
                DateTime start = DateTime.Now;
                outlook.App.ActiveExplorer().Close();
                outlook.AssertSyncedAfterNag(start);

                // The sync's end with no window left must not fail (no message loop to end here).
                System.Threading.Thread.Sleep(1000);
                lock (outlook.Windows) Assert.DoesNotContain(outlook.Windows, w => w.StartsWith("frmError"));
            }
        }

        // Unload: Outlook shuts the add-in down; the toolbar goes and its place is kept for next time.
        [Fact]
        public void UnloadRemovesTheToolbarAndKeepsItsPlace()
        {
            using (var outlook = new OutlookUser(addin: true, version: "12.0.0.6680"))
            {
                CommandBars bars = outlook.App.ActiveExplorer().CommandBars;
                outlook.App.Quit();

                Assert.False(outlook.AddIn.Connect);
                Assert.Equal(0, bars.Count);
                Assert.Equal("msoBarTop", outlook.Settings.OUTLOOK_TOOLBAR_POSITION);
            }
        }
    }
}
