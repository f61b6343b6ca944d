/*
 * Declares an exception type whose one constructor passes its message to System.Exception.
 */
using System;

namespace torralia.core
{
    public class UnauthorizedLicense : System.Exception
    {
        public UnauthorizedLicense(string message) : base(message) { }
    }

}
