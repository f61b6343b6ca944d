using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Evernote.EDAM.Error;
using Evernote.EDAM.NoteStore;
using Evernote.EDAM.Type;
using Evernote.EDAM.UserStore;

namespace EvernoteLib
{
    /// <summary>
    /// The notebooks and notes of one Evernote account. The first call signs in (or reuses the
    /// token kept in DataPath); every later call sends that token.
    /// </summary>
    public class EverNoteService
    {
        private const string ConsumerKey = "YOUR_CONSUMER_KEY";
        private const string ConsumerSecret = "YOUR_CONSUMER_SECRET";

        private string _token;

        public IWebProxy Proxy { get; set; }

        /// <summary>Folder of the token file.</summary>
        public string DataPath { get; set; }

        public NetworkCredential Credentials { get; set; }

        /// <summary>Marks an Evernote Business account.</summary>
        public bool Business { get; set; }

        /// <summary>
        /// One token file per user, e.g. "evernote.bob.tkn" under DataPath.
        /// </summary>
        private string GetTokenFile()
        {
            return Path.Combine(DataPath, "evernote." + Credentials.UserName + ".tkn");
        }

        /// <summary>
        /// True when a token was kept for this user. It is not checked against the service.
        /// </summary>
        public bool IsAuthorized()
        {
            var tokenFile = GetTokenFile();
            return File.Exists(tokenFile) && File.ReadAllText(tokenFile).Trim().Length > 0;
        }

        /// <summary>
        /// Signs in with the credentials and keeps the token. Without force a kept token is used
        /// and the service is not asked. A refused sign-in throws EDAMUserException (INVALID_AUTH)
        /// and removes the kept token.
        /// </summary>
        public AuthenticationResult Authorize(bool force)
        {
            var tokenFile = GetTokenFile();
            if (!force && IsAuthorized())
            {
                _token = File.ReadAllText(tokenFile).Trim();
                return new AuthenticationResult { AuthenticationToken = _token };
            }

            AuthenticationResult result;
            try
            {
                result = new UserStore.Client().authenticate(Credentials.UserName, Credentials.Password, ConsumerKey, ConsumerSecret, false);
            }
            catch (EDAMUserException)
            {
                _token = null;
                if (File.Exists(tokenFile)) File.Delete(tokenFile);
                throw;
            }
            _token = result.AuthenticationToken;
            File.WriteAllText(tokenFile, _token);
            return result;
        }

        private NoteStore.Client GetNoteStore()
        {
            if (_token == null) Authorize(false);
            return new NoteStore.Client();
        }

        public List<Notebook> GetNoteBooks()
        {
            return GetNoteStore().listNotebooks(_token);
        }

        /// <summary>
        /// Every note of the notebook, read in pages of 50; the notes come without content.
        /// </summary>
        public NoteList GetNotes(string notebookGuid)
        {
            var store = GetNoteStore();
            var filter = new NoteFilter { NotebookGuid = notebookGuid };
            var all = store.findNotes(_token, filter, 0, 50);
            while (all.Notes.Count < all.TotalNotes)
            {
                var page = store.findNotes(_token, filter, all.Notes.Count, 50);
                if (page.Notes.Count == 0) break;
                all.Notes.AddRange(page.Notes);
            }
            return all;
        }

        /// <summary>
        /// The note with its content; null when it does not exist or is in the trash.
        /// </summary>
        public Note GetNote(string guid)
        {
            try
            {
                var note = GetNoteStore().getNote(_token, guid, true, false, false, false);
                return note.Active ? note : null;
            }
            catch (EDAMNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Notes of the notebook that hold every one of the keywords.
        /// </summary>
        public List<Note> FindNote(string notebookGuid, string keywords)
        {
            return GetNoteStore().findNotes(_token, new NoteFilter { NotebookGuid = notebookGuid, Words = keywords }, 0, 50).Notes;
        }

        public Note InsertNote(Note note)
        {
            return GetNoteStore().createNote(_token, note);
        }

        public Note UpdateNote(Note note)
        {
            return GetNoteStore().updateNote(_token, note);
        }

        /// <summary>
        /// expunge removes the note for good; otherwise it goes to the trash.
        /// </summary>
        public void DeleteNote(bool expunge, string guid)
        {
            if (expunge)
                GetNoteStore().expungeNote(_token, guid);
            else
                GetNoteStore().deleteNote(_token, guid);
        }

        public Notebook getNotebookById(string guid)
        {
            return GetNoteBooks().FirstOrDefault(x => x.Guid == guid);
        }

        public Notebook getNotebookByName(string name)
        {
            return GetNoteBooks().FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public Notebook CreateNotebook(string name)
        {
            return GetNoteStore().createNotebook(_token, new Notebook { Name = name });
        }

        public Tag GetTag(string guid)
        {
            return GetNoteStore().getTag(_token, guid);
        }

        /// <summary>
        /// Evernote times are milliseconds since the Unix epoch, in UTC.
        /// </summary>
        public static DateTime ConvertFromUnixTimestamp(double timestamp)
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(timestamp);
        }

        public static double ConvertToUnixTimestamp(DateTime date)
        {
            return Math.Floor((date - new DateTime(1970, 1, 1)).TotalMilliseconds);
        }
    }
}
