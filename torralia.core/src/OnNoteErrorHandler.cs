using torralia.core.configuration;
using System;

namespace torralia.core
{
	/// <summary> This delegate handles NOTE  error messages</summary>
	public delegate void OnNoteErrorHandler(
		Exception ex,
		NotesFeedMapping feedMapping,
		string subject,
		ref bool cancel);
}
