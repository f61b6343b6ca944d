/*
 * Gives each test its own IMAP folder on the test mail server, created on construction and deleted
 * on Dispose. One authenticated connection reads the folder (Messages) and writes to it (Append),
 * acting as a second client beside the sync. Mapping builds a NotesFeedMapping for that folder,
 * taking server and port from GmailNotesService defaults, so the sync and this client reach the
 * same server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GoogleLib.GmailNotes;
using MailKit;
using MailKit.Net.Imap;
using MimeKit;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.GoogleNotes
{
    /// <summary>
    /// A fresh folder of the dovecot test account (stubs/start-servers.sh), read and written by
    /// another IMAP client, as the user's phone would.
    /// </summary>
    public sealed class GmailFolder : IDisposable
    {
        public const string User = "alice@example.com", Password = "secret";
        /// <summary>
        /// Eight hex characters of a new GUID keep folder names apart across tests and runs.
        /// </summary>
        public readonly string Name = "Notes" + Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly ImapClient _client = new ImapClient();
        private readonly IMailFolder _folder;

        public GmailFolder()
        {
            var defaults = new GmailNotesService();
            // SecureSocketOptions.None connects in plain text, without TLS.
            _client.Connect(defaults.Server, defaults.Port, MailKit.Security.SecureSocketOptions.None);
            _client.Authenticate(User, Password);
            // The folder is made under the first personal namespace; true makes it a folder that
            // holds messages.
            _folder = _client.GetFolder(_client.PersonalNamespaces[0]).Create(Name, true);
        }

        /// <summary>The mapping of an Outlook notes folder to this folder, as the settings dialog stores it.</summary>
        public NotesFeedMapping Mapping(Outlook.MAPIFolder notes)
        {
            var defaults = new GmailNotesService();
            return new NotesFeedMapping() { FeedName = "Gmail", Username = User, Password = Password, GoogleNotesSource = NotesFeedMapping.NotesSource.GMail,
                IMAPServer = defaults.Server, IMAPPort = defaults.Port, DocumentFolderUri = Name, DocumentFolderName = Name, OutlookFolderId = notes.EntryID, OutlookStoreId = notes.StoreID };
        }

        public List<MimeMessage> Messages()
        {
            // Messages are fetched by index, in folder order. The folder is closed again, so the
            // next call opens it anew and sees the current count.
            _folder.Open(FolderAccess.ReadOnly);
            var messages = Enumerable.Range(0, _folder.Count).Select(i => _folder.GetMessage(i)).ToList();
            _folder.Close();
            return messages;
        }

        public void Append(string subject, string text)
        {
            var message = new MimeMessage();
            message.From.Add(new MailboxAddress("", User));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = text };
            // The message is appended straight into the folder, as a note written by another
            // client would be.
            _folder.Append(message);
        }

        public void Dispose()
        {
            // The folder is deleted while still connected, before the disconnect.
            _folder.Delete();
            _client.Disconnect(true);
            _client.Dispose();
        }
    }
}
