// Stand-in for the Outlook interop: the application. `new Application()` starts Outlook in this
// process (or attaches to the one already started): it loads the store and opens an explorer. Its
// session opens at NameSpace.Logon or the first use of its explorers or add-ins; then it connects
// the COM add-ins registered in the store ("AddIns": ProgIds) or, as Outlook does, under the Outlook
// Addins registry key with LoadBehavior 3, found by their ProgId attribute among the assemblies
// beside the stand-in and the program, and from version 14 on shows the buttons of their ribbon
// XML in the explorer. Quit closes the explorer, disconnects the add-ins and writes the store.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.Outlook
{
	/// <summary>What every Application object of the running Outlook shares.</summary>
	internal class Host
	{
		internal Store Store;
		internal NameSpace Namespace;
		internal List<COMAddIn> AddIns = new List<COMAddIn>();
		internal Dictionary<COMAddIn, IDTExtensibility2> Instances = new Dictionary<COMAddIn, IDTExtensibility2>();
		internal List<Explorer> ExplorerList = new List<Explorer>();
		internal bool Quitting;
	}

	public abstract class _Application
	{
		internal const string StandInVersion = "16.0.0.4266";
		private static Application _running;
		internal Host H;
		internal Store Store { get { return H.Store; } }

		/// <summary>The Outlook started in this process.</summary>
		internal static Application Running
		{
			get { if (_running == null) new Application(); return _running; }
		}

		internal _Application()
		{
			if (_running != null) { H = _running.H; return; }
			_running = (Application)this;
			H = new Host { Store = Store.Load(Store.DefaultPath) };
			H.Namespace = new NameSpace(H.Store);
			H.ExplorerList.Add(new Explorer(H.ExplorerList));
		}

		public string Name { get { return "Outlook"; } }
		public string Version { get { return Store.Version ?? StandInVersion; } }
		public NameSpace Session { get { return H.Namespace; } }
		public Application Application { get { return (Application)this; } }
		public TimeZones TimeZones { get { return new TimeZones(); } }
		public Explorers Explorers { get { return new Explorers(Open()); } }
		public COMAddIns COMAddIns { get { return new COMAddIns(Open().AddIns); } }

		public NameSpace GetNamespace(string Type) { return H.Namespace; }
		public Explorer ActiveExplorer() { return Open().ExplorerList.LastOrDefault(); }

		/// <summary>Outlook used before any Logon opens the default profile's session.</summary>
		private Host Open()
		{
			if (H.Namespace.Profile == null) LogOn(null);
			return H;
		}

		/// <summary>
		/// Opens the session in the profile named (none: the default profile), one listed under
		/// Outlook's profile keys, and loads the add-ins. Outlook runs one profile: asked for another
		/// while its session is open, it shuts down and starts again in that one.
		/// </summary>
		internal void LogOn(string profile)
		{
			if (string.IsNullOrEmpty(profile)) profile = Store.DefaultProfile();
			else if (!Store.IsListed(profile)) throw new COMException("The profile " + profile + " is not listed.", unchecked((int)0x8004010F));
			if (string.Equals(profile, H.Namespace.Profile, StringComparison.OrdinalIgnoreCase)) return;
			if (H.Namespace.Profile != null)
			{
				Quit();
				_running = (Application)this;
				H.Quitting = false;
				H.AddIns.Clear();
				H.Instances.Clear();
				H.ExplorerList.Add(new Explorer(H.ExplorerList));
			}
			H.Namespace.Profile = profile;
			ConnectAddIns();
		}

		/// <summary>Outlook shutting down: explorers close, add-ins get OnBeginShutdown and OnDisconnection, the store is written.</summary>
		public void Quit()
		{
			if (_running == null || H.Quitting) return;
			H.Quitting = true;
			foreach (Explorer e in H.ExplorerList.ToList()) e.Close();
			Array custom = new object[0];
			foreach (COMAddIn a in H.AddIns.Where(a => a.Connect && H.Instances.ContainsKey(a)).ToList())
			{
				try
				{
					H.Instances[a].OnBeginShutdown(ref custom);
					H.Instances[a].OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom);
				}
				catch (System.Exception ex) { Console.Error.WriteLine("Outlook stand-in: add-in " + a.ProgId + " failed to shut down: " + ex); }
				a.Connect = false;
			}
			Store.Write();
			Store.Flush();
			_running = null;
		}

		private void ConnectAddIns()
		{
			var progIds = new List<string>(Store.AddIns);
			using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office\Outlook\Addins"))
				foreach (string name in key == null ? new string[0] : key.GetSubKeyNames())
					using (var sub = key.OpenSubKey(name))
						if ((Convert.ToInt32(sub.GetValue("LoadBehavior", 0)) & 1) != 0 && !progIds.Contains(name, StringComparer.OrdinalIgnoreCase)) progIds.Add(name);
			foreach (string progId in progIds)
			{
				var addIn = new COMAddIn { ProgId = progId };
				H.AddIns.Add(addIn);
				Type type = FindProgId(progId);
				if (type == null) { Console.Error.WriteLine("Outlook stand-in: no assembly has an add-in with ProgId " + progId); continue; }
				try
				{
					var instance = (IDTExtensibility2)Activator.CreateInstance(type);
					addIn.ProgId = type.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().First().Value;
					addIn.Connect = true;
					H.Instances[addIn] = instance;
					Array custom = new object[0];
					instance.OnConnection(this, ext_ConnectMode.ext_cm_Startup, addIn, ref custom);
					if (instance is IRibbonExtensibility ribbon && int.TryParse(Version.Split('.')[0], out int major) && major > 13)
						ShowRibbon(instance, ribbon.GetCustomUI("Microsoft.Outlook.Explorer"));
					instance.OnStartupComplete(ref custom);
				}
				catch (System.Exception ex)
				{
					addIn.Connect = false;
					Console.Error.WriteLine("Outlook stand-in: add-in " + progId + " failed to start: " + ex);
				}
			}
		}

		/// <summary>The explorers show the buttons of the add-in's ribbon XML (none when it gives no XML).</summary>
		private void ShowRibbon(object addIn, string xml)
		{
			if (string.IsNullOrEmpty(xml)) return;
			foreach (XElement b in XDocument.Parse(xml).Descendants().Where(e => e.Name.LocalName == "button"))
				foreach (Explorer e in H.ExplorerList)
					e.Ribbon.Add(new RibbonButton(addIn, (string)b.Attribute("id"), (string)b.Attribute("label"), (string)b.Attribute("onAction")));
		}

		private static readonly string InteropName = typeof(IDTExtensibility2).Assembly.GetName().Name;

		private static Type FindProgId(string progId)
		{
			Func<Assembly, Type> find = a =>
			{
				try { return a.GetTypes().FirstOrDefault(t => t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => string.Equals(p.Value, progId, StringComparison.OrdinalIgnoreCase)) && typeof(IDTExtensibility2).IsAssignableFrom(t)); }
				catch (System.Exception) { return null; }
			};
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == InteropName)))
			{
				Type t = find(a);
				if (t != null) return t;
			}
			var dirs = new[] { Path.GetDirectoryName(typeof(Application).Assembly.Location), Path.GetDirectoryName((Assembly.GetEntryAssembly() ?? typeof(Application).Assembly).Location) }.Distinct();
			foreach (string dir in dirs)
				foreach (string file in Directory.GetFiles(dir, "*.dll").Concat(Directory.GetFiles(dir, "*.exe")))
				{
					Assembly a;
					try
					{
						if ((a = Assembly.LoadFrom(file)).GetReferencedAssemblies().Any(r => r.Name == InteropName))
						{
							Type t = find(a);
							if (t != null) return t;
						}
					}
					catch (System.Exception) { }
				}
			return null;
		}
	}

	public class Application : _Application
	{
		public Application() { }
	}

	public abstract class _NameSpace
	{
		internal Store Store;
		internal string Profile;
		public string Type { get { return "MAPI"; } }
		public NameSpace Session { get { return (NameSpace)this; } }
		public Application Application { get { return Application.Running; } }
		public string CurrentProfileName { get { return Profile ?? Store.ProfileName; } }
		public Recipient CurrentUser { get { return new Recipient { Name = Store.CurrentUser, Address = Store.CurrentUser, Resolved = true }; } }
		public Categories Categories { get { return new Categories(Store.Categories); } }
		public Folders Folders { get { return new Folders(Store.Root); } }
		public object MAPIOBJECT { get { return null; } }

		/// <summary>Opens Outlook's session in the profile named (null or Missing: the default); nothing changes when it is open in that profile.</summary>
		public void Logon(object Profile = null, object Password = null, object ShowDialog = null, object NewSession = null) { Application.Running.LogOn(Profile as string); }

		/// <summary>Throws "The message you specified cannot be found." for an unknown id.</summary>
		public object GetItemFromID(string EntryIDItem, object EntryIDStore = null) { return Store.GetItem(EntryIDItem); }
		public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore = null) { return Store.GetFolder(EntryIDFolder); }
		public MAPIFolder GetDefaultFolder(OlDefaultFolders FolderType) { return Store.DefaultFolder(FolderType); }
		public Recipient CreateRecipient(string RecipientName) { return new Recipient { Name = RecipientName, Address = RecipientName != null && RecipientName.Contains("@") ? RecipientName : null }; }

		/// <summary>The folder picker: a list of the store's folders; null when cancelled.</summary>
		public MAPIFolder PickFolder()
		{
			using (var form = new System.Windows.Forms.Form { Text = "Select Folder", Width = 360, Height = 400, StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen })
			{
				var list = new System.Windows.Forms.ListBox { Dock = System.Windows.Forms.DockStyle.Fill };
				var ok = new System.Windows.Forms.Button { Text = "OK", Dock = System.Windows.Forms.DockStyle.Bottom, DialogResult = System.Windows.Forms.DialogResult.OK };
				List<MAPIFolder> folders = Store.AllFolders().Skip(1).ToList();
				list.Items.AddRange(folders.Select(f => (object)f.FolderPath).ToArray());
				list.DoubleClick += (s, e) => form.DialogResult = System.Windows.Forms.DialogResult.OK;
				form.Controls.Add(list);
				form.Controls.Add(ok);
				form.AcceptButton = ok;
				return form.ShowDialog() == System.Windows.Forms.DialogResult.OK && list.SelectedIndex >= 0 ? folders[list.SelectedIndex] : null;
			}
		}

	}

	public class NameSpace : _NameSpace
	{
		internal NameSpace(Store store) { Store = store; }
	}

	public delegate void ExplorerEvents_10_ActivateEventHandler();
	public delegate void ExplorerEvents_10_CloseEventHandler();

	public interface ExplorerEvents_10_Event
	{
		event ExplorerEvents_10_ActivateEventHandler Activate;
		event ExplorerEvents_10_CloseEventHandler Close;
	}

	public abstract class _Explorer
	{
		private readonly List<Explorer> _owner;
		internal _Explorer(List<Explorer> owner) { _owner = owner; CommandBars = new CommandBars(); }
		public Application Application { get { return Application.Running; } }
		public CommandBars CommandBars { get; private set; }
		/// <summary>Stand-in only: the buttons of the add-ins' ribbons in this window.</summary>
		public List<RibbonButton> Ribbon { get; } = new List<RibbonButton>();
		protected abstract void RaiseClose();

		/// <summary>Closes the window: it leaves Explorers, then Close is raised (so the last one sees a count of 0).</summary>
		public void Close()
		{
			_owner.Remove((Explorer)this);
			RaiseClose();
		}
	}

	public class Explorer : _Explorer, ExplorerEvents_10_Event
	{
		internal Explorer(List<Explorer> owner) : base(owner) { }
		private event ExplorerEvents_10_CloseEventHandler _close;
		/// <summary>The stand-in's one window never changes focus, so Activate is never raised.</summary>
		event ExplorerEvents_10_ActivateEventHandler ExplorerEvents_10_Event.Activate { add { } remove { } }
		event ExplorerEvents_10_CloseEventHandler ExplorerEvents_10_Event.Close { add { _close += value; } remove { _close -= value; } }
		protected override void RaiseClose() { _close?.Invoke(); }
	}

	public delegate void ExplorersEvents_NewExplorerEventHandler(Explorer Explorer);

	public interface ExplorersEvents_Event
	{
		event ExplorersEvents_NewExplorerEventHandler NewExplorer;
	}

	public abstract class _Explorers : IEnumerable
	{
		internal readonly Host H;
		internal _Explorers(Host host) { H = host; }
		public int Count { get { return H.ExplorerList.Count; } }

		public IEnumerator GetEnumerator() { return H.ExplorerList.ToList().GetEnumerator(); }
	}

	public class Explorers : _Explorers, ExplorersEvents_Event
	{
		internal Explorers(Host host) : base(host) { }
		/// <summary>No window opens after the first, so NewExplorer is never raised.</summary>
		public event ExplorersEvents_NewExplorerEventHandler NewExplorer { add { } remove { } }
	}
}
