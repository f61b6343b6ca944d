// Stand-in for the Toodledo API v3 (api.toodledo.com/3/) as ToodledoLib's ToodleDoClient calls it for the mapping
// dialogs: account/token.php (a code or refresh token gives an access token; here the code names the
// account, which the real sign-in page would have chosen), account/get.php, and get/add/edit/delete of
// folders (contexts, goals and locations answer the same way). Form posts, JSON replies, Toodledo's
// {"errorCode","errorDesc"} errors. Paths: /toodledo/<call>.php. State: toodledo.json.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using Newtonsoft.Json.Linq;

namespace ServiceHost
{
    public class Toodledo : IStandInService
    {
        public class Account
        {
            public long LastId;
            public Dictionary<string, long> LastEdit = new Dictionary<string, long>();
            public Dictionary<string, List<JObject>> Lists = new Dictionary<string, List<JObject>>();
        }

        public class State
        {
            public Dictionary<string, Account> Accounts = new Dictionary<string, Account>();
            public Dictionary<string, string> Tokens = new Dictionary<string, string>();
            public Dictionary<string, string> RefreshTokens = new Dictionary<string, string>();
        }

        public string Prefix => "/toodledo/";

        private static readonly string[] Kinds = { "folder", "context", "goal", "location" };

        public void Handle(HttpListenerContext ctx, string path)
        {
            var state = Program.Load<State>("toodledo");
            var form = HttpUtility.ParseQueryString(Program.ReadBody(ctx));
            foreach (string key in ctx.Request.QueryString) form[key] = ctx.Request.QueryString[key];
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            // The code is taken as the account name and no client id or secret is checked, whereas
            // Toodledo requires the app's credentials by HTTP basic auth on this call.
            if (path == "account/token.php")
            {
                string user;
                if (form["grant_type"] == "authorization_code" && !string.IsNullOrEmpty(form["code"])) user = form["code"];
                else if (form["grant_type"] == "refresh_token" && form["refresh_token"] != null && state.RefreshTokens.TryGetValue(form["refresh_token"], out user)) state.RefreshTokens.Remove(form["refresh_token"]);
                else { Error(ctx, 102, "Invalid grant"); return; }
                if (!state.Accounts.ContainsKey(user)) state.Accounts[user] = new Account();
                string token = Guid.NewGuid().ToString("N"), refresh = Guid.NewGuid().ToString("N");
                state.Tokens[token] = user;
                state.RefreshTokens[refresh] = user;
                Program.Save("toodledo", state);
                // The access token never expires here although expires_in says 7200 seconds;
                // Toodledo rejects a token after that time, and only the refresh token is dropped
                // on use.
                Program.ReplyJson(ctx, new { access_token = token, expires_in = 7200, token_type = "Bearer", scope = "tasks notes write", refresh_token = refresh });
                return;
            }

            if (form["access_token"] == null) { Error(ctx, 1, "No access token was given"); return; }
            if (!state.Tokens.TryGetValue(form["access_token"], out var name)) { Error(ctx, 2, "The access token was invalid or had the wrong scope"); return; }
            var account = state.Accounts[name];

            if (path == "account/get.php")
            {
                var info = new JObject { ["userid"] = name, ["alias"] = name, ["pro"] = 0 };
                foreach (var kind in Kinds) info["lastedit_" + kind] = account.LastEdit.TryGetValue(kind, out var t) ? t : 0;
                Program.ReplyJson(ctx, info);
                return;
            }

            var parts = path.Split('/');
            string kindName = parts[0].TrimEnd('s');
            if (parts.Length != 2 || !Kinds.Contains(kindName)) { Error(ctx, 4, "Unknown call " + path); return; }
            if (!account.Lists.TryGetValue(kindName, out var items)) account.Lists[kindName] = items = new List<JObject>();

            switch (parts[1])
            {
                case "get.php":
                    Program.ReplyJson(ctx, items);
                    return;
                case "add.php":
                    if (string.IsNullOrWhiteSpace(form["name"])) { Error(ctx, 5, "Empty " + kindName + " name"); return; }
                    if (items.Any(i => string.Equals((string)i["name"], form["name"], StringComparison.OrdinalIgnoreCase))) { Error(ctx, 6, "Duplicate " + kindName + " name"); return; }
                    var added = new JObject { ["id"] = ++account.LastId, ["name"] = form["name"], ["private"] = form["private"] ?? "0", ["archived"] = "0", ["order"] = items.Count + 1 };
                    items.Add(added);
                    account.LastEdit[kindName] = now;
                    Program.Save("toodledo", state);
                    Program.ReplyJson(ctx, new[] { added });
                    return;
                case "edit.php":
                    var edited = items.FirstOrDefault(i => (string)i["id"] == form["id"]);
                    if (edited == null) { Error(ctx, 7, "Invalid " + kindName + " id"); return; }
                    foreach (var field in new[] { "name", "private", "archived" })
                        if (form[field] != null) edited[field] = form[field];
                    account.LastEdit[kindName] = now;
                    Program.Save("toodledo", state);
                    Program.ReplyJson(ctx, new[] { edited });
                    return;
                case "delete.php":
                    var removed = items.FirstOrDefault(i => (string)i["id"] == form["id"]);
                    if (removed == null) { Error(ctx, 7, "Invalid " + kindName + " id"); return; }
                    items.Remove(removed);
                    account.LastEdit[kindName] = now;
                    Program.Save("toodledo", state);
                    Program.ReplyJson(ctx, new { deleted = form["id"] });
                    return;
                default:
                    Error(ctx, 4, "Unknown call " + path);
                    return;
            }
        }

        private static void Error(HttpListenerContext ctx, int code, string desc)
            => Program.ReplyJson(ctx, new { errorCode = code, errorDesc = desc }, code <= 2 ? 401 : 400);
    }
}
