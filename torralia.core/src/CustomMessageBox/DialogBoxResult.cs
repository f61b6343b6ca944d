/*
 * Names three dialog buttons by position; Button1 is the zero value.
 */
using System.Windows.Forms;
namespace CustomMessageBox
{
	internal enum DialogBoxResult
	{
		Button1,
		Button2,
		Button3
	}
}
