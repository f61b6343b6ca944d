using System;
using System.IO;
using System.Net;
using Evernote.EDAM;
using Evernote.EDAM.Type;
using EvernoteLib;

namespace torralia.Tests.Evernote
{
    /// <summary>A new account in the Evernote.EDAM stand-in (stubs/Evernote: one file per account),
    /// with its password, its token and a "Tasks" notebook.</summary>
    public class EvernoteAccount
    {
        public static readonly string StoreDir = Path.Combine(Path.GetTempPath(), "torralia-tests", "evernote-store");
        public readonly string User = "user" + Guid.NewGuid().ToString("N");
        public readonly Notebook Tasks = new Notebook { Guid = Guid.NewGuid().ToString(), Name = "Tasks" };

        public EvernoteAccount()
        {
            Environment.SetEnvironmentVariable("EVERNOTE_STANDIN_DIR", StoreDir);
            var account = new StandInAccount { Username = User, Password = "secret", Token = "S=s1:U=" + Guid.NewGuid().ToString("N") };
            account.Notebooks.Add(Tasks);
            account.Save();
        }

        /// <summary>A client of the account (as another device), its token kept in its own folder.</summary>
        public EverNoteService Open(string password = "secret")
        {
            string dataPath = Path.Combine(Path.GetTempPath(), "torralia-tests", "evernote-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dataPath);
            return new EverNoteService { DataPath = dataPath, Credentials = new NetworkCredential(User, password) };
        }
    }
}
