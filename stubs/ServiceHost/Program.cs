// Stand-in: one small HTTP server on 127.0.0.1 for the cloud services the project's libraries call
// (Todoist, Pocket Informant, Simperium, Keep, Toodledo, ...). Each service is one class implementing
// IStandInService, found by reflection; it answers only the calls the libraries make, from its state file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace ServiceHost
{
    /// <summary>A stand-in service: answers the requests whose path starts with its Prefix.</summary>
    public interface IStandInService
    {
        /// <summary>Path prefix, e.g. "/todoist/".</summary>
        string Prefix { get; }
        void Handle(HttpListenerContext context, string path);
    }

    public static class Program
    {
        /// <summary>Folder of the state files, one JSON file per service (SERVICEHOST_DIR).</summary>
        public static string StateDir = Environment.GetEnvironmentVariable("SERVICEHOST_DIR")
            ?? Path.Combine(Path.GetTempPath(), "servicehost");

        public static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8901;
            Directory.CreateDirectory(StateDir);
            var services = typeof(Program).Assembly.GetTypes()
                .Where(t => typeof(IStandInService).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface)
                .Select(t => (IStandInService)Activator.CreateInstance(t)).ToList();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"ServiceHost listening on 127.0.0.1:{port}, state in {StateDir}: " + string.Join(", ", services.Select(s => s.Prefix)));
            while (true)
            {
                var ctx = listener.GetContext();
                string path = ctx.Request.Url.AbsolutePath;
                var service = services.FirstOrDefault(s => path.StartsWith(s.Prefix, StringComparison.OrdinalIgnoreCase));
                try
                {
                    lock (services)
                    {
                        if (service == null) Reply(ctx, 404, "text/plain", "no stand-in for " + path);
                        else service.Handle(ctx, path.Substring(service.Prefix.Length));
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    try { Reply(ctx, 500, "text/plain", ex.Message); } catch { }
                }
            }
        }

        public static string ReadBody(HttpListenerContext ctx)
        {
            using (var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding ?? Encoding.UTF8))
                return reader.ReadToEnd();
        }

        public static void Reply(HttpListenerContext ctx, int status, string contentType, string body)
        {
            var bytes = Encoding.UTF8.GetBytes(body ?? "");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.OutputStream.Close();
        }

        public static void ReplyJson(HttpListenerContext ctx, object value, int status = 200)
            => Reply(ctx, status, "application/json", JsonConvert.SerializeObject(value));

        /// <summary>Loads a service's state from its file (a new T when there is none).</summary>
        public static T Load<T>(string name) where T : new()
        {
            string file = Path.Combine(StateDir, name + ".json");
            return File.Exists(file) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(file)) ?? new T() : new T();
        }

        public static void Save<T>(string name, T state)
            => File.WriteAllText(Path.Combine(StateDir, name + ".json"), JsonConvert.SerializeObject(state, Formatting.Indented));
    }
}
