// Outlook host example: does what Outlook does for its add-in, no more. It starts the Outlook
// stand-in with the add-in registered in its store (the add-in assembly beside this program, found
// by its ProgId), clicks the add-in's button named on the command line where Outlook shows it (the
// ribbon from version 14 on, the toolbar before), waits while that command runs (a sync, or the
// windows it opened), and shuts Outlook down, which closes the explorer and calls OnBeginShutdown
// and OnDisconnection.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.Office.Core;
using Newtonsoft.Json.Linq;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace OutlookHost
{
	static class Program
	{
		/// <summary>Command word: the label of the add-in's ribbon/toolbar button it clicks.</summary>
		static readonly string[][] Commands =
		{
			new[] { "sync", "Sync" },
			new[] { "sync-calendars", "Sync Calendars" },
			new[] { "sync-contacts", "Sync Contacts" },
			new[] { "sync-tasks", "Sync Tasks" },
			new[] { "sync-notes", "Sync Notes" },
			new[] { "settings", "Settings" },
			new[] { "dupes", "Remove Duplicates" },
			new[] { "help", "Help" },
			// Outlook's own part: another program's command through OnAddInsUpdate ("command torraLia.Sync"),
			// the user closing the last window, and Outlook left running a while after it started.
			new[] { "command", null },
			new[] { "close", null },
			new[] { "start", null },
		};

		[STAThread]
		static int Main(string[] args)
		{
			string word = args.Length > 0 ? args[0].ToLowerInvariant() : "";
			string progId = args.Length > 2 && args[1] == "--progid" ? args[2] : "torraLia.Connect";
			string[] command = Commands.FirstOrDefault(c => c[0] == word);
			if (command == null)
			{
				Console.Error.WriteLine("usage: OutlookHost " + string.Join("|", Commands.Select(c => c[0])) + " [--progid ProgId]");
				return 2;
			}

			// The add-in is registered in the Outlook store, so Outlook loads it at startup.
			string store = Environment.GetEnvironmentVariable("OUTLOOK_STANDIN_STORE");
			if (string.IsNullOrEmpty(store))
				store = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OutlookStandIn", "store.json");
			JObject json = File.Exists(store) ? JObject.Parse(File.ReadAllText(store)) : new JObject();
			JArray addIns = json["AddIns"] as JArray ?? (JArray)(json["AddIns"] = new JArray());
			if (!addIns.Any(a => string.Equals((string)a, progId, StringComparison.OrdinalIgnoreCase)))
			{
				addIns.Add(progId);
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(store)));
				File.WriteAllText(store, json.ToString());
			}

			var outlook = new Outlook.Application();
			COMAddIn addIn = outlook.COMAddIns.Cast<COMAddIn>().FirstOrDefault(a => string.Equals(a.ProgId, progId, StringComparison.OrdinalIgnoreCase));
			if (addIn == null || !addIn.Connect || addIn.Object == null)
			{
				Console.Error.WriteLine("The add-in " + progId + " did not load.");
				outlook.Quit();
				return 1;
			}

			if (word == "command")
			{
				Array custom = new object[] { args.Length > 1 ? args[1] : "" };
				((Extensibility.IDTExtensibility2)addIn.Object).OnAddInsUpdate(ref custom);
			}
			else if (word == "close")
				outlook.ActiveExplorer().Close();
			else if (word == "start")
				for (int i = 0; i < 650; i++) { System.Windows.Forms.Application.DoEvents(); Thread.Sleep(100); } // a startup sync comes a minute after start
			else if (int.Parse(outlook.Version.Split('.')[0]) > 13)
				outlook.ActiveExplorer().Ribbon.First(b => b.Label == command[1]).Execute();
			else
				ToolbarButton(outlook.ActiveExplorer().CommandBars["torraLia"].Controls, command[1]).Execute();

			// Outlook keeps running while the command's work goes on: a sync, or windows it opened.
			while (System.Windows.Forms.Application.OpenForms.Count > 0 || SyncRunning())
			{
				System.Windows.Forms.Application.DoEvents();
				Thread.Sleep(100);
			}

			outlook.Quit();
			return 0;
		}

		/// <summary>The toolbar's button of that caption, on the bar or in its menu.</summary>
		static CommandBarButton ToolbarButton(CommandBarControls controls, string caption)
		{
			return controls.Cast<CommandBarControl>().Select(c => c is CommandBarPopup menu ? ToolbarButton(menu.Controls, caption) : c as CommandBarButton).FirstOrDefault(b => b?.Caption == caption);
		}

		static bool SyncRunning()
		{
			MethodInfo isRunning = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("torralia.core.Controller")).FirstOrDefault(t => t != null)?.GetMethod("IsSyncRunning", Type.EmptyTypes);
			return isRunning != null && (bool)isRunning.Invoke(null, null);
		}
	}
}
