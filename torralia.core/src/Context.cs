/*
 * Holds the Outlook application handle given at construction, plus settable references to four
 * note services, so that other code can reach all of them through one shared object.
 */
using System;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
    public class Context : IDisposable
    {
        /// <summary>
        /// Stays null until a caller assigns GmailNotesService, because the context never creates
        /// any of its services itself.
        /// </summary>
        private GoogleLib.GmailNotes.GmailNotesService m_gmailNotesService;

        public GoogleLib.GmailNotes.GmailNotesService GmailNotesService
        {
            get { return m_gmailNotesService; }
            set { m_gmailNotesService = value; }
        }
        private EvernoteLib.EverNoteService m_evernoteService;

        private SimpleNoteLib.SimpleNoteService m_simplenoteService;

        public SimpleNoteLib.SimpleNoteService SimplenoteService
        {
          get { return m_simplenoteService; }
          set { m_simplenoteService = value; }
        }

        private DropBoxLib.DropBoxNotesService m_dropboxService;

        public DropBoxLib.DropBoxNotesService DropboxService
        {
          get { return m_dropboxService; }
          set { m_dropboxService = value; }
        }
        public EvernoteLib.EverNoteService EvernoteService
        {
          get { return m_evernoteService; }
          set { m_evernoteService = value; }
        }

        private Outlook._Application m_outlook;
        public Outlook._Application Outlook { get { return m_outlook; } }

        /// <summary>
        /// Internal, so only code in this assembly can create a context; the Outlook handle is
        /// fixed here, since the Outlook property has no setter.
        /// </summary>
        internal Context(Outlook._Application outlook)
        {
            m_outlook = outlook;
        }

        public void Dispose()
        {

        }
        ~Context()
        {
            Dispose();
        }
    }
}
