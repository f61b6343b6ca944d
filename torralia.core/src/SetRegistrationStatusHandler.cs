/*
 * Assembly-internal callback type taking a Windows Forms control and a status string.
 */
using System.Windows.Forms;

namespace torralia.core
{
	internal delegate void SetRegistrationStatusHandler(Control control, string status);
}
