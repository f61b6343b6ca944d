// Stand-in for the Todoist web API (sync v1) as TodoistLib calls it, under /todoist/:
//   POST api/v1/sync  sync_token=&resource_types=[...]   -> full or incremental read of the account
//   POST api/v1/sync  commands=[{type,uuid,temp_id,args}] -> per-command sync_status, temp_id_mapping
//   GET  api/v1/tasks/completed/by_completion_date?limit&offset&since&until -> {items, projects}
// The Bearer token names the account; a token seen for the first time opens a new account (a user
// and an Inbox project), as signing up would. State: todoist.json in SERVICEHOST_DIR.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceHost
{
    public class Todoist : IStandInService
    {
        public string Prefix => "/todoist/";

        // Resource kinds as the sync call names its arrays, keyed by the command prefix.
        static readonly Dictionary<string, string> Kinds = new Dictionary<string, string>
        {
            ["item"] = "items", ["project"] = "projects", ["note"] = "notes", ["label"] = "labels",
            ["reminder"] = "reminders", ["filter"] = "filters", ["collaborator"] = "collaborators"
        };

        public class Account
        {
            public long Rev;
            public long NextId = 1000;
            public JObject User;
            public Dictionary<string, List<JObject>> Objects = new Dictionary<string, List<JObject>>();
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            var accounts = Program.Load<Dictionary<string, Account>>("todoist");
            string auth = ctx.Request.Headers["Authorization"] ?? "";
            string token = auth.StartsWith("Bearer ") ? auth.Substring(7).Trim() : "";
            if (token == "")
            {
                Program.ReplyJson(ctx, new { error = "Unauthorized", error_tag = "AUTH_INVALID_TOKEN", http_code = 401 }, 401);
                return;
            }
            if (!accounts.TryGetValue(token, out var acc))
                accounts[token] = acc = NewAccount(token);

            if (path == "api/v1/sync" && ctx.Request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(Program.ReadBody(ctx));
                if (form["commands"] != null)
                    Program.ReplyJson(ctx, RunCommands(acc, JArray.Parse(form["commands"])));
                else
                    Program.ReplyJson(ctx, Read(acc, form["sync_token"], form["resource_types"]));
            }
            else if (path == "api/v1/tasks/completed/by_completion_date" && ctx.Request.HttpMethod == "GET")
                Program.ReplyJson(ctx, Completed(acc, ctx.Request.QueryString));
            else
            {
                Program.ReplyJson(ctx, new { error = "Not found", error_tag = "NOT_FOUND", http_code = 404 }, 404);
                return;
            }
            Program.Save("todoist", accounts);
        }

        Account NewAccount(string token)
        {
            var acc = new Account();
            string inbox = (acc.NextId++).ToString();
            acc.User = new JObject { ["id"] = (acc.NextId++).ToString(), ["is_premium"] = true, ["inbox_project"] = long.Parse(inbox) };
            Store(acc, "project", new JObject { ["id"] = inbox, ["name"] = "Inbox", ["inbox_project"] = true, ["child_order"] = 0 });
            return acc;
        }

        static List<JObject> List(Account acc, string kind)
        {
            if (!acc.Objects.TryGetValue(kind, out var list))
                acc.Objects[kind] = list = new List<JObject>();
            return list;
        }

        static void Store(Account acc, string kind, JObject obj)
        {
            obj["_rev"] = ++acc.Rev;
            var list = List(acc, kind);
            list.RemoveAll(o => (string)o["id"] == (string)obj["id"]);
            list.Add(obj);
        }

        // A sync_token is the account revision it was handed out at; "" or "*" reads every live object
// except completed items (those come from the completed-items call), a later token every change.
        object Read(Account acc, string syncToken, string resourceTypes)
        {
            long since = long.TryParse(syncToken, out var t) ? t : -1;
            var types = resourceTypes == null ? new List<string> { "all" } : JArray.Parse(resourceTypes).Select(x => (string)x).ToList();
            var reply = new JObject { ["sync_token"] = acc.Rev.ToString(), ["full_sync"] = since < 0, ["seq_no"] = acc.Rev, ["seq_no_global"] = acc.Rev };
            foreach (var kind in Kinds)
            {
                bool wanted = types.Contains("all") || types.Contains(kind.Value);
                reply[kind.Value] = new JArray(!wanted ? new JObject[0] : List(acc, kind.Key)
                    .Where(o => since < 0 ? o["is_deleted"]?.Value<bool>() != true && o["checked"]?.Value<bool>() != true : (long)o["_rev"] > since)
                    .Select(Public));
            }
            reply["user"] = acc.User;
            return reply;
        }

        static JObject Public(JObject o)
        {
            var copy = (JObject)o.DeepClone();
            copy.Remove("_rev");
            copy.Remove("completed_at");
            return copy;
        }

        object RunCommands(Account acc, JArray commands)
        {
            var status = new JObject();
            var mapping = new JObject();
            foreach (JObject cmd in commands)
            {
                string uuid = (string)cmd["uuid"];
                try
                {
                    string type = (string)cmd["type"] ?? "";
                    int cut = type.IndexOf('_');
                    string kind = cut < 0 ? "" : type.Substring(0, cut), action = cut < 0 ? type : type.Substring(cut + 1);
                    if (!Kinds.ContainsKey(kind))
                        throw new CommandError("INVALID_COMMAND", 400, "Unknown command type " + type);
                    var args = cmd["args"] as JObject ?? new JObject();
                    args.Remove("sync_id");
                    string id = Run(acc, kind, action, args);
                    if (action == "add" && cmd["temp_id"] != null)
                        mapping[(string)cmd["temp_id"]] = id;
                    status[uuid] = "ok";
                }
                catch (CommandError e)
                {
                    status[uuid] = new JObject { ["error_tag"] = e.Tag, ["error_code"] = e.Code, ["http_code"] = e.Http, ["error"] = e.Message, ["error_extra"] = new JObject() };
                }
            }
            return new JObject { ["sync_status"] = status, ["temp_id_mapping"] = mapping, ["sync_token"] = acc.Rev.ToString(), ["seq_no"] = acc.Rev, ["seq_no_global"] = acc.Rev };
        }

        string Run(Account acc, string kind, string action, JObject args)
        {
            if (action == "add")
            {
                if (kind == "item" && string.IsNullOrWhiteSpace((string)args["content"]))
                    throw new CommandError("INVALID_ARGUMENT_VALUE", 400, "Argument content is missing or empty", 19);
                if ((kind == "project" || kind == "label") && string.IsNullOrWhiteSpace((string)args["name"]))
                    throw new CommandError("INVALID_ARGUMENT_VALUE", 400, "Argument name is missing or empty", 19);
                var obj = (JObject)args.DeepClone();
                obj["id"] = (acc.NextId++).ToString();
                obj["is_deleted"] = false;
                if (kind == "item")
                {
                    obj["project_id"] = obj["project_id"] ?? acc.User["inbox_project"].ToString();
                    obj["checked"] = false;
                    obj["date_added"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                    Recurring(obj);
                }
                Store(acc, kind, obj);
                return (string)obj["id"];
            }

            string id = (string)args["id"];
            var target = List(acc, kind).FirstOrDefault(o => (string)o["id"] == id && o["is_deleted"]?.Value<bool>() != true);
            if (target == null)
                throw new CommandError(kind.ToUpperInvariant() + "_NOT_FOUND", 404, kind + " not found", 22);
            switch (action)
            {
                case "update":
                    foreach (var p in args.Properties().Where(p => p.Name != "id" && p.Name != "checked"))
                        target[p.Name] = p.Value;
                    if (kind == "item") Recurring(target);
                    break;
                case "delete":
                    target["is_deleted"] = true;
                    break;
                case "move":
                    target["project_id"] = args["project_id"] ?? acc.User["inbox_project"].ToString();
                    break;
                case "close":
                    target["checked"] = true;
                    target["completed_at"] = DateTime.UtcNow.ToString("o");
                    break;
                case "uncomplete":
                case "unarchive":
                    target["checked"] = false;
                    target.Remove("completed_at");
                    break;
                case "archive":
                    target["is_archived"] = true;
                    break;
                // Arguments such as due and is_forward are ignored, so the date always moves
                // forward by exactly one step of the due string.
                case "update_date_complete":
                    NextOccurrence(target);
                    break;
                default:
                    throw new CommandError("INVALID_COMMAND", 400, "Unknown command " + kind + "_" + action);
            }
            Store(acc, kind, target);
            return id;
        }

        // A due string of the form "every [n] day|week|month|year" makes the item recurring.
        static readonly Regex Every = new Regex(@"^\s*every\s+(?:(\d+)\s+)?(day|week|month|year)s?\b", RegexOptions.IgnoreCase);

        static void Recurring(JObject item)
        {
            if (item["due"] is JObject due && due["string"] != null)
                due["is_recurring"] = Every.IsMatch((string)due["string"]);
        }

        // Completing one occurrence of a recurring item moves its date on by one step; a plain
        // item is closed.
        static void NextOccurrence(JObject item)
        {
            var due = item["due"] as JObject;
            var m = due == null || due["string"] == null ? Match.Empty : Every.Match((string)due["string"]);
            if (!m.Success || due["date"] == null)
            {
                item["checked"] = true;
                item["completed_at"] = DateTime.UtcNow.ToString("o");
                return;
            }
            string text = (string)due["date"];
            bool hasTime = text.Contains("T");
            var date = DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
            int n = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : 1;
            switch (m.Groups[2].Value.ToLowerInvariant())
            {
                case "day": date = date.AddDays(n); break;
                case "week": date = date.AddDays(7 * n); break;
                case "month": date = date.AddMonths(n); break;
                default: date = date.AddYears(n); break;
            }
            due["date"] = hasTime ? date.ToString("yyyy-MM-ddTHH:mm:ssZ") : date.ToString("yyyy-MM-dd");
        }

        object Completed(Account acc, System.Collections.Specialized.NameValueCollection q)
        {
            var since = q["since"] != null ? DateTime.Parse(q["since"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) : DateTime.MinValue;
            var until = q["until"] != null ? DateTime.Parse(q["until"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal) : DateTime.MaxValue;
            int limit = int.TryParse(q["limit"], out var l) ? l : 30, offset = int.TryParse(q["offset"], out var o) ? o : 0;
            var done = List(acc, "item").Where(i => i["completed_at"] != null && i["is_deleted"]?.Value<bool>() != true)
                .Where(i => { var at = DateTime.Parse((string)i["completed_at"], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal); return at >= since && at <= until; })
                .OrderByDescending(i => (string)i["completed_at"]).Skip(offset).Take(limit).ToList();
            var projects = new JObject();
            foreach (var pid in done.Select(i => (string)i["project_id"]).Distinct())
            {
                var p = List(acc, "project").FirstOrDefault(x => (string)x["id"] == pid);
                if (p != null) projects[pid] = Public(p);
            }
            return new JObject { ["items"] = new JArray(done.Select(Public)), ["projects"] = projects };
        }

        class CommandError : Exception
        {
            public string Tag; public int Http; public int Code;
            public CommandError(string tag, int http, string message, int code = 0) : base(message) { Tag = tag; Http = http; Code = code; }
        }
    }
}
