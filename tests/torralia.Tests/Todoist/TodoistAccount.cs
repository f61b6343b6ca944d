using System;
using System.IO;
using ObjectCache;
using TodoistLib;

namespace torralia.Tests.Todoist
{
    /// <summary>A fresh account on the Todoist stand-in (a new token opens one), signed in as a
    /// returning user is: the token file the library reads holds the access token.</summary>
    public class TodoistAccount
    {
        public readonly string Token = Guid.NewGuid().ToString("N");
        public readonly string Dir;
        public const string User = "user@example.org";

        /// <summary>The token file goes to dir (the program's working folder), else to a folder of its own.</summary>
        public TodoistAccount(string dir = null)
        {
            Dir = dir ?? Path.Combine(Path.GetTempPath(), "torralia-tests", "todoist-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Dir);
            File.WriteAllLines(Path.Combine(Dir, "Todoist." + User + ".dat"), new[] { "code", "", Token, DateTime.Now.AddYears(1).ToString() });
        }

        /// <summary>One client of the account (a device): its own cache, the shared token file.</summary>
        public TodoistService Open(string device)
        {
            var cache = new JsonObjectCache(Path.Combine(Dir, device), JsonObjectCache.CacheMode.Persistent, "cache");
            return new TodoistService(Dir, new TodoistContext() { Username = User, Cache = cache });
        }
    }
}
