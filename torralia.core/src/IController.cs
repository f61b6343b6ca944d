/*
 * Contract for a controller that can abort its currently running sync.
 */
namespace torralia.core
{
	public interface IController
	{
		void AbortCurrentSync();
	}
}
