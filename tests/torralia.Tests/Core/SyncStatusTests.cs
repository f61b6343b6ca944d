/*
 * Runs a real sync over one CalDAV mapping whose server answers 401 to the password. SyncProcess
 * runs it on another thread, so the test polls the open forms for frmError and checks the HTTP
 * status in its text box. It then polls IsRunning while the 2-second auto-close takes the dialog
 * down and the sync ends.
 */
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;
using torralia.core;
using torralia.core.configuration;
using Xunit;

namespace torralia.Tests.Core
{
    [Collection("Outlook stand-in")]
    public class SyncStatusTests
    {
        // A mapping that fails (the server refuses the password) shows the error dialog with the
        // failure; with auto-close on it closes itself after the set seconds and the sync ends.
        [Fact]
        public void FailingMappingShowsTheErrorDialog_ClosedAfterTheSetTime()
        {
            using (var user = new OutlookUser())
            {
                Outlook.MAPIFolder folder = user.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                UserSettings settings = user.Settings;
                settings.ERRORDLG_AUTOCLOSE = true;
                settings.ERRORDLG_TIMEOUT = 2;
                settings.CalendarCalDavMapping.Add(new CalendarFeedMapping { WebDavServer = "http://127.0.0.1/alice/calendar/", Username = "alice", Password = "wrong", OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID });
                // Passing false as the last argument makes this SyncProcess sync in this process,
                // unlike the tray's.
                using (var sync = new SyncProcess(new OutlookAccessor() { Instance = user.App }, settings, new SyncTable(Controller.SyncTableFile), false))
                {
                    sync.Syncronize(false, false, true, false, false, false, true);
                    frmError dialog = null;
                    // Polls up to 300 times at 100 ms, about 30 seconds, because the dialog
                    // appears later from the sync thread; the Sleep sits in the loop's step
                    // clause.
                    for (int i = 0; i < 300 && dialog == null; i++, Thread.Sleep(100))
                        dialog = Application.OpenForms.OfType<frmError>().FirstOrDefault();
                    // The dialog's single text box holds the failure text, including the HTTP
                    // status of the refused request.
                    Assert.Contains("(401) Unauthorized", dialog.Controls.OfType<TextBox>().Single().Text);
                    // Allows up to 5 seconds. That covers the 2-second auto-close, so a dialog
                    // that never closed would leave IsRunning true and fail the next assert.
                    for (int i = 0; i < 50 && sync.IsRunning; i++)
                        Thread.Sleep(100);
                    Assert.False(sync.IsRunning);
                }
            }
        }
    }
}
