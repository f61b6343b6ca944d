// Stand-in for the Outlook interop: the message store (one store, which every profile opens) with its
// folders and items, loaded from and written to the JSON file named by OUTLOOK_STANDIN_STORE.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Office.Interop.Outlook
{
	[JsonObject(MemberSerialization.OptIn)]
	internal class Store
	{
		internal const string NotFound = "The message you specified cannot be found.";
		internal string Path;

		[JsonProperty] public string StoreID;
		[JsonProperty] public string ProfileName = "Outlook";
		[JsonProperty] public string CurrentUser = Environment.UserName;
		[JsonProperty] public string Version = "16.0.0.4266";
		[JsonProperty] public List<string> AddIns = new List<string>();
		[JsonProperty] public List<Category> Categories = new List<Category>();
		[JsonProperty] public long NextId = 1;
		[JsonProperty] public MAPIFolder Root;

		internal static readonly Dictionary<OlDefaultFolders, KeyValuePair<string, OlItemType>> Defaults = new Dictionary<OlDefaultFolders, KeyValuePair<string, OlItemType>>
		{
			{ OlDefaultFolders.olFolderDeletedItems, new KeyValuePair<string, OlItemType>("Deleted Items", OlItemType.olMailItem) },
			{ OlDefaultFolders.olFolderInbox, new KeyValuePair<string, OlItemType>("Inbox", OlItemType.olMailItem) },
			{ OlDefaultFolders.olFolderOutbox, new KeyValuePair<string, OlItemType>("Outbox", OlItemType.olMailItem) },
			{ OlDefaultFolders.olFolderSentMail, new KeyValuePair<string, OlItemType>("Sent Items", OlItemType.olMailItem) },
			{ OlDefaultFolders.olFolderDrafts, new KeyValuePair<string, OlItemType>("Drafts", OlItemType.olMailItem) },
			{ OlDefaultFolders.olFolderCalendar, new KeyValuePair<string, OlItemType>("Calendar", OlItemType.olAppointmentItem) },
			{ OlDefaultFolders.olFolderContacts, new KeyValuePair<string, OlItemType>("Contacts", OlItemType.olContactItem) },
			{ OlDefaultFolders.olFolderJournal, new KeyValuePair<string, OlItemType>("Journal", OlItemType.olJournalItem) },
			{ OlDefaultFolders.olFolderNotes, new KeyValuePair<string, OlItemType>("Notes", OlItemType.olNoteItem) },
			{ OlDefaultFolders.olFolderTasks, new KeyValuePair<string, OlItemType>("Tasks", OlItemType.olTaskItem) },
		};

		internal static string DefaultPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("OUTLOOK_STANDIN_STORE");
				return string.IsNullOrEmpty(path) ? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookStandIn", "store.json") : path;
			}
		}

		/// <summary>Reads the store file (a missing one gives an empty store); fills in the default folders and any missing ids.</summary>
		internal static Store Load(string path)
		{
			Store store = File.Exists(path) ? JsonConvert.DeserializeObject<Store>(File.ReadAllText(path)) ?? new Store() : new Store();
			store.Path = path;
			if (store.StoreID == null) store.StoreID = "0000000038A1BB1005E5101AA1BB08002B2A56C2" + Guid.NewGuid().ToString("N").ToUpperInvariant();
			if (store.Root == null) store.Root = new MAPIFolder { Name = store.ProfileName };
			foreach (var d in Defaults.Values)
				if (!store.Root.FolderList.Any(f => f.Name == d.Key))
					store.Root.FolderList.Add(new MAPIFolder { Name = d.Key, DefaultItemType = d.Value });
			store.Link(store.Root, null);
			// Outlook's first start lists its profile and leaves it as the default MAPI profile.
			using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ProfileKeys[2]))
			{
				key.CreateSubKey(store.ProfileName).Dispose();
				if (key.GetValue("DefaultProfile") == null) key.SetValue("DefaultProfile", store.ProfileName);
			}
			return store;
		}

		/// <summary>Where Outlook lists its profiles, a subkey each: Outlook 2016, 2013, and MAPI's key (which holds DefaultProfile).</summary>
		internal static readonly string[] ProfileKeys = { @"Software\Microsoft\Office\16.0\Outlook\Profiles", @"Software\Microsoft\Office\15.0\Outlook\Profiles", @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles" };

		internal static bool IsListed(string profile)
		{
			return ProfileKeys.Any(k => { using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(k + "\\" + profile)) return key != null; });
		}

		internal string DefaultProfile()
		{
			using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ProfileKeys[2]))
				return key?.GetValue("DefaultProfile") as string ?? ProfileName;
		}

		private void Link(MAPIFolder folder, MAPIFolder parent)
		{
			folder.ParentFolder = parent;
			folder.Store = this;
			if (folder.EntryID == null) folder.EntryID = NewId();
			foreach (StandInItem item in folder.ItemList)
			{
				item.Folder = folder;
				item.Saved = true;
				if (item.EntryID == null) item.EntryID = NewId();
			}
			foreach (MAPIFolder f in folder.FolderList) Link(f, folder);
		}

		internal string NewId() { return "00000000" + StoreID.Substring(StoreID.Length - 32) + (NextId++).ToString("X8"); }

		private System.Threading.Timer _flush;
		private bool _dirty;

		/// <summary>Marks the store changed: the file is written within a second, on Quit and when the process exits.</summary>
		internal void Write()
		{
			lock (this)
			{
				_dirty = true;
				if (_flush != null) return;
				_flush = new System.Threading.Timer(_ => Flush(), null, 1000, 1000);
				AppDomain.CurrentDomain.ProcessExit += (s, e) => Flush();
			}
		}

		internal void Flush()
		{
			lock (this)
			{
				try
				{
					if (_dirty) WriteFile();
					_dirty = false;
				}
				catch (InvalidOperationException)
				{
					// An item changed while it was written: the next tick writes again.
				}
			}
		}

		private void WriteFile()
		{
			Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
			string tmp = Path + ".tmp";
			File.WriteAllText(tmp, JsonConvert.SerializeObject(this, Formatting.Indented));
			if (File.Exists(Path)) File.Delete(Path);
			File.Move(tmp, Path);
		}

		internal IEnumerable<MAPIFolder> AllFolders(MAPIFolder from = null)
		{
			from = from ?? Root;
			yield return from;
			foreach (MAPIFolder f in from.FolderList)
				foreach (MAPIFolder g in AllFolders(f)) yield return g;
		}

		internal MAPIFolder DefaultFolder(OlDefaultFolders which)
		{
			return Root.FolderList.First(f => f.Name == Defaults[which].Key);
		}

		internal IEnumerable<_ContactItem> Contacts() { return AllFolders().SelectMany(f => f.ItemList.OfType<_ContactItem>()); }

		internal object GetItem(string entryId)
		{
			StandInItem item = AllFolders().SelectMany(f => f.ItemList).FirstOrDefault(i => i.EntryID == entryId);
			if (item == null) throw new COMException(NotFound, unchecked((int)0x8004010F));
			return item;
		}

		internal MAPIFolder GetFolder(string entryId)
		{
			MAPIFolder folder = AllFolders().FirstOrDefault(f => f.EntryID == entryId);
			if (folder == null) throw new COMException("The operation failed. An object could not be found.", unchecked((int)0x8004010F));
			return folder;
		}

		internal void Save(StandInItem item)
		{
			MAPIFolder folder = item.Folder ?? DefaultFolder(item is _ContactItem || item is _DistListItem ? OlDefaultFolders.olFolderContacts : item is _AppointmentItem ? OlDefaultFolders.olFolderCalendar : item is _TaskItem ? OlDefaultFolders.olFolderTasks : item is _NoteItem ? OlDefaultFolders.olFolderNotes : OlDefaultFolders.olFolderInbox);
			item.Folder = folder;
			if (item.EntryID == null) item.EntryID = NewId();
			if (!folder.ItemList.Contains(item)) { folder.ItemList.Add(item); folder.Version++; }
			item.Touch(DateTime.Now);
			Write();
		}

		internal void Delete(StandInItem item)
		{
			MAPIFolder deleted = DefaultFolder(OlDefaultFolders.olFolderDeletedItems);
			if (item.Folder == deleted || item.EntryID == null) Remove(item);
			else Move(item, deleted);
			Write();
		}

		internal void Move(StandInItem item, MAPIFolder to)
		{
			Remove(item);
			item.Folder = to;
			if (item.EntryID != null) { to.ItemList.Add(item); to.Version++; }
			Write();
		}

		private void Remove(StandInItem item)
		{
			if (item.Folder != null && item.Folder.ItemList.Remove(item)) item.Folder.Version++;
		}
	}

	/// <summary>Reads an item of the kind its MessageClass names.</summary>
	internal class ItemConverter : JsonConverter
	{
		public override bool CanWrite { get { return false; } }
		public override bool CanConvert(Type objectType) { return typeof(StandInItem).IsAssignableFrom(objectType); }
		public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) { throw new NotSupportedException(); }

		public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
		{
			JObject o = JObject.Load(reader);
			StandInItem item = StandInItem.Create((string)o["MessageClass"]);
			serializer.Populate(o.CreateReader(), item);
			return item;
		}
	}

	[JsonObject(MemberSerialization.OptIn)]
	public class MAPIFolder
	{
		internal Store Store;
		internal MAPIFolder ParentFolder;
		internal int Version;

		[JsonProperty(Order = -2)] public string Name { get; set; }
		[JsonProperty(Order = -1)] public string EntryID { get; internal set; }
		[JsonProperty] public OlItemType DefaultItemType { get; internal set; }
		[JsonProperty("UserDefinedProperties")] internal List<UserDefinedProperty> FieldList = new List<UserDefinedProperty>();
		[JsonProperty("Items", ItemConverterType = typeof(ItemConverter))] internal List<StandInItem> ItemList = new List<StandInItem>();
		[JsonProperty("Folders")] internal List<MAPIFolder> FolderList = new List<MAPIFolder>();

		public string StoreID { get { return Store.StoreID; } }
		public string FolderPath { get { return ParentFolder == null ? "\\\\" + Name : ParentFolder.FolderPath + "\\" + Name; } }
		public string FullFolderPath { get { return FolderPath; } }
		public Items Items { get { return new Items(this); } }
		public Folders Folders { get { return new Folders(this); } }
		public object Parent { get { return (object)ParentFolder ?? Application.Running.Session; } }
		public UserDefinedProperties UserDefinedProperties { get { return new UserDefinedProperties(FieldList); } }
		public Application Application { get { return Application.Running; } }
		public NameSpace Session { get { return Application.Running.Session; } }
		/// <summary>
		/// Outlook returns the folder's underlying MAPI folder object (an IUnknown) here. This stub
		/// always returns null, so code that hands this value to MAPI gets nothing to work with.
		/// </summary>
		public object MAPIOBJECT { get { return null; } }
		public OlObjectClass Class { get { return OlObjectClass.olFolder; } }

		public void Delete()
		{
			ParentFolder.FolderList.Remove(this);
			Store.Write();
		}
	}

	public class Folders : IEnumerable
	{
		private readonly MAPIFolder _folder;
		internal Folders(MAPIFolder folder) { _folder = folder; }
		public int Count { get { return _folder.FolderList.Count; } }
		/// <summary>
		/// A name that no subfolder has gives null in this stub, unlike Outlook, which throws a COM
		/// error for an unknown folder name. An integer index is one-based as in Outlook, but an
		/// out-of-range one throws List's ArgumentOutOfRangeException rather than a COMException.
		/// </summary>
		public MAPIFolder this[object Index] { get { return Index is string n ? _folder.FolderList.FirstOrDefault(f => f.Name == n) : _folder.FolderList[Convert.ToInt32(Index) - 1]; } }
		public MAPIFolder Parent { get { return _folder; } }

		public MAPIFolder Add(string Name, object Type = null)
		{
			if (this[Name] != null) throw new COMException("Cannot create the folder.");
			var f = new MAPIFolder { Name = Name, EntryID = _folder.Store.NewId(), Store = _folder.Store, ParentFolder = _folder };
			f.DefaultItemType = Type != null && Store.Defaults.TryGetValue((OlDefaultFolders)Convert.ToInt32(Type), out var d) ? d.Value : _folder.DefaultItemType;
			_folder.FolderList.Add(f);
			_folder.Store.Write();
			return f;
		}

		public IEnumerator GetEnumerator() { return _folder.FolderList.ToList().GetEnumerator(); }
	}
}
