/*
 * Creates the add-in's command bar for one Outlook explorer window. The constructor stores its
 * collaborators and hooks the explorer's Activate and Close events. It then adds a temporary top
 * bar and restores the saved placement, if one was stored. Finally it fills the bar with two
 * buttons and a "More" popup. AddButton gives every button the same style, image and click hookup.
 */
using System;
using System.Reflection;
using Microsoft.Office.Core;
using torralia.core;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace torralia.addin
{
	public partial class Toolbar
	{
		/// <summary>
		/// Builds the torraLia command bar in the explorer: Sync and Settings, and a "More" menu with
		/// the single-kind syncs, duplicate removal and help. The bar comes back where Dispose saved
		/// it. It is removed again when the explorer closes.
		/// </summary>
		public Toolbar(Connect source, Outlook.Explorer explorer, UserSettings settings)
		{
			_source = source;
			m_explorer = explorer;
			m_settings = settings;

			((Outlook.ExplorerEvents_10_Event)m_explorer).Activate += ExplorerEvents_Event_Activate;
			((Outlook.ExplorerEvents_10_Event)m_explorer).Close += ExplorerEvents_Event_Close;

			// The last argument makes the bar temporary, so Office does not keep it between
			// sessions. The placement comes back from settings instead.
			m_commandBar = m_explorer.CommandBars.Add("torraLia", MsoBarPosition.msoBarTop, false, true);
			// Placement is restored only when a position name was saved. Enum.Parse throws if that
			// name is not an MsoBarPosition member.
			if (!string.IsNullOrEmpty(m_settings.OUTLOOK_TOOLBAR_POSITION))
			{
				m_commandBar.Position = (MsoBarPosition)Enum.Parse(typeof(MsoBarPosition), m_settings.OUTLOOK_TOOLBAR_POSITION);
				m_commandBar.RowIndex = m_settings.OUTLOOK_TOOLBAR_ROWIDX;
				m_commandBar.Left = m_settings.OUTLOOK_TOOLBAR_LEFT;
				m_commandBar.Top = m_settings.OUTLOOK_TOOLBAR_TOP;
			}
			m_commandBar.Visible = m_settings.OUTLOOK_TOOLBAR_VISIBLE;

			// The buttons are held in field arrays, so the objects that carry the Click handlers
			// stay referenced for the toolbar's lifetime.
			objButtons = new CommandBarButton[]
			{
				AddButton(m_commandBar.Controls, "Sync", Toolbar_OnSync),
				AddButton(m_commandBar.Controls, "Settings", Toolbar_Settings)
			};

			m_commandBar2 = (CommandBarPopup)m_commandBar.Controls.Add(MsoControlType.msoControlPopup, Missing.Value, Missing.Value, Missing.Value, true);
			m_commandBar2.Caption = "More";
			objButtons2 = new CommandBarButton[]
			{
				AddButton(m_commandBar2.Controls, "Sync Calendars", Toolbar_SyncCalendars),
				AddButton(m_commandBar2.Controls, "Sync Contacts", Toolbar_SyncContacts),
				AddButton(m_commandBar2.Controls, "Sync Tasks", Toolbar_SyncTasks),
				AddButton(m_commandBar2.Controls, "Sync Notes", Toolbar_SyncNotes),
				AddButton(m_commandBar2.Controls, "Remove Duplicates", Toolbar_RemoveDuplicates),
				AddButton(m_commandBar2.Controls, "Help", Toolbar_Help)
			};
		}

		/// <summary>
		/// Adds a button to the given control collection and gives it the caption, the
		/// icon-and-caption style, the blank image and the click handler.
		/// </summary>
		private static CommandBarButton AddButton(CommandBarControls controls, string caption, _CommandBarButtonEvents_ClickEventHandler onClick)
		{
			CommandBarButton button = (CommandBarButton)controls.Add(MsoControlType.msoControlButton, Missing.Value, Missing.Value, Missing.Value, true);
			button.Caption = caption;
			button.Style = MsoButtonStyle.msoButtonIconAndCaption;
			SetButtonImage(button, "blank.bmp");
			button.Click += onClick;
			return button;
		}
	}
}
