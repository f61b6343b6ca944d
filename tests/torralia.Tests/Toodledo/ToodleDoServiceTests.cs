using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using ObjectCache;
using ToodledoLib;
using Xunit;

namespace torralia.Tests.Toodledo
{
    // Through ToodledoLib and the Toodledo stand-in (stubs/start-servers.sh).
    public class ToodleDoServiceTests
    {
        private static ToodleDoService Open(string token)
        {
            string dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "toodledo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // The token file a finished sign-in leaves: access token, expiry, refresh token.
            File.WriteAllLines(Path.Combine(dir, "toodledo.user.dat"), new[] { token, DateTime.Now.AddHours(1).ToString("o"), "" });
            var cache = new JsonObjectCache(Path.Combine(dir, "cache"), JsonObjectCache.CacheMode.File, "cache");
            return new ToodleDoService(dir, new ToodleDoContext { Username = "user", Cache = cache });
        }

        private static string SignIn()
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                var reply = wc.UploadString(ConfigurationManager.AppSettings["ToodledoBaseUri"] + "account/token.php", "grant_type=authorization_code&code=user" + Guid.NewGuid().ToString("N"));
                return (string)JObject.Parse(reply)["access_token"];
            }
        }

        // The mapping dialog's list: folders added on the account are listed, also after a refresh.
        [Fact]
        public void FoldersAreListed()
        {
            var service = Open(SignIn());
            Assert.Empty(service.GetFolders());
            service.InsertFolder(new ToodleDoFolder { name = "Work" });
            service.InsertFolder(new ToodleDoFolder { name = "Home" });
            service.RefreshCache();
            Assert.Equal(new[] { "Home", "Work" }, service.GetFolders().Select(f => f.name).OrderBy(n => n));
            Assert.Equal("Work", service.GetFolderByName("work").name);
        }

        // A token the server does not know stops with InvalidCredentialsException, the error the
        // controllers rethrow.
        [Fact]
        public void UnknownTokenIsInvalidCredentials()
        {
            Assert.Throws<InvalidCredentialsException>(() => Open("not-a-token").GetFolders());
        }
    }
}
