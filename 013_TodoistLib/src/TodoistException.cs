using System;

using TodoistLib.Models;

namespace TodoistLib
{
    /// <summary>
    /// Raised for a refused request or a failed sync command. ErrorTag carries the service's
    /// error_tag when there is one.
    /// </summary>
    public class TodoistException : Exception
    {
        public TodoistException(string message) : base(message) { }

        public TodoistException(string message, string errorTag) : base(message)
        {
            ErrorTag = errorTag;
        }

        /// <summary>
        /// A command with no status entry at all comes in as null and is reported as such.
        /// </summary>
        public TodoistException(SyncStatus status)
            : base(status == null ? "The service sent no status for the command." : status.error)
        {
            if (status != null)
                ErrorTag = status.error_tag;
        }

        public string ErrorTag { get; private set; }
    }
}
