/*
 * Defines a callback that receives an Outlook contact and a Google contact entry, and sets a
 * ConflictResolve.
 */
using Microsoft.Office.Interop.Outlook;

using Google.GData2.Contacts;

namespace torralia.core
{
	/// <summary>
	/// Resolution is passed by ref, so any value the handler assigns is seen by the caller.
	/// </summary>
	public delegate void OnContactCollisionHandler(_ContactItem contactItem, ContactEntry eventEntry, ref ConflictResolve resolution);
}
