using torralia.core.configuration;
using System;

namespace torralia.core
{
	/// <summary>This delegate handles TASK error messages </summary>
	public delegate void OnTaskErrorHandler(Exception ex, TaskFeedMapping feedMapping, string subject, ref bool cancel);
}
