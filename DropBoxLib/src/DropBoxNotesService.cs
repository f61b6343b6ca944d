/*
 * Wraps the Dropbox SDK to store notes as UTF-8 text files. Authorize loads a token cached per
 * user under DataPath, or else runs the browser flow and caches the result. It then builds the
 * DropboxClient and loads the account. Each public call authorizes first when no account is
 * loaded, so Credentials and DataPath must be set before any call. Async SDK calls are blocked on
 * with .Result, and several methods rethrow the first inner exception of the AggregateException.
 */
using DropBoxLib.Auth;
using Dropbox.Api;
using Dropbox.Api.Files;
using Dropbox.Api.FileProperties;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;

namespace DropBoxLib
{
    public class DropBoxNotesService
    {
        #region Fields

        /// <summary>
        /// Null until Authorize succeeds; the other methods use it only after their authorize
        /// check.
        /// </summary>
        private DropboxClient _dropBoxClient;
        private const string _consumerApiKey = "YOUR_DROPBOX_APP_KEY";
        private const string _consumerSecret = "YOUR_DROPBOX_APP_SECRET";
        private string _dataPath;
        private IWebProxy _proxy;
        private Auth.AccessTokenResponse _token;
        /// <summary>
        /// A non-null value marks the service as authorized; the public methods test this before
        /// every call.
        /// </summary>
        private Dropbox.Api.Users.FullAccount _userAccount;

        #endregion Fields

        #region Properties

        /// <summary>
        /// Only UserName is used here, to name the token cache file.
        /// </summary>
        public NetworkCredential Credentials { get; set; }

        public string DataPath
        {
            get
            {
                return _dataPath;
            }

            set
            {
                _dataPath = value;
            }
        }

        public IWebProxy Proxy
        {
            get
            {
                return _proxy;
            }
            set
            {
                _proxy = value;
            }
        }

        #endregion Properties

        #region Public Methods

        /// <summary>
        /// Authorize with the shipped in Consumer keys
        /// </summary>
        public Dropbox.Api.Users.FullAccount Authorize()
        {
            // Keeps a cached token when present and prompts only when none can be read.
            return Authorize(false);
        }

        /// <summary>
        /// Only tests that the cache file exists; it neither reads the token nor contacts Dropbox.
        /// </summary>
        public bool IsAuthorized()
        {
            // For UserName "user1" the file is dropbox.user1.tkn.x inside DataPath.
            var tokenCacheFile = "dropbox." + Credentials.UserName + ".tkn.x";
            tokenCacheFile = Path.Combine(_dataPath, tokenCacheFile);

            return File.Exists(tokenCacheFile);
        }
        /// <summary>
        /// Authorize with the shipped in Consumer keys
        /// </summary>
        public Dropbox.Api.Users.FullAccount Authorize(bool reauthorize)
        {

            var tokenCacheFile = "dropbox." + Credentials.UserName + ".tkn.x";
            tokenCacheFile = Path.Combine(_dataPath, tokenCacheFile);

            // Unreadable or invalid JSON leaves _token null so the interactive flow runs below.
            if (!reauthorize && File.Exists(tokenCacheFile))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(tokenCacheFile))
                    {
                        _token = JsonConvert.DeserializeObject<Auth.AccessTokenResponse>(sr.ReadToEnd());
                    }
                }
                catch
                {
                    _token = null;
                }
            }
            if (reauthorize || _token == null)
            {
                // The old cache is removed first, so a failed flow leaves no stale token behind.
                if (File.Exists(tokenCacheFile))
                {
                    File.Delete(tokenCacheFile);
                }
                try
                {
                    var receiver = new NativeServiceCodeReceiver();
                    _token = receiver.GetAuthToken();
                    using (StreamWriter sw = new StreamWriter(tokenCacheFile))
                    {
                        // Stores the token as JSON, including expires_in as an absolute DateTime,
                        // for the next Authorize.
                        sw.WriteLine(JsonConvert.SerializeObject(_token));
                    }
                }
                catch (WebException ex)
                {
                    string responseFromServer = "";
                    // Reads the token endpoint's error body; if it holds an error element after
                    // JSON-to-XML conversion, that element's text becomes the message, otherwise
                    // the raw body does.
                    using (StreamReader reader = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        responseFromServer = reader.ReadToEnd();
                    }
                    XmlNode error = null;
                    try
                    {
                        error = JsonConvert.DeserializeXmlNode(responseFromServer, "Response").SelectSingleNode("//error");
                    }
                    catch
                    {
                    }
                    if (error != null)
                    {
                        throw new Exception(error.InnerText);
                    }
                    else
                    {
                        throw new Exception(responseFromServer);
                    }

                }
                catch
                {
                    throw;
                }
            }

            // Gives the SDK the refresh token, expiry and app key/secret so it can renew the
            // access token itself.
            _dropBoxClient = new DropboxClient(_token.access_token, _token.refresh_token, _token.expires_in, _consumerApiKey, _consumerSecret);

            // Setting _userAccount here is what later calls check to skip authorizing again.
            _userAccount = _dropBoxClient.Users.GetCurrentAccountAsync().Result;
            return _userAccount;
        }

        /// <summary>
        /// With includeSubfolders, only leaf folders are returned: if the root holds /a (containing
        /// /a/b) and /d, the result is [/a/b, /d].
        /// </summary>
        public List<string> getFolders(string rootFolder, bool includeSubfolders)
        {
            if (_userAccount == null)
            {
                Authorize();
            }
            var dir = new List<string>();

            ListFolderResult list = null;

            try
            {
                Trace.WriteLine(rootFolder);
                // Lists one level only (recursive false); subfolders are reached through the
                // recursion below.
                list = _dropBoxClient.Files.ListFolderAsync(rootFolder, false, false, false, false, true).Result;
            }
            catch (Exception ex)
            {
                // A failed listing yields an empty list, so in recursion that folder is counted as
                // a leaf.
                Trace.WriteLine(ex.Message);
                return dir;
            }


            foreach (var item in list.Entries)
            {
                if (item.IsFolder)
                {

                    if (includeSubfolders)
                    {
                        var subFolders = getFolders(item.PathDisplay, true);
                        // No subfolders means this folder is itself a leaf and is added.
                        if (subFolders.Count == 0)
                        {
                            dir.Add(item.PathDisplay);
                        }
                        else
                        {
                            dir.AddRange(subFolders);
                        }
                    }
                    else
                    {
                        dir.Add(item.PathDisplay);
                    }
                }
            }
            return dir;
        }


        public bool PathExists(string path)
        {
            if (_userAccount == null)
            {
                Authorize();
            }
            try
            {

                // Only the absence of an exception matters; the metadata itself is discarded.
                var itm = _dropBoxClient.Files.GetMetadataAsync(path).Result;
            }
            catch (AggregateException ex)
            {

                // Dropbox reports a missing path with an error text starting "path/not_found/";
                // any other error is rethrown unwrapped.
                if (ex.InnerExceptions[0].Message.StartsWith("path/not_found/"))
                {
                    return false;
                }
                else
                {
                    throw ex.InnerExceptions[0];
                }

            }
            return true;
        }
        public void CreateFolder(string folderPath)
        {
            if (_userAccount == null)
            {
                Authorize();
            }


            try
            {
                // Checking first means an existing folder is left alone rather than raising a
                // conflict error.
                if (!PathExists(folderPath))
                {
                    var createdFolder = _dropBoxClient.Files.CreateFolderV2Async(folderPath).Result;
                }
            }

            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }

        public void Delete(string path)
        {
            if (_userAccount == null)
            {
                Authorize();
            }
            // Deletes a file or folder; failures surface as an AggregateException, not unwrapped.
            var result = _dropBoxClient.Files.DeleteV2Async(path).Result;
        }

        public List<FileMetadata> GetFiles(string folderPath)
        {
            if (_userAccount == null)
            {
                Authorize();
            }
            var ret = new List<FileMetadata>();
            // One non-recursive listing; only its non-folder entries are kept.
            var list = _dropBoxClient.Files.ListFolderAsync(folderPath, false, false, false, false, true).Result;

            foreach (var item in list.Entries)
            {
                if (!item.IsFolder)
                {
                    ret.Add(item as FileMetadata);
                }
            }
            return ret;
        }

        public List<FileMetadata> FindFile(string folderPath, string title)
        {
            if (_userAccount == null)
            {
                Authorize();
            }
            var files = GetFiles(folderPath);
            var ret = new List<FileMetadata>();

            foreach (var item in files)
            {
                if (item.IsFile)
                {
                    // Matches if the sanitized name without extension equals the sanitized title,
                    // or the full name equals the title, ignoring case; title "a:b" matches
                    // "a_b.txt".
                    if (string.Compare(Path.GetFileNameWithoutExtension(MakeSafeFileName(item.Name)), MakeSafeFileName(title), true) == 0
                        || string.Compare(item.Name, title, true) == 0
                        )
                    {
                        ret.Add(item);
                    }
                }
            }
            return ret;
        }

        public FileMetadata GetFileInfo(string filePath)
        {
            if (_userAccount == null)
            {
                Authorize();
            }
            var mdata = _dropBoxClient.Files.GetMetadataAsync(filePath).Result;
            // The cast gives null when the path is a folder.
            return mdata as Dropbox.Api.Files.FileMetadata;
        }

        public Dropbox.Api.Files.RelocationResult RenameFile(string path1, string path2)
        {
            if (_userAccount == null)
            {
                Authorize();
            }
            // Moves or renames path1 to path2.
            var res = _dropBoxClient.Files.MoveV2Async(path1, path2).Result;
            return res;
        }

        public FileMetadata UploadFile(string path, string content)
        {
            if (_userAccount == null)
            {
                Authorize();
            }
            using (var mstr = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content)))
            {
                // Overwrite replaces any existing file at the path.
                var uploadarg = new UploadArg(path, WriteMode.Overwrite.Instance);
                try
                {
                    var fileMetadataTask = _dropBoxClient.Files.UploadAsync(uploadarg, mstr).Result;
                    // The upload result is discarded and fresh metadata is fetched with a second
                    // call.
                    return this.GetFileInfo(path);
                }
                catch (AggregateException ex)
                {
                    throw ex.InnerExceptions[0];
                }
            }
        }

        public string DownloadFile(string path)
        {
            if (_userAccount == null)
            {
                Authorize();
            }

            try
            {
                var response = _dropBoxClient.Files.DownloadAsync(path).Result;
                var buffer = response.GetContentAsByteArrayAsync().Result;
                // Decodes as UTF-8, matching the encoding UploadFile writes.
                return System.Text.Encoding.UTF8.GetString(buffer);
            }
            catch (AggregateException ex)
            {
                throw ex.InnerExceptions[0];
            }
        }
        /// <summary>
        /// Replaces each of nine characters with "_", e.g. "a/b?c" becomes "a_b_c"; a null name
        /// throws.
        /// </summary>
        public static String MakeSafeFileName(String fileName)
        {
            fileName = fileName.Replace("/", "_");
            fileName = fileName.Replace("\\", "_");
            fileName = fileName.Replace("\"", "_");
            fileName = fileName.Replace("*", "_");
            fileName = fileName.Replace(":", "_");
            fileName = fileName.Replace("?", "_");
            fileName = fileName.Replace(">", "_");
            fileName = fileName.Replace("<", "_");
            fileName = fileName.Replace("|", "_");
            return fileName;
        }


        #endregion Public Methods
    }
}
