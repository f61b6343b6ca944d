namespace torralia.core
{
	/// <summary>Value representing the results of a contact action</summary>
	public enum ContactSyncResult
	{
		/// <summary>
		/// NONE is the default value, so an uninitialised result reads as no outcome rather than
		/// success or failure.
		/// </summary>
		NONE,
		TRUE,
		FALSE,
		RESET_CACHE
	}
}
