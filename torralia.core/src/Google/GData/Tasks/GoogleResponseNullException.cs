using System;
using System.Xml.XPath;
using Google.GData.Client;
using Google.GData.Extensions;
using torralia.core;

namespace Google.GData.Tasks
{
    /// <summary>
    /// Exception thrown when a Google response is empty where data is expected.
    /// </summary>
    public class GoogleResponseNullException : Exception
    {
        /// <summary>
        /// A fixed message; no response details are carried.
        /// </summary>
        public GoogleResponseNullException()
            : base("No or empty response received from Google.")
        {
        }
    }
}
