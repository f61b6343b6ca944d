using System;
using Newtonsoft.Json;
using TodoistLib.Models;
using Xunit;

namespace torralia.Tests.Todoist
{
    public class TodoistRulesTests
    {
        // A date-only due is sent as the local calendar day, a timed one as UTC with Z; both read back.
        [Fact]
        public void DueDatesAreSentAsDayOrUtcTimeAndReadBack()
        {
            var item = new TodoistItem() { DueDate = new DateTime(2030, 1, 5, 23, 30, 0) };
            Assert.Equal("2030-01-05", item.due.date);
            Assert.Equal(item.due.date, item.due._string);
            Assert.Equal(new DateTime(2030, 1, 5), item.DueDate);

            var local = new DateTime(2030, 1, 5, 9, 0, 0, DateTimeKind.Local);
            item.DueDateTime = local;
            Assert.Equal(local.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"), item.due.date);
            Assert.Equal(local, item.DueDateTime.Value.ToLocalTime());

            item.DueDate = null;
            Assert.NotNull(item.due);
            Assert.Null(item.DueDate);

            item.due.date = "next tuesday";
            Assert.Throws<Exception>(() => item.DueDate);
        }

        // Only the server's is_recurring flag marks a task recurring; its due text alone does not.
        [Fact]
        public void RecurrenceComesFromTheServersFlag()
        {
            var item = JsonConvert.DeserializeObject<TodoistItem>("{\"id\":\"1\",\"content\":\"x\",\"due\":{\"date\":\"2030-05-01\",\"string\":\"every week\",\"is_recurring\":true}}");
            Assert.True(item.IsRecurring);
            Assert.False(new TodoistItem() { due = new TodoistDueDate() { _string = "every week" } }.IsRecurring);
            Assert.False(new TodoistItem() { due = null }.IsRecurring);
        }

        // The completion date drives the checked flag; the date itself is never sent.
        [Fact]
        public void CompletionDateSetsAndClearsChecked()
        {
            var item = new TodoistItem() { CompletionDate = new DateTime(2030, 5, 1, 12, 0, 0, DateTimeKind.Utc) };
            Assert.True(item._checked);
            Assert.Equal("2030-05-01", item.date_completed);
            Assert.DoesNotContain("date_completed", JsonConvert.SerializeObject(item));
            item.CompletionDate = null;
            Assert.False(item._checked);
        }

        // A new task with a project, or one whose project changed, needs a move.
        [Fact]
        public void AProjectChangeIsAMove()
        {
            Assert.True(new TodoistItem() { project_id = "7" }.HasMovedProject);
            Assert.False(new TodoistItem() { }.HasMovedProject);
            var item = JsonConvert.DeserializeObject<TodoistItem>("{\"id\":\"1\",\"project_id\":\"7\"}");
            Assert.False(item.HasMovedProject);
            item.project_id = "8";
            Assert.True(item.HasMovedProject);
        }

        // Per-command status: "ok" is success, an error object carries its tag and text.
        [Fact]
        public void CommandStatusesAreReadPerCommand()
        {
            var response = JsonConvert.DeserializeObject<SyncResponse>(
                "{\"sync_status\":{\"a\":\"ok\",\"b\":{\"error_tag\":\"ITEM_NOT_FOUND\",\"error_code\":22,\"http_code\":404,\"error\":\"Item not found\"}},\"temp_id_mapping\":{}}");
            var statuses = response.SyncStatus;
            Assert.True(statuses["a"].success);
            Assert.False(statuses["b"].success);
            Assert.Equal("ITEM_NOT_FOUND", statuses["b"].error_tag);
            Assert.Equal("Item not found", statuses["b"].error);
        }
    }
}
