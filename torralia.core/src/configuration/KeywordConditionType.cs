/*
 * Five lowercase-named condition kinds; contains is the default zero value.
 */
namespace torralia.core.configuration
{
	public enum KeywordConditionType
	{
		contains,
		isexact,
		notcontain,
		startswith,
		endswith
	}
}
