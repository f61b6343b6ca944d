/*
 * Declares an internal parameterless, void-returning delegate type for window-close callbacks.
 */
namespace TodoistLib
{
    internal delegate void CloseWindowHandler();
}
