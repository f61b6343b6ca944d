using System;

namespace GoogleLib.Models.Keep
{
	/// <summary>
	/// A label on a note; a deleted stamp asks the server to take it off.
	/// </summary>
	public class GKLabelID
	{
		public string labelId;
		public DateTime? deleted;
	}
}
