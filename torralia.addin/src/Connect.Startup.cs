using System.Threading;
using torralia.core.utility;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.addin
{
	public partial class Connect
	{
		/// <summary>
		/// Startup work, once Outlook shows its explorers: load settings, track every explorer so
		/// the close of the last one is seen, give each a toolbar where no ribbon is shown, and run
		/// the startup sync or update check in the background.
		/// </summary>
		private void _OnStartupComplete()
		{
			EventLogger.TraceEntry();

			InitApp();

			m_explorerCollection = applicationObject.Explorers;
			m_explorerCollection.NewExplorer += TrackExplorer;
			foreach (Outlook.Explorer explorer in m_explorerCollection)
			{
				TrackExplorer(explorer);
			}

			_startSync = new Thread(_OnStartupCompleteThread);
			_startSync.IsBackground = true;
			_startSync.SetApartmentState(ApartmentState.STA);
			_startSync.Start();
		}

		private void TrackExplorer(Outlook.Explorer explorer)
		{
			_explorerList.Add(explorer);
			((Outlook.ExplorerEvents_10_Event)explorer).Close += Connect_ExplorerEvents_Close;

			if (!CanShowRibbon())
			{
				InitToolbar(explorer);
			}
		}
	}
}
