using System.Drawing;
using System.Windows.Forms;

namespace torralia.core.Windows.Controls
{
	/// <summary>
	/// One page of a Wizard: a panel whose controls are shown while it is the current page. Its
	/// controls draw in the normal text colour whatever colour the wizard itself has.
	/// </summary>
	public class WizardPage : Panel
	{
		public WizardPage()
		{
			ForeColor = SystemColors.ControlText;
		}
	}
}
