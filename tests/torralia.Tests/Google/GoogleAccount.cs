using System;
using System.IO;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Util.Store;
using Newtonsoft.Json.Linq;

namespace torralia.Tests.Google
{
    /// <summary>A fresh account on the Google stand-in, signed in as a returning user is: a token in the
    /// program's FileDataStore under each service's key, so the auth flow asks for no browser.</summary>
    public class GoogleAccount : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "torralia-tests", "google");
        public readonly string User = "u" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
        public readonly string CacheDir;
        static readonly string[] Keys = { "@Google.Api.Calendars", "@Google.Api.Tasks", "@Google.Api.People", "@Google.Api.Drive" };

        public GoogleAccount()
        {
            Environment.SetEnvironmentVariable("GOOGLE_STANDIN_DIR", Root);
            CacheDir = Path.Combine(Root, "cache-" + User);
            var store = new FileDataStore("torraLia");
            foreach (var key in Keys)
                store.StoreAsync(User + key, new TokenResponse { AccessToken = "seeded", RefreshToken = "seeded", ExpiresInSeconds = 365L * 24 * 3600, IssuedUtc = DateTime.UtcNow }).Wait();
        }

        /// <summary>Marks every sync token handed out so far as expired, as the server does after purging old changes.</summary>
        public void ExpireSyncTokens()
        {
            var path = Path.Combine(Root, User + ".json");
            var account = JObject.Parse(File.ReadAllText(path));
            account["TokensValidFrom"] = (long)account["Seq"] + 1;
            account["Seq"] = (long)account["Seq"] + 1;
            File.WriteAllText(path, account.ToString());
        }

        public void Dispose()
        {
            var store = new FileDataStore("torraLia");
            foreach (var key in Keys)
                store.DeleteAsync<TokenResponse>(User + key).Wait();
        }
    }
}
