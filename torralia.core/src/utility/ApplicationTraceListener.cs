/*
 * Writes each line of the "gSync" category to a file with a timestamp and drops plain WriteLine
 * output. Every hundred-odd lines it checks the file size and deletes and reopens the file once it
 * passes the limit. Disposing the listener deletes the file.
 */
using System;
using System.Diagnostics;

namespace torralia.core.utility
{
	public class ApplicationTraceListener : TextWriterTraceListener
	{
		private int m_maxSizeMB = 5;
		public int MaxSize
		{
			get
			{
				return m_maxSizeMB;
			}
			set
			{
				// Takes megabytes but stores bytes, so setting 5 makes the getter return 5000000.
				m_maxSizeMB = value * 1000000;
			}
		}

		public const string CATEGORY_GSYNC = "gSync";

		string m_filename;
		int m_line_count = 0;

		protected override void Dispose(bool disposing)
		{
			Flush();
			base.Dispose(disposing);

			// used to clean on exit
			if (System.IO.File.Exists(m_filename))
			{
				System.IO.File.Delete(m_filename);
			}
		}

		public ApplicationTraceListener(string filename, int maxSizeMB)
			: base(filename)
		{
			m_filename = filename;
			this.m_maxSizeMB = maxSizeMB * 1000000;
		}
		public string Filename
		{
			get
			{
				return m_filename;
			}
		}
		public override void Close()
		{
			base.Close();
		}

		public override void WriteLine(string message, string category)
		{
			if (CATEGORY_GSYNC == category)
			{
				m_line_count++;
				Write(DateTime.Now.ToString() + " ");
				base.WriteLine(message);
				// The size check runs on the 101st counted line, after which the counter restarts
				// at zero.
				if (m_line_count > 100)
				{
					if (System.IO.File.Exists(m_filename))
					{
						System.IO.FileInfo info = new System.IO.FileInfo(m_filename);
						if (info.Length > m_maxSizeMB)
						{
							Clean();
						}
					}
					m_line_count = 0;
				}
			}
		}

		public override void WriteLine(string message)
		{
			// useless output from 3rd parties
		}

		public void Clean()
		{
			Close();

			if (System.IO.File.Exists(m_filename))
			{
				System.IO.File.Delete(m_filename);
			}
			// After Close the base listener has no open writer; this empty write makes it open the
			// file again.
			Write("");
		}
	}
}
