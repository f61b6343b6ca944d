/*
 * Holds one profile's user settings and sync mapping lists as public fields with built-in
 * defaults, stored as XML in a file. The file-path constructor remembers the path and loads at
 * once. Load reads the file into a separate instance and copies every public field onto this one.
 * Save writes the current fields back through a temporary file. A missing or unreadable file
 * leaves the defaults in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using torralia.core.configuration;
using torralia.core.utility;

namespace torralia.core
{
	/// <summary>
	/// The user's settings and sync mappings of one profile, kept as XML in a .dat file. A missing
	/// or unreadable file gives the defaults below.
	/// </summary>
	[Serializable]
	[XmlRoot("UserSettings")]
	public class UserSettings
	{
		/// <summary>
		/// Path of the settings file. It is private, so XmlSerializer does not write it and Load's
		/// field copy never overwrites it; the same path survives every reload.
		/// </summary>
		private string m_file;

		public bool ENABLE_LOG = false;
		public TraceLevel LOG_LEVEL = TraceLevel.Info;
		public int MAX_LOG_SIZE_MB = 5;
		public bool SYNC_ONSTARTUP = false;
		public bool SYNC_ONSHUTDOWN = false;
		public bool SYNC_FROM_TRAY = false;
		public bool SYNCTASK_SHOWPROG = true;
		/// <summary>Automatic sync on, every SYNCTASK_INTERVAL minutes.</summary>
		public bool SYNCTASK_BACKGROUND = true;
		public int SYNCTASK_INTERVAL = 30;
		public DateTime SYNCTASK_LASTSYNC = DateTime.MinValue;
		public bool CHECK4UPDATES2 = false;
		public bool CHECK4BETAUPDATES = false;
		public bool USE_SHUTDOWN_ASSIST2 = false;
		public bool USE_NATIVE_AUTH_BROWSER7 = true;
		public int GDATA_REQUEST_RETRY_X = 3;
		public int GDATA_REQUEST_TIMEOUT_X = 100;

		/// <summary>Set in the settings dialog: what auto sync covers and when, what else starts a sync, general options.</summary>
		public bool SYNCTASK_CONTACTS = true;
		public bool SYNCTASK_CALENDARS = true;
		public bool SYNCTASK_TASKS = true;
		public bool SYNCTASK_NOTES = true;
		/// <summary>Time of day between which auto sync runs (the date part is not used).</summary>
		public DateTime SYNCTASK_FRAME_FROM = DateTime.Today;
		/// <summary>
		/// 1439 minutes after midnight is 23:59, so by default the frame runs from 00:00 to 23:59,
		/// the whole day.
		/// </summary>
		public DateTime SYNCTASK_FRAME_TO = DateTime.Today.AddMinutes(1439);
		public bool SYNCTASK_MINPROG = false;
		public bool SYNC_ONSENDRECEIVE = false;
		public bool SYNC_ONFOLDERCHANGE = false;
		public int SYNC_FOLDERCHANGE_DELAY = 30;
		public bool SYNC_CONTACTS_DAILY = false;
		public bool SYNC_ONBATTERY = true;
		public bool SYNC_WHENOFFLINE = true;
		public bool ERRORDLG_AUTOCLOSE = false;
		public int ERRORDLG_TIMEOUT = 60;
		public bool USE_CUSTOM_APPDATA = false;
		public string CUSTOM_APPDATA_PATH = "";
		public bool DISABLE_CERT_VALIDATION = false;
		public bool ENABLE_EXPERIMENTAL = false;

		/// <summary>Default calendar range, used by mappings with UseDefSyncRange.</summary>
		public bool SYNC_USEALLITEMS = false;
		public bool SYNC_USEDAYRANGE = true;
		public long SYNC_DAYRANGE_START = 30;
		public long SYNC_DAYRANGE_END = 365;
		/// <summary>
		/// These defaults match the day counts above: 30 days back and 365 days ahead. They are
		/// taken from DateTime.Today when the object is built, so the dates depend on the day of
		/// construction.
		/// </summary>
		public DateTime SYNC_STARTRANGE = DateTime.Today.AddDays(-30);
		public DateTime SYNC_ENDRANGE = DateTime.Today.AddDays(365);
		public bool SYNC_ALLOWDAYRANGEDELETES = false;

		/// <summary>0 = none, 1 = system proxy, 2 = the host below.</summary>
		public int PROXY_TYPE = 1;
		public string PROXY_HOST = "";
		public int PROXY_PORT = 8080;
		public string PROXY_USER = "";
		public string PROXY_PASSWORD = "";
		public string PROXY_DOMAIN = "";
		public bool PROXY_VERIFY = false;
		public bool TEST_CONNECTION = false;
		public string TEST_CONNECTION_URI = "";
		public bool USE_UNSAFE_HEADER_PARSING = false;

		public bool OUTLOOK_TOOLBAR_VISIBLE = true;
		public string OUTLOOK_TOOLBAR_POSITION = "";
		public int OUTLOOK_TOOLBAR_ROWIDX = -1;
		public int OUTLOOK_TOOLBAR_LEFT = -1;
		public int OUTLOOK_TOOLBAR_TOP = -1;

		/// <summary>
		/// Every mapping list starts empty. Load swaps these list objects for the ones read from
		/// the file, so a reference a caller took before Load points at the old list.
		/// </summary>
		public List<CalendarFeedMapping> FeedMappings = new List<CalendarFeedMapping>();
		public List<CalendarFeedMapping> CalendarMappingsPocketInformant = new List<CalendarFeedMapping>();
		public List<CalendarFeedMapping> CalendarCalDavMapping = new List<CalendarFeedMapping>();
		public List<ContactFeedMapping> PeopleMappings = new List<ContactFeedMapping>();
		public List<ContactFeedMapping> ContactCardDavMapping = new List<ContactFeedMapping>();
		public List<TaskFeedMapping> TaskMappings = new List<TaskFeedMapping>();
		public List<TaskFeedMapping> TaskMappingGoogleCal = new List<TaskFeedMapping>();
		public List<TaskFeedMapping> TaskMappingsToodleDo = new List<TaskFeedMapping>();
		public List<TaskFeedMapping> TaskCalDavMapping = new List<TaskFeedMapping>();
		public List<TaskFeedMapping> TaskMappingsPocketInformant = new List<TaskFeedMapping>();
		public List<TaskFeedMapping> TaskMappingsEvernote = new List<TaskFeedMapping>();
		public List<TaskFeedMapping> TaskMappingsToDo = new List<TaskFeedMapping>();
		public List<TaskFeedMapping> TaskMappingsTodoist = new List<TaskFeedMapping>();
		public List<NotesFeedMapping> NoteMappings = new List<NotesFeedMapping>();
		public List<NotesFeedMapping> NotesMappingsToodleDo = new List<NotesFeedMapping>();
		public List<NotesFeedMapping> NotesMappingsEvernote = new List<NotesFeedMapping>();
		public List<NotesFeedMapping> NotesMappingsDropbox = new List<NotesFeedMapping>();
		public List<NotesFeedMapping> NotesMappingsSimplenote = new List<NotesFeedMapping>();
		public List<NotesFeedMapping> NotesMappingsPocketInformant = new List<NotesFeedMapping>();
		public List<NotesFeedMapping> NotesMappingGmail = new List<NotesFeedMapping>();
		public List<NotesFeedMapping> NotesMappingKeep = new List<NotesFeedMapping>();

		/// <summary>For XmlSerializer.</summary>
		public UserSettings()
		{
		}

		public UserSettings(string file)
		{
			m_file = file;
			Load();
		}

		/// <summary>
		/// Reads the file again into this object, so edits not saved are dropped.
		/// </summary>
		public void Load()
		{
			// Starts from a default instance, so a missing file or a failed read gives every field
			// its default value.
			UserSettings stored = new UserSettings();
			if (File.Exists(m_file))
			{
				try
				{
					using (FileStream fs = new FileStream(m_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						// XmlSerializer creates the object with the parameterless constructor, so
						// a field that is absent from the XML keeps its default.
						stored = (UserSettings)new XmlSerializer(typeof(UserSettings)).Deserialize(fs);
					}
				}
				catch (Exception ex)
				{
					// The error is logged and not rethrown. The caller gets the defaults and
					// cannot tell that the read failed.
					EventLogger.TraceError("Failed to read settings [" + m_file + "].", ex);
				}
			}
			// Only public instance fields are copied. A new setting must be a public field to be
			// saved and loaded; properties and private fields are skipped.
			foreach (FieldInfo field in typeof(UserSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
			{
				// Assigns references, not clones, so the mapping lists and their entries now
				// belong to this object.
				field.SetValue(this, field.GetValue(stored));
			}
		}

		/// <summary>
		/// Written to a temporary file first, so a reader never sees half a file.
		/// </summary>
		public void Save()
		{
			// The data is written in full to the temporary file before the real file is touched.
			string temp = m_file + ".tmp";
			using (FileStream fs = File.Create(temp))
			{
				new XmlSerializer(typeof(UserSettings)).Serialize(fs, this);
			}
			// File.Move throws when the destination already exists, so the old file is deleted
			// first.
			if (File.Exists(m_file))
			{
				File.Delete(m_file);
			}
			File.Move(temp, m_file);
		}
	}
}
