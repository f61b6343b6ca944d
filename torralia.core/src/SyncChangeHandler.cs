/*
 * Public delegate type with no parameters, usable as an event handler.
 */
namespace torralia.core
{
	public delegate void SyncChangeHandler();
}
