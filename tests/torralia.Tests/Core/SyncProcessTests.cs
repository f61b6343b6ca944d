using System;
using System.Threading;
using Microsoft.Office.Interop.Outlook;
using torralia.core;
using torralia.core.configuration;
using Xunit;

namespace torralia.Tests.Core
{
    [Collection("Outlook stand-in")]
    public class SyncProcessTests
    {
        private class NoOutlook : IOutlookAccessor
        {
            public bool IsExplorerVisible() { return false; }
            public _Application Instance { get; set; }
        }

        [Fact]
        public void AddInSyncRunsToItsEnd_ThenWritesTheLastSyncTime()
        {
            using (new TrayUser())
            {
                var settings = new UserSettings(Controller.SettingsFile);
                var sync = new SyncProcess(new NoOutlook(), settings, new SyncTable(Controller.SyncTableFile), false);
                var ended = new ManualResetEvent(false);
                sync.SyncEnded += () => ended.Set();
                DateTime before = DateTime.Now;

                sync.Syncronize(false, true, true, true, true, false, true);
                Assert.True(ended.WaitOne(30000));

                Assert.False(sync.IsRunning);
                Assert.False(Controller.IsSyncRunning());
                Assert.True(new UserSettings(Controller.SettingsFile).SYNCTASK_LASTSYNC >= before.AddSeconds(-1));
                sync.Dispose();
            }
        }

        [Fact]
        public void TraySyncProcessOnlyForwards_AbortGoesToTheAddIn()
        {
            using (new TrayUser())
            {
                var settings = new UserSettings(Controller.SettingsFile);
                var sync = new SyncProcess(new NoOutlook(), settings, new SyncTable(Controller.SyncTableFile), true);
                int aborts = 0;
                sync.SyncAbort += () => aborts++;

                sync.Syncronize(false, true, true, true, true, false, true);
                Assert.False(sync.IsRunning);
                Assert.Equal(DateTime.MinValue, new UserSettings(Controller.SettingsFile).SYNCTASK_LASTSYNC);

                sync.Abort();
                Assert.Equal(1, aborts);
                sync.Dispose();
            }
        }
    }
}
