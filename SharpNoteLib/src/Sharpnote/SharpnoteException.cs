using System;

namespace Sharpnote
{
	/// <summary>
	/// Exception enveloping any exceptions that can occur while working with Sharpnote
	/// </summary>
	public class SharpnoteException : Exception
	{
		public SharpnoteException():base()
		{
		}
		/// <summary>
		/// Keeps the underlying failure as InnerException, preserving its stack trace.
		/// </summary>
		public SharpnoteException(string message, Exception ex) : base(message, ex)
		{
		}
	}
}
