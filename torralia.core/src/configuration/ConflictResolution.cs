/*
 * Three resolution choices; an unset field of this type holds Newer.
 */
namespace torralia.core.configuration
{
	public enum ConflictResolution
	{
		Newer,
		Outlook,
		NotOutlook
	}
}
