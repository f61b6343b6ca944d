// Stand-in for the product's licence server, as Controller.Register (torralia.core) calls it, under /licence/:
//   POST check (form: name, email, key) -> 403: no key is valid here, so every registration is
//   refused and each copy stays unregistered. The attempts are kept in licence.json in SERVICEHOST_DIR.
using System;
using System.Collections.Generic;
using System.Net;
using System.Web;

namespace ServiceHost
{
    public class Licence : IStandInService
    {
        public string Prefix => "/licence/";

        public class State
        {
            public List<string> Refused = new List<string>();
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            if (path != "check" || ctx.Request.HttpMethod != "POST")
            {
                Program.Reply(ctx, 404, "text/plain", "unknown");
                return;
            }
            var form = HttpUtility.ParseQueryString(Program.ReadBody(ctx));
            var state = Program.Load<State>("licence");
            state.Refused.Add(DateTime.UtcNow.ToString("o") + " " + form["name"] + " <" + form["email"] + ">");
            Program.Save("licence", state);
            Program.Reply(ctx, 403, "text/plain", "License key not valid.");
        }
    }
}
