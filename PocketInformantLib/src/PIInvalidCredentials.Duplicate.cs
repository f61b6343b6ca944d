/*
 * Exception subclass whose only constructor forwards its message to Exception.
 */
using System;

namespace PocketInformantLib
{
    public class PIInvalidCredentials : Exception
    {
        public PIInvalidCredentials(string message) : base (message)
        {
        }
    }
}
