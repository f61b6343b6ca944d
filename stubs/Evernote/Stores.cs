// Stand-in for the Evernote SDK's service clients (Evernote.EDAM.UserStore.UserStore.Client and
// Evernote.EDAM.NoteStore.NoteStore.Client, the calls EvernoteLib makes). Instead of Thrift over HTTPS,
// each account is one JSON file <EVERNOTE_STANDIN_DIR>/<username>.json holding its password, its
// token (seeded by whoever sets the account up), notebooks, tags and notes; the calls work on it as
// the service does: guids, update sequence numbers, trash on delete, search by notebook and words.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Evernote.EDAM.Error;
using Evernote.EDAM.Type;
using Newtonsoft.Json;

namespace Evernote.EDAM
{
    /// <summary>One account as stored in its file.</summary>
    public class StandInAccount
    {
        public string Username;
        public string Password;
        public string Token;
        public int UpdateCount;
        public List<Notebook> Notebooks = new List<Notebook>();
        public List<Tag> Tags = new List<Tag>();
        public List<Note> Notes = new List<Note>();

        public static string Folder =>
            Environment.GetEnvironmentVariable("EVERNOTE_STANDIN_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvernoteStandIn");

        public static StandInAccount Load(string username)
        {
            string file = Path.Combine(Folder, username + ".json");
            return File.Exists(file) ? JsonConvert.DeserializeObject<StandInAccount>(File.ReadAllText(file)) : null;
        }

        public static StandInAccount ByToken(string token)
        {
            if (token != null && Directory.Exists(Folder))
                foreach (string file in Directory.GetFiles(Folder, "*.json"))
                {
                    var account = JsonConvert.DeserializeObject<StandInAccount>(File.ReadAllText(file));
                    if (account != null && account.Token == token) return account;
                }
            throw new EDAMUserException(EDAMErrorCode.INVALID_AUTH, "authenticationToken");
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, Username + ".json"), JsonConvert.SerializeObject(this, Formatting.Indented));
        }

        public static T Copy<T>(T value) => JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(value));
    }
}

namespace Evernote.EDAM.UserStore
{
    public static class UserStore
    {
        public class Client
        {
            /// <summary>Signs in with user name and password; the account's token comes back.</summary>
            public AuthenticationResult authenticate(string username, string password, string consumerKey, string consumerSecret, bool supportsTwoFactor)
            {
                // The consumer key, consumer secret and two-factor flag are ignored, and the
                // result carries only the token, without the user, expiration or note store URL
                // that the service returns.
                var account = StandInAccount.Load(username ?? "");
                if (account == null) throw new EDAMUserException(EDAMErrorCode.INVALID_AUTH, "username");
                if (account.Password != password) throw new EDAMUserException(EDAMErrorCode.INVALID_AUTH, "password");
                return new AuthenticationResult { AuthenticationToken = account.Token };
            }
        }
    }
}

namespace Evernote.EDAM.NoteStore
{
    public static class NoteStore
    {
        public class Client
        {
            public List<Notebook> listNotebooks(string authenticationToken)
                => StandInAccount.Copy(StandInAccount.ByToken(authenticationToken).Notebooks);

            public Notebook createNotebook(string authenticationToken, Notebook notebook)
            {
                var account = StandInAccount.ByToken(authenticationToken);
                if (string.IsNullOrEmpty(notebook.Name)) throw new EDAMUserException(EDAMErrorCode.BAD_DATA_FORMAT, "Notebook.name");
                if (account.Notebooks.Any(n => string.Equals(n.Name, notebook.Name, StringComparison.OrdinalIgnoreCase)))
                    throw new EDAMUserException(EDAMErrorCode.DATA_CONFLICT, "Notebook.name");
                // Only the guid, name and update sequence number are kept; any other field of the
                // given notebook, such as its stack, is dropped.
                var created = new Notebook { Guid = System.Guid.NewGuid().ToString(), Name = notebook.Name, UpdateSequenceNum = ++account.UpdateCount };
                account.Notebooks.Add(created);
                account.Save();
                return StandInAccount.Copy(created);
            }

            public Tag getTag(string authenticationToken, string guid)
                => StandInAccount.Copy(StandInAccount.ByToken(authenticationToken).Tags.FirstOrDefault(t => t.Guid == guid)
                   ?? throw new EDAMNotFoundException("Tag.guid", guid));

            /// <summary>Active notes of the filter's notebook holding every word, without content.</summary>
            public NoteList findNotes(string authenticationToken, NoteFilter filter, int offset, int maxNotes)
            {
                var account = StandInAccount.ByToken(authenticationToken);
                // Words match as plain substrings of the title and the tag-stripped content; the
                // service's search grammar (tag:, notebook:, negation, quotes) and the filter's
                // order, tag and inactive fields are not applied.
                string[] words = (filter.Words ?? "").ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                var found = account.Notes.Where(n => n.Active
                        && (filter.NotebookGuid == null || n.NotebookGuid == filter.NotebookGuid)
                        && words.All(w => (n.Title + " " + Regex.Replace(n.Content ?? "", "<[^>]*>", " ")).ToLowerInvariant().Contains(w)))
                    .OrderByDescending(n => n.Updated).ToList();
                // Only TotalNotes and Notes are filled; StartIndex and the other NoteList fields
                // stay unset.
                var page = found.Skip(offset).Take(maxNotes).Select(StandInAccount.Copy).ToList();
                page.ForEach(n => n.Content = null);
                return new NoteList { TotalNotes = found.Count, Notes = page };
            }

            public Note getNote(string authenticationToken, string guid, bool withContent, bool withResourcesData, bool withResourcesRecognition, bool withResourcesAlternateData)
            {
                var note = StandInAccount.Copy(Find(StandInAccount.ByToken(authenticationToken), guid));
                if (!withContent) note.Content = null;
                return note;
            }

            public Note createNote(string authenticationToken, Note note)
            {
                var account = StandInAccount.ByToken(authenticationToken);
                var stored = StandInAccount.Copy(note);
                stored.Guid = System.Guid.NewGuid().ToString();
                stored.Active = true;
                if (stored.Created == 0) stored.Created = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                Store(account, stored);
                account.Notes.Add(stored);
                account.Save();
                return StandInAccount.Copy(stored);
            }

            public Note updateNote(string authenticationToken, Note note)
            {
                var account = StandInAccount.ByToken(authenticationToken);
                var old = Find(account, note.Guid);
                if (!old.Active) throw new EDAMUserException(EDAMErrorCode.DATA_CONFLICT, "Note.guid");
                var stored = StandInAccount.Copy(note);
                if (stored.Content == null) stored.Content = old.Content;
                if (stored.Created == 0) stored.Created = old.Created;
                Store(account, stored);
                account.Notes[account.Notes.IndexOf(old)] = stored;
                account.Save();
                return StandInAccount.Copy(stored);
            }

            /// <summary>Moves the note to the trash; returns the new update sequence number.</summary>
            public int deleteNote(string authenticationToken, string guid)
            {
                var account = StandInAccount.ByToken(authenticationToken);
                var note = Find(account, guid);
                note.Active = false;
                note.UpdateSequenceNum = ++account.UpdateCount;
                account.Save();
                return note.UpdateSequenceNum;
            }

            public int expungeNote(string authenticationToken, string guid)
            {
                var account = StandInAccount.ByToken(authenticationToken);
                account.Notes.Remove(Find(account, guid));
                account.Save();
                return ++account.UpdateCount;
            }

            private static Note Find(StandInAccount account, string guid)
                => account.Notes.FirstOrDefault(n => n.Guid == guid) ?? throw new EDAMNotFoundException("Note.guid", guid);

            /// <summary>Checks title, notebook and ENML, turns tag names into tags, stamps the change.</summary>
            private static void Store(StandInAccount account, Note note)
            {
                if (string.IsNullOrWhiteSpace(note.Title)) throw new EDAMUserException(EDAMErrorCode.BAD_DATA_FORMAT, "Note.title");
                // A note with no notebook goes to the first notebook in the list, not to the
                // account's default notebook as on the service.
                if (note.NotebookGuid == null) note.NotebookGuid = account.Notebooks.FirstOrDefault()?.Guid;
                if (!account.Notebooks.Any(n => n.Guid == note.NotebookGuid)) throw new EDAMNotFoundException("Note.notebookGuid", note.NotebookGuid);
                // Only the en-note wrapper is checked here; the service validates content against
                // the full ENML rules.
                if (note.Content == null || !Regex.IsMatch(note.Content, "<en-note[^>]*>.*</en-note>", RegexOptions.Singleline))
                    throw new EDAMUserException(EDAMErrorCode.BAD_DATA_FORMAT, "Note.content");
                if (note.TagNames != null)
                {
                    note.TagGuids = new List<string>();
                    foreach (string name in note.TagNames)
                    {
                        var tag = account.Tags.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));
                        if (tag == null) account.Tags.Add(tag = new Tag { Guid = System.Guid.NewGuid().ToString(), Name = name, UpdateSequenceNum = ++account.UpdateCount });
                        note.TagGuids.Add(tag.Guid);
                    }
                    note.TagNames = null;
                }
                note.Updated = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                note.UpdateSequenceNum = ++account.UpdateCount;
            }
        }
    }
}
