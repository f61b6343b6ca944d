using System;
using System.Linq;
using torralia.core;
using torralia.Tests.Addin;

namespace torralia.Tests.SimpleNote
{
    internal static class AddinSync
    {
        /// <summary>
        /// Stores the mapping as the settings dialog does and starts Outlook again, so the add-in
        /// reads it; then runs the add-in's sync of one kind (after the nag).
        /// </summary>
        public static void Sync(this OutlookWithAddin outlook, Action<UserSettings> map, Action<torralia.addin.Connect> sync)
        {
            if (map != null)
            {
                UserSettings settings = outlook.Settings;
                map(settings);
                settings.Save();
                outlook.App.Quit();
                outlook.App = new Microsoft.Office.Interop.Outlook.Application();
                outlook.AddIn = outlook.App.COMAddIns.Cast<Microsoft.Office.Core.COMAddIn>().First(a => a.ProgId == "torraLia.Connect");
                outlook.Connect = (torralia.addin.Connect)outlook.AddIn.Object;
            }
            DateTime start = DateTime.Now;
            sync(outlook.Connect);
            outlook.AssertSyncedAfterNag(start);
        }
    }
}
