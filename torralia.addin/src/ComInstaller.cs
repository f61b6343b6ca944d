/*
 * Registers the add-in assembly for COM when the installer runs and removes that registration on
 * uninstall. Before install it offers to close a running Outlook. Before uninstall it closes
 * Outlook without asking. Closing walks the top-level windows through the user32 imports, posts a
 * quit message to each window owned by a matching process and then waits for that process to exit.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace torralia.addin
{
	[RunInstaller(true)]	
	public class ComInstaller : System.Configuration.Install.Installer
	{
		[DllImport("user32", SetLastError=true)]
		public static extern int PostMessage(IntPtr hWnd, int wMsg, int wParam, int lParam );

		[DllImport("User32.dll", SetLastError=true, CharSet=CharSet.Auto)]
		public static extern IntPtr FindWindowEx (IntPtr hwndParent , IntPtr hwndChildAfter , string strClassName , string strWindowName );

		[DllImport("user32.dll", SetLastError=true)]		
		static extern int GetWindowThreadProcessId (IntPtr hWnd, out int ProcessId);
		
		public override void Install (System.Collections.IDictionary stateSaver)
		{
			base.Install(stateSaver);

			//Register this 
			RegistrationServices oRegSrvs = new RegistrationServices () ;
			// SetCodeBase records the assembly's file path in the registry, so COM can load it
			// from the install folder. A failed registration fails the install step by throwing.
			if (!oRegSrvs.RegisterAssembly (this.GetType().Assembly, AssemblyRegistrationFlags.SetCodeBase))
			{
				InstallException oEx = new InstallException ("Failed To Register for COM") ;
				throw (oEx) ; 
			}

		}

		public override void Uninstall (System.Collections.IDictionary savedState)
		{
			base.Uninstall(savedState);

			//UnRegister this 
			RegistrationServices oRegSrvs = new RegistrationServices () ;
			if (!oRegSrvs.UnregisterAssembly (this.GetType().Assembly))
			{
				InstallException oEx = new InstallException ("Failed To Unregister for COM") ;
				throw (oEx) ; 			
			}
		}		
		
		protected override void OnAfterInstall(System.Collections.IDictionary savedState)
		{
			base.OnAfterInstall(savedState);


		}
		protected override void OnAfterUninstall(System.Collections.IDictionary savedState)
		{
			base.OnAfterUninstall(savedState);

		}

		protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
		{
			// Outlook is closed only when it is running and the user picks OK. Cancel does not
			// stop the install; it just leaves Outlook open.
			if ( this.IsRunning("OUTLOOK") && MessageBox.Show(Form.ActiveForm, "Microsoft Outlook is currently running. Click OK to automatically close Outlook.", "torraLia Install", MessageBoxButtons.OKCancel) == DialogResult.OK)
			{
				this.CloseProcess("OUTLOOK");
			}

			base.OnBeforeInstall(savedState);
		}
        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
			try 
			{
				// Uninstall closes Outlook without asking. A failure is only shown to the user,
				// and the uninstall carries on.
				this.CloseProcess("OUTLOOK");
			} 
			catch(Exception e) {
				MessageBox.Show(e.Message);
			}

			base.OnBeforeUninstall(savedState);
		}

		private bool IsRunning(string procName) 
		{
			Process[] procs ;
 			procs = Process.GetProcessesByName(procName);

			if (procs.Length == 0)
				return false;
			return true;
		}

		private void CloseProcess(string proc_name) 
		{
			Process[] procs ;
 			procs = Process.GetProcessesByName(proc_name);

			if (procs != null && procs.Length > 0)
			{
				foreach (Process proc in procs) 
				{
					IntPtr hwnd = IntPtr.Zero;
					// FindWindowEx with a zero parent returns the next top-level window after
					// hwnd, and returns zero after the last one, which ends the loop. Each window
					// owned by this process gets the quit message, and the loop then waits up to
					// 30 seconds for the process to exit before looking further.
					do
					{
						int PID;
						int TPID = 0;

						// Find next window
						hwnd = ComInstaller.FindWindowEx(IntPtr.Zero, hwnd, null, null);

						// Get process ID
						PID = GetWindowThreadProcessId (hwnd, out TPID);

						// If ID matches, send quit message
						if (TPID == proc.Id)
						{
							PostMessage (hwnd, 0x0012, 0, 0); 
							// WM_QUIT= 0x0012
							proc.WaitForExit(30000); //30 seconds
						}

					}while (hwnd != IntPtr.Zero);
				}
			}
		}
	}
}
