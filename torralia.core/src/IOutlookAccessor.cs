/*
 * Contract exposing a settable Outlook application instance and an explorer-visibility check.
 */
using Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	public interface IOutlookAccessor
	{
		bool IsExplorerVisible();
		_Application Instance { get; set; }
	}
}
