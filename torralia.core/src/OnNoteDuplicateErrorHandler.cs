using torralia.core.configuration;
using Microsoft.Office.Interop.Outlook;
using System;

namespace torralia.core
{
	/// <summary>This delegate handles NOTE DUPLICATE error messages</summary>
	public delegate void OnNoteDuplicateHandler(
		System.Exception ex,
		NotesFeedMapping feedMapping,
		NoteItem contactItem, string subject,
		ref bool cancel);
}
