/*
 * Assembly-internal delegate type that takes no arguments and returns nothing.
 */
namespace torralia.core
{
	internal delegate void SetErrorStateHandler();
}
