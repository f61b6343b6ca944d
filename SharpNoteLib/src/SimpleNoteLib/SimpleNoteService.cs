/*
 * Wraps a Sharpnote repository to log in to Simplenote and to list, find, fetch, save and delete
 * notes. Each public data method first calls Authenticate when no login has succeeded yet.
 * Authenticate copies the proxy and token file path onto the repository before Connect, and throws
 * SimplenoteInvalidCredException when Connect returns false. FindNote builds a dictionary cache of
 * one tag's notes from GetNotes, and Save and Delete update that cache once it exists. Credentials
 * must be set before anything that authenticates, because Authenticate reads its user name and
 * password.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using Sharpnote;
using Sharpnote.Interfaces;

namespace SimpleNoteLib {
    public class SimplenoteInvalidCredException : Exception {
        public SimplenoteInvalidCredException() { }
    }

    public class SimpleNoteService {
        private bool _authenticated;

        public NetworkCredential Credentials { get; set; }

        private IWebProxy _proxy;

        /// <summary>
        /// Taken from the static Instance property in the constructor, so the proxy and token file
        /// are written onto it again on every Authenticate.
        /// </summary>
        private SharpnoteRepository<Note> _repository = null;

        public IWebProxy Proxy {
            get { return _proxy; }
            set { _proxy = value; }
        }

        /// <summary>
        /// Null until FindNote first fills it; keyed by note id and built for the tag held in
        /// _noteListTag.
        /// </summary>
        private Dictionary<string, Note> _noteList = null;

        private string _noteListTag;

        private string _workingDir;

        public SimpleNoteService() {
            _repository = SharpnoteRepository<Note>.Instance;
        }

        /// <summary>
        /// workingDir keeps one token file per user, so later runs log in without a request.
        /// </summary>
        public SimpleNoteService(string workingDir) : this() {
            _workingDir = workingDir;
        }

        /// <summary>
        /// Drops the stored token, so the next Authenticate logs in with the credentials.
        /// </summary>
        public void ResetToken() {
            _authenticated = false;
            _repository.TokenFile = GetTokenFile();
            _repository.Disconnect();
        }

        private string GetTokenFile() {
            // With no working directory there is no token file. Otherwise the path is built from
            // the user name: "C:\w" and "user1" give "C:\w\simplenote.user1.tkn".
            return _workingDir == null ? null : Path.Combine(_workingDir, "simplenote." + Credentials.UserName + ".tkn");
        }

        public void Authenticate() {
            _repository.Proxy = _proxy;
            _repository.TokenFile = GetTokenFile();
            // A false result leaves _authenticated false, so the next data call tries Connect
            // again.
            _authenticated = _repository.Connect(Credentials.UserName, Credentials.Password);
            if (!_authenticated) {
                throw new SimplenoteInvalidCredException();
            }
        }

        public List<string> getTags() {
            if (!_authenticated) Authenticate();
            List<string> tags = new List<string>();

            ITagEnumerable<Tag> tagenum = _repository.GetTags();
            foreach (var tagi in tagenum) {
                tags.Add(tagi.Id);
            }
            return tags;
        }

        public bool Delete(Note note) {
            if (!_authenticated) Authenticate();
            bool deleted = _repository.DeleteNote(note);
            // The cache entry is removed whether or not the repository reports the deletion.
            if (_noteList != null) _noteList.Remove(note.Id);
            return deleted;
        }

        public Note Save(Note note) {
            if (!_authenticated) Authenticate();
            // Local time is stamped on the caller's note before it is sent.
            note.Modified = System.DateTime.Now;
            Note savedNote = _repository.Save(note);
            // The returned note gets the caller's content.
            savedNote.Content = note.Content;
            // The old entry is removed first because Dictionary.Add throws on a key that is
            // already present.
            if ((_noteList != null) && (note.Id != null) && (_noteList.ContainsKey(note.Id))) {
                _noteList.Remove(note.Id);
            }
            // Falls back to the caller's id when the repository returns none, so the cache key
            // matches the note.
            if (savedNote.Id == null) savedNote.Id = note.Id;
            if (_noteList != null) _noteList.Add(savedNote.Id, savedNote);
            return savedNote;
        }

        public List<Note> GetNotes(string tagName) {
            if (!_authenticated) Authenticate();
            List<Note> rets = new List<Note>();
            INoteEnumerable<Note> notes = null;
            string mark = null;
            // Fetches pages of up to 250 notes, passing the previous page's mark to continue. The
            // loop stops on an empty page or a null mark.
            while (( notes = _repository.GetIndex(250, mark, null)).Count() > 0) {
                mark = notes.Mark;
                foreach (Note note in notes) {
                    // A null or empty tag selects every note. Deleted notes and notes without an
                    // id are always skipped.
                    if (string.IsNullOrEmpty(tagName) || note.Tags.Contains(tagName)) {
                        if ((note.Deleted == false) && (note.Id != null))
                            rets.Add(note);
                    }
                }
                if (mark == null) break;
            }
            return rets;
        }

        public List<Note> FindNote(string title, string tagName) {
            if (!_authenticated) Authenticate();
            if (_noteList == null || _noteListTag != tagName) {
                List<Note> notes = GetNotes(tagName);
                _noteListTag = tagName;
                _noteList = new Dictionary<string, Note>();
                foreach (Note note in notes) {
                    // Two notes with the same id would make Add throw.
                    if (note.Id != null) _noteList.Add(note.Id, note);
                }
            }
            // The cache is filled on the first call and again when the tag changes. Matching is a
            // case-insensitive prefix test on the note content, not on a separate title.
            return _noteList.Values.Where((x) => x.Content.StartsWith(title, true, System.Globalization.CultureInfo.CurrentCulture)).ToList();
        }

        public Note GetNote(string key) {
            if (!_authenticated) Authenticate();
            return _repository.GetNote(key);
        }

        public Note GetNote(Note note) {
            if (!_authenticated) Authenticate();
            // Only the id is used, so the result is a fresh copy from the repository.
            return _repository.GetNote(note.Id);
        }
    }
}
