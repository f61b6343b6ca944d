using torralia.core.configuration;
using System;

namespace torralia.core
{
	/// <summary>This delegate handles calendar error messages </summary>
	public delegate void OnCalendarErrorHandler(
		Exception ex,
		CalendarFeedMapping feedMapping,
		string subject,
		ref bool cancel);
}
