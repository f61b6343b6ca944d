// Stand-in for Google's servers behind the generated clients Calendar.v3, Tasks.v1, PeopleService.v1 and Drive.v2
// (not served here): each signed-in user's account is one JSON file under the folder named by GOOGLE_STANDIN_DIR.
// A request reads the file, applies itself and writes the file back: ids, etags, updated stamps, paging and sync
// tokens (the account's change counter) are kept there; deletes leave the marks the API gives.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Discovery;
using Google.Apis.Requests;
using Google.Apis.Services;
using Newtonsoft.Json;

namespace Google.Apis.StandIn
{
    /// <summary>An item and the account change number of its last change (what sync tokens compare).</summary>
    public class Rec<T>
    {
        public long Seq;
        public T Item;
    }

    /// <summary>One user's account as stored in its file.</summary>
    public class Account
    {
        /// <summary>Change counter; every write takes the next number. A sync token is a value of it.</summary>
        public long Seq;
        /// <summary>Tokens older than this are expired: the changes before it were purged.</summary>
        public long TokensValidFrom;
        public Dictionary<string, Rec<Calendar.v3.Data.CalendarListEntry>> Calendars = new Dictionary<string, Rec<Calendar.v3.Data.CalendarListEntry>>();
        public Dictionary<string, Dictionary<string, Rec<Calendar.v3.Data.Event>>> Events = new Dictionary<string, Dictionary<string, Rec<Calendar.v3.Data.Event>>>();
        public Dictionary<string, Rec<Tasks.v1.Data.TaskList>> TaskLists = new Dictionary<string, Rec<Tasks.v1.Data.TaskList>>();
        public Dictionary<string, Dictionary<string, Rec<Tasks.v1.Data.Task>>> Tasks = new Dictionary<string, Dictionary<string, Rec<Tasks.v1.Data.Task>>>();
        public Dictionary<string, Rec<PeopleService.v1.Data.Person>> People = new Dictionary<string, Rec<PeopleService.v1.Data.Person>>();
        public Dictionary<string, Rec<PeopleService.v1.Data.Person>> OtherContacts = new Dictionary<string, Rec<PeopleService.v1.Data.Person>>();
        public Dictionary<string, Rec<PeopleService.v1.Data.Person>> Directory = new Dictionary<string, Rec<PeopleService.v1.Data.Person>>();
        public Dictionary<string, Rec<PeopleService.v1.Data.ContactGroup>> Groups = new Dictionary<string, Rec<PeopleService.v1.Data.ContactGroup>>();
        public Dictionary<string, Rec<Drive.v2.Data.File>> Files = new Dictionary<string, Rec<Drive.v2.Data.File>>();
        /// <summary>File contents (text) by file id.</summary>
        public Dictionary<string, string> Contents = new Dictionary<string, string>();

        [JsonIgnore] public string User;

        public long Next() => ++Seq;
        public string ETag(long seq) => "\"" + seq.ToString("x8") + "\"";
    }

    /// <summary>Loads and saves accounts; runs a request on one.</summary>
    public static class Store
    {
        static readonly object _lock = new object();
        static readonly Random _random = new Random();

        public static string Folder
        {
            get
            {
                var dir = Environment.GetEnvironmentVariable("GOOGLE_STANDIN_DIR");
                if (string.IsNullOrEmpty(dir))
                    dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GoogleStandIn");
                return dir;
            }
        }

        public static string PathOf(string user)
        {
            foreach (var c in Path.GetInvalidFileNameChars()) user = user.Replace(c, '_');
            return Path.Combine(Folder, user + ".json");
        }

        /// <summary>The account a service works for: the user of the credential it was built with
        /// (the token key "user@Google.Api.Calendars" names the user "user").</summary>
        public static string UserOf(IClientService service)
        {
            var credential = (service as BaseClientService)?.HttpClientInitializer as UserCredential;
            if (credential == null || credential.Token == null)
                throw Error(service, HttpStatusCode.Unauthorized, "Request is missing required authentication credential.");
            var user = credential.UserId ?? "";
            var at = user.IndexOf("@Google.Api.", StringComparison.Ordinal);
            return at >= 0 ? user.Substring(0, at) : user;
        }

        public static T Run<T>(IClientService service, Func<Account, T> action)
        {
            var user = UserOf(service);
            lock (_lock)
            {
                var path = PathOf(user);
                var account = File.Exists(path) ? JsonConvert.DeserializeObject<Account>(File.ReadAllText(path)) : new Account();
                account.User = user;
                var seq = account.Seq;
                var result = action(account);
                if (account.Seq != seq)
                {
                    System.IO.Directory.CreateDirectory(Folder);
                    File.WriteAllText(path + ".tmp", JsonConvert.SerializeObject(account, Formatting.Indented));
                    if (File.Exists(path)) File.Delete(path);
                    File.Move(path + ".tmp", path);
                }
                return result;
            }
        }

        public static GoogleApiException Error(IClientService service, HttpStatusCode code, string message)
        {
            return new GoogleApiException(service?.Name ?? "google", message)
            {
                HttpStatusCode = code,
                Error = new RequestError { Code = (int)code, Message = message }
            };
        }

        public static string NewId(int length = 26)
        {
            const string chars = "0123456789abcdefghijklmnopqrstuv";
            var sb = new StringBuilder();
            lock (_random)
                for (int i = 0; i < length; i++) sb.Append(chars[_random.Next(chars.Length)]);
            return sb.ToString();
        }

        public static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

        /// <summary>Reads a sync token; an unknown or purged one is refused as the API refuses it.</summary>
        public static long ParseToken(Account account, string token, Func<GoogleApiException> expired)
        {
            long seq;
            if (!long.TryParse(token, out seq) || seq < account.TokensValidFrom || seq > account.Seq) throw expired();
            return seq;
        }

        /// <summary>One page of a list; the page token is the offset.</summary>
        public static List<T> Page<T>(List<T> all, string pageToken, int n, out string nextPageToken)
        {
            int offset = 0;
            int.TryParse(pageToken, out offset);
            nextPageToken = offset + n < all.Count ? (offset + n).ToString() : null;
            return all.Skip(offset).Take(n).ToList();
        }

        public static T Clone<T>(T item) => item == null ? default(T) : JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(item));
    }

    /// <summary>A request that runs on the stand-in account instead of over HTTP.</summary>
    public abstract class StandInRequest<TResponse> : IClientServiceRequest<TResponse>
    {
        protected StandInRequest(IClientService service, string methodName, string httpMethod, string restPath)
        {
            Service = service;
            MethodName = methodName;
            HttpMethod = httpMethod;
            RestPath = restPath;
        }

        public string MethodName { get; }
        public string RestPath { get; }
        public string HttpMethod { get; }
        public IDictionary<string, IParameter> RequestParameters { get; } = new Dictionary<string, IParameter>();
        public IClientService Service { get; }

        public HttpRequestMessage CreateRequest(bool? overrideGZipEnabled = null)
        {
            throw new NotSupportedException("The stand-in runs requests on its account file, not over HTTP.");
        }

        protected abstract TResponse Run(Account account);

        public TResponse Execute() => Store.Run(Service, Run);

        public Task<TResponse> ExecuteAsync() => ExecuteAsync(CancellationToken.None);

        public Task<TResponse> ExecuteAsync(CancellationToken cancellationToken) => Task.Run(() => Execute(), cancellationToken);

        /// <summary>The response body as the server sends it: JSON, or nothing for a delete.</summary>
        public Stream ExecuteAsStream()
        {
            var result = Execute();
            var text = result == null ? "" : result as string ?? Service.Serializer.Serialize(result);
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        public Task<Stream> ExecuteAsStreamAsync() => ExecuteAsStreamAsync(CancellationToken.None);

        public Task<Stream> ExecuteAsStreamAsync(CancellationToken cancellationToken) => Task.Run(() => ExecuteAsStream(), cancellationToken);

        protected GoogleApiException Error(HttpStatusCode code, string message) => Store.Error(Service, code, message);
    }

    /// <summary>Base of the stand-in services: the served BaseClientService with the API's name and paths.</summary>
    public abstract class StandInService : BaseClientService
    {
        readonly string _name, _basePath;
        protected StandInService(Initializer initializer, string name, string basePath) : base(initializer)
        {
            _name = name;
            _basePath = basePath;
        }
        public override string Name => _name;
        public override string BaseUri => "https://www.googleapis.com/" + _basePath;
        public override string BasePath => _basePath;
        public override IList<string> Features => new string[0];
    }
}
