using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using ICSharpCode.SharpZipLib.Tar;
using torralia.core.configuration;
using torralia.core.utility;

namespace torralia.core
{
	/// <summary>
	/// Process-wide state shared by the add-in, the tray client and the sync controllers: the
	/// profile and the files that follow from it, logging, proxy, the licence gates and the
	/// helpers the controllers call.
	/// </summary>
	public static class Controller
	{
		/// <summary>
		/// Items an unregistered copy syncs in one pass before NaggTime ends the pass.
		/// </summary>
		private const int NAGG_ITEM_COUNT = 25;

		private static bool s_registered = false;
		private static IWebProxy s_proxy = WebRequest.DefaultWebProxy;
		private static ApplicationTraceListener s_traceListener;

		/// <summary>
		/// Null until the Outlook profile is known; null or the default profile share one set of
		/// files.
		/// </summary>
		public static string ProfileName { get; set; }

		public static string WorkingDir
		{
			get
			{
				string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torraLia");
				Directory.CreateDirectory(dir);
				return dir;
			}
		}

		public static string SettingsFile
		{
			get { return Path.Combine(WorkingDir, ProfileFileName("settings", ".dat")); }
		}

		public static string SyncTableFile
		{
			get { return Path.Combine(WorkingDir, ProfileFileName("synctable", ".db")); }
		}

		private static string ProfileFileName(string name, string ext)
		{
			// With no default profile known, every profile uses the one set of files.
			string profile = ProfileName;
			string defaultProfile = OutlookService.GetOutlookDefaultProfileName();
			if (string.IsNullOrEmpty(profile) || string.IsNullOrEmpty(defaultProfile) || string.Compare(profile, defaultProfile, true) == 0)
			{
				return name + ext;
			}
			foreach (char c in Path.GetInvalidFileNameChars())
			{
				profile = profile.Replace(c, '_');
			}
			return name + "." + profile + ext;
		}

		/// <summary>
		/// Holds the id of the process whose sync runs, so the tray can see a sync that runs in
		/// Outlook's process.
		/// </summary>
		private static string SyncLockFile
		{
			get { return Path.Combine(WorkingDir, "sync.lock"); }
		}

		public static bool IsSyncRunning()
		{
			try
			{
				if (!File.Exists(SyncLockFile))
				{
					return false;
				}
				// GetProcessById throws once the process that wrote the file has gone.
				Process.GetProcessById(int.Parse(File.ReadAllText(SyncLockFile)));
				return true;
			}
			catch
			{
				return false;
			}
		}

		internal static void SetSyncRunning(bool running)
		{
			if (running)
			{
				File.WriteAllText(SyncLockFile, Process.GetCurrentProcess().Id.ToString());
			}
			else if (File.Exists(SyncLockFile))
			{
				File.Delete(SyncLockFile);
			}
		}

		public static void SetLogging(string dir, int maxMB)
		{
			if (s_traceListener != null)
			{
				return;
			}
			s_traceListener = new ApplicationTraceListener(Path.Combine(dir, "torraLia.log"), maxMB);
			Trace.Listeners.Add(s_traceListener);
			Trace.AutoFlush = true;
		}

		public static IWebProxy Proxy
		{
			get { return s_proxy; }
		}

		/// <summary>
		/// PROXY_TYPE 0 = no proxy, 1 = the system's proxy, 2 = the host and port in the settings.
		/// </summary>
		public static void InitProxy(UserSettings settings)
		{
			switch (settings.PROXY_TYPE)
			{
				case 0:
					s_proxy = new WebProxy();
					break;
				case 2:
					WebProxy proxy = new WebProxy(settings.PROXY_HOST, settings.PROXY_PORT);
					if (!string.IsNullOrEmpty(settings.PROXY_USER))
					{
						proxy.Credentials = new NetworkCredential(settings.PROXY_USER, settings.PROXY_PASSWORD, settings.PROXY_DOMAIN);
					}
					s_proxy = proxy;
					break;
				default:
					s_proxy = WebRequest.GetSystemWebProxy();
					break;
			}
			WebRequest.DefaultWebProxy = s_proxy;
		}

		/// <summary>
		/// Asks the update server in appSettings "UpdateUrl" (the beta channel with "channel=beta")
		/// for the latest version and its installer's address. A newer version is installed by
		/// torralia.updater.exe once the user agrees.
		/// </summary>
		public static void PromptForUpdate(UserSettings settings, bool quiet, bool beta)
		{
			string url = ConfigurationManager.AppSettings["UpdateUrl"];
			if (string.IsNullOrEmpty(url))
			{
				EventLogger.Trace("No update server configured.");
				return;
			}
			if (beta)
			{
				url += (url.Contains("?") ? "&" : "?") + "channel=beta";
			}
			try
			{
				string[] offer;
				using (WebClient client = new WebClient { Proxy = Proxy })
				{
					offer = client.DownloadString(url).Split(new[] { ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				}
				Version current = typeof(Controller).Assembly.GetName().Version;
				if (offer.Length < 2 || new Version(offer[0]) <= current)
				{
					return;
				}
				if (System.Windows.Forms.MessageBox.Show(string.Format("torraLia {0} is available (this is {1}). Install it now?", offer[0], current), "torraLia", System.Windows.Forms.MessageBoxButtons.YesNo) == System.Windows.Forms.DialogResult.Yes)
				{
					Process.Start(Path.Combine(Path.GetDirectoryName(typeof(Controller).Assembly.Location), "torralia.updater.exe"), "\"" + offer[1] + "\"");
				}
			}
			catch (Exception ex)
			{
				EventLogger.TraceError("Update check failed.", ex);
			}
		}

		#region licence

		public static bool IsRegistered()
		{
			return s_registered;
		}

		/// <summary>
		/// Called once per item with a counter that starts at 0 for each pass; true ends the pass
		/// of an unregistered copy after NAGG_ITEM_COUNT items.
		/// </summary>
		public static bool NaggTime(ref int counter)
		{
			if (IsRegistered())
			{
				return false;
			}
			counter++;
			if (counter > NAGG_ITEM_COUNT)
			{
				EventLogger.Trace("Unregistered copy: this pass stops after {0} items.", NAGG_ITEM_COUNT);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Sends the registration data to the licence server named by appSettings
		/// "LicenseServerUrl"; only its acceptance registers this copy. A refusal throws
		/// UnauthorizedLicense.
		/// </summary>
		public static void Register(string name, string email, string key)
		{
			string url = ConfigurationManager.AppSettings["LicenseServerUrl"];
			if (string.IsNullOrEmpty(url))
			{
				throw new UnauthorizedLicense("No license server is configured to check the registration.");
			}
			try
			{
				using (WebClient client = new WebClient { Proxy = Proxy })
				{
					client.UploadValues(url.TrimEnd('/') + "/check", new NameValueCollection { { "name", name }, { "email", email }, { "key", key } });
				}
				s_registered = true;
			}
			catch (WebException ex)
			{
				throw new UnauthorizedLicense("The license key was not accepted. " + GetExceptionMessage(ex));
			}
		}

		#endregion

		#region backup / restore

		private static IEnumerable<string> SettingsFiles()
		{
			return Directory.GetFiles(WorkingDir, "settings*.dat").Concat(Directory.GetFiles(WorkingDir, TrayClientSettings.FILE_NAME));
		}

		/// <summary>
		/// Writes every settings file of every profile and the tray settings into one .tar file.
		/// </summary>
		public static void ExportApplicationSettings(string file)
		{
			using (TarOutputStream tar = new TarOutputStream(File.Create(file), Encoding.UTF8))
			{
				foreach (string path in SettingsFiles())
				{
					byte[] data = File.ReadAllBytes(path);
					TarEntry entry = TarEntry.CreateTarEntry(Path.GetFileName(path));
					entry.Size = data.Length;
					entry.ModTime = File.GetLastWriteTimeUtc(path);
					tar.PutNextEntry(entry);
					tar.Write(data, 0, data.Length);
					tar.CloseEntry();
				}
			}
		}

		/// <summary>
		/// A .dat file replaces the current profile's settings; a .tar backup puts back each file
		/// it holds. Settings files are checked before anything is replaced.
		/// </summary>
		public static void ImportApplicationSettings(string file)
		{
			Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
			if (string.Compare(Path.GetExtension(file), ".dat", true) == 0)
			{
				files[Path.GetFileName(SettingsFile)] = File.ReadAllBytes(file);
			}
			else
			{
				using (TarInputStream tar = new TarInputStream(File.OpenRead(file), Encoding.UTF8))
				{
					TarEntry entry;
					while ((entry = tar.GetNextEntry()) != null)
					{
						if (entry.IsDirectory) continue;
						using (MemoryStream ms = new MemoryStream())
						{
							tar.CopyEntryContents(ms);
							files[Path.GetFileName(entry.Name)] = ms.ToArray();
						}
					}
				}
			}
			if (files.Count == 0)
			{
				throw new Exception("The file holds no torraLia settings.");
			}
			foreach (var f in files)
			{
				Type type = f.Key == TrayClientSettings.FILE_NAME ? typeof(TrayClientSettings.TraySettings) : typeof(UserSettings);
				using (MemoryStream ms = new MemoryStream(f.Value))
				{
					// throws on anything that is not a settings file
					new XmlSerializer(type).Deserialize(ms);
				}
			}
			foreach (var f in files)
			{
				File.WriteAllBytes(Path.Combine(WorkingDir, f.Key), f.Value);
			}
		}

		#endregion

		#region helpers

		/// <summary>
		/// True when the item of this entry is paired more than once in the same mapping.
		/// </summary>
		public static bool IsDuplicate(SyncTable syncTable, SyncEntry syncEntry)
		{
			if (syncEntry == null)
			{
				return false;
			}
			return syncTable.GetSyncEntrysByOutlookId(syncEntry.OUTLOOK_ENTRYID).Count(x => x.FEEDID == syncEntry.FEEDID) > 1
				|| syncTable.GetSyncEntrysByGoogleId(syncEntry.GOOGLE_ENTRYID).Count(x => x.FEEDID == syncEntry.FEEDID) > 1;
		}

		/// <summary>
		/// True when any of the conditions matches the value (case is ignored). The caller keeps or
		/// drops the item: Include keeps it if any field matches, Exclude drops it if any matches.
		/// </summary>
		public static bool ContainsFilteredKeyword(string value, IEnumerable<KeywordCondition> conditions)
		{
			value = value ?? "";
			foreach (KeywordCondition condition in conditions)
			{
				string keyword = condition.Value ?? "";
				bool match = false;
				switch (condition.ConditionType)
				{
					case KeywordConditionType.contains: match = value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0; break;
					case KeywordConditionType.isexact: match = string.Equals(value, keyword, StringComparison.OrdinalIgnoreCase); break;
					case KeywordConditionType.notcontain: match = value.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) < 0; break;
					case KeywordConditionType.startswith: match = value.StartsWith(keyword, StringComparison.OrdinalIgnoreCase); break;
					case KeywordConditionType.endswith: match = value.EndsWith(keyword, StringComparison.OrdinalIgnoreCase); break;
				}
				if (match)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// The messages of the exception and its inner exceptions, with the body of any web
		/// response, so callers can look for "(403)", "Rate Limit" or "parseError".
		/// </summary>
		public static string GetExceptionMessage(Exception ex)
		{
			StringBuilder sb = new StringBuilder();
			for (Exception e = ex; e != null; e = e.InnerException)
			{
				sb.Append(e.Message).Append(' ');
				WebException we = e as WebException;
				if (we != null && we.Response != null)
				{
					try
					{
						using (StreamReader reader = new StreamReader(we.Response.GetResponseStream()))
						{
							sb.Append(reader.ReadToEnd()).Append(' ');
						}
					}
					catch { }
				}
			}
			return sb.ToString().Trim();
		}

		/// <summary>
		/// Runs the action up to count times (the attempt number starts at 1), waiting between
		/// attempts; the last failure is rethrown.
		/// </summary>
		public static void ExecuteWithRetry(Action<int> action, TimeSpan wait, int count)
		{
			for (int attempt = 1; ; attempt++)
			{
				try
				{
					action(attempt);
					return;
				}
				catch
				{
					if (attempt >= count) throw;
					Thread.Sleep(wait);
				}
			}
		}

		public static bool IsNullOrEmpty(string value)
		{
			return string.IsNullOrEmpty(value);
		}

		#endregion
	}
}
