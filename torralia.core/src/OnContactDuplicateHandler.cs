using torralia.core.configuration;
using Microsoft.Office.Interop.Outlook;
using System;

namespace torralia.core
{
	/// <summary>This delegate handles contact DUPLICATE error messages</summary>
	public delegate void OnContactDuplicateHandler(
		System.Exception ex,
		ContactFeedMapping feedMapping,
		ContactItem contactItem, string contactEmail,
		ref bool cancel);
}
