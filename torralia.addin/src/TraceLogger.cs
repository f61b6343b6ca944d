/*
 * Writes trace lines to a file, keeping only those with the category "GSYNC", each prefixed with
 * the local time in the sortable yyyy-MM-ddTHH:mm:ss form. Uncategorized WriteLine calls are
 * dropped.
 */
using System;
using System.Diagnostics;
using System.Globalization;

namespace torralia.addin
{
	public class TraceLogger : System.Diagnostics.TextWriterTraceListener
	{
		private string m_filename;
		DateTimeFormatInfo myDTFI = new CultureInfo( "en-US", false ).DateTimeFormat;

		public TraceLogger(string filename) : base(filename)
		{
			m_filename = filename;
		}

		public string Filename
		{
			get { return m_filename; }
		}

		public override void Close()
		{
			base.Close ();
		}


		public override void WriteLine(string message, string category)
		{
			if (category == "GSYNC")
			{
				base.WriteLine(String.Format("{0} {1}", DateTime.Now.ToString( "s", myDTFI), message));
			}
		}

		public override void WriteLine(string message)
		{
		}
	}
}
