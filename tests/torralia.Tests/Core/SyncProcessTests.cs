/*
 * Builds a SyncProcess with true as its last argument and checks that Syncronize runs nothing in
 * this process: IsRunning stays false and the saved SYNCTASK_LASTSYNC stays at MinValue. Abort
 * raises SyncAbort exactly once.
 */
using System;
using torralia.core;
using torralia.core.configuration;
using Xunit;

namespace torralia.Tests.Core
{
    [Collection("Outlook stand-in")]
    public class SyncProcessTests
    {
        [Fact]
        public void TraySyncProcessOnlyForwards_AbortGoesToTheAddIn()
        {
            using (new OutlookUser(outlook: false))
            {
                var settings = new UserSettings(Controller.SettingsFile);
                var sync = new SyncProcess(new OutlookAccessor(), settings, new SyncTable(Controller.SyncTableFile), true);
                int aborts = 0;
                sync.SyncAbort += () => aborts++;

                sync.Syncronize(false, true, true, true, true, false, true);
                Assert.False(sync.IsRunning);
                Assert.Equal(DateTime.MinValue, new UserSettings(Controller.SettingsFile).SYNCTASK_LASTSYNC);

                sync.Abort();
                Assert.Equal(1, aborts);
                // Dispose is called by hand here, since this SyncProcess is not in a using block.
                sync.Dispose();
            }
        }
    }
}
