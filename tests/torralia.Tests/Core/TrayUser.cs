using System;
using System.IO;
using torralia.core;

namespace torralia.Tests.Core
{
    /// <summary>
    /// A new user's torraLia folder (Controller.WorkingDir follows XDG_CONFIG_HOME under Mono),
    /// removed afterwards. Runs in the "Outlook stand-in" collection, which runs alone.
    /// </summary>
    public sealed class TrayUser : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "core-" + Guid.NewGuid().ToString("N"));
        private readonly string _oldConfig = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public TrayUser()
        {
            Directory.CreateDirectory(Dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Controller.ProfileName = null;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfig);
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }
    }
}
