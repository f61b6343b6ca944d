using System.Linq;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.GoogleNotes
{
    [Collection("Outlook stand-in")]
    public class NotesSlipsTests
    {
        // A plain-text message written on the phone comes into Outlook as it was written.
        [Fact]
        public void PlainGmailNoteComesBackAsWritten()
        {
            using (var job = new OutlookUser())
            using (var gmail = new GmailFolder())
            {
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                gmail.Append("Mail", "Mail <bob@example.com> &amp; Ann");
                job.Sync(s => s.NotesMappingGmail.Add(gmail.Mapping(folder)), notes: true);
                Assert.Equal("Mail <bob@example.com> &amp; Ann", folder.Items.Cast<Outlook.NoteItem>().Single().Body.Trim());
            }
        }
    }
}
