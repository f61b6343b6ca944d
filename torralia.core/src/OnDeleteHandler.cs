using System;

namespace torralia.core
{
	/// <summary> This delegate is raised when user wants to confirm  if an Outlook or Google Event has been deleted</summary>
	public delegate void OnDeleteItemHandler(string itemName, string source, ref bool deleteItem, DateTime startTime);
}
