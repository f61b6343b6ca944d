// Stand-in for the Evernote SDK's data types (Evernote.EDAM.Type, .Error, .NoteStore.NoteList/NoteFilter,
// .UserStore.AuthenticationResult): the fields EvernoteLib and the task controller use, same names.
using System.Collections.Generic;

namespace Evernote.EDAM.Type
{
    public class NoteAttributes
    {
        /// <summary>Milliseconds since the Unix epoch (UTC); 0 = no reminder.</summary>
        public long ReminderTime { get; set; }
        public long ReminderDoneTime { get; set; }
    }

    public class Note
    {
        public string Guid { get; set; }
        public string Title { get; set; }
        /// <summary>ENML: an en-note document.</summary>
        public string Content { get; set; }
        /// <summary>Milliseconds since the Unix epoch (UTC).</summary>
        public long Created { get; set; }
        public long Updated { get; set; }
        public bool Active { get; set; } = true;
        public int UpdateSequenceNum { get; set; }
        public string NotebookGuid { get; set; }
        public List<string> TagGuids { get; set; }
        /// <summary>Names sent on create/update; the store turns them into TagGuids.</summary>
        public List<string> TagNames { get; set; }
        public NoteAttributes Attributes { get; set; }
    }

    public class Notebook
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public int UpdateSequenceNum { get; set; }
    }

    public class Tag
    {
        public string Guid { get; set; }
        public string Name { get; set; }
        public int UpdateSequenceNum { get; set; }
    }
}

namespace Evernote.EDAM.Error
{
    public enum EDAMErrorCode
    {
        BAD_DATA_FORMAT = 2, INVALID_AUTH = 8, DATA_CONFLICT = 10
    }

    public class EDAMUserException : System.Exception
    {
        public EDAMUserException(EDAMErrorCode errorCode, string parameter) : base(errorCode + " " + parameter)
        {
            ErrorCode = errorCode;
        }

        public EDAMErrorCode ErrorCode { get; set; }
    }

    public class EDAMNotFoundException : System.Exception
    {
        public EDAMNotFoundException(string identifier, string key) : base(identifier + " " + key + " not found") { }
    }
}

namespace Evernote.EDAM.NoteStore
{
    public class NoteFilter
    {
        public string NotebookGuid { get; set; }
        /// <summary>Search words: a note matches when each word is in its title or text.</summary>
        public string Words { get; set; }
    }

    public class NoteList
    {
        public int TotalNotes { get; set; }
        public List<Evernote.EDAM.Type.Note> Notes { get; set; } = new List<Evernote.EDAM.Type.Note>();
    }
}

namespace Evernote.EDAM.UserStore
{
    public class AuthenticationResult
    {
        public string AuthenticationToken { get; set; }
    }
}
