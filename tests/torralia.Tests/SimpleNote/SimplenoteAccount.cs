using System;
using System.Configuration;
using System.IO;
using System.Net;
using Sharpnote;
using SimpleNoteLib;

namespace torralia.Tests.SimpleNote
{
    /// <summary>A new account on the Simperium stand-in (stubs/start-servers.sh).</summary>
    public static class SimplenoteAccount
    {
        private static readonly ClientSettingsSection Settings = (ClientSettingsSection)ConfigurationManager.GetSection("applicationSettings/SharpNoteLib.Properties.Settings");

        // Mono reads a library's application settings from the entry program's .config, which here
        // is the test host's: the test's .config values are given to the settings as a program's
        // .config gives them.
        static SimplenoteAccount()
        {
            var type = typeof(Note).Assembly.GetType("SharpNoteLib.Properties.Settings");
            var settings = (System.Configuration.SettingsBase)type.GetProperty("Default").GetValue(null);
            foreach (SettingElement setting in Settings.Settings)
                settings[setting.Name] = setting.Value.ValueXml.InnerText;
        }

        /// <summary>Signs a new user up: the first sign-in of a name opens its account.</summary>
        public static string Create(string password)
        {
            string user = "user" + Guid.NewGuid().ToString("N") + "@example.org";
            string login = Settings.Settings.Get("LoginPath").Value.ValueXml.InnerText;
            using (var wc = new WebClient())
                wc.UploadString(login, "{\"username\":\"" + user + "\",\"password\":\"" + password + "\"}");
            return user;
        }

        /// <summary>A client of the account (as another device), its token kept in dir.</summary>
        public static SimpleNoteService Open(string dir, string user, string password)
        {
            Directory.CreateDirectory(dir);
            return new SimpleNoteService(dir) { Credentials = new NetworkCredential(user, password) };
        }
    }
}
