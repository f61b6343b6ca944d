using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using GoogleLib.Models.Keep;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ObjectCache;

namespace GoogleLib.Service
{
	/// <summary>
	/// Google Keep through its change feed: the account's nodes (notes, list items) and labels are
	/// kept in a cache under Cache\Keep\&lt;user&gt; with the feed version they were read at. Writes
	/// (AddNote, DeleteNode, new labels) are only queued; Sync sends them with the version and
	/// merges what the server returns. A deleted node comes back marked and is dropped here; the
	/// server removes it on its next sync.
	/// </summary>
	public class KeepService : IDisposable
	{
		private static string BaseUri = ConfigurationManager.AppSettings["KeepBaseUri"] ?? "https://www.googleapis.com/notes/v1/";
		private static string AuthUri = ConfigurationManager.AppSettings["KeepAuthUri"] ?? "https://android.clients.google.com/auth";
		private readonly JsonObjectCache _cache;
		private readonly string _appName;
		private Dictionary<string, GKNote> _nodes;
		private List<GKLabel> _labels;
		private readonly List<GKNote> _pendingNodes = new List<GKNote>();
		private readonly List<GKLabel> _pendingLabels = new List<GKLabel>();

		public NetworkCredential Credentials { get; set; }

		public static KeepService CreateInstance(string cacheDir, string userName, string appName = "torraLia", bool fipsComplaint = false)
		{
			JsonObjectCache cache = new JsonObjectCache(Path.Combine(cacheDir, "Cache\\Keep", userName ?? ""), JsonObjectCache.CacheMode.Storage, "cache");
			cache.ObjectType = JsonObjectCache.CacheObjectType.Memory;
			cache.fipsCompliance = fipsComplaint;
			return new KeepService(cache, appName);
		}

		public KeepService(JsonObjectCache cache, string appName = "torraLia")
		{
			_cache = cache;
			_appName = appName;
			Load();
		}

		/// <summary>
		/// Signs in with Credentials unless a token is stored; the token is kept in the cache.
		/// </summary>
		public void Initialize()
		{
			if (_cache.GetObject<string>("token", "#auth") != null)
				return;
			if (Credentials == null || string.IsNullOrEmpty(Credentials.UserName))
				throw new AuthorizationFailed("Missing required username");
			string reply;
			try
			{
				using (WebClient client = new WebClient())
				{
					client.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
					reply = client.UploadString(AuthUri, "accountType=HOSTED_OR_GOOGLE&service=" + Uri.EscapeDataString("oauth2:https://www.googleapis.com/auth/memento")
						+ "&app=" + Uri.EscapeDataString(_appName) + "&Email=" + Uri.EscapeDataString(Credentials.UserName) + "&Passwd=" + Uri.EscapeDataString(Credentials.Password ?? ""));
				}
			}
			catch (WebException ex)
			{
				throw new AuthorizationFailed("Keep sign in failed: " + ex.Message);
			}
			string token = reply.Split('\n').Where(x => x.StartsWith("Auth=")).Select(x => x.Substring(5).Trim()).FirstOrDefault();
			if (string.IsNullOrEmpty(token))
				throw new AuthorizationFailed("Keep sign in failed: no token");
			_cache.AddObject("token", token, "#auth");
		}

		/// <summary>
		/// Forgets the stored token and the cached account, so the next Initialize signs in again
		/// and the next Sync reads everything.
		/// </summary>
		public void Unauthorize()
		{
			_cache.RemoveObject<string>("token", "#auth");
			_cache.RemoveObject<string>("version", "#keep");
			_cache.RemoveObject<JArray>("nodes", "#keep");
			_cache.RemoveObject<List<GKLabel>>("labels", "#keep");
			Clear();
		}

		private void Load()
		{
			_nodes = new Dictionary<string, GKNote>();
			foreach (JObject node in _cache.GetObject<JArray>("nodes", "#keep") ?? new JArray())
				Put(node);
			_labels = _cache.GetObject<List<GKLabel>>("labels", "#keep") ?? new List<GKLabel>();
		}

		private void Put(JObject node)
		{
			GKNote n = (string)node["type"] == "LIST_ITEM" ? node.ToObject<GKListItem>() : node.ToObject<GKNote>();
			_nodes[n.id] = n;
		}

		/// <summary>
		/// Sends the queued writes and merges the changes since the cached version.
		/// </summary>
		public void Sync()
		{
			string token = _cache.GetObject<string>("token", "#auth");
			if (token == null)
				throw new AuthorizationFailed("Keep account not signed in");
			JObject request = new JObject
			{
				["nodes"] = JArray.FromObject(_pendingNodes, JsonSerializer.Create(new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore })),
				["targetVersion"] = _cache.GetObject<string>("version", "#keep"),
				["userInfo"] = new JObject { ["labels"] = JArray.FromObject(_pendingLabels) }
			};
			string reply;
			using (WebClient client = new WebClient())
			{
				client.Encoding = Encoding.UTF8;
				client.Headers[HttpRequestHeader.ContentType] = "application/json";
				client.Headers[HttpRequestHeader.Authorization] = "OAuth " + token;
				reply = client.UploadString(BaseUri + "changes", request.ToString(Formatting.None));
			}
			JObject response = JObject.Parse(reply);

			// The cache is read again, so writes queued (and objects changed) since the last Sync
			// are replaced by what the server stored.
			_pendingNodes.Clear();
			_pendingLabels.Clear();
			Load();
			foreach (JObject node in (JArray)response["nodes"] ?? new JArray())
			{
				if (node["timestamps"]?["deleted"] != null && node["timestamps"]["deleted"].Type != JTokenType.Null)
					_nodes.Remove((string)node["id"]);
				else
					Put(node);
			}
			if (response["userInfo"]?["labels"] is JArray labels)
				_labels = labels.ToObject<List<GKLabel>>();
			_cache.AddObject("nodes", JArray.FromObject(_nodes.Values), "#keep");
			_cache.AddObject("labels", _labels, "#keep");
			_cache.AddObject("version", (string)response["toVersion"], "#keep");
		}

		/// <summary>
		/// Drops the queued writes (and any change made to the objects read).
		/// </summary>
		public void Clear()
		{
			_pendingNodes.Clear();
			_pendingLabels.Clear();
			Load();
		}

		public IEnumerable<GKNote> GetNotes()
		{
			return _nodes.Values.Where(x => x.type == "NOTE" && x.parentId == "root" && x.timestamps?.deleted == null).ToList();
		}

		/// <summary>
		/// Null when there is no such note.
		/// </summary>
		public GKNote GetNote(string id)
		{
			return GetNotes().FirstOrDefault(x => x.id == id);
		}

		/// <summary>
		/// The notes with this title (case and surrounding spaces ignored), those with the label only
		/// when one is given.
		/// </summary>
		public IEnumerable<GKNote> FindNote(string title, GKLabel label)
		{
			return GetNotes().Where(x => string.Compare((x.title ?? "").Trim(), (title ?? "").Trim(), StringComparison.OrdinalIgnoreCase) == 0
				&& (label == null || x.labelIds.Any(l => l.labelId == label.mainId))).ToList();
		}

		public IEnumerable<GKListItem> GetListItems(string noteId)
		{
			return _nodes.Values.OfType<GKListItem>().Where(x => x.parentId == noteId && x.timestamps?.deleted == null).ToList();
		}

		/// <summary>
		/// The note's first list item, or a new one (queued by AddNote).
		/// </summary>
		public GKListItem GetOrCreateListItems(string noteId)
		{
			return GetListItems(noteId).FirstOrDefault() ?? new GKListItem { parentId = noteId, type = "LIST_ITEM" };
		}

		/// <summary>
		/// Queues a note or list item for the next Sync; a new one gets its id here.
		/// </summary>
		public void AddNote(GKNote note)
		{
			if (note.id == null)
			{
				note.id = DateTime.UtcNow.Ticks.ToString("x") + "." + Guid.NewGuid().ToString("N").Substring(0, 16);
				note.timestamps = new GKNodeObject.Timestamps { created = DateTime.UtcNow };
			}
			note.type = note.type ?? "NOTE";
			note.parentId = note.parentId ?? "root";
			note.timestamps.updated = DateTime.UtcNow;
			_nodes[note.id] = note;
			_pendingNodes.RemoveAll(x => x.id == note.id);
			_pendingNodes.Add(note);
		}

		/// <summary>
		/// Marks the node (and its list items when recursive) deleted; Sync sends the marks.
		/// </summary>
		public void DeleteNode(GKNote note, bool recursive)
		{
			List<GKNote> nodes = new List<GKNote> { note };
			if (recursive)
				nodes.AddRange(GetListItems(note.id));
			foreach (GKNote node in nodes)
			{
				AddNote(node);
				node.timestamps.deleted = DateTime.UtcNow;
			}
		}

		public IEnumerable<GKLabel> GetLabels()
		{
			return _labels.Concat(_pendingLabels).ToList();
		}

		public GKLabel GetOrCreateLabel(string name)
		{
			GKLabel label = GetLabels().FirstOrDefault(x => string.Compare(x.name, name, StringComparison.OrdinalIgnoreCase) == 0);
			if (label == null)
			{
				label = new GKLabel { mainId = "tag." + Guid.NewGuid().ToString("N").Substring(0, 12), name = name };
				_pendingLabels.Add(label);
			}
			return label;
		}

		public void Dispose()
		{
			_cache.Dispose();
		}
	}
}
