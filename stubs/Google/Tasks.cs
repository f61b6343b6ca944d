// Stand-in for Google.Apis.Tasks.v1 (generated client, not served): TaskList/Task with Google's JSON names and the
// Tasklists and Tasks calls the project makes, run on the stand-in account (Store.cs). "@default" names the first list.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Tasks.v1.Data;
using Newtonsoft.Json;

namespace Google.Apis.Tasks.v1.Data
{
    public class TaskList
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("title")] public virtual string Title { get; set; }
        [JsonProperty("updated")] public virtual string Updated { get; set; }
    }

    public class TaskLists
    {
        [JsonProperty("items")] public virtual IList<TaskList> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }

    public class Task
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("title")] public virtual string Title { get; set; }
        [JsonProperty("notes")] public virtual string Notes { get; set; }
        [JsonProperty("status")] public virtual string Status { get; set; }
        [JsonProperty("due")] public virtual string Due { get; set; }
        [JsonProperty("completed")] public virtual string Completed { get; set; }
        [JsonProperty("updated")] public virtual string Updated { get; set; }
        [JsonProperty("parent")] public virtual string Parent { get; set; }
        [JsonProperty("deleted")] public virtual bool? Deleted { get; set; }
        [JsonProperty("hidden")] public virtual bool? Hidden { get; set; }
    }

    public class Tasks
    {
        [JsonProperty("items")] public virtual IList<Task> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }
}

namespace Google.Apis.Tasks.v1
{
    public class TasksService : StandInService
    {
        public TasksService(BaseClientService.Initializer initializer) : base(initializer, "tasks", "tasks/v1/")
        {
            Tasklists = new TasklistsResource(this);
            Tasks = new TasksResource(this);
        }

        /// <summary>
        /// This stub has only the read-write scope. The real Scope class also has a TasksReadonly
        /// scope.
        /// </summary>
        public class Scope
        {
            public static string Tasks = "https://www.googleapis.com/auth/tasks";
        }

        public virtual TasklistsResource Tasklists { get; }
        public virtual TasksResource Tasks { get; }

        /// <summary>Every account has its default list "My Tasks".</summary>
        internal static void EnsureDefault(Account account)
        {
            if (account.TaskLists.Count > 0) return;
            var seq = account.Next();
            var id = Store.NewId(22);
            account.TaskLists[id] = new Rec<TaskList> { Seq = seq, Item = new TaskList { Id = id, Title = "My Tasks", Updated = Store.Now(), ETag = account.ETag(seq) } };
            account.Tasks[id] = new Dictionary<string, Rec<Task>>();
        }

        internal static Dictionary<string, Rec<Task>> TasksOf(Account account, string listId, IClientService service)
        {
            EnsureDefault(account);
            if (listId == "@default") listId = account.TaskLists.Values.OrderBy(x => x.Seq).First().Item.Id;
            if (listId == null || !account.TaskLists.ContainsKey(listId)) throw Store.Error(service, HttpStatusCode.NotFound, "Task list not found.");
            if (!account.Tasks.ContainsKey(listId)) account.Tasks[listId] = new Dictionary<string, Rec<Task>>();
            return account.Tasks[listId];
        }

        /// <summary>Stores a task as the API keeps it: due is a date (its time is dropped), completion follows status.</summary>
        internal static Task Save(Account account, Dictionary<string, Rec<Task>> tasks, Task item)
        {
            var seq = account.Next();
            DateTime due;
            if (item.Due != null && DateTime.TryParse(item.Due, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out due))
                item.Due = due.ToString("yyyy-MM-dd'T'00:00:00.000'Z'");
            item.Status = item.Status ?? "needsAction";
            if (item.Status == "needsAction") item.Completed = null;
            else if (item.Completed == null) item.Completed = Store.Now();
            item.Updated = Store.Now();
            item.ETag = account.ETag(seq);
            tasks[item.Id] = new Rec<Task> { Seq = seq, Item = item };
            return item;
        }
    }

    public class TasklistsResource
    {
        readonly IClientService service;
        public TasklistsResource(IClientService service) { this.service = service; }

        /// <summary>
        /// The real TasklistsResource also offers Get and Patch, which this stub does not have.
        /// Code calling them will not compile against it.
        /// </summary>
        public virtual ListRequest List() => new ListRequest(service);
        public virtual InsertRequest Insert(TaskList body) => new InsertRequest(service, body);
        public virtual UpdateRequest Update(TaskList body, string tasklist) => new UpdateRequest(service, body, tasklist);
        public virtual DeleteRequest Delete(string tasklist) => new DeleteRequest(service, tasklist);

        public class ListRequest : StandInRequest<TaskLists>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "users/@me/lists") { }
            public virtual string PageToken { get; set; }

            protected override TaskLists Run(Account account)
            {
                TasksService.EnsureDefault(account);
                var all = account.TaskLists.Values.OrderBy(x => x.Seq).Select(x => x.Item).ToList();
                // The page size is fixed at 20 here, because this stub's request has no MaxResults
                // property, unlike the real Tasks client, whose list requests let the caller set
                // the page size.
                var items = Store.Page(all, PageToken, 20, out string next);
                return new TaskLists { Items = items, NextPageToken = next };
            }
        }

        public class InsertRequest : StandInRequest<TaskList>
        {
            readonly TaskList body;
            public InsertRequest(IClientService service, TaskList body) : base(service, "insert", "POST", "users/@me/lists") { this.body = body; }

            protected override TaskList Run(Account account)
            {
                TasksService.EnsureDefault(account);
                var seq = account.Next();
                var list = new TaskList { Id = Store.NewId(22), Title = body.Title, Updated = Store.Now(), ETag = account.ETag(seq) };
                account.TaskLists[list.Id] = new Rec<TaskList> { Seq = seq, Item = list };
                account.Tasks[list.Id] = new Dictionary<string, Rec<Task>>();
                return list;
            }
        }

        public class UpdateRequest : StandInRequest<TaskList>
        {
            readonly TaskList body;
            readonly string tasklist;
            public UpdateRequest(IClientService service, TaskList body, string tasklist) : base(service, "update", "PUT", "users/@me/lists/{tasklist}") { this.body = body; this.tasklist = tasklist; }

            protected override TaskList Run(Account account)
            {
                TasksService.EnsureDefault(account);
                if (!account.TaskLists.TryGetValue(tasklist, out var rec)) throw Error(HttpStatusCode.NotFound, "Task list not found.");
                rec.Seq = account.Next();
                rec.Item = new TaskList { Id = tasklist, Title = body.Title, Updated = Store.Now(), ETag = account.ETag(rec.Seq) };
                return rec.Item;
            }
        }

        public class DeleteRequest : StandInRequest<string>
        {
            readonly string tasklist;
            public DeleteRequest(IClientService service, string tasklist) : base(service, "delete", "DELETE", "users/@me/lists/{tasklist}") { this.tasklist = tasklist; }

            protected override string Run(Account account)
            {
                TasksService.EnsureDefault(account);
                if (!account.TaskLists.ContainsKey(tasklist)) throw Error(HttpStatusCode.NotFound, "Task list not found.");
                if (account.TaskLists.Values.OrderBy(x => x.Seq).First().Item.Id == tasklist) throw Error(HttpStatusCode.BadRequest, "Invalid Value");
                account.TaskLists.Remove(tasklist);
                account.Tasks.Remove(tasklist);
                account.Next();
                return "";
            }
        }
    }

    public class TasksResource
    {
        readonly IClientService service;
        public TasksResource(IClientService service) { this.service = service; }

        /// <summary>
        /// The real TasksResource also offers Get, Patch, Move and Clear, which this stub does not
        /// have. Tasks can be changed here only through Update, as a full replacement.
        /// </summary>
        public virtual ListRequest List(string tasklist) => new ListRequest(service, tasklist);
        public virtual InsertRequest Insert(Task body, string tasklist) => new InsertRequest(service, body, tasklist);
        public virtual UpdateRequest Update(Task body, string tasklist, string task) => new UpdateRequest(service, body, tasklist, task);
        public virtual DeleteRequest Delete(string tasklist, string task) => new DeleteRequest(service, tasklist, task);

        public class ListRequest : StandInRequest<Data.Tasks>
        {
            readonly string tasklist;
            public ListRequest(IClientService service, string tasklist) : base(service, "list", "GET", "lists/{tasklist}/tasks") { this.tasklist = tasklist; }
            public virtual bool? ShowDeleted { get; set; }
            public virtual bool? ShowHidden { get; set; }
            public virtual bool? ShowCompleted { get; set; }
            public virtual string UpdatedMin { get; set; }
            public virtual string PageToken { get; set; }

            protected override Data.Tasks Run(Account account)
            {
                IEnumerable<Task> tasks = TasksService.TasksOf(account, tasklist, Service).Values.OrderBy(x => x.Seq).Select(x => x.Item);
                if (ShowDeleted != true) tasks = tasks.Where(x => x.Deleted != true);
                if (ShowHidden != true) tasks = tasks.Where(x => x.Hidden != true);
                if (ShowCompleted == false) tasks = tasks.Where(x => x.Status != "completed");
                if (UpdatedMin != null)
                {
                    var min = DateTime.Parse(UpdatedMin, null, System.Globalization.DateTimeStyles.AdjustToUniversal);
                    tasks = tasks.Where(x => DateTime.Parse(x.Updated, null, System.Globalization.DateTimeStyles.AdjustToUniversal) >= min);
                }
                // As with the list of task lists, every page holds at most 20 tasks. The real
                // client's MaxResults setting has no equivalent in this stub.
                var items = Store.Page(tasks.ToList(), PageToken, 20, out string next);
                return new Data.Tasks { Items = items, NextPageToken = next };
            }
        }

        public class InsertRequest : StandInRequest<Task>
        {
            readonly Task body;
            readonly string tasklist;
            /// <summary>
            /// The real insert request takes Parent and Previous settings to place the new task.
            /// This stub has neither, so a new task always goes to the end of the order.
            /// </summary>
            public InsertRequest(IClientService service, Task body, string tasklist) : base(service, "insert", "POST", "lists/{tasklist}/tasks") { this.body = body; this.tasklist = tasklist; }

            protected override Task Run(Account account)
            {
                var tasks = TasksService.TasksOf(account, tasklist, Service);
                var item = Store.Clone(body);
                item.Id = Store.NewId(22);
                item.Deleted = null;
                return TasksService.Save(account, tasks, item);
            }
        }

        public class UpdateRequest : StandInRequest<Task>
        {
            readonly Task body;
            readonly string tasklist, task;
            public UpdateRequest(IClientService service, Task body, string tasklist, string task) : base(service, "update", "PUT", "lists/{tasklist}/tasks/{task}") { this.body = body; this.tasklist = tasklist; this.task = task; }

            protected override Task Run(Account account)
            {
                var tasks = TasksService.TasksOf(account, tasklist, Service);
                if (task == null || !tasks.TryGetValue(task, out var old)) throw Error(HttpStatusCode.NotFound, "Not Found");
                var item = Store.Clone(body);
                item.Id = task;
                return TasksService.Save(account, tasks, item);
            }
        }

        /// <summary>Marks the task deleted; it shows again only to a list that asks for deleted tasks.</summary>
        public class DeleteRequest : StandInRequest<string>
        {
            readonly string tasklist, task;
            public DeleteRequest(IClientService service, string tasklist, string task) : base(service, "delete", "DELETE", "lists/{tasklist}/tasks/{task}") { this.tasklist = tasklist; this.task = task; }

            protected override string Run(Account account)
            {
                var tasks = TasksService.TasksOf(account, tasklist, Service);
                if (task == null || !tasks.TryGetValue(task, out var rec)) throw Error(HttpStatusCode.NotFound, "Not Found");
                rec.Seq = account.Next();
                rec.Item.Deleted = true;
                rec.Item.Updated = Store.Now();
                rec.Item.ETag = account.ETag(rec.Seq);
                return "";
            }
        }
    }
}
