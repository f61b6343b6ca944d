using System;
using System.Runtime.InteropServices;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using torralia.core.utility;
using Exception = System.Exception;

namespace torralia.core
{
	/// <summary>
	/// The tray client's handle on Outlook. Reading Instance starts Outlook (or attaches to the
	/// running one) in ProfileName when no reference is held; setting it to null releases the reference.
	/// </summary>
	public class OutlookAccessor : IOutlookAccessor
	{
		private const string AddinProgId = "torraLia.Connect";

		private _Application _instance;

		/// <summary>
		/// The Outlook profile to use; null for the default profile.
		/// </summary>
		public static string ProfileName { get; set; }

		public _Application Instance
		{
			get
			{
				if (_instance == null)
				{
					try
					{
						_instance = new Application();
						_instance.Session.Logon(ProfileName, System.Reflection.Missing.Value, false, false);
					}
					catch (Exception ex)
					{
						EventLogger.TraceError("Failed to obtain Outlook.", ex);
					}
				}
				return _instance;
			}
			set
			{
				if (_instance != null && value == null && Marshal.IsComObject(_instance))
				{
					Marshal.ReleaseComObject(_instance);
				}
				_instance = value;
			}
		}

		public bool HasReference()
		{
			return _instance != null;
		}

		/// <summary>
		/// Looks only at the held reference; never starts Outlook.
		/// </summary>
		public bool IsExplorerVisible()
		{
			try
			{
				return _instance != null && _instance.ActiveExplorer() != null && _instance.Explorers.Count > 0;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Clears Outlook's record of add-ins it disabled after a crash, for every Office version.
		/// </summary>
		public static void ResetDisabledItems()
		{
			using (RegistryKey office = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office", true))
			{
				if (office == null)
					return;

				foreach (string version in office.GetSubKeyNames())
				{
					office.DeleteSubKeyTree(version + @"\Outlook\Resiliency", false);
				}
			}
		}

		/// <summary>
		/// Registers the add-in for the current user so Outlook loads it at startup.
		/// </summary>
		public static void RegisterOutlookAddin()
		{
			using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Office\Outlook\Addins\" + AddinProgId))
			{
				key.SetValue("FriendlyName", "torraLia");
				key.SetValue("Description", "torraLia sync add-in");
				key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
			}
		}
	}
}
