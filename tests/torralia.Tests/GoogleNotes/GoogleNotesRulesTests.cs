/*
 * Checks two notes-sync rules. A Gmail update replaces the message, and the sync table must follow
 * its new Message-ID. A Keep delete first marks the nodes and purges them on the next sync. The
 * Gmail test pairs an OutlookUser with a GmailFolder. The Keep test drives a second-device
 * KeepService and reads the server's raw node list through ServerNodes, using URIs from the app
 * settings.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Threading;
using GoogleLib.Models.Keep;
using Newtonsoft.Json.Linq;
using torralia.core;
using torralia.core.configuration;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.GoogleNotes
{
    [Collection("Outlook stand-in")]
    public class GoogleNotesRulesTests
    {
        // An update writes a new message; the sync table keeps its new Message-ID, so a sync with no
        // change leaves the message alone (Outlook to Gmail only: nothing pairs the note again).
        [Fact]
        public void GmailUpdateKeepsTheNewMessageId()
        {
            using (var job = new OutlookUser())
            using (var gmail = new GmailFolder())
            {
                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderNotes);
                var note = (Outlook.NoteItem)folder.Items.Add(Outlook.OlItemType.olNoteItem);
                note.Body = "Plans\r\nweekend";
                note.Save();
                var mapping = gmail.Mapping(folder);
                // Sync2Outlook is false, so the sync runs one way from Outlook to Gmail.
                mapping.Sync2Outlook = false;
                job.Sync(s => s.NotesMappingGmail.Add(mapping), notes: true);

                // The pause puts the edit after the first sync's time.
                Thread.Sleep(1100);
                note.Body = "Plans\r\nweekend trip";
                note.Save();
                job.Sync(null, notes: true);
                string updatedId = gmail.Messages().Single().MessageId;
                // MimeKit gives the Message-ID without angle brackets, while the table row holds
                // it with them. The ?. yields null when no row exists, which fails the assert.
                Assert.Equal("<" + updatedId + ">", new SyncTable(Controller.SyncTableFile).FindByOutlookID(mapping.FeedId, note.EntryID)?.GOOGLE_ENTRYID);

                // This sync has no changes and must leave the very same single message in place.
                job.Sync(null, notes: true);
                Assert.Equal(updatedId, gmail.Messages().Single().MessageId);
            }
        }

        // Keep only marks a deleted note (and its list item); the server removes them on the next sync.
        [Fact]
        public void KeepDeleteMarksThenPurges()
        {
            // A fresh directory and account name keep runs from sharing cache or server state.
            string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "torralia-tests", "keep-" + Guid.NewGuid().ToString("N"));
            string user = "k" + Guid.NewGuid().ToString("N").Substring(0, 10) + "@example.com";
            using (var keep = KeepSyncJobTests.Phone(dir, user))
            {
                var note = new GKNote() { title = "Old" };
                // The note's text lives in a separate list-item node, and both nodes are saved
                // through AddNote.
                keep.AddNote(note);
                var item = keep.GetOrCreateListItems(note.id);
                item.text = "gone soon";
                keep.AddNote(item);
                keep.Sync();

                // After this sync the note is gone locally, yet the server still holds both nodes
                // with a deleted timestamp.
                keep.DeleteNode(keep.GetNote(note.id), true);
                keep.Sync();
                Assert.Null(keep.GetNote(note.id));
                var marked = ServerNodes(user);
                // The count is 2 because the note and its list item are both marked, and neither
                // has been purged yet.
                Assert.Equal(2, marked.Count(x => ((string)x["id"] == note.id || (string)x["id"] == item.id) && x["timestamps"]["deleted"] != null));

                // The following sync removes both nodes from the server's list.
                keep.Sync();
                Assert.DoesNotContain(ServerNodes(user), x => (string)x["id"] == note.id || (string)x["id"] == item.id);
            }
        }

        /// <summary>Every node the Keep server holds for the account, read with a plain request.</summary>
        static JArray ServerNodes(string user)
        {
            using (var client = new WebClient())
            {
                client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                // The token is whatever follows the "Auth=" prefix; Trim first drops trailing
                // whitespace from the reply.
                string token = client.UploadString(ConfigurationManager.AppSettings["KeepAuthUri"], "Email=" + Uri.EscapeDataString(user) + "&Passwd=secret").Trim().Substring("Auth=".Length);
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                client.Headers[HttpRequestHeader.Authorization] = "OAuth " + token;
                // Posting an empty JSON object to "changes" returns the account's nodes under
                // "nodes".
                return (JArray)JObject.Parse(client.UploadString(ConfigurationManager.AppSettings["KeepBaseUri"] + "changes", "{}"))["nodes"];
            }
        }
    }
}
