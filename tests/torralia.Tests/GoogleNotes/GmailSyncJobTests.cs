using System;
using System.Linq;
using System.Threading;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.GoogleNotes
{
    [Collection("Outlook stand-in")]
    public class GmailSyncJobTests
    {
        // A new user maps the Outlook notes folder to a Gmail folder, uncategorized notes only: two
        // notes become messages (the categorized one is skipped); a note edited in Outlook replaces its
        // message, and a message written on the phone comes into Outlook as written (one with no
        // subject does not).
        [Fact]
        public void OutlookNotesGoToGmailAndMessagesComeBack()
        {
            using (var job = new OutlookUser())
            using (var gmail = new GmailFolder())
            {
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                foreach (var body in new[] { "Shopping\r\nbread", "Ideas\r\na garden", "Diary\r\ndear diary" })
                {
                    var note = (Outlook.NoteItem)folder.Items.Add(Outlook.OlItemType.olNoteItem);
                    note.Body = body;
                    if (body.StartsWith("Diary")) note.Categories = "Personal";
                    note.Save();
                }

                var mapping = gmail.Mapping(folder);
                mapping.OnlySyncUncategorizedItems = true;
                job.Sync(s => s.NotesMappingGmail.Add(mapping), notes: true);

                var messages = gmail.Messages();
                Assert.Equal(new[] { "Ideas", "Shopping" }, messages.Select(x => x.Subject).OrderBy(x => x));
                Assert.Equal("Shopping\nbread", messages.Single(x => x.Subject == "Shopping").TextBody.Replace("\r\n", "\n").Trim());
                string ideasId = messages.Single(x => x.Subject == "Ideas").MessageId;

                // Outlook keeps the modification time to the second.
                Thread.Sleep(1100);
                var ideas = folder.Items.Cast<Outlook.NoteItem>().Single(x => x.Subject == "Ideas");
                ideas.Body = "Ideas\r\na garden shed";
                ideas.Save();
                gmail.Append("Recipe", "flour <rye> &amp; water");
                gmail.Append("", "no subject");
                job.Sync(null, notes: true);

                messages = gmail.Messages();
                Assert.Equal(new[] { "", "Ideas", "Recipe", "Shopping" }, messages.Select(x => x.Subject ?? "").OrderBy(x => x));
                var edited = messages.Single(x => x.Subject == "Ideas");
                Assert.Equal("Ideas\na garden shed", edited.TextBody.Replace("\r\n", "\n").Trim());
                Assert.NotEqual(ideasId, edited.MessageId);
                var bodies = folder.Items.Cast<Outlook.NoteItem>().Select(x => x.Body.Replace("\r\n", "\n")).OrderBy(x => x).ToList();
                Assert.Equal(new[] { "Diary\ndear diary", "Ideas\na garden shed", "Recipe\nflour <rye> &amp; water", "Shopping\nbread" }, bodies);
            }
        }
    }
}
