/*
 * Two sync directions; an unset SyncDirection field defaults to Google2Outlook.
 */
namespace torralia.core.configuration
{
	public enum SyncDirection
	{
		Google2Outlook,
		Outlook2Google
	}
}
