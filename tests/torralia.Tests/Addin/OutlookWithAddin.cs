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
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Addin
{
    // The Outlook stand-in is one per process, and the add-in's files follow the environment: these
    // tests run alone.
    [CollectionDefinition("Outlook stand-in", DisableParallelization = true)]
    public class OutlookStandInCollection { }

    /// <summary>
    /// A new user's Outlook with the add-in registered, started as the host starts it (its own store
    /// and settings folder); every window that opens is noted and closed, as a user would.
    /// </summary>
    public sealed class OutlookWithAddin : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "addin-" + Guid.NewGuid().ToString("N"));
        public readonly List<string> Windows = new List<string>();
        public Outlook.Application App;
        public COMAddIn AddIn;
        public Connect Connect;
        private readonly Dictionary<string, string> _oldEnv = new Dictionary<string, string>();
        private volatile bool _watching = true;
        private readonly Thread _watcher;

        public OutlookWithAddin(string version = null, Action<UserSettings> settings = null)
        {
            Directory.CreateDirectory(Dir);
            SetEnv("OUTLOOK_STANDIN_STORE", Path.Combine(Dir, "store.json"));
            SetEnv("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            File.WriteAllText(Path.Combine(Dir, "store.json"), JsonConvert.SerializeObject(new { AddIns = new[] { "torraLia.Connect" }, Version = version ?? "16.0.0.4266" }));

            // The add-in names its files after the profile it finds ("Outlook" in the stand-in).
            Controller.ProfileName = "Outlook";
            if (settings != null)
            {
                UserSettings s = new UserSettings(Controller.SettingsFile);
                settings(s);
                s.Save();
            }

            _watcher = new Thread(Watch) { IsBackground = true };
            _watcher.Start();

            App = new Outlook.Application();
            AddIn = App.COMAddIns.Cast<COMAddIn>().First(a => a.ProgId == "torraLia.Connect");
            Connect = AddIn.Object as Connect;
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

        public void Dispose()
        {
            try
            {
                App.Quit();
            }
            finally
            {
                _watching = false;
                _watcher.Join();
                Controller.ProfileName = null;
                foreach (var env in _oldEnv) Environment.SetEnvironmentVariable(env.Key, env.Value);
                try { Directory.Delete(Dir, true); } catch (IOException) { }
            }
        }
    }
}
