using System;
using System.IO;
using System.Net;
using ObjectCache;
using PocketInformantLib;

namespace torralia.Tests.PocketInformant
{
    /// <summary>A fresh account on the Pocket Informant stand-in: the first sign-in of a new username
    /// sets its password.</summary>
    public class PIAccount
    {
        public readonly string User = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.org";
        public const string Password = "secret";
        readonly string Dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "pi-" + Guid.NewGuid().ToString("N"));

        /// <summary>One device of the account: its own cache, as the add-in builds it.</summary>
        public PIService Open(string device, string password = Password)
        {
            var context = new PISessionContext();
            context.Credentials = new NetworkCredential(User, password);
            context.Cache = new JsonObjectCache(Path.Combine(Dir, device), JsonObjectCache.CacheMode.JsonCache, "cache");
            return new PIService(context);
        }

        /// <summary>A device signed in, its cache filled.</summary>
        public PIService SignIn(string device)
        {
            var service = Open(device);
            service.Authenticate(false);
            service.RefreshCache(true, true, true);
            return service;
        }
    }
}
