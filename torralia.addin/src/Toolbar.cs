/*
 * Manages one explorer's command bar, and each button handler forwards to the owning Connect,
 * which does the work. Dispose is reached from the explorer's close event, the finalizer or
 * Connect's shutdown. It writes the bar's visibility and placement into the user settings, then
 * deletes the buttons and bars, with m_disposed guarding against a second run. Button images come
 * from embedded resources, with a mask built from the bitmap's colors.
 */
using torralia.core;
using torralia.core.utility;
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace torralia.addin
{
	public partial class Toolbar : System.IDisposable
	{
		private Microsoft.Office.Core.CommandBar m_commandBar;
		private Microsoft.Office.Core.CommandBarPopup m_commandBar2;

		Microsoft.Office.Core.CommandBarButton[] objButtons2;
		private Microsoft.Office.Interop.Outlook.Explorer m_explorer;
		private Microsoft.Office.Core.CommandBarButton[] objButtons;
		private UserSettings m_settings;

		public Microsoft.Office.Core.CommandBar CommandBar
		{ 
			get {return m_commandBar;}
		}

		/// <summary>
		/// Dispose nulls m_commandBar, so finalizing an already disposed toolbar does nothing.
		/// </summary>
		~Toolbar()
		{
			if (m_commandBar != null)
				Dispose();
		}

		private void ExplorerEvents_Event_Activate()
		{
			EventLogger.TraceEntry();
		}

		private bool m_disposed = false;

		private Connect _source;
		private void ExplorerEvents_Event_Close()
		{
			EventLogger.TraceEntry();
			Dispose();
		}

		/// <summary>
		/// This compares the first two characters of the version: one starting "9." passes here,
		/// and one starting "15" passes the check below. A version shorter than two characters
		/// throws from Substring.
		/// </summary>
		public bool IsOutlook2000()
		{
			return (m_explorer.Application.Version.Substring(0, 2) == "9.");		
		}
		
		public bool IsOutlook2013()
		{
			return (m_explorer.Application.Version.Substring(0, 2) == "15");
		}

		private void Toolbar_SyncNotes(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			_source.OnSyncNotes();
		}

		private void Toolbar_SyncTasks(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			_source.OnSyncTasks();
		}

		private void Toolbar_SyncContacts(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			_source.OnSyncContacts();
		}

		private void Toolbar_SyncCalendars(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			_source.OnSyncCalendars();
		}

		private void Toolbar_OnSync(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			// lock(this) serializes these clicks on one toolbar. The four single-kind sync
			// handlers above take no lock.
			lock (this)
			{
				_source.OnSync();
			}
		}

		private void Toolbar_Settings(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			lock (this)
			{
				_source.OnSettings();
			}
		}

		private void Toolbar_Help(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			lock (this)
			{
				_source.OnHelp();
			}
		}
		private void Toolbar_RemoveDuplicates(Microsoft.Office.Core.CommandBarButton Ctrl, ref bool CancelDefault)
		{
			lock (this)
			{
				_source.OnRemoveDuplicates();
			}
		}

		public System.Drawing.Icon LoadIconFromResource (string strResName) 
		{
			Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
			// The name is qualified as the assembly name plus ".res.", so "x.ico" is looked up as
			// that assembly's res.x.ico.
			strResName = a.GetName().Name + ".res." + strResName;
			Stream i = a.GetManifestResourceStream(strResName);
			Icon ic = new System.Drawing.Icon(i);
			i.Close();

			return ic;
		}

		public static bool SetButtonImage(Microsoft.Office.Core._CommandBarButton button, string resource)
		{
			try {
				Assembly a = System.Reflection.Assembly.GetExecutingAssembly();

				// Here the prefix is only the assembly name and a dot, without res.
				button.Picture = OlePicture.LoadImageFromResource(a.GetName().Name + "." + resource);
			
				Bitmap b = OlePicture.LoadBitmapFromResource(a.GetName().Name + "." + resource);

				//Outlook key's off the masking of the bitmap.  Anything that is 
				//non-transparent is used to mask the bitmap.  Anything that is Magenta or equal 
				//to the color in 0,0 is masked out, so make it white here...
				Color corner = b.GetPixel(0,0);
				// For example, a button drawn on grey with a grey corner gets white for every grey
				// pixel, plus any magenta (255,0,255) pixels, and black for every other pixel.
				for (int x = 0; x < b.Width; x++) 
				{
					for (int y = 0; y < b.Height; y++)
					{
						if ((b.GetPixel(x,y) == Color.FromArgb(255,255,0,255)) || (b.GetPixel(x,y) == corner))
						{
							b.SetPixel(x,y,Color.White);
						}
						else
						{
							b.SetPixel(x, y, Color.Black);
						}
					}
				}

				button.Mask = OlePicture.IPictureDisp(b);
			}
			catch {return false;}

			return true;
		}


		public void Dispose()
		{
			try	
			{	
				if (m_disposed)
					return;

				if (m_commandBar == null)
					return;	
				
				// Settings are reloaded first, so only the toolbar fields change from the file's
				// current values before saving. Placement is written only while the bar is
				// visible, so a hidden bar keeps its last visible placement.
				if (m_settings != null && m_commandBar != null)
				{
					m_settings.Load();
					m_settings.OUTLOOK_TOOLBAR_VISIBLE = m_commandBar.Visible;
					if (m_commandBar.Visible == true)				
					{
						m_settings.OUTLOOK_TOOLBAR_POSITION = m_commandBar.Position.ToString();
						m_settings.OUTLOOK_TOOLBAR_ROWIDX = m_commandBar.RowIndex;
						m_settings.OUTLOOK_TOOLBAR_LEFT = m_commandBar.Left;
						m_settings.OUTLOOK_TOOLBAR_TOP = m_commandBar.Top;
					}
					m_settings.Save();
				}

				// Buttons are deleted before the bars that hold them.
				if (objButtons != null)
				{
					foreach(Microsoft.Office.Core.CommandBarButton obj in objButtons)
					{
						if (obj != null)
							obj.Delete(true);
					}
				}
				
				if (objButtons2 != null)
				{
					foreach(Microsoft.Office.Core.CommandBarButton obj in objButtons2)
					{
						if (obj != null)
							obj.Delete(true);
					}
				}

				if (m_commandBar2 != null)
				{
					m_commandBar2.Delete(true);
					m_commandBar2 = null;
				}

				if (m_commandBar != null)
				{
					m_commandBar.Delete();
					m_commandBar = null;
				}
			}
			catch (System.Exception e) 
			{ 
				EventLogger.TraceError("Failure while disposing toolbar.", e);
			} 

			// This is set even after a failure, so a failed dispose is not retried.
			m_disposed = true;
		}
	}
}
