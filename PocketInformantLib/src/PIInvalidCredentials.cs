/*
 * Exception type that carries only a message string.
 */
using System;
using System.Xml.Serialization;

namespace PocketInformantLib
{
    public class PIInvalidCredentials : Exception
    {
        public PIInvalidCredentials(string message) : base(message) { }
    }
}
