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
			: base(outlook, settings, "Toodledo", false, "Folder", Outlook.OlDefaultFolders.olFolderTasks)
		{
			_mapping = mapping ?? new TaskFeedMapping();
			chkFolder = AddOption("Folder as category", _mapping.AutoSyncCategoryWithFolder);
			txtName.Text = _mapping.FeedName;
			txtUser.Text = _mapping.Username;
			chkToOutlook.Checked = _mapping.Sync2Outlook;
			chkToService.Checked = _mapping.Sync2Google;
			chkDeletes.Checked = _mapping.AllowDeletes;
			chkConfirmDeletes.Checked = _mapping.ConfirmDeletes;
			chkOverwrite.Checked = _mapping.OverwriteOlderEntries;
			SetFolder(_mapping.OutlookFolderId, _mapping.OutlookStoreId);
			if (mapping != null) SignIn(mapping.GoogleFeedPath);
		}

		/// <summary>
		/// The account's folders, through a service with the user's cache and kept sign-in.
		/// </summary>
		internal static List<ListItem> ReadFolders(string user, UserSettings settings)
		{
			var cache = new JsonObjectCache(Path.Combine(Controller.WorkingDir, "Cache", "Toodledo", user), JsonObjectCache.CacheMode.File, "cache");
			var service = new ToodleDoService(Controller.WorkingDir, new ToodleDoContext { Username = user, Cache = cache },
				settings != null && settings.USE_NATIVE_AUTH_BROWSER7 ? AuthMode.Native : AuthMode.InternetExplorer);
			service.Proxy = Controller.Proxy;
			service.Authorize();
			service.RefreshCache();
			return new[] { new ListItem("All folders", "-1") }.Concat(service.GetFolders().Select(x => new ListItem(x.name, x.id))).ToList();
		}

		protected override IEnumerable<ListItem> ReadRemote(string user, string password)
		{
			return ReadFolders(user, _settings);
		}

		public TaskFeedMapping GetTaskFeedMapping()
		{
			_mapping.FeedName = txtName.Text;
			_mapping.Username = txtUser.Text.Trim();
			_mapping.GoogleAccountType = "Toodledo";
			_mapping.GoogleFeedName = Remote.ToString();
			_mapping.GoogleFeedPath = Remote.StringValue;
			_mapping.OutlookFolderId = _folder.EntryID;
			_mapping.OutlookStoreId = _folder.StoreID;
			_mapping.Sync2Outlook = chkToOutlook.Checked;
			_mapping.Sync2Google = chkToService.Checked;
			_mapping.AllowDeletes = chkDeletes.Checked;
			_mapping.ConfirmDeletes = chkConfirmDeletes.Checked;
			_mapping.OverwriteOlderEntries = chkOverwrite.Checked;
			_mapping.AutoSyncCategoryWithFolder = chkFolder.Checked;
			return _mapping;
		}
	}
}
