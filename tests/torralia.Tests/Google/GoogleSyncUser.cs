using System;
using System.IO;
using System.Linq;
using System.Threading;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using torralia.core;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Google
{
    /// <summary>
    /// A new user with Outlook (the stand-in, own store) and a Google account on the stand-in, signed in
    /// as the settings dialog leaves it (a token in the program's data store); Sync runs the program's
    /// SyncProcess as the add-in does. Runs in the "Outlook stand-in" collection, which runs alone.
    /// </summary>
    public sealed class GoogleSyncUser : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "google-" + Guid.NewGuid().ToString("N"));
        public readonly string User = "sync@example.com";
        public readonly Outlook.Application App;
        public readonly UserSettings Settings;
        private readonly string[] _names = { "XDG_CONFIG_HOME", "OUTLOOK_STANDIN_STORE", "GOOGLE_STANDIN_DIR" };
        private readonly string[] _old;

        private class Accessor : IOutlookAccessor
        {
            public bool IsExplorerVisible() { return false; }
            public Outlook._Application Instance { get; set; }
        }

        public GoogleSyncUser()
        {
            _old = _names.Select(Environment.GetEnvironmentVariable).ToArray();
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Environment.SetEnvironmentVariable("OUTLOOK_STANDIN_STORE", Path.Combine(Dir, "outlook.json"));
            Environment.SetEnvironmentVariable("GOOGLE_STANDIN_DIR", Path.Combine(Dir, "google"));
            Controller.ProfileName = null;
            var store = new FileDataStore("torraLia");
            foreach (var key in new[] { "@Google.Api.Calendars", "@Google.Api.Tasks", "@Google.Api.People", "@Google.Api.Drive" })
                store.StoreAsync(User + key, new TokenResponse { AccessToken = "seeded", RefreshToken = "seeded", ExpiresInSeconds = 365L * 24 * 3600, IssuedUtc = DateTime.UtcNow }).Wait();
            App = new Outlook.Application();
            Settings = new UserSettings(Controller.SettingsFile);
        }

        public Outlook.MAPIFolder Folder(Outlook.OlDefaultFolders kind)
        {
            return App.Session.GetDefaultFolder(kind);
        }

        /// <summary>One sync of the given kinds, to its end.</summary>
        public void Sync(bool contacts = false, bool calendars = false, bool notes = false, bool tasks = false)
        {
            var sync = new SyncProcess(new Accessor { Instance = App }, Settings, new SyncTable(Controller.SyncTableFile), false);
            var ended = new ManualResetEvent(false);
            sync.SyncEnded += () => ended.Set();
            sync.Syncronize(false, contacts, calendars, notes, tasks, false, true);
            Assert.True(ended.WaitOne(60000), "sync did not end");
            sync.Dispose();
        }

        public void Dispose()
        {
            try { App.Quit(); } catch (Exception) { }
            for (int i = 0; i < _names.Length; i++) Environment.SetEnvironmentVariable(_names[i], _old[i]);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
