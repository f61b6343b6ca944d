// Stand-in for the Dropbox SDK (Dropbox.Api): the members DropBoxLib's DropBoxNotesService and its receiver call.
// Instead of HTTPS calls, an account's Dropbox is the folder <DROPBOX_STANDIN_DIR>/<access token>/
// (default under the user's local application data); a token with no such folder is refused as the
// service refuses an invalid token. Paths are Dropbox paths ("" or "/a/b"); errors carry Dropbox's
// error summaries ("path/not_found/", "path/conflict/folder/"), and the async calls fail as the SDK's
// do (the Task faults, .Result throws AggregateException).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Dropbox.Api
{
    public enum OAuthResponseType { Code, Token }

    public enum TokenAccessType { Legacy, Online, Offline }

    public class DropboxException : Exception
    {
        public DropboxException(string message) : base(message) { }
    }

    public class AuthException : DropboxException
    {
        public AuthException(string message) : base(message) { }
    }

    public static class DropboxOAuth2Helper
    {
        public static Uri GetAuthorizeUri(OAuthResponseType oauthResponseType, string clientId, Uri redirectUri = null, string state = null, TokenAccessType tokenAccessType = TokenAccessType.Legacy)
        {
            return new Uri("https://www.dropbox.com/oauth2/authorize?response_type=" + (oauthResponseType == OAuthResponseType.Code ? "code" : "token")
                + "&client_id=" + Uri.EscapeDataString(clientId)
                + (redirectUri == null ? "" : "&redirect_uri=" + Uri.EscapeDataString(redirectUri.ToString()))
                + (state == null ? "" : "&state=" + Uri.EscapeDataString(state))
                + (tokenAccessType == TokenAccessType.Legacy ? "" : "&token_access_type=" + tokenAccessType.ToString().ToLowerInvariant()));
        }
    }

    public class DropboxClient
    {
        /// <summary>
        /// The refresh token, expiry time, app key and app secret are ignored here; the SDK's
        /// client uses them to renew an expired access token.
        /// </summary>
        public DropboxClient(string oauth2AccessToken, string oauth2RefreshToken, DateTime oauth2AccessTokenExpiresAt, string appKey, string appSecret)
        {
            string folder = Environment.GetEnvironmentVariable("DROPBOX_STANDIN_DIR")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DropboxStandIn");
            string root = Path.Combine(folder, oauth2AccessToken ?? "");
            Users = new Users.UsersUserRoutes(root, oauth2AccessToken);
            Files = new Files.FilesUserRoutes(root);
        }

        public Users.UsersUserRoutes Users { get; private set; }
        public Files.FilesUserRoutes Files { get; private set; }
    }
}

namespace Dropbox.Api.Users
{
    public class FullAccount { }

    public class UsersUserRoutes
    {
        private readonly string _root;
        private readonly string _token;

        internal UsersUserRoutes(string root, string token)
        {
            _root = root;
            _token = token;
        }

        /// <summary>The account of the token.</summary>
        public Task<FullAccount> GetCurrentAccountAsync()
        {
            return Task.Run(() =>
            {
                if (string.IsNullOrEmpty(_token) || !Directory.Exists(_root)) throw new AuthException("invalid_access_token/");
                // The account carries no data in this stub, while the SDK's FullAccount holds the
                // account id, name and email.
                return new FullAccount();
            });
        }
    }
}

namespace Dropbox.Api.FileProperties
{
    /// <summary>Only named by a using of DropBoxNotesService; nothing calls it.</summary>
    public class PropertyGroup
    {
    }
}

namespace Dropbox.Api.Files
{
    public abstract class Metadata
    {
        public string Name { get; set; }
        public string PathDisplay { get; set; }
        public virtual bool IsFile => false;
        public virtual bool IsFolder => false;
    }

    public class FileMetadata : Metadata
    {
        public override bool IsFile => true;
    }

    public class FolderMetadata : Metadata
    {
        public override bool IsFolder => true;
    }

    public class ListFolderResult
    {
        public IList<Metadata> Entries { get; set; }
    }

    public class CreateFolderResult { }
    public class DeleteResult { }
    public class RelocationResult { }

    public class WriteMode
    {
        public class Overwrite : WriteMode
        {
            public static readonly Overwrite Instance = new Overwrite();
        }
    }

    public class UploadArg
    {
        public UploadArg(string path, WriteMode mode = null)
        {
            Path = path;
            Mode = mode;
        }

        public string Path { get; private set; }
        public WriteMode Mode { get; private set; }
    }

    public class DownloadResponse
    {
        private readonly byte[] _content;

        internal DownloadResponse(byte[] content)
        {
            _content = content;
        }

        public Task<byte[]> GetContentAsByteArrayAsync() => Task.FromResult(_content);
    }

    public class FilesUserRoutes
    {
        private readonly string _root;

        internal FilesUserRoutes(string root)
        {
            _root = root;
        }

        /// <summary>Local path of a Dropbox path; the token's folder must exist.</summary>
        private string Local(string path)
        {
            if (!Directory.Exists(_root)) throw new AuthException("invalid_access_token/");
            // Paths are resolved by the local file system, so their case may matter here, whereas
            // Dropbox matches paths without regard to case.
            string relative = (path ?? "").Trim('/');
            if (relative.Split('/').Any(p => p == ".." || p == ".")) throw new DropboxException("path/malformed_path/");
            return Path.Combine(_root, "files", relative.Replace('/', Path.DirectorySeparatorChar));
        }

        private Metadata Describe(string local)
        {
            string relative = local.Substring(Path.Combine(_root, "files").Length).Replace(Path.DirectorySeparatorChar, '/');
            string display = "/" + relative.Trim('/');
            if (Directory.Exists(local))
                return new FolderMetadata { Name = Path.GetFileName(local), PathDisplay = display };
            return new FileMetadata { Name = Path.GetFileName(local), PathDisplay = display };
        }

        private static bool Exists(string local) => File.Exists(local) || Directory.Exists(local);

        public Task<ListFolderResult> ListFolderAsync(string path, bool recursive, bool includeMediaInfo, bool includeDeleted, bool includeHasExplicitSharedMembers, bool includeMountedFolders)
        {
            return Task.Run(() =>
            {
                string local = Local(path);
                if (path.Trim('/').Length == 0) Directory.CreateDirectory(local);
                if (!Directory.Exists(local)) throw new DropboxException("path/not_found/");
                // All entries come back at once and includeDeleted is ignored; the SDK's result
                // also has a cursor and HasMore for paging and can list deleted entries.
                var entries = Directory.EnumerateFileSystemEntries(local, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                    .OrderBy(e => e, StringComparer.Ordinal).Select(Describe).ToList();
                return new ListFolderResult { Entries = entries };
            });
        }

        public Task<Metadata> GetMetadataAsync(string path)
        {
            return Task.Run(() =>
            {
                string local = Local(path);
                if (!Exists(local)) throw new DropboxException("path/not_found/");
                return Describe(local);
            });
        }

        public Task<CreateFolderResult> CreateFolderV2Async(string path)
        {
            return Task.Run(() =>
            {
                string local = Local(path);
                if (Exists(local)) throw new DropboxException("path/conflict/folder/");
                Directory.CreateDirectory(local);
                // The result is empty here; the SDK's CreateFolderResult holds the new folder's
                // metadata.
                return new CreateFolderResult();
            });
        }

        public Task<DeleteResult> DeleteV2Async(string path)
        {
            return Task.Run(() =>
            {
                string local = Local(path);
                if (!Exists(local)) throw new DropboxException("path_lookup/not_found/");
                // The item is removed for good, whereas Dropbox keeps deleted files restorable,
                // and the result carries no metadata as the SDK's does.
                if (Directory.Exists(local)) Directory.Delete(local, true); else File.Delete(local);
                return new DeleteResult();
            });
        }

        public Task<RelocationResult> MoveV2Async(string fromPath, string toPath)
        {
            return Task.Run(() =>
            {
                string from = Local(fromPath), to = Local(toPath);
                if (!Exists(from)) throw new DropboxException("from_lookup/not_found/");
                if (Exists(to)) throw new DropboxException("to/conflict/file/");
                if (!Directory.Exists(Path.GetDirectoryName(to))) throw new DropboxException("to/not_found/");
                if (Directory.Exists(from)) Directory.Move(from, to); else File.Move(from, to);
                return new RelocationResult();
            });
        }

        public Task<FileMetadata> UploadAsync(UploadArg upload, Stream body)
        {
            return Task.Run(() =>
            {
                string local = Local(upload.Path);
                if (Directory.Exists(local)) throw new DropboxException("path/conflict/folder/");
                if (File.Exists(local) && !(upload.Mode is WriteMode.Overwrite)) throw new DropboxException("path/conflict/file/");
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                using (var file = File.Create(local)) body.CopyTo(file);
                return (FileMetadata)Describe(local);
            });
        }

        public Task<DownloadResponse> DownloadAsync(string path)
        {
            return Task.Run(() =>
            {
                string local = Local(path);
                // A folder gives path/not_found/ here, where Dropbox answers path/not_file/.
                if (!File.Exists(local)) throw new DropboxException("path/not_found/");
                return new DownloadResponse(File.ReadAllBytes(local));
            });
        }
    }
}
