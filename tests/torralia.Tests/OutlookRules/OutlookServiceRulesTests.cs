/*
 * Checks the OutlookService behaviour that the sync controllers build on. Items are found only
 * inside the folder they are asked for. Occurrences are addressed by master id plus UTC start.
 * Category filters match whole names. Task fields are written by name. Each test opens a new
 * OutlookUser and wraps its App in an OutlookService.
 */
using System;
using torralia.core;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.OutlookRules
{
    /// <summary>
    /// The rules of OutlookService the sync controllers rest on, on the Outlook stand-in.
    /// </summary>
    [Collection("Outlook stand-in")]
    public class OutlookServiceRulesTests
    {
        // A paired item that the user moved to another folder, or deleted, is no longer the
        // mapping's item: the controllers then treat it as gone.
        [Fact]
        public void ItemsOutsideTheMappedFolderCountAsMissing()
        {
            using (var outlook = new OutlookUser())
            {
                var service = new OutlookService(outlook.App);
                var contacts = outlook.Folder(Outlook.OlDefaultFolders.olFolderContacts);
                var contact = service.CreateOutlookContact(contacts);
                contact.FullName = "Ann Lee";
                service.SaveOutlookContact(contact);
                Assert.Equal("Ann Lee", service.GetOutlookContact(contacts, contact.EntryID).FullName);

                var other = contacts.Folders.Add("Other");
                // The id is read from the item that Move returns.
                string id = ((Outlook._ContactItem)contact.Move(other)).EntryID;
                // The lookup is scoped to the folder, so the same id is not found in the original
                // folder.
                Assert.Null(service.GetOutlookContact(contacts, id));
                Assert.NotNull(service.GetOutlookContact(other, id));

                // The delete uses the item fetched from the folder it now lives in.
                service.DeleteOutlookContact(service.GetOutlookContact(other, id));
                Assert.Null(service.GetOutlookContact(other, id));
            }
        }

        // Occurrences are paired as "<master id>_<UTC start>"; a deleted occurrence is gone.
        [Fact]
        public void OccurrenceIdsFindTheOccurrenceUntilItIsDeleted()
        {
            using (var outlook = new OutlookUser())
            {
                var service = new OutlookService(outlook.App);
                var calendar = outlook.Folder(Outlook.OlDefaultFolders.olFolderCalendar);
                var master = service.CreateOutlookAppointment(calendar);
                master.Subject = "Weekly";
                master.Start = DateTime.Today.AddHours(9);
                master.End = master.Start.AddHours(1);
                var pattern = master.GetRecurrencePattern();
                pattern.RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                // OlDaysOfWeek gives Sunday 1, Monday 2, and so on, so shifting by DayOfWeek picks
                // today's weekday. For a Wednesday (3) that is 8, olWednesday.
                pattern.DayOfWeekMask = (Outlook.OlDaysOfWeek)(1 << (int)DateTime.Today.DayOfWeek);
                pattern.Occurrences = 5;
                service.SaveOutlookAppointment(master);

                DateTime second = DateTime.Today.AddDays(7).AddHours(9);
                // The occurrence id is the master id, "_", and the UTC start as yyyyMMddTHHmmssZ.
                // For example, 09:00 local at UTC+2 gives T070000Z.
                string id = master.EntryID + "_" + second.ToUniversalTime().ToString("yyyyMMdd\\THHmmss\\Z");
                var occurrence = service.GetOutlookAppointment(calendar, id);
                Assert.Equal(second, occurrence.Start);
                // An occurrence fetched by id counts as a recurring-event exception, while the
                // master does not.
                Assert.True(service.IsRecurringEventException(occurrence));
                Assert.False(service.IsRecurringEventException(master));
                // The window runs from one day before the second occurrence to one day after it.
                Assert.True(service.RecurrenceOcurrsWithin(master, second.AddDays(-1), second.AddDays(1)));

                service.DeleteOutlookEvent(occurrence);
                Assert.Null(service.GetOutlookAppointment(calendar, id));
                // ExistsInOutlook, given the calendar's ids, also reports the deleted occurrence
                // as gone.
                Assert.False(service.ExistsInOutlook(id, calendar.EntryID, calendar.StoreID));
                // After the delete, the series has no occurrence left inside the same window.
                Assert.False(service.RecurrenceOcurrsWithin(master, second.AddDays(-1), second.AddDays(1)));
            }
        }

        // A mapping's category filter matches whole categories, ignoring case.
        [Fact]
        public void CategoryFilterMatchesWholeCategoriesIgnoringCase()
        {
            using (var outlook = new OutlookUser())
            {
                var service = new OutlookService(outlook.App);
                // "Work, Home" holds the whole category Home, which "home" matches ignoring case.
                // "Homework" is one category and does not match, and null categories match
                // nothing.
                Assert.True(service.ContainsFilteredCategory("Work, Home", new[] { "home" }));
                Assert.False(service.ContainsFilteredCategory("Homework", new[] { "home" }));
                Assert.False(service.ContainsFilteredCategory(null, new[] { "home" }));
            }
        }

        // Mapped task fields are written by name, built-in or user-defined; clearing a user field
        // removes it.
        [Fact]
        public void MappedTaskFieldsAreWrittenByNameAndClearedWhenEmpty()
        {
            using (var outlook = new OutlookUser())
            {
                var service = new OutlookService(outlook.App);
                var tasks = outlook.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                var task = service.CreateOutlookTask(tasks);
                task.Subject = "Call Bob";
                task = service.SaveOutlookTask(task, tasks);

                // "mileage" sets the built-in Mileage field despite its lower case, while
                // "Context" is not built in and is written as a user-defined field.
                service.SetTaskItemUserPropertyValue(tasks, task, "mileage", "12 km", typeof(string));
                service.SetTaskItemUserPropertyValue(tasks, task, "Context", "Home", typeof(string));
                Assert.Equal("12 km", task.Mileage);
                // Reading back from a freshly fetched task with a lower-case name shows the lookup
                // ignores case.
                Assert.Equal("Home", service.GetTaskItemUserPropertyValue(service.GetOutlookTask(tasks.EntryID, tasks.StoreID, task.EntryID), "context"));

                // An empty value removes the user-defined field, so reading it afterwards yields
                // null.
                service.SetTaskItemUserPropertyValue(tasks, task, "Context", "", typeof(string));
                Assert.Null(service.GetTaskItemUserPropertyValue(task, "Context"));
            }
        }
    }
}
