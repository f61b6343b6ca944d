using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace torralia.core.Windows.Controls
{
	/// <summary>
	/// Hosts the wizard pages and shows only the page at PageIndex. The button area docked below the
	/// pages holds the optional custom button (shown when CustomButtonLabel is not empty) and, with
	/// ButtonDivider, a line that separates it from the pages.
	/// </summary>
	[Designer(typeof(WizardDesigner))]
	public class Wizard : UserControl
	{
		private int vPageIndex = -1;
		private bool vButtonDivider = true;
		private readonly Panel pnlButtons = new Panel();
		private readonly Button btnCustom = new Button();

		public Wizard()
		{
			Pages = new PageCollection(this);
			btnCustom.Visible = false;
			btnCustom.SetBounds(8, 37, 120, 23);
			pnlButtons.Height = 68;
			pnlButtons.Dock = DockStyle.Bottom;
			pnlButtons.Controls.Add(btnCustom);
			pnlButtons.Paint += delegate(object sender, PaintEventArgs e)
			{
				if (vButtonDivider)
					e.Graphics.DrawLine(SystemPens.ControlDark, 0, 28, pnlButtons.Width, 28);
			};
			Controls.Add(pnlButtons);
		}

		// The button area is kept last in z-order so it docks before the pages fill the rest.
		protected override void OnControlAdded(ControlEventArgs e)
		{
			base.OnControlAdded(e);
			if (e.Control != pnlButtons)
				pnlButtons.SendToBack();
		}

		public PageCollection Pages { get; }

		public int PageIndex
		{
			get { return vPageIndex; }
			set
			{
				vPageIndex = value;
				for (int i = 0; i < Pages.Count; i++)
					Pages[i].Visible = i == value;
				if (value >= 0 && value < Pages.Count)
					Pages[value].BringToFront();
			}
		}

		public bool ButtonDivider
		{
			get { return vButtonDivider; }
			set { vButtonDivider = value; pnlButtons.Invalidate(); }
		}

		public string CustomButtonLabel
		{
			get { return btnCustom.Text; }
			set
			{
				btnCustom.Text = value;
				btnCustom.Visible = !String.IsNullOrEmpty(value);
			}
		}

		/// <summary>While set, the custom button is disabled.</summary>
		public bool WizardProcessing
		{
			get { return !btnCustom.Enabled; }
			set { btnCustom.Enabled = !value; }
		}

		/// <summary>Clicks the wizard button under point (client coordinates of the wizard), if any.</summary>
		public void ClickButtons(IntPtr hwnd, Point point)
		{
			Rectangle r = btnCustom.Bounds;
			r.Offset(pnlButtons.Location);
			if (btnCustom.Visible && btnCustom.Enabled && r.Contains(point))
				btnCustom.PerformClick();
		}
	}
}
