/*
 * Writes levelled log lines through System.Diagnostics.Trace under the
 * ApplicationTraceListener.CATEGORY_GSYNC category. Every public method ends in _Trace. _Trace
 * finds the first stack frame outside EventLogger and prints a "[Type::Method]" header whenever
 * that caller differs from the previous one. It then prints a timestamped "[time] [level] message"
 * line. Debug lines depend on the static _debug flag.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace torralia.core.utility
{
	public class EventLogger
	{
		/// <summary>
		/// Caller of the previous write, shared by every caller of this static class; the header
		/// line is printed only when this value changes.
		/// </summary>
		public static string _lastSource = null;
		public static bool _debug = false;

        public static bool Debug
        {
            get { return EventLogger._debug; }
            set { EventLogger._debug = value; }
        }

        public static void TraceDebug(string message, params object[] objects)
        {
            // String.Format runs only when debug is on. With debug off, a call such as
            // TraceDebug("x={0}", 5) does no formatting at all.
            if(_debug)
                EventLogger._Trace("debug", String.Format(message, objects));
        }

		public static void TraceError(string message)
		{
			EventLogger._Trace("error", message);
			System.Diagnostics.Trace.Flush();
		}

		public static void TraceError(string message, Exception ex)
		{
			EventLogger._Trace("error", "[" + message + "] Exception [ " + ex.Message + " ] Stack --> " + ex.StackTrace);
			System.Diagnostics.Trace.Flush();
		}

		public static void TraceEntry()
		{
			// A null message makes _Trace print only the caller header, and only if the caller
			// changed since the last write.
			EventLogger._Trace("info", null);
		}

		public static void TraceVerbose(string message)
		{
			EventLogger._Trace("verbose", message);
		}

		public static void Trace(string message)
		{
            EventLogger._Trace("info", message);
		}

        public static void Trace(string message, params object[] objects)
        {
            EventLogger._Trace("info", String.Format(message, objects));
        }

		private static void _Trace(string level, string message)
		{
			// The stack trace is taken on each call; the logger's own frames are skipped.
			StackTrace st = new StackTrace(1);
			StackFrame sf = st.GetFrame(0);
			// Skips wrapper frames such as Trace(string) so that the reported source is whoever
			// called the public method. If every frame belongs to EventLogger, the loop stops at
			// the last frame.
			for (int i = 1; i < st.FrameCount && sf.GetMethod().ReflectedType == typeof(EventLogger); i++)
				sf = st.GetFrame(i);

			Type type = sf.GetMethod().ReflectedType;

			MethodBase mi = sf.GetMethod();

			string methodName = type.Name + "::" + mi.Name;

			if (methodName != _lastSource)
			{
				_lastSource = methodName;
                System.Diagnostics.Trace.WriteLine("[" + _lastSource + "]", ApplicationTraceListener.CATEGORY_GSYNC);
			}

            if (!String.IsNullOrEmpty(message))
                System.Diagnostics.Trace.WriteLine(String.Format("[{0}] [{1}] {2}", DateTime.Now, level, message), ApplicationTraceListener.CATEGORY_GSYNC);
		}
	}
}
