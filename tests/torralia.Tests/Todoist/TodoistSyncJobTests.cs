using System;
using System.Linq;
using torralia.core;
using torralia.core.configuration;
using TodoistLib.Models;
using Xunit;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.Tests.Todoist
{
    [Collection("Outlook stand-in")]
    public class TodoistSyncJobTests
    {
        // A new user maps the Outlook task folder to a Todoist project: a due task and a completed
        // one go to Todoist (a recurring task and an untitled one are not sent); a task edited and one
        // added on the server come into Outlook on the next sync.
        [Fact]
        public void OutlookTasksGoToTodoistAndServerChangesComeBack()
        {
            using (var job = new OutlookUser())
            {
                var account = new TodoistAccount(Controller.WorkingDir);
                var phone = account.Open("phone");
                phone.Sync();
                var work = phone.UpsertProject(new TodoistProject() { name = "Work" });

                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                var rent = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                rent.Subject = "Pay rent";
                rent.DueDate = new DateTime(2030, 5, 1);
                rent.Importance = Outlook.OlImportance.olImportanceHigh;
                rent.Save();
                var taxes = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                taxes.Subject = "File taxes";
                taxes.Save();
                taxes.MarkComplete();
                var plants = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                plants.Subject = "Water plants";
                plants.DueDate = new DateTime(2030, 5, 1);
                plants.GetRecurrencePattern().RecurrenceType = Outlook.OlRecurrenceType.olRecursWeekly;
                plants.Save();
                var untitled = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                untitled.Save();

                // The mapping targets the "Work" project by id, so GetItems(work.id) below reads
                // exactly what this mapping sent.
                var mapping = new TaskFeedMapping() { FeedName = "Todoist", Username = TodoistAccount.User, GoogleFeedPath = work.id, GoogleFeedName = work.name,
                    OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID, AllowDeletes = true };
                job.Sync(s => s.TaskMappingsTodoist.Add(mapping), tasks: true);
                // The unregistered copy syncs without deletes, and the user's choice stays as saved.
                Assert.True(new UserSettings(Controller.SettingsFile).TaskMappingsTodoist[0].AllowDeletes);

                phone.Sync();
                var items = phone.GetItems(work.id).ToList();
                // The sorted names show that exactly two items arrived: the due task and the
                // completed one.
                Assert.Equal(new[] { "File taxes", "Pay rent" }, items.Select(x => x.content).OrderBy(x => x));
                var sent = items.Single(x => x.content == "Pay rent");
                Assert.Equal(new DateTime(2030, 5, 1), sent.DueDate);
                Assert.Equal(4, sent.priority);
                Assert.False(sent._checked.GetValueOrDefault());
                Assert.True(items.Single(x => x.content == "File taxes")._checked);

                sent.content = "Pay rent (May)";
                // Priority 2 on the phone is expected to come back to Outlook as Low importance.
                sent.priority = 2;
                phone.UpsertItem(sent);
                phone.UpsertItem(new TodoistItem() { content = "Call the bank", project_id = work.id });
                job.Sync(null, tasks: true);

                var tasks = folder.Items.Cast<Outlook.TaskItem>().ToList();
                var edited = tasks.Single(x => x.Subject == "Pay rent (May)");
                Assert.Equal(Outlook.OlImportance.olImportanceLow, edited.Importance);
                Assert.Single(tasks, x => x.Subject == "Call the bank");
                // The old subject is gone, so the rename updated the paired task instead of adding
                // a second copy.
                Assert.DoesNotContain(tasks, x => x.Subject == "Pay rent");
            }
        }
    }
}
