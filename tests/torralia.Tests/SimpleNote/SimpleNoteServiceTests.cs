using System;
using System.IO;
using System.Linq;
using System.Net;
using Sharpnote;
using SimpleNoteLib;
using Xunit;

namespace torralia.Tests.SimpleNote
{
    // Through SimpleNoteLib and the Simperium stand-in (stubs/start-servers.sh). The library's
    // repository is one per process, so these run apart from the SimpleNote sync job.
    [Collection("Outlook stand-in")]
    public class SimpleNoteServiceTests
    {
        // Notes saved under the mapped tag are read back by tag and found by title; an edit made by
        // another client comes back; a deleted note is gone.
        [Fact]
        public void NotesRoundTripByTagAndEditsComeBack()
        {
            string dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "simplenote-" + Guid.NewGuid().ToString("N"));
            string user = SimplenoteAccount.Create("secret");
            var desktop = SimplenoteAccount.Open(dir, user, "secret");
            desktop.Authenticate();
            var shopping = desktop.Save(new Note { Content = "Groceries\r\nmilk", Tags = { "Home" } });
            desktop.Save(new Note { Content = "Call Bob", Tags = { "Home", "Phone" } });
            desktop.Save(new Note { Content = "Untagged" });

            Assert.Equal(new[] { "Call Bob", "Groceries\r\nmilk" }, desktop.GetNotes("Home").Select(n => n.Content).OrderBy(c => c));
            Assert.Equal(3, desktop.GetNotes(null).Count);
            Assert.Equal(new[] { "Home", "Phone" }, desktop.getTags().OrderBy(t => t));
            Assert.Equal(shopping.Id, desktop.FindNote("groceries", "Home").Single().Id);
            Assert.Single(desktop.FindNote("untagged", null));

            var phone = SimplenoteAccount.Open(dir + "-phone", user, "secret");
            var edited = phone.GetNote(shopping.Id);
            edited.Content = "Groceries\r\nmilk, bread";
            phone.Save(edited);
            var seen = desktop.GetNote(shopping.Id);
            Assert.Equal("Groceries\r\nmilk, bread", seen.Content);
            Assert.True(seen.Modified.HasValue);

            Assert.True(desktop.Delete(seen));
            Assert.Null(desktop.GetNote(shopping.Id));
            Assert.Single(desktop.GetNotes("Home"));
        }

        // A wrong password is refused; a kept token signs the user in without the password until
        // ResetToken drops it, as the account check does.
        [Fact]
        public void WrongPasswordIsRefusedOnceTheKeptTokenIsReset()
        {
            string dir = Path.Combine(Path.GetTempPath(), "torralia-tests", "simplenote-" + Guid.NewGuid().ToString("N"));
            string user = SimplenoteAccount.Create("secret");
            Assert.Throws<SimplenoteInvalidCredException>(() => SimplenoteAccount.Open(dir, user, "wrong").Authenticate());

            SimplenoteAccount.Open(dir, user, "secret").Authenticate();
            SimplenoteAccount.Open(dir, user, "wrong").Authenticate();

            var check = SimplenoteAccount.Open(dir, user, "wrong");
            check.ResetToken();
            Assert.Throws<SimplenoteInvalidCredException>(() => check.Authenticate());
        }
    }
}
