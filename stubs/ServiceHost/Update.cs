// Stand-in for the product's update server, as Controller.PromptForUpdate (torralia.core) and the updater (torralia.updater)
// call it, under /update/:
//   GET latest[?channel=beta] -> two text lines: the latest version, then the installer's URL
//   GET files/<name>          -> the installer file itself
// State: update.json in SERVICEHOST_DIR ({"Release":{"Version","File"},"Beta":{...}}), installers in
// SERVICEHOST_DIR/update/. A channel with no release answers 404.
using System.IO;
using System.Net;

namespace ServiceHost
{
    public class Update : IStandInService
    {
        public string Prefix => "/update/";

        public class Release
        {
            public string Version;
            public string File;
        }

        public class State
        {
            public Release Release;
            public Release Beta;
        }

        public void Handle(HttpListenerContext ctx, string path)
        {
            if (path == "latest")
            {
                var state = Program.Load<State>("update");
                var release = ctx.Request.QueryString["channel"] == "beta" ? state.Beta : state.Release;
                if (release == null)
                {
                    Program.Reply(ctx, 404, "text/plain", "no release");
                    return;
                }
                string baseUrl = ctx.Request.Url.GetLeftPart(System.UriPartial.Authority) + Prefix;
                Program.Reply(ctx, 200, "text/plain", release.Version + "\n" + baseUrl + "files/" + release.File + "\n");
            }
            else if (path.StartsWith("files/"))
            {
                string file = Path.Combine(Program.StateDir, "update", Path.GetFileName(path.Substring(6)));
                if (!File.Exists(file))
                {
                    Program.Reply(ctx, 404, "text/plain", "no such file");
                    return;
                }
                byte[] bytes = File.ReadAllBytes(file);
                ctx.Response.ContentType = "application/octet-stream";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.OutputStream.Close();
            }
            else
            {
                Program.Reply(ctx, 404, "text/plain", "unknown " + path);
            }
        }
    }
}
