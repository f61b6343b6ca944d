// Stand-in for the Pocket Informant sync service as PocketInformantLib's PIClient calls it,
// under /pocketinformant/ (JSON, header X-Api-Key, session kept in the PISESSION cookie):
//   POST session {username,password} -> session (sessionID, userID); 401 on a wrong password
//   GET session -> 200 while the session lives, else 401;  DELETE session -> ends it;  GET user -> the user
//   GET <kind>?since=&deletedSince= -> {status, lastSeen, ids: uids deleted since, <kind>: items edited since}
//   POST <kind> (insert), PUT <kind> (update), each stored by its uid; POST <kind>/delete [uids] -> {status, lastSeen, ids}
// Kinds: tasks, events, exceptions, notes, folders, tags, contexts, calendars, locations, alarms, attendees.
// A username signing in for the first time opens an account with that password (the three internal
// calendars and one named Calendar); later sign-ins must give the same password. State: pocketinformant.json in SERVICEHOST_DIR.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceHost
{
    public class PocketInformant : IStandInService
    {
        public string Prefix => "/pocketinformant/";

        static readonly string[] Kinds = { "tasks", "events", "exceptions", "notes", "folders", "tags", "contexts", "calendars", "locations", "alarms", "attendees" };

        public class Deletion { public string uid; public DateTime at; }

        public class Account
        {
            public string Password;
            public JObject User;
            public Dictionary<string, List<JObject>> Items = new Dictionary<string, List<JObject>>();
            public Dictionary<string, List<Deletion>> Deleted = new Dictionary<string, List<Deletion>>();
        }

        public class State
        {
            public Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
            public Dictionary<string, string> Sessions = new Dictionary<string, string>();
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            var state = Program.Load<State>("pocketinformant");
            if (string.IsNullOrEmpty(ctx.Request.Headers["X-Api-Key"]))
            {
                Program.Reply(ctx, 403, "text/plain", "API key missing");
                return;
            }
            string method = ctx.Request.HttpMethod;
            var now = DateTime.UtcNow;

            if (path == "session" && method == "POST")
            {
                var login = JObject.Parse(Program.ReadBody(ctx));
                string user = (string)login["username"] ?? "", password = (string)login["password"] ?? "";
                if (!state.Accounts.TryGetValue(user, out var account))
                    state.Accounts[user] = account = NewAccount(user, password, now);
                if (user == "" || account.Password != password)
                {
                    Program.Reply(ctx, 401, "text/plain", "invalid username or password");
                    return;
                }
                string sid = Guid.NewGuid().ToString("N");
                state.Sessions[sid] = user;
                ctx.Response.SetCookie(new Cookie("PISESSION", sid, "/"));
                Program.Save("pocketinformant", state);
                Program.ReplyJson(ctx, new { uid = sid, lastUpdated = now, sessionID = sid, userID = (string)account.User["id"] });
                return;
            }

            string session = ctx.Request.Cookies["PISESSION"]?.Value;
            if (session == null || !state.Sessions.TryGetValue(session, out var name))
            {
                Program.Reply(ctx, 401, "text/plain", "no session");
                return;
            }
            var acc = state.Accounts[name];
            string[] parts = path.Split('/');
            string kind = parts[0];

            if (path == "session")
            {
                if (method == "DELETE")
                    state.Sessions.Remove(session);
                Program.ReplyJson(ctx, new { status = "ok", lastSeen = now });
            }
            else if (path == "user" && method == "GET")
                Program.ReplyJson(ctx, acc.User);
            else if (!Kinds.Contains(kind))
            {
                Program.Reply(ctx, 404, "text/plain", "unknown path " + path);
                return;
            }
            else if (method == "GET" && parts.Length == 1)
            {
                DateTime since = Stamp(ctx.Request.QueryString["since"]), deletedSince = Stamp(ctx.Request.QueryString["deletedSince"]);
                var reply = new JObject
                {
                    ["status"] = "ok",
                    ["lastSeen"] = now,
                    ["ids"] = new JArray(Deleted(acc, kind).Where(d => d.at > deletedSince).Select(d => d.uid)),
                    [kind] = new JArray(Items(acc, kind).Where(i => (DateTime)i["_edited"] > since).Select(Public))
                };
                Program.ReplyJson(ctx, reply);
            }
            else if ((method == "POST" || method == "PUT") && parts.Length == 1)
            {
                var ids = new List<string>();
                foreach (JObject item in JArray.Parse(Program.ReadBody(ctx)))
                {
                    string uid = (string)item["uid"];
                    var list = Items(acc, kind);
                    // Items carry their own uid: both an insert and an update store the item under it.
                    if (string.IsNullOrEmpty(uid))
                        continue;
                    list.RemoveAll(i => (string)i["uid"] == uid);
                    item["lastUpdated"] = now;
                    item["_edited"] = now;
                    list.Add(item);
                    ids.Add(uid);
                }
                Program.ReplyJson(ctx, new { status = "ok", lastSeen = now, ids });
            }
            else if (method == "POST" && parts.Length == 2 && parts[1] == "delete")
            {
                var ids = new List<string>();
                foreach (string uid in JArray.Parse(Program.ReadBody(ctx)).Select(x => (string)x))
                    if (Items(acc, kind).RemoveAll(i => (string)i["uid"] == uid) > 0)
                    {
                        Deleted(acc, kind).Add(new Deletion { uid = uid, at = now });
                        ids.Add(uid);
                    }
                Program.ReplyJson(ctx, new { status = "ok", lastSeen = now, ids });
            }
            else
            {
                Program.Reply(ctx, 405, "text/plain", method + " " + path);
                return;
            }
            Program.Save("pocketinformant", state);
        }

        static Account NewAccount(string user, string password, DateTime now)
        {
            var acc = new Account { Password = password, User = new JObject { ["uid"] = Guid.NewGuid().ToString(), ["id"] = Guid.NewGuid().ToString("N"), ["email"] = user, ["lastUpdated"] = now } };
            foreach (var cal in new[] { "InternalTaskCalendarUID", "InternalNotesCalendarUID", "InternalTravelCalendarUID", Guid.NewGuid().ToString() })
                Items(acc, "calendars").Add(new JObject { ["uid"] = cal, ["title"] = cal.StartsWith("Internal") ? cal : "Calendar", ["lastUpdated"] = now, ["_edited"] = now });
            return acc;
        }

        static DateTime Stamp(string text)
            => text == null ? DateTime.MinValue : DateTime.Parse(text, null, System.Globalization.DateTimeStyles.RoundtripKind).ToUniversalTime();

        static List<JObject> Items(Account acc, string kind)
        {
            if (!acc.Items.TryGetValue(kind, out var list))
                acc.Items[kind] = list = new List<JObject>();
            return list;
        }

        static List<Deletion> Deleted(Account acc, string kind)
        {
            if (!acc.Deleted.TryGetValue(kind, out var list))
                acc.Deleted[kind] = list = new List<Deletion>();
            return list;
        }

        static JObject Public(JObject item)
        {
            var copy = (JObject)item.DeepClone();
            copy.Remove("_edited");
            return copy;
        }
    }
}
