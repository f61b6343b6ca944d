using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Win32;
using torralia.core.utility;

namespace torralia.core
{
	/// <summary>
	/// The tray client's own settings, kept beside the settings files and outside them, so the
	/// tray and the add-in both see the same auto sync switch.
	/// </summary>
	public static class TrayClientSettings
	{
		internal const string FILE_NAME = "traysettings.xml";

		[Serializable]
		public class TraySettings
		{
			public bool AutoSync = false;
			/// <summary>Null is the default Outlook profile.</summary>
			public string ProfileName;
		}

		private static string SettingsFile
		{
			get { return Path.Combine(Controller.WorkingDir, FILE_NAME); }
		}

		/// <summary>
		/// Null when the file cannot be read.
		/// </summary>
		public static TraySettings Get()
		{
			if (!File.Exists(SettingsFile))
			{
				return new TraySettings();
			}
			try
			{
				using (FileStream fs = new FileStream(SettingsFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					return (TraySettings)new XmlSerializer(typeof(TraySettings)).Deserialize(fs);
				}
			}
			catch (Exception ex)
			{
				EventLogger.TraceError("Failed to read tray settings.", ex);
				return null;
			}
		}

		public static void Set(TraySettings settings)
		{
			using (FileStream fs = File.Create(SettingsFile))
			{
				new XmlSerializer(typeof(TraySettings)).Serialize(fs, settings);
			}
		}

		/// <summary>
		/// The Outlook profiles of this user, as Outlook lists them in the registry.
		/// </summary>
		public static List<string> GetProfiles()
		{
			List<string> profiles = new List<string>();
			foreach (string path in new[] { @"Software\Microsoft\Office\16.0\Outlook\Profiles", @"Software\Microsoft\Office\15.0\Outlook\Profiles", @"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles" })
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path))
				{
					if (key == null) continue;
					foreach (string name in key.GetSubKeyNames())
					{
						if (!profiles.Contains(name)) profiles.Add(name);
					}
				}
			}
			return profiles;
		}
	}
}
