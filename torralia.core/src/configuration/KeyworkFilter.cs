/*
 * Four filter states; Disable is zero, so unset fields hold Disable.
 */
namespace torralia.core.configuration
{
	public enum KeyworkFilter
	{
		Disable,
		Include,
		Exclude,
		None
	}
}
