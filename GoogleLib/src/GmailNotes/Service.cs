namespace GoogleLib.GmailNotes
{
	/// <summary>
	/// The notes service's options.
	/// </summary>
	public static class Service
	{
		/// <summary>
		/// The browser an interactive sign-in would use; the IMAP password login needs none.
		/// </summary>
		public enum AuthMode
		{
			Native,
			WebServer,
		}
	}
}
