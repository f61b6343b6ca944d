/*
 * Writes diagnostic lines to System.Diagnostics.Trace under the "gSync" category, and adds a
 * bracketed Type::Method header whenever the calling method differs from the previous one.
 * TraceError surrounds its text with blank lines sent through Trace, and the shared static
 * _lastSource decides when a header appears again.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace torralia.core
{
    public class EventLogger
    {
        /// <summary>
        /// Holds the Type::Method text of the last header written, shared by TraceEntry and Trace,
        /// so back-to-back calls from one method print a single header.
        /// </summary>
        public static string _lastSource;

        public static void TraceError(string message)
        {
            // Trace reads its immediate caller, so the header written here names
            // EventLogger::TraceError rather than the method that reported the error.
            Trace("");
            Trace("Error [" + message + "]");
            Trace("");
            System.Diagnostics.Trace.Flush();
        }

        public static void TraceError(string message, Exception ex)
        {
            Trace("");
            Trace("Error [" + message + "] Excpt [ " + ex.Message + " ] Stack --> " + ex.StackTrace);
            Trace("");
            System.Diagnostics.Trace.Flush();
        }

        public static void TraceEntry()
        {
            // Skipping one frame makes frame 0 the caller of this method rather than this method
            // itself.
            StackTrace stackTrace = new StackTrace(1);
            StackFrame sf = stackTrace.GetFrame(0);
            Type t1 = sf.GetMethod().ReflectedType;
            MethodBase m = sf.GetMethod();
            String source = t1.Name + "::" + m.Name;

            if (source != _lastSource)
            {
                _lastSource = source;
                System.Diagnostics.Trace.WriteLine("[" + _lastSource + "]", "gSync");
            }
        }

        public static void Trace(string message)
        {
            StackTrace stackTrace = new StackTrace(1);
            StackFrame sf = stackTrace.GetFrame(0);
            Type t1 = sf.GetMethod().ReflectedType;
            MethodBase m = sf.GetMethod();
            String source = t1.Name + "::" + m.Name;

            if (source != _lastSource)
            {
                _lastSource = source;
                System.Diagnostics.Trace.WriteLine("["+_lastSource+"]", "gSync");
            }

            System.Diagnostics.Trace.WriteLine(message, "gSync");
            System.Diagnostics.Trace.Flush();
        }
    }
}
