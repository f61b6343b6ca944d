namespace GoogleLib.Models.Keep
{
	/// <summary>
	/// A list item of a note (its parentId is the note's id); only its text is used.
	/// </summary>
	public class GKListItem : GKNote
	{
	}
}
