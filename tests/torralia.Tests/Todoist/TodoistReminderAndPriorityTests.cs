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
    public class TodoistReminderAndPriorityTests
    {
        // A mapping with reminders off, the due date taken from the reminder and completed tasks left
        // out: a task raised to High in Outlook sends its priority and keeps the reminder set on the
        // phone; the due time of a task goes with its day; a task completed on the phone stays out
        // of Outlook.
        [Fact]
        public void PushedTasksKeepRemindersAndDueTimeAndCompletedOnesStayOut()
        {
            using (var job = new OutlookUser())
            {
                var account = new TodoistAccount(Controller.WorkingDir);
                var phone = account.Open("phone");
                // The phone client is synced before it writes and again before it reads, so its
                // local copy matches the server at each step.
                phone.Sync();
                var work = phone.UpsertProject(new TodoistProject() { name = "Work" });
                var review = phone.UpsertItem(new TodoistItem() { content = "Review budget", project_id = work.id, priority = 3 });
                phone.UpsertReminder(new TodoistReminder() { item_id = review.id, service = "mobile", type = "absolute", DueDate = new DateTime(2030, 5, 1, 8, 0, 0, DateTimeKind.Utc) });

                var folder = job.Folder(Outlook.OlDefaultFolders.olFolderTasks);
                var call = (Outlook.TaskItem)folder.Items.Add("IPM.Task");
                call.Subject = "Call the bank";
                call.ReminderSet = true;
                call.ReminderTime = new DateTime(2030, 5, 2, 9, 30, 0);
                call.Save();

                // With SyncTasksByReminderDateTime on, the reminder time of "Call the bank" serves
                // as its due date and time, which the assertion below compares in UTC.
                var mapping = new TaskFeedMapping() { FeedName = "Todoist", Username = TodoistAccount.User, GoogleFeedPath = work.id, GoogleFeedName = work.name,
                    OutlookFolderId = folder.EntryID, OutlookStoreId = folder.StoreID, SyncReminders = false, SyncTasksByReminderDateTime = true, DoNotSyncCompletedTasks = true };
                job.Sync(s => s.TaskMappingsTodoist.Add(mapping), tasks: true);

                phone.Sync();
                phone.UpsertItem(new TodoistItem() { content = "Old chore", project_id = work.id, _checked = true });
                // The pause is just over one second, so the Outlook edit below falls in a later
                // second than anything the first sync recorded.
                System.Threading.Thread.Sleep(1100);
                var raised = folder.Items.Cast<Outlook.TaskItem>().Single(x => x.Subject == "Review budget");
                raised.Importance = Outlook.OlImportance.olImportanceHigh;
                raised.Save();
                job.Sync(null, tasks: true);

                phone.Sync();
                var items = phone.GetItems(work.id).ToList();
                Assert.Equal(4, items.Single(x => x.content == "Review budget").priority);
                // One reminder remains, so the phone's reminder survives even though this mapping
                // does not sync reminders.
                Assert.Single(phone.GetReminders(review.id));
                Assert.Equal(new DateTime(2030, 5, 2, 9, 30, 0).ToUniversalTime(), items.Single(x => x.content == "Call the bank").DueDateTime.Value.ToUniversalTime());
                // The completed phone item is kept out of Outlook because DoNotSyncCompletedTasks
                // is set.
                Assert.DoesNotContain(folder.Items.Cast<Outlook.TaskItem>(), x => x.Subject == "Old chore");
            }
        }
    }
}
