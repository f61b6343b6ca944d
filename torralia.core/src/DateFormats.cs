namespace torralia.core
{
	/// <summary>
	///     Supported Date Formats in syncIt
	/// </summary>
	public enum DateFormats
	{
		/// <summary>
		/// Names pair scope with zone; DateTimeUTC2 is a separate member, so match by name rather
		/// than by position.
		/// </summary>
		DateLocal,
		DateTimeLocal,
		DateTimeUTC,
		DateUTC,
		DateTimeUTC2
	}
}
