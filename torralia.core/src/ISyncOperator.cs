/*
 * Contract for an object whose running work is stopped by Abort.
 */
namespace torralia.core
{
	public interface ISyncOperator
	{
		void Abort();
	}
}
