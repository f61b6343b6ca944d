/*
 * Handles a few mouse messages at design time when the selected component is a Wizard: the click
 * point goes to Wizard.ClickButtons, and the default designer handling is skipped. The designer
 * grid is also turned off.
 */
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Drawing;
using System.ComponentModel.Design;
namespace torralia.core.Windows.Controls
{
	public class WizardDesigner : ParentControlDesigner
	{
		protected override void WndProc(ref Message msg)
		{
			if (msg.Msg == 513 || msg.Msg == 515)
			{
				ISelectionService service = (ISelectionService)this.GetService(typeof(ISelectionService));
				if(service.PrimarySelection is Wizard)
				{
					Wizard wd = (Wizard)service.PrimarySelection;
					// LParam packs x in the low 16 bits and y in the high 16 bits, and the short
					// casts keep negative coordinates; for example 0x00320014 gives x=20, y=50.
					int x =(short)((int)msg.LParam & 0xFFFF);
					int y=(short)(((int)msg.LParam & -65536) >> 0x10);
					wd.ClickButtons(msg.HWnd,new Point(x,y));
					return;
				}
			}
			base.WndProc(ref msg);

		}

		protected override bool DrawGrid
		{
			get
			{
				return false;
			}
		}



	}

}
