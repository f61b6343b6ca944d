using Google.Apis.Requests;
using System;
using System.Threading.Tasks;

namespace GoogleLib.Service
{
    /// <summary>
    /// Pairs a payload with the reference string given for it.
    /// </summary>
    public class SyncItem<T>
    {
        public T Task { get; set; }

        public string TaskRef { get; set; }
    }

    /// <summary>
    /// Adds no members to SyncResult.
    /// </summary>
    public class SyncObject<T> : SyncResult<T>
    {

    }
    /// <summary>
    /// Outcome of one item in a batch. Error is set only on failure.
    /// </summary>
    public class SyncResult<T>
    {
        public string Ref { get; set; }
        public int Index { get; set; }

        /// <summary>
        /// Any of the contents that are being updated in batch
        /// </summary>
        public T Item { get; set; }

        /// <summary>
        /// Present if failed
        /// </summary>
        public RequestError Error { get; set; }
        /// <summary>
        /// Any informational messages received while the batch was executing
        /// </summary>
        public string Message { get; set; }
        /// <summary>
        /// Progress
        /// </summary>
        public BatchStatusCode Status { get; set; }
    }
}
