using System;
using System.Configuration;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using TodoistLib;
using TodoistLib.Models;
using Xunit;

namespace torralia.Tests.Todoist
{
    // Through the library and the Todoist stand-in (stubs/start-servers.sh).
    public class TodoistServiceTests
    {
        // Tasks (one due in a project, one completed, one recurring) go to the server; a second device
        // reads them, edits one, and the first device picks the edit up on its next sync.
        [Fact]
        public void TasksReachTheServerAndEditsComeBackOnTheNextSync()
        {
            var account = new TodoistAccount();
            var desktop = account.Open("desktop");
            desktop.Sync();
            var work = desktop.UpsertProject(new TodoistProject() { name = "Work" });
            var rent = desktop.UpsertItem(new TodoistItem() { content = "Pay rent", project_id = work.id, DueDate = new DateTime(2030, 5, 1), priority = 4 });
            desktop.UpsertItem(new TodoistItem() { content = "File taxes", CompletionDate = DateTime.Now });
            desktop.UpsertItem(new TodoistItem() { content = "Water plants", due = new TodoistDueDate() { date = "2030-05-01", _string = "every week" } });

            var laptop = account.Open("laptop");
            laptop.Sync();
            // A full read leaves completed items out and GetItems recurring ones.
            Assert.Equal(new[] { "Pay rent" }, laptop.GetItems(false).Select(x => x.content));
            Assert.Equal(new[] { "Pay rent" }, laptop.GetItems(work.id).Select(x => x.content));
            Assert.True(laptop.GetItems(true).Single(x => x.content == "Water plants").IsRecurring);
            var seen = laptop.GetItem(rent.id);
            Assert.Equal(new DateTime(2030, 5, 1), seen.DueDate);
            Assert.Equal(4, seen.priority);

            seen.content = "Pay rent (May)";
            laptop.UpsertItem(seen);
            desktop.Sync();
            Assert.Equal("Pay rent (May)", desktop.GetItem(rent.id).content);
            Assert.False(desktop.GetItem(rent.id)._checked.GetValueOrDefault());
        }

        // Completing a recurring task moves it to its next date and leaves it open; completing a
        // plain one closes it.
        [Fact]
        public void CompletingARecurringTaskAdvancesItsDueDate()
        {
            var account = new TodoistAccount();
            var desktop = account.Open("desktop");
            desktop.Sync();
            desktop.UpsertItem(new TodoistItem() { content = "Water plants", due = new TodoistDueDate() { date = "2030-05-01", _string = "every 2 weeks" } });
            desktop.UpsertItem(new TodoistItem() { content = "Buy pots", DueDate = new DateTime(2030, 5, 1) });
            desktop.Sync();

            foreach (var item in desktop.GetItems(true).ToList())
            {
                item._checked = true;
                desktop.UpsertItem(item);
            }
            desktop.Sync();

            var plants = desktop.GetItems(true).Single(x => x.content == "Water plants");
            Assert.Equal(new DateTime(2030, 5, 15), plants.DueDate);
            Assert.False(plants._checked.GetValueOrDefault());
            Assert.True(desktop.GetItems(true).Single(x => x.content == "Buy pots")._checked);
        }

        // An account that never signed in has no token: the service refuses it as invalid credentials,
        // which ends a sync instead of failing item by item.
        [Fact]
        public void WithoutATokenTheSyncIsRefusedAsInvalidCredentials()
        {
            var dir = new TodoistAccount().Dir;
            var cache = new ObjectCache.JsonObjectCache(System.IO.Path.Combine(dir, "other"), ObjectCache.JsonObjectCache.CacheMode.Persistent, "cache");
            var service = new TodoistService(dir, new TodoistContext() { Username = "other@example.org", Cache = cache });
            Assert.False(service.IsAuthorized());
            Assert.Throws<InvalidCredentialsException>(() => service.Sync());
        }

        // A batch of new tasks without sync ids, over one page of commands, gets every id and is
        // cached; a deleted reminder and a deleted task leave the cache at once.
        [Fact]
        public void BatchAddsGetTheirIdsAndDeletesLeaveTheCache()
        {
            var desktop = new TodoistAccount().Open("desktop");
            desktop.Sync();
            var added = desktop.Upsert(Enumerable.Range(1, 200).Select(i => new TodoistItem() { content = "Task " + i }).ToArray());
            Assert.All(added, x => Assert.True(x.success));
            Assert.Equal(200, desktop.GetItems(false).Count());

            var first = desktop.GetItem(added[0].id);
            var reminder = desktop.UpsertReminder(new TodoistReminder() { item_id = first.id, service = "mobile", type = "absolute", DueDate = new DateTime(2030, 5, 1, 8, 0, 0, DateTimeKind.Utc) });
            desktop.DeleteReminder(reminder);
            Assert.Empty(desktop.GetReminders(first.id));
            desktop.DeleteItem(first);
            Assert.Null(desktop.GetItem(first.id));
        }

        // A filter another client placed third in the list keeps its place when this one renames it.
        [Fact]
        public void ARenamedFilterKeepsItsOrder()
        {
            var account = new TodoistAccount();
            Web(account, "commands=[{\"type\":\"filter_add\",\"uuid\":\"1\",\"temp_id\":\"t\",\"args\":{\"name\":\"Soon\",\"query\":\"7 days\",\"item_order\":3}}]");
            var desktop = account.Open("desktop");
            desktop.Sync();
            var soon = desktop.GetFilters().Single();
            soon.name = "This week";
            desktop.Upsert(new[] { soon });

            var filter = (JObject)Web(account, "sync_token=*")["filters"].Single();
            Assert.Equal("This week", (string)filter["name"]);
            Assert.Equal(JTokenType.Integer, filter["item_order"].Type);
            Assert.Equal(3, (int)filter["item_order"]);
        }

        // As another client (the web app) calls the server.
        static JObject Web(TodoistAccount account, string form)
        {
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.Authorization] = "Bearer " + account.Token;
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                return JObject.Parse(wc.UploadString(ConfigurationManager.AppSettings["TodoistBaseUri"] + "api/v1/sync", form));
            }
        }

        // A command the server refuses comes back as its per-command error and nothing is cached.
        [Fact]
        public void ATaskWithoutContentIsRefused()
        {
            var desktop = new TodoistAccount().Open("desktop");
            desktop.Sync();
            var ex = Assert.Throws<TodoistException>(() => desktop.UpsertItem(new TodoistItem() { content = "" }));
            Assert.Contains("content", ex.Message);
            Assert.Empty(desktop.GetItems(true));
        }
    }
}
