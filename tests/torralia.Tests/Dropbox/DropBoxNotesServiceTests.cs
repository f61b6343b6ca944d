/*
 * Lists Dropbox folders through DropBoxNotesService, with DROPBOX_STANDIN_DIR pointing at a local
 * tree. In that tree each account is a directory named by its access token, with its content under
 * files. A token file in the service's DataPath stands for a finished sign-in, and the folder
 * listing is then checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using DropBoxLib;
using DropBoxLib.Auth;
using Newtonsoft.Json;
using Xunit;

namespace torralia.Tests.Dropbox
{
    // Through DropBoxLib and the Dropbox.Api stand-in (stubs/Dropbox: one folder per account).
    public class DropBoxNotesServiceTests
    {
        // The mapping dialog's list: the account's folders, top level or with their subfolders.
        [Fact]
        public void FoldersAreListed()
        {
            string storeDir = Path.Combine(Path.GetTempPath(), "torralia-tests", "dropbox-store");
            Environment.SetEnvironmentVariable("DROPBOX_STANDIN_DIR", storeDir);
            // A new random token per run gives each run its own empty account, so folders from
            // earlier runs never appear in the listing.
            string token = Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(storeDir, token, "files", "Notes", "Work"));
            Directory.CreateDirectory(Path.Combine(storeDir, token, "files", "Photos"));
            File.WriteAllText(Path.Combine(storeDir, token, "files", "readme.txt"), "hello");

            // DataPath is the directory where the service looks for the saved token file written
            // just below.
            string dataPath = Path.Combine(Path.GetTempPath(), "torralia-tests", "dropbox-" + token);
            Directory.CreateDirectory(dataPath);
            // The token file a finished sign-in leaves.
            File.WriteAllText(Path.Combine(dataPath, "dropbox.user.tkn.x"), JsonConvert.SerializeObject(new AccessTokenResponse { access_token = token, expires_in = DateTime.Now.AddHours(4) }));
            var service = new DropBoxNotesService { DataPath = dataPath, Credentials = new NetworkCredential("user", "") };

            Assert.True(service.IsAuthorized());
            // Only folders come back, each with a leading slash. readme.txt is left out, and Work
            // appears only when /Notes is listed, since false keeps the listing to one level.
            Assert.Equal(new[] { "/Notes", "/Photos" }, service.getFolders("", false).OrderBy(f => f));
            Assert.Equal(new[] { "/Notes/Work" }, service.getFolders("/Notes", false));
            Assert.False(service.PathExists("/Music"));
        }
    }
}
