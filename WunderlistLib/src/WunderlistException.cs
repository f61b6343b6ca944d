using System;
using System.Net;

namespace WunderlistLib
{
    /// <summary>
    /// Error body the server sends: a type such as "not_found" and its message.
    /// </summary>
    public class WunderlistError
    {
        public string message;
        public string type;
    }

    /// <summary>
    /// Error body wrapped in an "error" member.
    /// </summary>
    public class WunderlistErrorResponse
    {
        public WunderlistError error;
    }

    /// <summary>
    /// A failed request, with the HTTP status of the reply. The error type callers pass is not
    /// read back.
    /// </summary>
    public class WunderlistException : Exception
    {
        public WunderlistException(WunderlistError error, HttpStatusCode statusCode)
            : this(error.message, error.type, statusCode)
        {
        }

        public WunderlistException(string message, string type, HttpStatusCode statusCode)
            : base(message)
        {
            HttpStatusCode = statusCode;
        }

        public HttpStatusCode HttpStatusCode { get; private set; }
    }
}
