/*
 * Include, Exclude or None; default(KeywordAction) is Include, not None.
 */
namespace torralia.core.configuration
{
	public enum KeywordAction
	{
		Include,
		Exclude,
		None
	}
}
