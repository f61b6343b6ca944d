/*
 * Assembly-internal callback type that receives a WizardPage and returns nothing.
 */
using torralia.core.Windows.Controls;

namespace torralia.core
{
	internal delegate void MoveToPageHandler(WizardPage page);
}
