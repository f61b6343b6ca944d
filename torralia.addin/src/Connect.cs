/*
 * Hosts the add-in inside Outlook. The host calls the extensibility methods to load, update and
 * unload it, and ribbon and toolbar buttons call into the same object. Sync, settings and
 * duplicate removal all go through InitApp first, which reloads the user settings from file and
 * creates the single SyncProcess on first use; these fields are then shared by every caller. Other
 * programs can drive the add-in by passing command strings to OnAddInsUpdate. When the last
 * explorer closes, it can run or abort a sync, waits for it, tears down through OnBeginShutdown
 * and can end Outlook's message loop.
 */
using System;
using Extensibility;
using System.Runtime.InteropServices;
using Outlook = Microsoft.Office.Interop.Outlook;
using System.Collections;
using System.Threading;
using System.Windows.Forms;
using torralia.core;
using torralia.core.configuration;
using torralia.core.utility;

namespace torralia.addin
{
	//
	// This is the entry point for our add-in. Outlook queries our add-in via the IDTExtensibility2 interface, which 
	// this class is required to expose.
	//
	[GuidAttribute("372473D0-6DAD-4BD8-87A4-C6C7E7CDD984"), ProgId("torraLia.Connect")]
	public partial class Connect : Object, Extensibility.IDTExtensibility2, Microsoft.Office.Core.IRibbonExtensibility, IRibbonEventHandler, IOutlookAccessor
	{
		/// <summary>
		/// Holds every Toolbar created by InitToolbar, so OnBeginShutdown can dispose them all.
		/// </summary>
		private System.Collections.ArrayList m_toolBars;
		private SyncTable m_syncTable;
		private UserSettings m_settings;
		/// <summary>
		/// Created once by InitApp and then reused. OnBeginShutdown aborts, disposes and nulls it,
		/// so the next InitApp makes a new one.
		/// </summary>
		private SyncProcess m_syncProcess;
		private Outlook.Explorers m_explorerCollection;
		private Outlook.Application applicationObject;
		private object addInInstance;
		/// <summary>
		/// Non-null only while the modeless settings dialog is open. DoSettings uses it to refocus
		/// the dialog instead of opening a second one.
		/// </summary>
		private frmSettingsEx m_frmSettings = null;
		private Thread _startSync;
		private OutlookService _outlookService;

		/// <summary>
		/// The setter ignores its value; only OnConnection sets applicationObject.
		/// </summary>
		public Outlook._Application Instance
		{ 
			get {return (applicationObject);} 
			set {;}
		}
		
		public Connect()
		{
			AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
			m_toolBars = new ArrayList();
			Application.EnableVisualStyles();			
		}

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
			frmError ferr = new frmError("Application error.", e.ExceptionObject as Exception, -1);
			ferr.ShowDialog();
		}

        //
		//  This method is called when the add-in is first loaded.
		//
		public void OnConnection(object application, Extensibility.ext_ConnectMode connectMode, object addInInst, ref Array custom)
		{
			try
			{

				// If the host is not Outlook, the as cast leaves applicationObject null, and a
				// later call then throws into the catch below.
				applicationObject = application as Outlook.Application;
				
				_outlookService = new OutlookService(applicationObject);

				addInInstance = addInInst;
				
				Controller.ProfileName = _outlookService.GetOutlookProfileName();

				m_settings = new UserSettings(Controller.SettingsFile);
				m_syncTable = new SyncTable(Controller.SyncTableFile);


				if (m_settings.ENABLE_LOG)
				{
					Controller.SetLogging(Controller.WorkingDir, m_settings.MAX_LOG_SIZE_MB);
				}
				
				EventLogger.Trace("Outlook v" + applicationObject.Version);
				EventLogger.Trace("Outlook Current Profile = [" + _outlookService.GetOutlookSessionProfileName() + "]");
				EventLogger.Trace("Outlook Default Profile = [" + OutlookService.GetOutlookDefaultProfileName() + "]");
				EventLogger.Trace("torraLia Config  Profile = [" + Controller.ProfileName + "]");
				EventLogger.Trace("torraLia Working Path    = [" + Controller.WorkingDir + "]");
				EventLogger.Trace("torraLia Settings File   = [" + Controller.SettingsFile + "]");
				
				((Microsoft.Office.Core.COMAddIn) addInInst).Object = (Extensibility.IDTExtensibility2) this;


                // An open explorer means Outlook is already past startup, so the startup work runs
                // here. OnStartupComplete repeats it only when no explorers are tracked.
                if (applicationObject.ActiveExplorer() != null)
                {
					_OnStartupComplete();
                }

			}
			catch (Exception e) 
			{
				// Load errors are shown to the user and not passed back to the host.
				frmError ferr = new frmError("Internal error.", e, -1);
				ferr.ShowDialog();	
			}
		}

		
		//
		// This method is called when the add-in is unloaded.
		//
		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref Array custom)
		{
			// This reuses the shutdown path, which returns at once when m_settings is already
			// null. That makes running it after the explorer-close teardown harmless.
			this.OnBeginShutdown(ref custom);
			EventLogger.TraceEntry();
		}

		//
		// This method is called when the add-in is added/removed to Outlook.
		// This can occur when a user enters or exits the COM Add-ins dialog box.
		//
		// This method is also called when the user updates the add-in (using the same installer while the add-in is already installed).
		//   Outlook will first call OnDisconnection to unload the currently loaded add-in, then immediatly call OnAddInsUpdate
		//   After OnAddInsUpdate() is finished, Outlook will call OnConnection again to load the new version.
		public void OnAddInsUpdate(ref Array custom)
		{
			if (custom == null) 
				return;
			try 
			{
				// Only the first recognized command is handled, because break ends the scan. Null
				// items and unknown strings are skipped.
				foreach (object o in custom)
				{
					if (o != null) 
					{
						if (o.ToString() == "torraLia.Sync.Abort")
						{
							if (m_syncProcess != null)
							{
								m_syncProcess.Abort();
							}
							break;
						}
						else if (o.ToString() == "torraLia.Sync")
						{
							DoSync(true, true, true, true, true, false, true); 
							break;
						}
						else if (o.ToString() == "torraLia.Sync.Auto")
						{
							// InitApp runs before m_settings is read for the argument, because
							// after a shutdown m_settings is null. This is an automatic run:
							// minimizing is allowed and the sync is not marked manual.
							this.InitApp();
							DoSync(m_settings.SYNCTASK_SHOWPROG, true, true, true, true, true, false); 
							break;
						}
						else if (o.ToString() == "torraLia.Settings")
						{
							DoSettings();
							break;
						}						
					}
				}
			} 

			catch (Exception e) 
			{
				frmError ferr = new frmError("Internal error.", e, -1);
				ferr.ShowDialog();
			}
		}

		//
		// This method is called after startup is complete.
		//
		public void OnStartupComplete(ref Array custom)
		{
			EventLogger.TraceEntry();

			if (_explorerList.Count == 0)
			{
				_OnStartupComplete();
			}
		}
		/// <summary>
		/// When startup sync is on, this blocks its calling thread for a minute.
		/// </summary>
		public void _OnStartupCompleteThread()
		{
			EventLogger.TraceEntry();

			try
			{
				EventLogger.Trace("SYNC_ONSTARTUP = [{0}]", m_settings.SYNC_ONSTARTUP);
				// The startup sync runs only if an explorer is still open after the wait. Update
				// checks run only when startup sync is off.
				if (m_settings.SYNC_ONSTARTUP)
				{
					Thread.Sleep(60000);//wait 1 minute
					int numexp = this.applicationObject.Explorers.Count;
					EventLogger.Trace("ExplorerCount = [{0}]", numexp);

					if (numexp > 0)
					{
						DoSync(m_settings.SYNCTASK_SHOWPROG, true, true, true, true, true, false); 
					}
				}
				else
				{
					CheckForUpdates();
				}
			}
			catch(System.Exception ex)
			{
				EventLogger.TraceError(ex.Message, ex);
			}
		}

		private void CheckForUpdates()
		{
			// The stable and beta checks are independent, so with both flags set the user can be
			// prompted twice. The last argument is true only for the beta check.
			if (m_settings.CHECK4UPDATES2)
			{
				Controller.PromptForUpdate(m_settings, false, false);
			}

			if (m_settings.CHECK4BETAUPDATES)
			{
				Controller.PromptForUpdate(m_settings, false, true);
			}
		}

		//
		// Initialize the settings and the sync process.
		//
		public void InitApp()
		{	
			EventLogger.TraceEntry();

			// Settings are reloaded on every call and replace m_settings. An existing
			// m_syncProcess keeps the object it was given until DoSettings hands it a new one.
			m_settings = new UserSettings(Controller.SettingsFile);	
						
			if (m_syncProcess == null)
			{
				m_syncProcess = new SyncProcess(this, m_settings, m_syncTable, false);			

				// This is subscribed once, when the process is created. When a sync ends and no
				// explorer is visible, as after a shutdown-time sync, Outlook's message loop is
				// ended.
				m_syncProcess.SyncEnded += delegate()
				{
					if (!IsExplorerVisible())
					{
						QuitOutlook();
					}
				};
			}

			Controller.InitProxy(m_settings);
		}

		//
		// Creates a new toolbar for the given explorer.
		//
		public Toolbar InitToolbar(Outlook.Explorer Explorer) 
		{		
			EventLogger.TraceEntry();

			if (Explorer == null)
				return null;

			Toolbar toolBar = null;
			
			toolBar = new Toolbar(this, Explorer, m_settings);

			m_toolBars.Add(toolBar);
				
			return toolBar;
		}

		private void Connect_ExplorerEvents_Close()
		{
			lock (this)
			{
				try
				{
					EventLogger.TraceEntry();

					// This acts only when the last explorer closes: explorers were tracked and
					// Outlook now reports none open.
					if ((_explorerList.Count > 0) && applicationObject != null && applicationObject.Explorers != null && applicationObject.Explorers.Count == 0)
					{
						InitApp();

						// Shutdown sync on and idle starts a sync, and on and running lets the
						// sync finish. Shutdown sync off and running aborts the sync, and off and
						// idle skips the block. In each entered case, the loop pumps messages on
						// this thread until the sync stops, and the process is then disposed.
						if (m_settings.SYNC_ONSHUTDOWN || m_syncProcess.IsRunning)
						{
                            if (m_settings.SYNC_ONSHUTDOWN)
                            {
                                if (!m_syncProcess.IsRunning)
                                {
                                    DoSync(m_settings.SYNCTASK_SHOWPROG, true, true, true, true, true, false);
                                }
                            }
                            else
                            {
                                m_syncProcess.Abort();
                            }

                            while (m_syncProcess.IsRunning)
							{
								System.Windows.Forms.Application.DoEvents();
							}
							m_syncProcess.Dispose();
						}
						
						// This is read before OnBeginShutdown, which sets m_settings to null.
						bool useShutdownAssist = m_settings.USE_SHUTDOWN_ASSIST2;
						System.Array custom = null;						
						OnBeginShutdown(ref custom);
						
						if (useShutdownAssist)
						{
							QuitOutlook();
						}
					}
				}
				catch(System.Exception e)
				{
					EventLogger.Trace("Error while handling explorer close event." + e.Message + " " + e.StackTrace);
				}
			}
		}

		/// <summary>
		/// The explorers being tracked. OnStartupComplete and the close handler test whether it is
		/// empty, and shutdown clears it.
		/// </summary>
		private System.Collections.Generic.List<Outlook.Explorer> _explorerList = new System.Collections.Generic.List<Outlook.Explorer>();
		public void OnBeginShutdown(ref Array custom)
		{
			EventLogger.TraceEntry();

			// Null settings mean shutdown already ran or connection never got that far, so
			// repeated calls return here.
			if (m_settings == null)
				return;
			
			try
			{
				if (m_syncProcess != null)
				{
					m_syncProcess.Abort();
					m_syncProcess.Dispose();
				}

				_explorerList.Clear();

				m_syncProcess = null;
				m_settings = null;
				_startSync = null;

				// Each toolbar's Dispose saves its placement into settings. Its slot is cleared
				// before the list is emptied.
				for (int i = 0; i < m_toolBars.Count; i++)
				{
					((Toolbar)m_toolBars[i]).Dispose();
					m_toolBars[i] = null;
				}

				m_toolBars.Clear();
			}
			catch (Exception e) 
			{
				frmError ferr = new frmError("Internal error.", e, -1);
				ferr.ShowDialog();
			}
		}

		public void DoSync()
		{
			DoSync(true, true, true, true, true, false, true);
		}

		/// <summary>
		/// The flags arrive as events, contacts, tasks, notes, but Syncronize takes contacts,
		/// events, notes, tasks. For example, OnSyncCalendars sets events, which is passed as
		/// Syncronize's second argument.
		/// </summary>
		private void DoSync(bool showDialog, bool events, bool contacts, bool tasks, bool notes, bool allowMin, bool manualSync)
		{
				
			try 
			{
				this.InitApp();

				// Unregistered copies show the splash modally, with a zero countdown, before
				// syncing.
				if (Controller.IsRegistered() == false)
				{
					frmSplash splash = new frmSplash();
					splash.m_countDown = 0;
					splash.ShowDialog();
				}
			
				// A request made while a sync is running is dropped without notice.
				if (!m_syncProcess.IsRunning)
				{
					m_syncProcess.Syncronize(showDialog, contacts, events, notes, tasks, allowMin, manualSync);
				}
			}
			catch (Exception e) 
			{
				frmError ferr = new frmError("Internal error.", e, -1);
				ferr.ShowDialog();
			}
		}

		public void DoSettings()
		{
			// Settings can't change mid-sync. Yes aborts the sync and goes on to open the dialog;
			// No leaves without opening it.
			if (Controller.IsSyncRunning() == true)
			{
				if (System.Windows.Forms.MessageBox.Show("Cannot change settings while sync in progress.\n\nCancel the current sync operation?", Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					m_syncProcess.Abort();
				}
				else 
				{ 
					return; //cancel
				}
			}

			if (m_frmSettings != null)
			{
				m_frmSettings.BringToFront();
				m_frmSettings.Activate();
				return;
			}

			this.InitApp();

			// Held while the dialog is open (it is modeless), so the tray's settings cannot be
			// edited at the same time; released when the dialog closes.
			bool ownsMutex;
			System.Threading.Mutex mut = new System.Threading.Mutex(true, "torraLia.Settings.Mutex", out ownsMutex);
			if (!ownsMutex)
			{
				mut.Dispose();
				System.Windows.Forms.MessageBox.Show("The settings are already open in another window.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
				return;
			}
			try
			{
                var traySettings = TrayClientSettings.Get();
				m_settings.SYNC_FROM_TRAY = traySettings.AutoSync;
				// The dialog's own object: a sync started meanwhile replaces m_settings.
				UserSettings settings = m_settings;

                m_frmSettings = new frmSettingsEx(ref settings, this.applicationObject);
				m_frmSettings.FormClosed += delegate(object sender, System.Windows.Forms.FormClosedEventArgs e)
				{
					// The mutex belongs to the thread that acquired it. FormClosed is raised on
					// the UI thread that showed the form, so the release happens on the owning
					// thread.
					mut.ReleaseMutex();
					mut.Dispose();
                    if (m_frmSettings == null) return;

                    System.Windows.Forms.Form dlg = (System.Windows.Forms.Form)sender;
					// OK saves the edited object, hands it to the sync process and writes the tray
					// auto-sync flag back. Any other result reloads the object from file, undoing
					// the in-memory edits.
					if (dlg.DialogResult == DialogResult.OK) {
						settings.Save();
						m_syncProcess.Settings = settings;
                        traySettings.AutoSync = settings.SYNC_FROM_TRAY;
                        TrayClientSettings.Set(traySettings);
 					} else { 					
						settings.Load();
					}
                    m_frmSettings = null;
                };

				m_frmSettings.Show();
			}
			catch
			{
				// If opening fails, the mutex is released so settings can be opened later, and the
				// error goes to the caller.
				mut.ReleaseMutex();
				mut.Dispose();
				throw;
			}
		}


        private core.Forms.frmDupRemover m_frmDupRemover; 
		/// <summary>
		/// The form is modal, so m_frmDupRemover is set only while ShowDialog runs. A call made in
		/// that time refocuses the form.
		/// </summary>
		public void DoRemoveDuplicates()
		{
			if (m_frmDupRemover != null)
			{
				m_frmDupRemover.BringToFront();
				m_frmDupRemover.Activate();
				return;
			}

			this.InitApp();
			m_frmDupRemover = new core.Forms.frmDupRemover(applicationObject);
			m_frmDupRemover.ShowDialog();
			m_frmDupRemover = null;
		}


		[DllImport("user32", SetLastError=true)]
		public static extern void PostQuitMessage(int nExitCode);

		/// <summary>
		/// Ends Outlook's message loop. Where there is no user32 (Mono on Linux) there is no such
		/// loop to end; the host quits on its own.
		/// </summary>
		private void QuitOutlook()
		{
			try
			{
				// PostQuitMessage posts to the calling thread's own queue, so it ends the message
				// loop of whichever thread calls QuitOutlook.
				PostQuitMessage(0);
			}
			catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
			{
				EventLogger.Trace("No message loop to end: " + e.Message);
			}
		}
	
		public bool IsExplorerVisible()
		{
            if (applicationObject == null) return false;

			try
			{
				// This returns true only with an active explorer and at least one explorer. Any
				// COM failure counts as not visible.
				if ((applicationObject != null) && (applicationObject.ActiveExplorer() != null) && (applicationObject.Explorers.Count > 0))
				{
					return true;
				}
			}
			catch { ;}

			return false;
		}

		private bool CanShowRibbon()
		{
			try 
			{
				// The ribbon is allowed only when the first dotted part is above 13. For example,
				// 14 passes and 13 fails, and an empty or non-numeric version also gives false.
				string[] _version = applicationObject.Version.Split('.');
				return (int.Parse(_version[0]) > 13);
			} 
			catch  
			{
				return false;
			}
		}

		#region Ribbon

		/// <summary>
		/// Outlook 2010 and later ask for the ribbon of each kind of window; the add-in's tab is on
		/// the explorer's ribbon only.
		/// </summary>
		public string GetCustomUI(string RibbonID)
		{
			// Other ribbon IDs get null, which adds nothing to those windows. The explorer's
			// ribbon XML comes from an embedded resource.
			if (RibbonID != "Microsoft.Outlook.Explorer")
				return null;
			using (System.IO.StreamReader reader = new System.IO.StreamReader(GetType().Assembly.GetManifestResourceStream("torralia.addin.Ribbon.xml")))
			{
				return reader.ReadToEnd();
			}
		}

		/// <summary>
		/// The onAction callback of every ribbon button; the button's id names the command.
		/// </summary>
		public void OnRibbonAction(Microsoft.Office.Core.IRibbonControl control)
		{
			// Ids not listed here do nothing.
			switch (control.Id)
			{
				case "Sync": OnSync(); break;
				case "Settings": OnSettings(); break;
				case "SyncCalendars": OnSyncCalendars(); break;
				case "SyncContacts": OnSyncContacts(); break;
				case "SyncTasks": OnSyncTasks(); break;
				case "SyncNotes": OnSyncNotes(); break;
				case "RemoveDuplicates": OnRemoveDuplicates(); break;
				case "Help": OnHelp(); break;
			}
		}

		public void OnSync()
		{
			DoSync(true, true, true, true, true, false, true);
		}

		public void OnSettings()
		{
			DoSettings();
		}

		public void OnSyncCalendars()
		{
			DoSync(true, true, false, false, false, false, true);
		}

		public void OnSyncContacts()
		{
			DoSync(true, false, true, false, false, false, true);
		}

		public void OnSyncTasks()
		{
			DoSync(true, false, false, true, false, false, true);
		}

		public void OnSyncNotes()
		{
			DoSync(true, false, false, false, true, false, true);
		}
		public void OnRemoveDuplicates()
		{
			if (Controller.IsRegistered() == false)
			{
                System.Windows.Forms.MessageBox.Show("Feature only available in the registered version.", "torraLia", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				return;
			}

			DoRemoveDuplicates();
		}
		public void OnHelp()
		{
			try 
			{ 
				System.Diagnostics.Process.Start("http://www.alnotrosoftware.com/software/torralia/help.shtml"); 
			} 
			catch 
            { 
                MessageBox.Show(@"Operation failed."); 
            }
		}
		#endregion
	}
}
