using System;
using System.Linq;
using Xunit;

namespace torralia.Tests.Addin
{
    [Collection("Outlook stand-in")]
    public class RibbonTests
    {
        // Outlook 2010 and later show the ribbon the add-in gives (GetCustomUI), with the toolbar's
        // commands; a click on its Sync calls the add-in's onAction callback, which syncs.
        [Fact]
        public void RibbonSyncButtonSyncs()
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
    }
}
