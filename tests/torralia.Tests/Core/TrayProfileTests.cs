using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using torralia.core;
using torralia.TrayClient;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Core
{
    [Collection("Outlook stand-in")]
    public class TrayProfileTests
    {
        // The profile chosen under Sync Profile: the tray's Sync starts Outlook in it, and the
        // add-in's sync writes that profile's settings and sync table.
        [Fact]
        public void TraySyncRunsInTheChosenProfile()
        {
            const string work = @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles\Work";
            using (var outlook = new OutlookUser(outlook: false, addin: true))
            using (var tray = new frmMain())
            {
                Registry.CurrentUser.CreateSubKey(work).Dispose();
                try
                {
                    TrayClientSettings.Set(new TrayClientSettings.TraySettings { ProfileName = "Work" });
                    DateTime since = DateTime.Now;
                    typeof(frmMain).GetMethod("InitApp", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, null);
                    typeof(frmMain).GetMethod("OnSyncManual", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tray, new object[] { null, EventArgs.Empty });
                    outlook.App = new Outlook.Application();

                    Assert.Equal("Work", outlook.App.Session.CurrentProfileName);
                    outlook.AssertSyncedAfterNag(since);
                    Assert.Equal(Path.Combine(Controller.WorkingDir, "settings.Work.dat"), Controller.SettingsFile);
                    Assert.True(File.Exists(Path.Combine(Controller.WorkingDir, "synctable.Work.db")));
                }
                finally
                {
                    Registry.CurrentUser.DeleteSubKey(work);
                }
            }
        }
    }
}
