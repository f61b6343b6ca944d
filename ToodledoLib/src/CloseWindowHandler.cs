/*
 * Declares an internal delegate type that takes no arguments and returns nothing.
 */
namespace ToodledoLib
{
    delegate void CloseWindowHandler();
}
