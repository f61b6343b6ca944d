/*
 * Declares an exception type with no members beyond Exception's.
 */
using System;

namespace DropBoxLib
{
    public class InvalidCredentials : Exception
    {
    }
}
