using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Drive.v2;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using File = Google.Apis.Drive.v2.Data.File;

namespace GoogleLib.Service
{
	/// <summary>
	/// Drive documents as notes: the files of one folder (its id; empty means the root), read as
	/// text, written from a local file. Signs in like the other services, with its token stored
	/// under user name + "@Google.Api.Drive".
	/// </summary>
	public class DocumentService
	{
		public const string FolderMimeType = "application/vnd.google-apps.folder";
		public AuthMode AuthMode { get; set; } = AuthMode.InternetExplorer;
		private BaseClientService.Initializer _authenticator;
		private FileDataStore _dataStore;
		private string _userName;

		public DocumentService(string appName = "torraLia")
		{
			_dataStore = new FileDataStore(appName);
		}

		public void Initialize(string userName, string appName = "torraLia")
		{
			if (string.IsNullOrEmpty(userName))
				throw new Exception("Missing required username");
			_userName = userName;
			_dataStore = new FileDataStore(appName);
			var secrets = new ClientSecrets { ClientId = KeyChain.ClientID, ClientSecret = KeyChain.SecretKey };
			UserCredential credential;
			try
			{
				credential = TaskService.AuthorizeAsyncCore(secrets, new[] { DriveService.Scope.Drive }, userName,
					userName + "@Google.Api.Drive", CancellationToken.None, AuthMode, _dataStore);
				if (credential == null) return;
			}
			catch (AggregateException ex) { throw new AuthorizationFailed(ex.InnerExceptions[0].Message); }
			catch (Exception ex) { throw new AuthorizationFailed(ex.Message); }

			_authenticator = new BaseClientService.Initializer()
			{
				HttpClientInitializer = credential,
				ApplicationName = "torraLia"
			};
		}

		public void Unauthorize(string userName)
		{
			_dataStore.DeleteAsync<TokenResponse>(userName + "@Google.Api.Drive").Wait();
		}

		public bool IsAuthorized(string userName)
		{
			if (string.IsNullOrEmpty(userName)) return false;
			var t = _dataStore.GetAsync<TokenResponse>(userName + "@Google.Api.Drive");
			return (t != null && t.Result != null);
		}

		private DriveService Service()
		{
			if (_authenticator == null) throw new Exception("Service not initialized");
			return new DriveService(_authenticator);
		}

		private static string Quote(string s)
		{
			return "'" + (s ?? "").Replace("\\", "\\\\").Replace("'", "\\'") + "'";
		}

		private static string Folder(string folderUri)
		{
			return string.IsNullOrEmpty(folderUri) ? "root" : folderUri;
		}

		/// <summary>
		/// Every page of a query, trashed files left out.
		/// </summary>
		private IEnumerable<File> Query(string q)
		{
			var request = Service().Files.List();
			request.Q = q + " and trashed = false";
			do
			{
				var list = request.Execute();
				if (list.Items == null) yield break;
				foreach (var file in list.Items) yield return file;
				request.PageToken = list.NextPageToken;
			} while (request.PageToken != null);
		}

		/// <summary>
		/// The user's folders, for choosing where notes go.
		/// </summary>
		public IEnumerable<File> GetFolders()
		{
			return Query("mimeType = " + Quote(FolderMimeType));
		}

		public IEnumerable<File> GetFiles(string folderUri)
		{
			return Query(Quote(Folder(folderUri)) + " in parents and mimeType != " + Quote(FolderMimeType)).ToList();
		}

		public IEnumerable<File> FindDocument(string title, string folderUri)
		{
			return Query("title = " + Quote(title) + " and " + Quote(Folder(folderUri)) + " in parents and mimeType != " + Quote(FolderMimeType)).ToList();
		}

		/// <summary>
		/// Null when the file is gone or in the trash.
		/// </summary>
		public File GetFile(string id)
		{
			try
			{
				var file = Service().Files.Get(id).Execute();
				return file.Labels?.Trashed == true ? null : file;
			}
			catch (Google.GoogleApiException e)
			{
				if (e.HttpStatusCode == System.Net.HttpStatusCode.NotFound) return null;
				throw;
			}
		}

		/// <summary>
		/// Appends the file's text: a Google document is exported as mimeType, any other file is
		/// downloaded as it is. A leading byte-order mark is dropped.
		/// </summary>
		public void ReadFile(File file, ref StringBuilder content, string mimeType)
		{
			using (var stream = new MemoryStream())
			{
				if (file.MimeType != null && file.MimeType.StartsWith("application/vnd.google-apps"))
					Service().Files.Export(file.Id, mimeType).Download(stream);
				else
					Service().Files.Get(file.Id).Download(stream);
				stream.Position = 0;
				using (var reader = new StreamReader(stream, Encoding.UTF8, true))
					content.Append(reader.ReadToEnd());
			}
		}

		/// <summary>
		/// Uploads path as a new file in the folder; with allowConversion a text file becomes a
		/// Google document.
		/// </summary>
		public File InsertFile(string title, string description, string folderUri, string mimeType, string path, bool allowConversion)
		{
			var file = new File
			{
				Title = title,
				Description = description,
				MimeType = mimeType,
				Parents = new List<Google.Apis.Drive.v2.Data.ParentReference> { new Google.Apis.Drive.v2.Data.ParentReference { Id = Folder(folderUri) } }
			};
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				var request = Service().Files.Insert(file, stream, mimeType);
				request.Convert = allowConversion;
				var progress = request.Upload();
				if (progress.Exception != null) throw progress.Exception;
				return request.ResponseBody;
			}
		}

		/// <summary>
		/// Replaces the file's title and content in place; it keeps its format.
		/// </summary>
		public File UpdateFile(File file, string folderUri, string mimeType, string path, bool newRevision)
		{
			var body = new File { Title = file.Title, Description = file.Description, MimeType = mimeType, Parents = file.Parents };
			using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read))
			{
				var request = Service().Files.Update(body, file.Id, stream, mimeType);
				request.NewRevision = newRevision;
				var progress = request.Upload();
				if (progress.Exception != null) throw progress.Exception;
				return request.ResponseBody;
			}
		}

		public void DeleteFile(File file)
		{
			Service().Files.Delete(file.Id).Execute();
		}
	}
}
