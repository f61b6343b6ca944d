/*
 * Tests EverNoteService through an EvernoteAccount created by each test: sign-in, task notes
 * inserted into notebooks, then listed, found, updated and deleted. It also checks the refusal of
 * a wrong password and the conversion between DateTime and Unix milliseconds, both ways.
 */
using System;
using System.Linq;
using Evernote.EDAM.Error;
using Evernote.EDAM.Type;
using EvernoteLib;
using Xunit;

namespace torralia.Tests.Evernote
{
    // Through EvernoteLib and the Evernote.EDAM stand-in (stubs/Evernote: one file per account).
    public class EverNoteServiceTests
    {
        /// <summary>
        /// Builds a task note in ENML, with the title as its only text. The reminder goes into
        /// ReminderTime as given, in Unix milliseconds.
        /// </summary>
        private static Note Task(string title, string notebook, long reminder) => new Note
        {
            Title = title, NotebookGuid = notebook,
            Content = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><!DOCTYPE en-note SYSTEM \"http://xml.evernote.com/pub/enml2.dtd\"><en-note><div>" + title + "</div></en-note>",
            Attributes = new NoteAttributes { ReminderTime = reminder }
        };

        // Notes written as tasks are listed by notebook, found by their words, updated with a new
        // update sequence number and tags, and a deleted one is no longer returned.
        [Fact]
        public void TaskNotesAreListedFoundUpdatedAndDeleted()
        {
            var account = new EvernoteAccount();
            var notebook = account.Tasks;
            var service = account.Open();
            Assert.NotNull(service.Authorize(true).AuthenticationToken);
            Assert.True(service.IsAuthorized());
            Assert.Equal("Tasks", service.GetNoteBooks().Single().Name);

            // ConvertToUnixTimestamp returns a double, which is cast to the long that ReminderTime
            // holds.
            long reminder = (long)EverNoteService.ConvertToUnixTimestamp(new DateTime(2030, 5, 1, 9, 0, 0, DateTimeKind.Utc));
            var rent = service.InsertNote(Task("Pay rent", notebook.Guid, reminder));
            service.InsertNote(Task("Water plants", notebook.Guid, 0));
            var work = service.CreateNotebook("Work");
            service.InsertNote(Task("Pay invoices", work.Guid, 0));

            // Pay invoices went to Work, so the Tasks notebook lists only the other two notes;
            // their order is not fixed, hence OrderBy.
            Assert.Equal(new[] { "Pay rent", "Water plants" }, service.GetNotes(notebook.Guid).Notes.Select(n => n.Title).OrderBy(t => t));
            // The search ignores case, so pay RENT finds Pay rent; the notebook lookup by name on
            // the next line likewise finds Work.
            Assert.Equal(rent.Guid, service.FindNote(notebook.Guid, "pay RENT").Single().Guid);
            Assert.Equal(work.Guid, service.getNotebookByName("work").Guid);

            var edited = service.GetNote(rent.Guid);
            Assert.Contains("<en-note>", edited.Content);
            // Equal on DateTime compares ticks only, so the UTC result matches the expected value
            // that has no kind.
            Assert.Equal(new DateTime(2030, 5, 1, 9, 0, 0), EverNoteService.ConvertFromUnixTimestamp(edited.Attributes.ReminderTime));
            edited.Attributes.ReminderDoneTime = (long)EverNoteService.ConvertToUnixTimestamp(DateTime.UtcNow);
            edited.TagNames = new System.Collections.Generic.List<string> { "Home" };
            var saved = service.UpdateNote(edited);
            // Each update gives the note a higher update sequence number than the one returned on
            // insert.
            Assert.True(saved.UpdateSequenceNum > rent.UpdateSequenceNum);
            // The tag name set on the note becomes a tag with a GUID, and looking up that GUID
            // gives Home back.
            Assert.Equal("Home", service.GetTag(saved.TagGuids.Single()).Name);

            service.DeleteNote(false, rent.Guid);
            // After the delete, GetNote returns null rather than throwing, and the notebook lists
            // one note.
            Assert.Null(service.GetNote(rent.Guid));
            Assert.Single(service.GetNotes(notebook.Guid).Notes);
        }

        // A wrong password is refused with INVALID_AUTH, the error that stops a sync.
        [Fact]
        public void WrongPasswordIsInvalidAuth()
        {
            var service = new EvernoteAccount().Open("wrong");
            var error = Assert.Throws<EDAMUserException>(() => service.Authorize(true));
            Assert.Equal(EDAMErrorCode.INVALID_AUTH, error.ErrorCode);
            // After the refused sign-in the service still counts as not authorized.
            Assert.False(service.IsAuthorized());
        }

        // Evernote times are Unix milliseconds in UTC, both ways.
        [Fact]
        public void TimesAreUnixMilliseconds()
        {
            // 86400000 ms is one day, so the result is midnight UTC on the day after the epoch.
            Assert.Equal(new DateTime(1970, 1, 2, 0, 0, 0, DateTimeKind.Utc), EverNoteService.ConvertFromUnixTimestamp(86400000));
            Assert.Equal(DateTimeKind.Utc, EverNoteService.ConvertFromUnixTimestamp(0).Kind);
            // From the epoch to the target there are 21915 days (60 × 365 + 15 leap days); 21915 ×
            // 86400 = 1893456000 seconds, times 1000 gives milliseconds.
            Assert.Equal(1893456000000d, EverNoteService.ConvertToUnixTimestamp(new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc)));
        }
    }
}
