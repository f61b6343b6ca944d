using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ObjectCache;
using ToodledoLib;
using torralia.core.configuration;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary>
	/// The tasks of a Toodledo folder (or of all) to an Outlook task folder. The account signs in in
	/// the browser; the user name names its kept sign-in. No controller syncs this list yet: the
	/// mapping is kept and shown.
	/// </summary>
	public class frmTaskToodleDoFeedMapping : frmServiceFeedMapping
	{
		private TaskFeedMapping _mapping;
		private CheckBox chkFolder;

		public frmTaskToodleDoFeedMapping(Outlook._Application outlook, TaskFeedMapping mapping, UserSettings settings)
			: base(outlook, settings, "Toodledo Mapping", "Toodledo", false, false, "Folder", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			Exchange(false, _mapping);
			chkFolder = AddOption("Folder as category", _mapping.AutoSyncCategoryWithFolder);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		/// <summary>
		/// The account's folders, through a service with the user's cache and kept sign-in.
		/// </summary>
		internal static List<ListItem> ReadFolders(string user, bool nativeAuth)
		{
			var cache = new JsonObjectCache(Path.Combine(Controller.WorkingDir, "Cache", "Toodledo", user), JsonObjectCache.CacheMode.File, "cache");
			var service = new ToodleDoService(Controller.WorkingDir, new ToodleDoContext { Username = user, Cache = cache },
				nativeAuth ? AuthMode.Native : AuthMode.InternetExplorer);
			service.Proxy = Controller.Proxy;
			service.Authorize();
			service.RefreshCache();
			return new[] { new ListItem("All folders", "-1") }.Concat(service.GetFolders().Select(x => new ListItem(x.name, x.id))).ToList();
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			return ReadFolders(user, NativeAuth);
		}

		public TaskFeedMapping GetTaskFeedMapping()
		{
			Exchange(true, _mapping);
			_mapping.GoogleAccountType = "Toodledo";
			_mapping.AutoSyncCategoryWithFolder = chkFolder.Checked;
			return _mapping;
		}
	}
}
