/*
 * Three priority levels; High is zero and the default, Low is two.
 */
namespace torralia.core
{
	public enum SyncPriority
	{
		High,
		Normal,
		Low
	}
}
