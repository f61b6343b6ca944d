using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Office.Core;
using Newtonsoft.Json;
using torralia.addin;
using torralia.core;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests
{
    // The Outlook stand-in is one per process, and the program's files follow the environment: these
    // tests run alone.
    [CollectionDefinition("Outlook stand-in", DisableParallelization = true)]
    public class OutlookStandInCollection { }

    /// <summary>
    /// A new user: own torraLia folder (Controller.WorkingDir follows XDG_CONFIG_HOME under Mono) and
    /// own Outlook store, removed afterwards. With outlook, Outlook (the stand-in)
    /// is started; with addin, the add-in is registered and started as the host starts it, and every
    /// window that opens is noted and closed, as a user would.
    /// </summary>
    public sealed class OutlookUser : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "user-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Windows = new List<string>();
        public Outlook.Application App;
        public COMAddIn AddIn;
        public Connect Connect;
        private readonly Dictionary<string, string> _oldEnv = new Dictionary<string, string>();
        private volatile bool _watching = true;
        private readonly Thread _watcher;

        public OutlookUser(bool outlook = true, bool addin = false, string version = null, Action<UserSettings> settings = null)
        {
            Directory.CreateDirectory(Dir);
            SetEnv("OUTLOOK_STANDIN_STORE", Path.Combine(Dir, "store.json"));
            SetEnv("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            File.WriteAllText(Path.Combine(Dir, "store.json"), JsonConvert.SerializeObject(new { CurrentUser = "me@example.org", AddIns = addin ? new[] { "torraLia.Connect" } : new string[0], Version = version ?? "16.0.0.4266" }));

            // The add-in names its files after the profile it finds ("Outlook" in the stand-in).
            Controller.ProfileName = addin ? "Outlook" : null;
            if (settings != null)
            {
                UserSettings s = Settings;
                settings(s);
                s.Save();
            }
            if (addin)
            {
                _watcher = new Thread(Watch) { IsBackground = true };
                _watcher.Start();
            }
            if (outlook) Start();
        }

        private void Start()
        {
            App = new Outlook.Application();
            AddIn = App.COMAddIns.Cast<COMAddIn>().FirstOrDefault(a => a.ProgId == "torraLia.Connect");
            Connect = AddIn?.Object as Connect;
        }

        public void SetEnv(string name, string value)
        {
            if (!_oldEnv.ContainsKey(name)) _oldEnv[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        private void Watch()
        {
            var seen = new HashSet<Form>(Application.OpenForms.Cast<Form>());
            while (_watching)
            {
                Thread.Sleep(200);
                try
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Visible && seen.Add(f)).ToList())
                    {
                        lock (Windows) Windows.Add(form.GetType().Name + ": " + form.Text);
                        form.BeginInvoke(new Action(form.Close));
                    }
                }
                catch (InvalidOperationException)
                {
                    // the list of open forms changed while it was read
                }
            }
        }

        public UserSettings Settings
        {
            get { return new UserSettings(Controller.SettingsFile); }
        }

        public Outlook.MAPIFolder Folder(Outlook.OlDefaultFolders kind)
        {
            return App.Session.GetDefaultFolder(kind);
        }

        /// <summary>Adds mappings to the user's settings and runs one sync of the kinds asked for to its end, as the add-in does.</summary>
        public void Sync(Action<UserSettings> mappings = null, bool contacts = false, bool calendars = false, bool notes = false, bool tasks = false)
        {
            var settings = Settings;
            if (mappings != null)
            {
                mappings(settings);
                settings.Save();
            }
            using (var sync = new SyncProcess(new OutlookAccessor() { Instance = App }, settings, new SyncTable(Controller.SyncTableFile), false))
            {
                sync.Syncronize(false, contacts, calendars, notes, tasks, false, true);
                for (int i = 0; i < 600 && sync.IsRunning; i++)
                    Thread.Sleep(100);
                Assert.False(sync.IsRunning);
            }
        }

        /// <summary>
        /// Stores the mapping as the settings dialog does and starts Outlook again, so the add-in
        /// reads it; then runs the add-in's sync of one kind (after the nag).
        /// </summary>
        public void Sync(Action<UserSettings> map, Action<Connect> sync)
        {
            if (map != null)
            {
                UserSettings settings = Settings;
                map(settings);
                settings.Save();
                App.Quit();
                Start();
            }
            DateTime start = DateTime.Now;
            sync(Connect);
            AssertSyncedAfterNag(start);
        }

        /// <summary>Waits for the add-in's sync to end (and for the windows it opened to be seen).</summary>
        public void WaitForSync(int seconds = 60)
        {
            for (int i = 0; i < seconds * 10 && Controller.IsSyncRunning(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(Controller.IsSyncRunning());
            Thread.Sleep(500);
        }

        /// <summary>The add-in's sync ran to its end after the nag: last sync time written, no error.</summary>
        public void AssertSyncedAfterNag(DateTime since)
        {
            WaitForSync();
            lock (Windows)
            {
                // The nag is modal: the sync starts only once it is closed.
                Assert.Contains("frmSplash: torraLia - Unregistered", Windows);
                Assert.DoesNotContain(Windows, w => w.StartsWith("frmError"));
            }
            Assert.True(Settings.SYNCTASK_LASTSYNC >= since.AddSeconds(-1), "no sync ended after " + since);
        }

        /// <summary>Runs a test in another local zone: Mono reads TZ again once its cached zone is cleared;
        /// only for the collection that runs alone.</summary>
        public static void InZone(string zone, Action test)
        {
            string old = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", zone);
            TimeZoneInfo.ClearCachedData();
            try { test(); }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", old);
                TimeZoneInfo.ClearCachedData();
            }
        }

        public void Dispose()
        {
            try
            {
                App?.Quit();
            }
            finally
            {
                _watching = false;
                _watcher?.Join();
                Controller.ProfileName = null;
                foreach (var env in _oldEnv) Environment.SetEnvironmentVariable(env.Key, env.Value);
                try { Directory.Delete(Dir, true); } catch (IOException) { }
            }
        }
    }
}
