/*
 * Runs the tray client as a hidden, borderless form whose notify icon and context menu are the
 * whole user interface. Main allows one running copy, and the form's Load handler prepares the
 * native Office libraries before InitApp builds a SyncProcess from the settings and sync-table
 * files for the chosen Outlook profile. Syncs run inside Outlook: handlers look up the COM add-in
 * with ProgId torraLia.Connect and pass it a command string through OnAddInsUpdate. All handlers
 * share one OutlookAccessor and drop its Instance to null when they are done, unless a command
 * reached the add-in. A 250 ms timer animates the tray icon while a sync runs, and it re-reads the
 * tray settings at most every five seconds.
 */
using torralia.core;
using torralia.core.configuration;
using torralia.core.utility;
using torralia.Properties;
using Microsoft.Win32;
using Outlook = Microsoft.Office.Interop.Outlook;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace torralia.TrayClient
{
    /// <summary>
    /// Never shown as a window; the form exists to own the notify icon, the timer and the message
    /// loop.
    /// </summary>
    public class frmMain : System.Windows.Forms.Form
    {
		
        /// <summary>
        /// Enabled at startup with a 250 ms interval; each tick calls OnTrayIconAnimTimer.
        /// </summary>
        private System.Windows.Forms.Timer timer1;        

        /// <summary>
        /// Current animation frame in imageList1. It is 0 when idle, advances once per tick while a
        /// sync runs, and wraps at the image count.
        /// </summary>
        private int _trayImgIdx = 0;
        /// <summary>
        /// Index last applied to the tray icon. It starts at -1 so the first SetTrayIcon call, with
        /// index 0, always sets an icon.
        /// </summary>
        private int _trayLastImage = -1;
		/// <summary>
		/// Removed from the menu by the constructor when the product is already registered.
		/// </summary>
		private MenuItem mnuRegister;
		private MenuItem mnuAutoStart;
		private MenuItem menuItem4;
		private ContextMenu contextMenu1;
		private MenuItem menuItem1;
		private NotifyIcon notifyIcon1;
		private IContainer components;
		private MenuItem menuItem3;
		private MenuItem menuItem6;
		private MenuItem menuItem7;
		private MenuItem menuItem8;
		/// <summary>
		/// Non-null only while the modal About dialog is open.
		/// </summary>
		private frmAbout _frmAbout;
        /// <summary>
        /// Set by Main before Application.Run so the static thread-exit handler can dispose the
        /// form.
        /// </summary>
        private static System.Windows.Forms.Form s_mainForm;
        /// <summary>
        /// Shared Outlook connection. Handlers check HasReference before reading Instance, treat a
        /// null Instance as failure to reach Outlook, and assign null to release it.
        /// </summary>
        private OutlookAccessor _outlookActivator = new OutlookAccessor();
        /// <summary>
        /// Non-null while the settings dialog is open; a second Settings click then focuses that
        /// dialog instead of opening another.
        /// </summary>
        private frmSettingsEx m_frmSettings;
        /// <summary>
        /// Rebuilt by every InitApp call; its SyncDisconnected event starts OnSyncAuto and
        /// SyncAbort forwards an abort to the add-in.
        /// </summary>
        private SyncProcess m_syncProcess ;
        /// <summary>
        /// False when Outlook reports no default profile; that disables background sync and greys
        /// out the Auto Sync menu item.
        /// </summary>
        private bool m_backgroundSyncMode = true;
        /// <summary>
        /// Reloaded from disk by the timer and by mouse moves so the tooltip shows the latest
        /// SYNCTASK_LASTSYNC value.
        /// </summary>
        private UserSettings m_settings;
        private SyncTable m_syncTable;        

        /// <summary>
        /// Frees the icon handle that SetTrayIcon creates with Bitmap.GetHicon.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "DestroyIcon")]
        static extern bool DestroyIcon(IntPtr hIcon);
		private ImageList imageList1;
		private MenuItem mnuAutoSync;
		private MenuItem menuItem5;

        /// <summary>
        /// Used by OnFormLoad to load riched20 by name and by TryLoadLibrary for full paths.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string lpFileName);

        /// <summary>
        /// Called from Main only on Windows NT with major version 6 or later.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
        private static extern bool SetProcessDPIAware();

        /// <summary>
        /// Time the timer last re-read the tray settings; the next re-read happens once more than 5
        /// seconds have passed.
        /// </summary>
        private DateTime _lastRefresh = DateTime.Now;


        public frmMain()
        {
            InitializeComponent();

            if ( torralia.core.Controller.IsRegistered() )
	    {
		    contextMenu1.MenuItems.Remove(mnuRegister);
	    }

            // Loads the twelve embedded icons torralia.Resource.1.ico through
            // torralia.Resource.12.ico in order. Their count sets the number of animation frames,
            // and their order sets the frame order.
            for (int i = 1; i < 13; ++i)
            {
                imageList1.Images.Add(new System.Drawing.Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("torralia.Resource." + i.ToString() + ".ico")));
            }
        }

    
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.Windows.Forms.MenuItem menuItem2;

        /// <summary>
        /// Builds the menu, the notify icon (visible at once) and the enabled timer. The form
        /// itself is minimized, borderless and hidden from the taskbar. Each menu Index value
        /// matches the item's position in its AddRange array.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.contextMenu1 = new System.Windows.Forms.ContextMenu();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem8 = new System.Windows.Forms.MenuItem();
            this.mnuAutoStart = new System.Windows.Forms.MenuItem();
            this.mnuAutoSync = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.mnuRegister = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItem12 = new System.Windows.Forms.MenuItem();
            this.menuItem13 = new System.Windows.Forms.MenuItem();
            this.menuItem10 = new System.Windows.Forms.MenuItem();
            this.menuItem11 = new System.Windows.Forms.MenuItem();
            this.menuItem9 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem7 = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.notifyIcon1 = new System.Windows.Forms.NotifyIcon(this.components);
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.SuspendLayout();
            // 
            // contextMenu1
            // 
            this.contextMenu1.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem1,
            this.menuItem8,
            this.mnuAutoStart,
            this.mnuAutoSync,
            this.menuItem5,
            this.menuItem4,
            this.mnuRegister,
            this.menuItem3,
            this.menuItem9,
            this.menuItem2,
            this.menuItem7,
            this.menuItem6});
            this.contextMenu1.Popup += new System.EventHandler(this.OnMenuPopup);
            // 
            // menuItem1
            // 
            this.menuItem1.DefaultItem = true;
            this.menuItem1.Index = 0;
            this.menuItem1.Text = "Sync";
            this.menuItem1.Click += new System.EventHandler(this.OnSyncManual);
            // 
            // menuItem8
            // 
            this.menuItem8.Index = 1;
            this.menuItem8.Text = "-";
            // 
            // mnuAutoStart
            // 
            this.mnuAutoStart.Index = 2;
            this.mnuAutoStart.Text = "Auto Start";
            this.mnuAutoStart.Click += new System.EventHandler(this.OnMenuAutoStart);
            // 
            // mnuAutoSync
            // 
            this.mnuAutoSync.Index = 3;
            this.mnuAutoSync.Text = "Auto Sync";
            this.mnuAutoSync.Click += new System.EventHandler(this.OnMenuAutoSync);
            // 
            // menuItem5
            // 
            this.menuItem5.Index = 4;
            this.menuItem5.Text = "Sync Profile";
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 5;
            this.menuItem4.Text = "-";
            // 
            // mnuRegister
            // 
            this.mnuRegister.Index = 6;
            this.mnuRegister.Text = "Register ";
            this.mnuRegister.Click += new System.EventHandler(this.OnRegister);
            // 
            // menuItem3
            // 
            this.menuItem3.Index = 7;
            this.menuItem3.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem12,
            this.menuItem13,
            this.menuItem10,
            this.menuItem11});
            this.menuItem3.Text = "Settings ...";
            // 
            // menuItem12
            // 
            this.menuItem12.Index = 0;
            this.menuItem12.Text = "User Settings";
            this.menuItem12.Click += new System.EventHandler(this.OnSettings);
            // 
            // menuItem13
            // 
            this.menuItem13.Index = 1;
            this.menuItem13.Text = "-";
            // 
            // menuItem10
            // 
            this.menuItem10.Index = 2;
            this.menuItem10.Text = "Backup";
            this.menuItem10.Click += new System.EventHandler(this.OnExportAppSettings);
            // 
            // menuItem11
            // 
            this.menuItem11.Index = 3;
            this.menuItem11.Text = "Restore";
            this.menuItem11.Click += new System.EventHandler(this.OnImportAppSettings);
            // 
            // menuItem9
            // 
            this.menuItem9.Index = 8;
            this.menuItem9.Text = "Repair";
            this.menuItem9.Click += new System.EventHandler(this.OnRepairAddin);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 9;
            this.menuItem2.Text = "About";
            this.menuItem2.Click += new System.EventHandler(this.OnShowAbout);
            // 
            // menuItem7
            // 
            this.menuItem7.Index = 10;
            this.menuItem7.Text = "-";
            // 
            // menuItem6
            // 
            this.menuItem6.Index = 11;
            this.menuItem6.Text = "Exit";
            this.menuItem6.Click += new System.EventHandler(this.OnExitApp);
            // 
            // notifyIcon1
            // 
            this.notifyIcon1.ContextMenu = this.contextMenu1;
            this.notifyIcon1.Icon = ((System.Drawing.Icon)(resources.GetObject("notifyIcon1.Icon")));
            this.notifyIcon1.Text = "torraLia™";
            this.notifyIcon1.Visible = true;
            this.notifyIcon1.MouseMove += new System.Windows.Forms.MouseEventHandler(this.notifyIcon1_MouseMove);
            // 
            // timer1
            // 
            this.timer1.Enabled = true;
            this.timer1.Interval = 250;
            this.timer1.Tick += new System.EventHandler(this.OnTrayIconAnimTimer);
            // 
            // imageList1
            // 
            this.imageList1.ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit;
            this.imageList1.ImageSize = new System.Drawing.Size(16, 16);
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            // 
            // frmMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(0, 500);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "frmMain";
            this.ShowInTaskbar = false;
            this.Text = "frmMain";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Closing += new System.ComponentModel.CancelEventHandler(this.OnFormClosing);
            this.Closed += new System.EventHandler(this.OnFormClosed);
            this.Load += new System.EventHandler(this.OnFormLoad);
            this.ResumeLayout(false);
        }
		
        #endregion
        private MenuItem menuItem9;
		private MenuItem menuItem12;
		private MenuItem menuItem13;
		private MenuItem menuItem10;
		private MenuItem menuItem11;
		
        #region Main

        /// <summary>
        /// COM interop with Outlook and WinForms both need the single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            List<string> argumentList = new List<string>(args);
            // With /startOutlook the process only launches Outlook and ends without creating the
            // tray form.
            if (argumentList.Any(x => x == "/startOutlook" ))
            {
                Process.Start("outlook");
                return;
            }

            // When this executable runs under the name torraLia, the array includes the current
            // process, so a length above 1 means another copy is already running and this one
            // quits.
            Process[] procs = Process.GetProcessesByName("torraLia");
            if ( procs != null )
            {
                if (procs.Length > 1)
                {
                    return;
                }
            }

            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6) SetProcessDPIAware();

            Application.EnableVisualStyles();

            // Disposes the main form when the UI thread exits.
            Application.ThreadExit += OnApplicationThreadExit;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // On logoff or shutdown, Application.Exit ends the message loop; other session-end
            // reasons are ignored.
            Microsoft.Win32.SystemEvents.SessionEnding += (object s, Microsoft.Win32.SessionEndingEventArgs e) => 
            {
                if(e.Reason == Microsoft.Win32.SessionEndReasons.Logoff ||
                   e.Reason == Microsoft.Win32.SessionEndReasons.SystemShutdown)
                {
                    Application.Exit(); 
                }
            };

            s_mainForm = new frmMain();

            Application.Run(s_mainForm);
        }

        /// <summary>
        /// Shows the error dialog for any exception that reaches the AppDomain. The as cast gives
        /// null when the thrown object is not an Exception.
        /// </summary>
        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            frmError err = new frmError("Unhandled Exception.", ex);
            err.ShowDialog();
        }
        
        #endregion
        
        private void OnExitApp(object sender, System.EventArgs e)
        {
            // Close raises Closing, which OnFormClosing turns into Application.Exit.
            this.Close();
        }

        private bool _exiting;
        private void OnFormClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Mono's Application.Exit raises Closing again; .NET ignores the nested call.
            if (_exiting) return;
            _exiting = true;

            // Drops the Outlook reference before the message loop ends.
            _outlookActivator.Instance =  null;

            // allow to close!
            Application.Exit();
        }

        /// <summary>
        /// Loads a native library only when the file exists, and swallows every load error.
        /// </summary>
        private void TryLoadLibrary(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    LoadLibrary(path);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads the architecture of the core library assembly loaded in this process, which tells
        /// a 64-bit process (Amd64) from a 32-bit one (X86).
        /// </summary>
        private static ProcessorArchitecture GeProcessorArchitecture()
        {
            return typeof(String).Assembly.GetName().ProcessorArchitecture;
        }

        /// <summary>
        /// Prepends two Office16 folders to this process's PATH: the shared folder matching the
        /// process bitness, then root\Office16. The result is p1;p2;oldPATH. Other architecture
        /// values leave PATH unchanged, and the change never leaves the process.
        /// </summary>
        private void MAPIPatch()
        {
            ProcessorArchitecture pa = GeProcessorArchitecture() ;

            if (pa == ProcessorArchitecture.Amd64) // 64 process 
            {
                string programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                string p1 = programFilesFolder + @"\Microsoft Office\root\vfs\ProgramFilesCommonX64\Microsoft Shared\OFFICE16\";
                string p2 = programFilesFolder + @"\Microsoft Office\root\Office16\";
                string pathEnv = "PATH";
                EnvironmentVariableTarget scope = EnvironmentVariableTarget.Process;
                string var = Environment.GetEnvironmentVariable(pathEnv, scope);

                string p = p1 + ";" + p2 + ";" + var;
                Environment.SetEnvironmentVariable(pathEnv, p, scope);

            }

            if (pa == ProcessorArchitecture.X86) // 32 process 
            {
                string programFilesFolder = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

                string p1 = programFilesFolder + @"\Microsoft Office\root\vfs\ProgramFilesCommonX86\Microsoft Shared\OFFICE16\";
                string p2 = programFilesFolder + @"\Microsoft Office\root\Office16\";
                string pathEnv = "PATH";
                EnvironmentVariableTarget scope = EnvironmentVariableTarget.Process;
                string var = Environment.GetEnvironmentVariable(pathEnv, scope);

                string p = p1 + ";" + p2 + ";"  +  var ;
                Environment.SetEnvironmentVariable(pathEnv, p, scope);
            }
        }

        private void OnFormLoad(object sender, System.EventArgs e)
        {
            this.Visible = false;
            // Mono shows the form after Load and does not minimize a borderless form: hide it then.
            BeginInvoke(new MethodInvoker(Hide));

            // PATH is extended before riched20 is loaded and MAPI is initialized, so these native
            // loads can search the Office folders.
            MAPIPatch() ;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                LoadLibrary("riched20");
                // Initializes MAPI with no options structure.
                MAPI.MAPIInitialize(IntPtr.Zero);
            }

            // If initialization fails the user sees the error, but the tray icon and message loop
            // keep running.
            try
            {
                InitApp();
            }
            catch (System.Exception ex)
            {
                frmError frmError = new frmError(string.Format("Failed to initialize application. {0}. Please try repairing your Outlook or torraLia installation.", ex.Message), ex);
                frmError.ShowDialog();
            }
        }

        /// <summary>
        /// Called on load, after a Sync Profile change and after a repair. It rebuilds the sync
        /// process and the Auto Sync menu state from the current settings.
        /// </summary>
        private void InitApp()
        {
            TrayClientSettings.TraySettings traySettings = TrayClientSettings.Get();

            // Assumed true, then cleared below when Outlook has no default profile.
            m_backgroundSyncMode = true;
            // Kept disabled while the sync process is rebuilt; re-enabled at the end only in
            // background mode.
            mnuAutoSync.Enabled = false;
            // Outlook is started in the profile chosen under Sync Profile, whose files are used.
            OutlookAccessor.ProfileName = Controller.ProfileName = traySettings.ProfileName;

            // determine outlook profile loaded
            string defaultOutlookProfileName = OutlookService.GetOutlookDefaultProfileName();

            // A null or empty default profile name turns background sync off.
            if (string.IsNullOrEmpty(defaultOutlookProfileName)) 
            {
                m_backgroundSyncMode = false; // disable sync processing 
            }

            // load sync process with default options
            if (m_syncProcess != null)
            {
                // On re-initialization the previous sync process is disposed before being
                // replaced.
                m_syncProcess.Dispose() ;
            }

            // Releases the shared Outlook reference so the next use starts from a fresh one under
            // the profile name set above.
            _outlookActivator.Instance = null;

			m_settings = new UserSettings(torralia.core.Controller.SettingsFile);
			m_syncTable = new SyncTable(torralia.core.Controller.SyncTableFile);
			
			// The sync process gets the same accessor the menu handlers use.
			m_syncProcess = new SyncProcess(_outlookActivator, m_settings, m_syncTable, true);

            // Once both handlers are attached, m_syncProcess.Enabled needs all three conditions: a
            // default profile exists, SYNCTASK_BACKGROUND is set and tray AutoSync is on.
            m_syncProcess.SyncDisconnected += OnSyncAuto;
            m_syncProcess.SyncAbort += m_syncProcess_SyncAbort;

            // set to enabled/disabled state from trayservice settings 
            m_syncProcess.Enabled = m_backgroundSyncMode && (m_settings.SYNCTASK_BACKGROUND && traySettings.AutoSync);

            // The check mark reflects only the background-mode and user setting, not tray
            // AutoSync; OnMenuPopup later overwrites it with tray AutoSync.
            mnuAutoSync.Checked = m_backgroundSyncMode && m_settings.SYNCTASK_BACKGROUND ;
            mnuAutoSync.Enabled = m_backgroundSyncMode;
        }

        /// <summary>
        /// Sends the abort command to the add-in with ProgId torraLia.Connect. Errors are ignored,
        /// and the Outlook reference is always dropped afterwards.
        /// </summary>
        private void m_syncProcess_SyncAbort()
        {
            // notify the Outlook add-in to cancel running sync process
            try
            {
                // Without a live Outlook reference there is no add-in to notify.
                if (_outlookActivator.Instance == null) return;

                // Every add-in with the matching ProgId is notified, not just the first.
                foreach (Microsoft.Office.Core.COMAddIn addin in _outlookActivator.Instance.COMAddIns)
                {
                    if (addin.ProgId == "torraLia.Connect")
                    {
                        Extensibility.IDTExtensibility2 cnn = addin.Object as Extensibility.IDTExtensibility2;
                        if (cnn != null)
                        {
                            // The command travels as the single element of the custom array that
                            // OnAddInsUpdate takes by reference.
                            Array objArray = new object[] { "torraLia.Sync.Abort" };
                            cnn.OnAddInsUpdate(ref objArray);
                        }
                    }
                }
            }
            catch { }
            finally 
            {
                _outlookActivator.Instance = null;
            }
        }

        private void OnFormClosed(object sender, System.EventArgs e)
        {
            // Disposing the notify icon removes it from the tray as the form closes.
            if (notifyIcon1 != null)
            {
                notifyIcon1.Dispose();
            }
        }

        private static void OnApplicationThreadExit(object sender, System.EventArgs e)
        {
            // Skips Dispose when the form is already disposed, for example after closing normally.
            if (!s_mainForm.IsDisposed)
            {
                s_mainForm.Dispose();
            }
        }

        /// <summary>
        /// Handles the Sync menu item, which is also the menu's default item.
        /// </summary>
        private void OnSyncManual(object sender, EventArgs e)
        {
            // A click while a sync runs is ignored.
            if (m_syncProcess != null && Controller.IsSyncRunning() ) 
            {
                return;
            }

            bool outlookCommError = false;
            try
            {

                // The balloon appears only when no Outlook reference exists yet, since connecting
                // may take time. It shows the profile name, or "Outlook" when none is set.
                if (!_outlookActivator.HasReference())
                {
                    notifyIcon1.ShowBalloonTip(5000, "torraLia", string.Format("Connecting with Outlook Profile [{0}] ...", (string.IsNullOrEmpty(Controller.ProfileName) ? "Outlook" : Controller.ProfileName)), ToolTipIcon.Info);
                }

                // A null Instance means Outlook could not be reached or started.
                if (_outlookActivator.Instance == null)
                {
                    throw new System.Exception("Failed to load/create instance of Outlook.");
                }

                // When no profile was chosen, the name is taken from the running Outlook session.
                if ( Controller.ProfileName ==null)
                    Controller.ProfileName = new OutlookService(_outlookActivator.Instance).GetOutlookProfileName();

                bool isSyncControlAddinMissing = true;
                foreach (Microsoft.Office.Core.COMAddIn addin in _outlookActivator.Instance.COMAddIns)
                {
                    if (addin.ProgId == "torraLia.Connect" )
                    {
                        isSyncControlAddinMissing = false; // found

                        Extensibility.IDTExtensibility2 cnn = addin.Object as Extensibility.IDTExtensibility2;
                        if (cnn != null)
                        {
                            Array objArray = new object[] { "torraLia.Sync" };
                            cnn.OnAddInsUpdate(ref objArray);
                            // Set once the add-in has the command; finally then keeps the Outlook
                            // reference alive while the add-in syncs. The timer releases it after
                            // the sync ends.
                            outlookCommError = true;
                        }
                    }
                }

                // No add-in with the ProgId means Outlook is running without the sync add-in,
                // which is reported as an error.
                if (isSyncControlAddinMissing)
                {
                    throw new System.Exception(Resources.ERROR_OUTLOOK_ADDIN_MISSING);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure drops the reference before the error dialog is shown.
                _outlookActivator.Instance = null;
                frmError frmError = new frmError("Failed to perform sync operation.", ex);
                frmError.ShowDialog();
            }
            finally 
            {
                if (!outlookCommError)
                {
                    _outlookActivator.Instance = null; // release (only if cannot talk to torraLia.Connect object)
                }			
            }
        }

        /// <summary>
        /// Raised by the sync process's SyncDisconnected event. It sends "torraLia.Sync.Auto" and
        /// differs from the manual path: no balloon, no missing-add-in error, and failures are
        /// swallowed silently.
        /// </summary>
        private void OnSyncAuto()
        {

            if (Controller.IsSyncRunning() ) 
            {
                return;
            }

            bool outlookCommError = false;
            try
            {
                if (_outlookActivator.Instance == null)
                {
                    throw new System.Exception(Resources.ERROR_FAILED_TO_LOAD_OUTLOOK);
                }

                if (Controller.ProfileName == null)
                    Controller.ProfileName = new OutlookService(_outlookActivator.Instance).GetOutlookProfileName();

                foreach (Microsoft.Office.Core.COMAddIn addin in _outlookActivator.Instance.COMAddIns)
                {
                    if (addin.ProgId == "torraLia.Connect")
                    {
                        Extensibility.IDTExtensibility2 cnn = addin.Object as Extensibility.IDTExtensibility2;
                        if (cnn != null)
                        {
                            Array objArray = new object[] { "torraLia.Sync.Auto" };
                            cnn.OnAddInsUpdate(ref objArray);
                            outlookCommError = true;
                        }
                    }
                }
            }
            catch 
            {
                _outlookActivator.Instance = null;
            }
            finally 
            {
                if ( !outlookCommError )
                {
                    _outlookActivator.Instance = null; // release (only if cannot talk to torraLia.Connect object)
                }
            }
        }
        
        /// <summary>
        /// Opens the settings editor with the live Outlook instance. A running sync must be aborted
        /// first, and answering No leaves everything unchanged.
        /// </summary>
        private void OnSettings(object sender, System.EventArgs e)
        {
            if (Controller.IsSyncRunning())
            {
                if (MessageBox.Show("Cannot change settings while sync in progress.\n\nCancel the current sync operation?", "torraLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    m_syncProcess.Abort();
                }
                else
                {
                    return;
                }
            }
            try
            {
                // A dialog that is already open is only brought forward.
                if (m_frmSettings != null)
                {
                    m_frmSettings.BringToFront() ;
                    m_frmSettings.Activate();
                }
                else
                {
                    if (!_outlookActivator.HasReference() )
                    {
                        notifyIcon1.ShowBalloonTip(5000, Application.ProductName, string.Format("Connecting with Outlook Profile [{0}] ...", (string.IsNullOrEmpty(Controller.ProfileName) ? "Outlook" : Controller.ProfileName)), ToolTipIcon.Info);
                    }

                    if (_outlookActivator.Instance == null)
                    {
                        throw new System.Exception(Resources.ERROR_FAILED_TO_LOAD_OUTLOOK);
                    }

                    if (Controller.ProfileName == null)
                        Controller.ProfileName = new OutlookService(_outlookActivator.Instance).GetOutlookProfileName();
                    
                    // A fresh copy read from the settings file, separate from m_settings, so edits
                    // stay local until saved.
                    UserSettings settings = new UserSettings(Controller.SettingsFile);

                    // Turns on logging in the working directory with the configured size limit in
                    // MB.
                    if (settings.ENABLE_LOG)
                    {
                        Controller.SetLogging(Controller.WorkingDir, settings.MAX_LOG_SIZE_MB);
                    }
                    
				    bool ownsMutex;
				    // Created with initial ownership requested; ownsMutex reports whether this
				    // call actually got it. An early return still disposes the mutex and runs the
				    // finally block below.
				    using (Mutex mx = new Mutex(true, "torraLia.Settings.Mutex", out ownsMutex))
				    { 
					    // The add-in's settings dialog holds it while open: one editor at a time.
					    if (!ownsMutex)
					    {
						    MessageBox.Show("The settings are already open in another window.", "torraLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
						    return;
					    }

					    TrayClientSettings.TraySettings trayService = TrayClientSettings.Get();

					    if (trayService == null)
					    {
						    throw new Exception("Failed to read torraLia tray client settings.");
					    }

					    // Copies tray AutoSync into the user settings so the dialog shows it;
					    // after OK it is written back to the tray settings.
					    settings.SYNC_FROM_TRAY = trayService.AutoSync;

                        m_frmSettings = new frmSettingsEx(ref settings, _outlookActivator.Instance);
                        {
                            if (m_frmSettings.ShowDialog() == DialogResult.OK)
                            {
                                // On OK the settings are saved to disk and the running sync
                                // process gets the new object.
                                settings.Save();
							
                                if (m_syncProcess != null)
                                {
                                    m_syncProcess.Settings = settings;
                                }

                                trayService.AutoSync = settings.SYNC_FROM_TRAY;
							
							    TrayClientSettings.Set(trayService);
                            }
                            else
                            {
                                // On Cancel the file is reloaded, discarding any changes the
                                // dialog made through the ref parameter.
                                settings.Load();
                            }
                            m_frmSettings = null;
                        }
					    // Released explicitly because the mutex was created owned; disposing alone
					    // does not release ownership.
					    mx.ReleaseMutex();
				    }
                }
            }
            catch (System.Exception ex)
            {
                _outlookActivator.Instance = null;

                frmError frmErr = new frmError("Internal error.", ex);
                frmErr.ShowDialog();
            }
            finally
            {
                // The Outlook reference is kept only while an Outlook explorer window is visible.
                if (_outlookActivator != null && !_outlookActivator.IsExplorerVisible())
                {
                    _outlookActivator.Instance = null;
                }
            }
        }

        private void OnRegister(object sender, System.EventArgs e)
        {
            // Shows the registration dialog modally.
            torralia.core.frmRegister reg = new torralia.core.frmRegister();
            reg.ShowDialog();
        }

	/// <summary>
	/// Auto start is the presence of the "torraLia" value under the HKCU Run key. The value holds
	/// this executable's path, and each click toggles it.
	/// </summary>
	private void OnMenuAutoStart(object sender, System.EventArgs e)
	{
		RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
		
		// Without a Run key nothing changes.
		if (key == null) return;
		
		if (key.GetValue("torraLia") == null)
		{
			// Stores the full path of the running executable as the value data.
			key.SetValue("torraLia", System.Reflection.Assembly.GetExecutingAssembly().Location  ) ;
			mnuAutoStart.Checked = true;
		}
		else
		{
			key.DeleteValue("torraLia");
			mnuAutoStart.Checked = false;
		}
	}


	private void OnShowAbout(object sender, System.EventArgs e)
	{
		// Because ShowDialog is modal, the field is non-null only during the dialog and is cleared
		// afterwards.
		if ( _frmAbout == null )
		{
			_frmAbout = new frmAbout();
			_frmAbout.ShowDialog();
			_frmAbout = null;
		}
	}

    /// <summary>
    /// Does nothing until InitApp has created a sync process. It updates the tooltip, steps the
    /// animation and periodically re-applies the tray AutoSync setting.
    /// </summary>
    private void OnTrayIconAnimTimer(object sender, EventArgs e)
        {

            try
            {
			    if (m_syncProcess != null)
			    {
				    notifyIcon1.Text = "torraLia - Last Sync [" + m_settings.SYNCTASK_LASTSYNC.ToString() + "]" ;

				    if ( Controller.IsSyncRunning()  )
				    {
                        // Advances one frame per 250 ms tick while a sync runs.
                        _trayImgIdx++;
				    }
				    else if (!Controller.IsSyncRunning() && _trayImgIdx != 0)
				    {
					    // A nonzero frame with no sync running means a sync just ended. The frame
					    // resets, the settings reload to pick up the new last-sync time, and
					    // Outlook is released unless an explorer window is visible.
					    _trayImgIdx = 0 ;
					    m_settings.Load();
						    
					    if ( !_outlookActivator.IsExplorerVisible()  )
					    {
						    _outlookActivator.Instance = null ;
					    }
				    }

				    // refresh profile settings 
				    if ( ( DateTime.Now - _lastRefresh ).TotalSeconds > 5 )
				    {
					    TrayClientSettings.TraySettings trayService = TrayClientSettings.Get();
					    m_syncProcess.Enabled = m_backgroundSyncMode && trayService.AutoSync;
					    _lastRefresh = DateTime.Now;
				    }

				    // With 12 images the index runs 1 through 11, and the step to 12 resets it to
				    // 0, so frames cycle through 0 to 11.
				    if (_trayImgIdx == imageList1.Images.Count)
				    {
					    _trayImgIdx = 0 ;
				    }

				    SetTrayIcon(_trayImgIdx);
			    }
            }
            catch {}
        }
        
        
        /// <summary>
        /// Skips the work when the index is unchanged. It reads _trayImgIdx, which equals index in
        /// the timer's call.
        /// </summary>
        private void SetTrayIcon(int index)
        {
            if (_trayLastImage == index)
            {
                return;
            }
                               
            // GetHicon creates an unmanaged icon handle that DestroyIcon frees once the icon has
            // been assigned.
            IntPtr pointer = ((Bitmap)imageList1.Images[_trayImgIdx]).GetHicon();
            notifyIcon1.Icon = Icon.FromHandle(pointer);
            _trayLastImage = index;
            DestroyIcon(pointer);
        }

        /// <summary>
        /// Clickable only in background mode, since InitApp disables the item otherwise. It toggles
        /// and persists tray AutoSync, then applies it to the sync process at once.
        /// </summary>
        private void OnMenuAutoSync(object sender, EventArgs e)
        {
            TrayClientSettings.TraySettings traySettings = TrayClientSettings.Get();
            traySettings.AutoSync = !(traySettings.AutoSync);
            TrayClientSettings.Set(traySettings);
            this.mnuAutoSync.Checked = traySettings.AutoSync;
            m_syncProcess.Enabled = traySettings.AutoSync;
        }

        /// <summary>
        /// Runs just before the menu opens. It refreshes both check marks from the registry and the
        /// tray settings, and rebuilds the Sync Profile submenu each time.
        /// </summary>
        private void OnMenuPopup(object sender, EventArgs e)
        {
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", false);
            if (key != null)
            {
                this.mnuAutoStart.Checked = (key.GetValue("torraLia") != null);
            }

            // service status
            TrayClientSettings.TraySettings traySettings = TrayClientSettings.Get();
            this.mnuAutoSync.Checked = traySettings.AutoSync;

            // profiles 
            string current = traySettings.ProfileName;

            // A null or empty stored profile matches the "(default)" entry.
            if ( string.IsNullOrEmpty(current ) )
            {
                current = "(default)";
            }

            List<string> profiles =  TrayClientSettings.GetProfiles();
            // "(default)" is always the first entry, ahead of the profile names from the tray
            // settings.
            profiles.Insert(0, "(default)");

            this.menuItem5.MenuItems.Clear();

            foreach (string x in profiles)
            {
                MenuItem item = new MenuItem(x, OnMenuProfileClick);
                // Exactly one item is checked when the names match, compared with string.Compare,
                // which is case-sensitive. Example: a null ProfileName checks "(default)".
                item.Checked = string.Compare(x, current) == 0;
                this.menuItem5.MenuItems.Add(item);
            }
        }

        /// <summary>
        /// Stores the picked profile and re-initializes at once. Example: clicking "(default)"
        /// stores null, so Outlook's default profile is used.
        /// </summary>
        private void OnMenuProfileClick(object sender, EventArgs e)
        {
            TrayClientSettings.TraySettings traySettings = TrayClientSettings.Get();
            string profileName = ((MenuItem)sender).Text;

            // The "(default)" label is stored as null.
            traySettings.ProfileName = string.Compare(profileName, "(default)") == 0 ? null : profileName;
            TrayClientSettings.Set(traySettings);

            InitApp();
        }

        /// <summary>
        /// Starts at the default DateTime, so the first mouse move always reloads.
        /// </summary>
        private DateTime _lastLoad = new DateTime();
        /// <summary>
        /// Reloads the user settings at most once per second while the pointer moves over the tray
        /// icon.
        /// </summary>
        private void notifyIcon1_MouseMove(object sender, MouseEventArgs e)
        {
            // this is a bit dirt - we refresh settings during mouse move on tray service
            // to show latest sync time on tooltip 
            if (_lastLoad < (DateTime.Now.Subtract(TimeSpan.FromMilliseconds(1000))))
            {
                if (m_settings != null)
                {
                    _lastLoad = DateTime.Now;
                    m_settings.Load(); // xml settigns
                }
            }
        }

        /// <summary>
        /// Uses its own accessor, separate from the shared one, to quit any Outlook it obtains. It
        /// then resets disabled items, re-registers the add-in and re-initializes.
        /// </summary>
        private void OnRepairAddin(object sender, EventArgs e)
        {
            OutlookAccessor instance = new OutlookAccessor();
            if (instance.Instance != null)
            {
                instance.Instance.Quit();
            }

            try
            {
                OutlookAccessor.ResetDisabledItems();
                OutlookAccessor.RegisterOutlookAddin();
                MessageBox.Show("torraLia Outlook add-in repaired.", "torraLia");
                InitApp();
            }
            catch (Exception ex)
            {
                // Any failure from the repair steps or InitApp is shown in the error dialog.
                frmError err = new frmError("Reuqest failed.", ex);
                err.ShowDialog();
            }
        }
			
        /// <summary>
        /// Offers a save dialog in the Documents folder with a timestamped default name, then
        /// exports the application settings to the chosen file.
        /// </summary>
        private void OnExportAppSettings(object sender, EventArgs e)
        {
			EventLogger.Trace("ExportSettings");			
			SaveFileDialog fileDlg = new SaveFileDialog();
			// The timestamp uses the pattern yyyy-MM-dd-HH-mm-ss, so each backup gets its own
			// name.
			fileDlg.FileName  = "torraLiaSettings_" + DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss") + ".tar";
			fileDlg.Filter = "torraLia Settings (*.tar)|*.tar" ;
			fileDlg.FilterIndex = 1 ; 
			fileDlg.Title = "torraLia - Backup Settings" ;
			fileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			 
			if ( fileDlg.ShowDialog(this) == DialogResult.OK )
			{
			    try
			    {
				    Controller.ExportApplicationSettings(fileDlg.FileName); 
			    }
			    catch (Exception ex)
			    {
				    var err = new frmError("Error backing up settings. " , ex );
				    err.ShowDialog();
			    }
			}
			
			// Resets the form's DialogResult to None after the file dialog.
			this.DialogResult = System.Windows.Forms.DialogResult.None;
        }

		/// <summary>
		/// Restores application settings from a .tar backup or a .dat settings file picked in the
		/// Documents folder. Errors are shown in the error dialog.
		/// </summary>
		private void OnImportAppSettings(object sender, EventArgs e)
        {
			EventLogger.Trace("ImportSettings");
			
			OpenFileDialog fileDlg = new OpenFileDialog();
			// Two filters are offered; FilterIndex 1 preselects the .tar backups.
			fileDlg.Filter = "torraLia Settings (*.tar)|*.tar|torraLia Settings File (*.dat)|*.dat" ;
			fileDlg.Title = "torraLia - Restore Settings" ;
			fileDlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
			fileDlg.FilterIndex = 1 ;
			 			
			if ( fileDlg.ShowDialog(this) == DialogResult.OK )
			{
			    try
			{
				    Controller.ImportApplicationSettings(fileDlg.FileName);
			    }
			    catch (Exception ex)
			    {
				    var err = new frmError("Error restoring settings. " , ex );
				    err.ShowDialog();
			    }
		    }
			this.DialogResult  = System.Windows.Forms.DialogResult.None;
		}
    }
}
