// Stand-in for Google.Apis.Drive.v2 (generated client, not served): File with Google's JSON names and the Files
// calls DocumentService makes (list by query, get, insert/update with content, export, download, delete), run on
// the stand-in account (Store.cs). Content is kept as text; a converted upload becomes a Google document.
using System;
using System.Collections.Generic;
using System.IO;
using File = Google.Apis.Drive.v2.Data.File;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Google.Apis.Drive.v2.Data;
using Google.Apis.Services;
using Google.Apis.StandIn;
using Google.Apis.Upload;
using Google.Apis.Util;
using Newtonsoft.Json;

namespace Google.Apis.Drive.v2.Data
{
    public class File
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("etag")] public virtual string ETag { get; set; }
        [JsonProperty("title")] public virtual string Title { get; set; }
        [JsonProperty("description")] public virtual string Description { get; set; }
        [JsonProperty("mimeType")] public virtual string MimeType { get; set; }
        [JsonProperty("selfLink")] public virtual string SelfLink { get; set; }
        [JsonProperty("alternateLink")] public virtual string AlternateLink { get; set; }
        [JsonProperty("parents")] public virtual IList<ParentReference> Parents { get; set; }
        [JsonProperty("labels")] public virtual LabelsData Labels { get; set; }
        [JsonProperty("createdDate")] public virtual string CreatedDateRaw { get; set; }
        [JsonIgnore] public virtual DateTimeOffset? CreatedDateDateTimeOffset { get => Utilities.GetDateTimeOffsetFromString(CreatedDateRaw); set => CreatedDateRaw = Utilities.GetStringFromDateTimeOffset(value); }
        [JsonProperty("modifiedDate")] public virtual string ModifiedDateRaw { get; set; }
        [JsonIgnore] public virtual DateTimeOffset? ModifiedDateDateTimeOffset { get => Utilities.GetDateTimeOffsetFromString(ModifiedDateRaw); set => ModifiedDateRaw = Utilities.GetStringFromDateTimeOffset(value); }

        public class LabelsData
        {
            [JsonProperty("trashed")] public virtual bool? Trashed { get; set; }
        }
    }

    public class ParentReference
    {
        [JsonProperty("id")] public virtual string Id { get; set; }
        [JsonProperty("isRoot")] public virtual bool? IsRoot { get; set; }
    }

    public class FileList
    {
        [JsonProperty("items")] public virtual IList<File> Items { get; set; }
        [JsonProperty("nextPageToken")] public virtual string NextPageToken { get; set; }
    }
}

namespace Google.Apis.Drive.v2
{
    public class DriveService : StandInService
    {
        public DriveService(BaseClientService.Initializer initializer) : base(initializer, "drive", "drive/v2/")
        {
            Files = new FilesResource(this);
        }

        public class Scope
        {
            public static string Drive = "https://www.googleapis.com/auth/drive";
        }

        public virtual FilesResource Files { get; }
    }

    /// <summary>What an upload reports, as the served upload classes report it.</summary>
    public class UploadProgress : IUploadProgress
    {
        public UploadStatus Status { get; set; }
        public long BytesSent { get; set; }
        public Exception Exception { get; set; }
    }

    public class FilesResource
    {
        public const string FolderType = "application/vnd.google-apps.folder";
        public const string DocumentType = "application/vnd.google-apps.document";
        readonly IClientService service;
        public FilesResource(IClientService service) { this.service = service; }

        public virtual ListRequest List() => new ListRequest(service);
        public virtual GetRequest Get(string fileId) => new GetRequest(service, fileId);
        public virtual InsertRequest Insert(File body) => new InsertRequest(service, body);
        public virtual InsertMediaUpload Insert(File body, Stream stream, string contentType) => new InsertMediaUpload(service, body, stream, contentType);
        public virtual UpdateMediaUpload Update(File body, string fileId, Stream stream, string contentType) => new UpdateMediaUpload(service, body, fileId, stream, contentType);
        public virtual ExportRequest Export(string fileId, string mimeType) => new ExportRequest(service, fileId, mimeType);
        public virtual DeleteRequest Delete(string fileId) => new DeleteRequest(service, fileId);

        static File Find(Account account, string fileId, IClientService service)
        {
            if (fileId == null || !account.Files.TryGetValue(fileId, out var rec)) throw Store.Error(service, HttpStatusCode.NotFound, "File not found: " + fileId);
            return rec.Item;
        }

        /// <summary>Stores a file's metadata (and content when given) with new stamps and etag.</summary>
        static File Save(Account account, File file, string content)
        {
            var seq = account.Next();
            var now = DateTimeOffset.UtcNow;
            file.Id = file.Id ?? Store.NewId(28);
            file.ETag = account.ETag(seq);
            file.CreatedDateRaw = file.CreatedDateRaw ?? Utilities.GetStringFromDateTimeOffset(now);
            file.ModifiedDateDateTimeOffset = now;
            file.SelfLink = "https://www.googleapis.com/drive/v2/files/" + file.Id;
            file.AlternateLink = "https://docs.google.com/" + (file.MimeType == DocumentType ? "document/d/" : "file/d/") + file.Id + "/edit";
            file.Labels = file.Labels ?? new File.LabelsData { Trashed = false };
            if (file.Parents == null || file.Parents.Count == 0) file.Parents = new List<ParentReference> { new ParentReference { Id = "root", IsRoot = true } };
            if (content != null)
                account.Contents[file.Id] = content;
            account.Files[file.Id] = new Rec<File> { Seq = seq, Item = file };
            return file;
        }

        static string Read(Stream stream)
        {
            using (var reader = new StreamReader(stream, Encoding.UTF8, true, 4096, true)) return reader.ReadToEnd();
        }

        /// <summary>Lists the files that match a query made of "and"-joined terms: 'id' in parents, trashed = b,
        /// title = 's', title contains 's', mimeType = / != 's'.</summary>
        public class ListRequest : StandInRequest<FileList>
        {
            public ListRequest(IClientService service) : base(service, "list", "GET", "files") { }
            public virtual string Q { get; set; }
            public virtual string PageToken { get; set; }

            protected override FileList Run(Account account)
            {
                IEnumerable<File> files = account.Files.Values.OrderBy(x => x.Seq).Select(x => x.Item);
                foreach (var term in Regex.Split(Q ?? "", @"\s+and\s+", RegexOptions.IgnoreCase).Where(x => x.Trim().Length > 0))
                {
                    var m = Regex.Match(term.Trim(), @"^(?:'((?:[^'\\]|\\.)*)'\s+in\s+parents|(trashed)\s*=\s*(true|false)|(title|mimeType)\s*(=|!=|contains)\s*'((?:[^'\\]|\\.)*)')$");
                    if (!m.Success) throw Error(HttpStatusCode.BadRequest, "Invalid query");
                    if (m.Groups[1].Success)
                    {
                        var parent = Regex.Unescape(m.Groups[1].Value);
                        files = files.Where(f => f.Parents.Any(p => p.Id == parent || (parent == "root" && p.IsRoot == true)));
                    }
                    else if (m.Groups[2].Success)
                    {
                        var trashed = m.Groups[3].Value == "true";
                        files = files.Where(f => (f.Labels?.Trashed == true) == trashed);
                    }
                    else
                    {
                        var value = Regex.Replace(m.Groups[6].Value, @"\\(.)", "$1");
                        Func<File, string> field = m.Groups[4].Value == "title" ? (Func<File, string>)(f => f.Title) : f => f.MimeType;
                        var op = m.Groups[5].Value;
                        files = files.Where(f => op == "=" ? field(f) == value : op == "!=" ? field(f) != value : (field(f) ?? "").IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
                    }
                }
                var items = Store.Page(files.ToList(), PageToken, 100, out string next);
                return new FileList { Items = items, NextPageToken = next };
            }
        }

        public class GetRequest : StandInRequest<File>
        {
            readonly string fileId;
            public GetRequest(IClientService service, string fileId) : base(service, "get", "GET", "files/{fileId}") { this.fileId = fileId; }

            protected override File Run(Account account) => Find(account, fileId, Service);

            /// <summary>The file's content (alt=media); a Google document has none to download and must be exported.</summary>
            public void Download(Stream stream)
            {
                // Failures are thrown from here, where the library's Download returns an
                // IDownloadProgress that carries the failure.
                var content = Store.Run(Service, account =>
                {
                    var file = Find(account, fileId, Service);
                    if (file.MimeType.StartsWith("application/vnd.google-apps")) throw Error(HttpStatusCode.Forbidden, "Only files with binary content can be downloaded. Use Export with Docs Editors files.");
                    return account.Contents.TryGetValue(fileId, out var text) ? text : "";
                });
                var bytes = Encoding.UTF8.GetBytes(content);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        public class ExportRequest : StandInRequest<string>
        {
            readonly string fileId, mimeType;
            public ExportRequest(IClientService service, string fileId, string mimeType) : base(service, "export", "GET", "files/{fileId}/export") { this.fileId = fileId; this.mimeType = mimeType; }

            /// <summary>A document's text as text/plain (with the byte-order mark Drive puts first).</summary>
            protected override string Run(Account account)
            {
                var file = Find(account, fileId, Service);
                // Only text/plain of a Google document can be exported here; the real export also
                // serves other formats, such as PDF or HTML.
                if (file.MimeType != DocumentType || mimeType != "text/plain") throw Error(HttpStatusCode.BadRequest, "Export only supports Docs Editors files.");
                return "\uFEFF" + (account.Contents.TryGetValue(fileId, out var text) ? text : "");
            }

            public void Download(Stream stream)
            {
                var bytes = Encoding.UTF8.GetBytes(Execute());
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>Creates a file with metadata only (a folder, for one).</summary>
        public class InsertRequest : StandInRequest<File>
        {
            readonly File body;
            public InsertRequest(IClientService service, File body) : base(service, "insert", "POST", "files") { this.body = body; }

            protected override File Run(Account account)
            {
                var file = Store.Clone(body);
                file.Id = null;
                file.MimeType = file.MimeType ?? "application/octet-stream";
                return Save(account, file, file.MimeType == FolderType ? null : "");
            }
        }

        /// <summary>An upload of a stream's text with the file's metadata, reported as the served upload classes report it.</summary>
        public abstract class MediaUpload
        {
            readonly Stream stream;
            protected readonly IClientService service;
            protected readonly File body;
            protected readonly string contentType;
            protected MediaUpload(IClientService service, File body, Stream stream, string contentType) { this.service = service; this.body = body; this.stream = stream; this.contentType = contentType; }
            public File ResponseBody { get; private set; }

            protected abstract File Apply(Account account, string content);

            public IUploadProgress Upload()
            {
                try
                {
                    // The stream is decoded as UTF-8 text, so bytes that are not valid UTF-8 are
                    // replaced and a leading byte-order mark is dropped. BytesSent counts the
                    // re-encoded text, not the stream's length.
                    var content = Read(stream);
                    ResponseBody = Store.Run(service, account => Apply(account, content));
                    return new UploadProgress { Status = UploadStatus.Completed, BytesSent = Encoding.UTF8.GetByteCount(content) };
                }
                catch (Exception e)
                {
                    return new UploadProgress { Status = UploadStatus.Failed, Exception = e };
                }
            }
        }

        public class InsertMediaUpload : MediaUpload
        {
            public InsertMediaUpload(IClientService service, File body, Stream stream, string contentType) : base(service, body, stream, contentType) { }
            /// <summary>Whether to convert the upload to a Google document.</summary>
            public virtual bool? Convert { get; set; }

            protected override File Apply(Account account, string content)
            {
                var file = Store.Clone(body);
                file.Id = null;
                // Only text/plain uploads are converted here; the real service converts more kinds
                // of upload to Google formats.
                file.MimeType = Convert == true && contentType == "text/plain" ? DocumentType : file.MimeType ?? contentType;
                return Save(account, file, content);
            }
        }

        /// <summary>Replaces the metadata and content; a Google document stays one.</summary>
        public class UpdateMediaUpload : MediaUpload
        {
            readonly string fileId;
            public UpdateMediaUpload(IClientService service, File body, string fileId, Stream stream, string contentType) : base(service, body, stream, contentType) { this.fileId = fileId; }
            /// <summary>
            /// Ignored: no revisions are kept, so the content is simply replaced.
            /// </summary>
            public virtual bool? NewRevision { get; set; }

            protected override File Apply(Account account, string content)
            {
                var old = Find(account, fileId, service);
                var file = Store.Clone(body);
                file.Id = fileId;
                file.CreatedDateRaw = old.CreatedDateRaw;
                file.MimeType = old.MimeType == DocumentType ? DocumentType : file.MimeType ?? contentType;
                file.Parents = file.Parents ?? old.Parents;
                return Save(account, file, content);
            }
        }

        /// <summary>Deletes the file for good (a folder takes its children with it).</summary>
        public class DeleteRequest : StandInRequest<string>
        {
            readonly string fileId;
            public DeleteRequest(IClientService service, string fileId) : base(service, "delete", "DELETE", "files/{fileId}") { this.fileId = fileId; }

            protected override string Run(Account account)
            {
                Find(account, fileId, Service);
                // Only the file and its direct children are removed; the real delete also removes
                // deeper descendants of a folder that the user owns.
                foreach (var id in account.Files.Values.Where(x => x.Item.Id == fileId || x.Item.Parents.Any(p => p.Id == fileId)).Select(x => x.Item.Id).ToList())
                {
                    account.Files.Remove(id);
                    account.Contents.Remove(id);
                }
                account.Next();
                return "";
            }
        }
    }
}
