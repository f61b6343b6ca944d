// Stand-in for Google Keep as GoogleLib's KeepService calls it: the sign-in (android.clients.google.com/auth:
// form Email/Passwd, reply "Auth=<token>"; the first sign-in of an address opens its account with that password)
// and the change feed (www.googleapis.com/notes/v1/changes: the client's changed nodes and labels in, the nodes
// changed since its targetVersion out). Paths: /keep/auth, /keep/changes. State: keep.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace ServiceHost
{
    public class Keep : IStandInService
    {
        public class Account
        {
            public string Password;
            public string Token;
            public long Version;
            public List<JObject> Nodes = new List<JObject>();
            public List<JObject> Labels = new List<JObject>();
        }

        public class State
        {
            public Dictionary<string, Account> Users = new Dictionary<string, Account>();
        }

        public string Prefix => "/keep/";

        public void Handle(HttpListenerContext ctx, string path)
        {
            var state = Program.Load<State>("keep");
            if (path == "auth")
            {
                var form = System.Web.HttpUtility.ParseQueryString(Program.ReadBody(ctx));
                string user = form["Email"], password = form["Passwd"];
                if (string.IsNullOrEmpty(user)) { Program.Reply(ctx, 403, "text/plain", "Error=BadAuthentication"); return; }
                if (!state.Users.TryGetValue(user, out var created))
                    state.Users[user] = created = new Account { Password = password };
                if (created.Password != password) { Program.Reply(ctx, 403, "text/plain", "Error=BadAuthentication"); return; }
                created.Token = created.Token ?? Guid.NewGuid().ToString("N");
                Program.Save("keep", state);
                Program.Reply(ctx, 200, "text/plain", "Auth=" + created.Token + "\n");
                return;
            }
            if (path != "changes" || ctx.Request.HttpMethod != "POST") { Program.Reply(ctx, 404, "text/plain", "unknown call"); return; }

            string auth = ctx.Request.Headers["Authorization"] ?? "";
            var account = state.Users.Values.FirstOrDefault(a => a.Token != null && auth == "OAuth " + a.Token);
            if (account == null) { Program.Reply(ctx, 401, "text/plain", "invalid token"); return; }
            var body = JObject.Parse(Program.ReadBody(ctx));

            // Nodes marked deleted are removed once the caller has seen the mark (its version is past it).
            long target = long.TryParse((string)body["targetVersion"], out var t) ? t : 0;
            account.Nodes.RemoveAll(n => IsSet(n["timestamps"]?["deleted"]) && (long)n["version"] <= target);
            long version = ++account.Version;
            string now = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff'Z'");

            foreach (JObject node in (body["nodes"] as JArray ?? new JArray()).OfType<JObject>())
            {
                var stored = account.Nodes.FirstOrDefault(n => (string)n["id"] == (string)node["id"]);
                if (IsSet(node["timestamps"]?["deleted"]))
                {
                    if (stored == null) continue;
                    stored["timestamps"]["deleted"] = now;
                }
                else
                {
                    if (stored == null)
                    {
                        stored = new JObject { ["id"] = node["id"], ["timestamps"] = new JObject { ["created"] = now }, ["labelIds"] = new JArray() };
                        account.Nodes.Add(stored);
                    }
                    foreach (var field in new[] { "parentId", "type", "title", "text", "isPinned" })
                        if (node[field] != null) stored[field] = node[field];
                    // Labels are merged: the ones sent are added, those sent with a deleted stamp removed.
                    var labels = ((JArray)stored["labelIds"]).Select(x => (string)x["labelId"]).ToList();
                    foreach (var l in (node["labelIds"] as JArray ?? new JArray()))
                    {
                        labels.Remove((string)l["labelId"]);
                        if (!IsSet(l["deleted"])) labels.Add((string)l["labelId"]);
                    }
                    stored["labelIds"] = new JArray(labels.Select(x => new JObject { ["labelId"] = x }));
                }
                // A list item's change is a change of its note too.
                foreach (var touched in account.Nodes.Where(n => n == stored || (string)n["id"] == (string)stored["parentId"]))
                {
                    touched["timestamps"]["updated"] = now;
                    touched["version"] = version;
                }
            }
            foreach (JObject label in (body["userInfo"]?["labels"] as JArray ?? new JArray()).OfType<JObject>())
            {
                account.Labels.RemoveAll(l => (string)l["mainId"] == (string)label["mainId"]);
                account.Labels.Add(new JObject { ["mainId"] = label["mainId"], ["name"] = label["name"] });
            }
            Program.Save("keep", state);
            Program.ReplyJson(ctx, new
            {
                kind = "notes#downSync",
                toVersion = version.ToString(),
                nodes = account.Nodes.Where(n => (long)n["version"] > target),
                userInfo = new { labels = account.Labels }
            });
        }

        static bool IsSet(JToken token) => token != null && token.Type != JTokenType.Null;
    }
}
