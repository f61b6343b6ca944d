using System;

using TodoistLib.Models;

namespace TodoistLib
{
    /// <summary>
    /// Raised for a refused request or a failed sync command.
    /// </summary>
    public class TodoistException : Exception
    {
        public TodoistException(string message) : base(message) { }

        /// <summary>
        /// errorTag names the kind of failure at the throw; no caller reads it back.
        /// </summary>
        public TodoistException(string message, string errorTag) : base(message) { }

        /// <summary>
        /// A command with no status entry at all comes in as null and is reported as such.
        /// </summary>
        public TodoistException(SyncStatus status)
            : base(status == null ? "The service sent no status for the command." : status.error) { }
    }
}
