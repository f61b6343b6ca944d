/*
 * Returns the tray client's error texts as fixed literal strings from static read-only properties,
 * with no lookup at run time.
 */
namespace torralia.Properties
{
	/// <summary>
	/// The tray client's message strings.
	/// </summary>
	internal static class Resources
	{
		internal static string ERROR_OUTLOOK_ADDIN_MISSING
		{
			get { return "The torraLia Outlook add-in is not loaded in Outlook. Use \"Repair\" from the torraLia menu, then try again."; }
		}

		internal static string ERROR_FAILED_TO_LOAD_OUTLOOK
		{
			get { return "Failed to load/create instance of Outlook."; }
		}
	}
}
