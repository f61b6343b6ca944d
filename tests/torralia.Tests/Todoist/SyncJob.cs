using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using torralia.core;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Todoist
{
    /// <summary>
    /// A new user's Outlook (the stand-in, its own store and settings folder) and the sync the
    /// add-in runs: SyncProcess over the mappings of the user's settings.
    /// </summary>
    public sealed class SyncJob : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "job-" + Guid.NewGuid().ToString("N"));
        public readonly Outlook.Application App;
        private readonly Dictionary<string, string> _oldEnv = new Dictionary<string, string>();

        public SyncJob()
        {
            Directory.CreateDirectory(Dir);
            SetEnv("OUTLOOK_STANDIN_STORE", Path.Combine(Dir, "store.json"));
            SetEnv("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            File.WriteAllText(Path.Combine(Dir, "store.json"), "{\"CurrentUser\": \"me@example.org\"}");
            App = new Outlook.Application();
        }

        void SetEnv(string name, string value)
        {
            _oldEnv[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        public Outlook.MAPIFolder Folder(Outlook.OlDefaultFolders kind)
        {
            return App.Session.GetDefaultFolder(kind);
        }

        /// <summary>Adds mappings to the user's settings and runs one sync of the kinds asked for to its end.</summary>
        public void Sync(Action<UserSettings> mappings, bool calendars = false, bool notes = false, bool tasks = false)
        {
            var settings = new UserSettings(Controller.SettingsFile);
            if (mappings != null)
            {
                mappings(settings);
                settings.Save();
            }
            var sync = new SyncProcess(new OutlookAccessor() { Instance = App }, settings, new SyncTable(Controller.SyncTableFile), false);
            sync.Syncronize(false, false, calendars, notes, tasks, false, true);
            for (int i = 0; i < 600 && sync.IsRunning; i++)
                Thread.Sleep(100);
            Assert.False(sync.IsRunning);
        }

        public void Dispose()
        {
            App.Quit();
            foreach (var env in _oldEnv) Environment.SetEnvironmentVariable(env.Key, env.Value);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
