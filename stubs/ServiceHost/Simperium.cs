// Stand-in for Simperium (auth.simperium.com / api.simperium.com), the store behind SimpleNote, as
// SharpNoteLib's SharpnoteRepository calls it: login (authorize; the first sign-in of a name opens its account
// with that password), the Note bucket's index, one note's get/save/delete, and the Tag index (the
// tags of the stored notes).
// Paths: /simperium/1/<app>/{authorize/,Note/index,Note/i/<id>,Tag/index}. State: simperium.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ServiceHost
{
    public class Simperium : IStandInService
    {
        public class Account
        {
            public string Password;
            public List<string> Tokens = new List<string>();
            public Dictionary<string, StoredNote> Notes = new Dictionary<string, StoredNote>();
        }

        public class StoredNote
        {
            public int V;
            public JObject D;
        }

        public class State
        {
            public Dictionary<string, Account> Users = new Dictionary<string, Account>();
        }

        public string Prefix => "/simperium/";

        public void Handle(HttpListenerContext ctx, string path)
        {
            var state = Program.Load<State>("simperium");
            var parts = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries); // 1, app, ...
            // Only the authorize, index and latest-note calls are served; a path naming a version,
            // as Note/i/<id>/v/<n>, gets 404 here, while Simperium serves earlier versions of an
            // object there.
            if (parts.Length < 3) { Program.Reply(ctx, 404, "text/plain", "unknown call"); return; }
            string call = parts[2];
            string method = ctx.Request.HttpMethod;

            if (call == "authorize")
            {
                // No X-Simperium-API-Key header is checked; Simperium wants the app's API key on
                // authorize.
                var body = JObject.Parse(Program.ReadBody(ctx));
                string user = (string)body["username"], password = (string)body["password"];
                if (string.IsNullOrEmpty(user)) { Program.Reply(ctx, 401, "text/plain", "invalid password"); return; }
                if (!state.Users.TryGetValue(user, out Account account))
                    state.Users[user] = account = new Account { Password = password };
                if (account.Password != password)
                {
                    Program.Reply(ctx, 401, "text/plain", "invalid password");
                    return;
                }
                // Every login gets a token of its own; earlier ones stay good.
                string issued = Guid.NewGuid().ToString("N");
                account.Tokens.Add(issued);
                Program.Save("simperium", state);
                Program.ReplyJson(ctx, new { access_token = issued });
                return;
            }

            string token = ctx.Request.Headers["X-Simperium-Token"];
            var owner = state.Users.Values.FirstOrDefault(a => token != null && a.Tokens.Contains(token));
            if (owner == null) { Program.Reply(ctx, 401, "text/plain", "token invalid"); return; }

            if (parts.Length == 4 && parts[2] == "Note" && parts[3] == "index")
            {
                // The mark is a plain offset into the notes sorted by key, and each entry always
                // carries its data d; Simperium's mark is an opaque cursor, and it sends data only
                // when data=true is asked.
                int limit = int.TryParse(ctx.Request.QueryString["limit"], out var l) ? l : 100;
                int start = int.TryParse(ctx.Request.QueryString["mark"], out var m) ? m : 0;
                var all = owner.Notes.OrderBy(n => n.Key, StringComparer.Ordinal).ToList();
                var page = all.Skip(start).Take(limit).Select(n => new { id = n.Key, v = n.Value.V, d = n.Value.D }).ToList();
                string mark = start + page.Count < all.Count ? (start + page.Count).ToString() : null;
                Program.ReplyJson(ctx, new { index = page, mark });
            }
            else if (parts.Length == 4 && parts[2] == "Tag" && parts[3] == "index")
            {
                var tags = owner.Notes.Values.Where(n => !(bool?)n.D["deleted"] ?? true)
                    .SelectMany(n => n.D["tags"]?.ToObject<List<string>>() ?? new List<string>())
                    .Distinct().Select(t => new { id = t });
                Program.ReplyJson(ctx, new { index = tags });
            }
            else if (parts.Length == 5 && parts[2] == "Note" && parts[3] == "i")
            {
                string id = Uri.UnescapeDataString(parts[4]);
                owner.Notes.TryGetValue(id, out var note);
                if (method == "POST")
                {
                    var data = JObject.Parse(Program.ReadBody(ctx));
                    if (note == null) owner.Notes[id] = note = new StoredNote { D = new JObject() };
                    note.D.Merge(data, new JsonMergeSettings { MergeArrayHandling = MergeArrayHandling.Replace });
                    note.V++;
                    Program.Save("simperium", state);
                }
                else if (note == null) { Program.Reply(ctx, 404, "text/plain", "no note " + id); return; }
                else if (method == "DELETE")
                {
                    owner.Notes.Remove(id);
                    Program.Save("simperium", state);
                    Program.Reply(ctx, 200, "text/plain", "");
                    return;
                }
                ctx.Response.Headers["X-Simperium-Version"] = note.V.ToString();
                Program.Reply(ctx, 200, "application/json", note.D.ToString(Formatting.None));
            }
            else Program.Reply(ctx, 404, "text/plain", "unknown call " + path);
        }
    }
}
