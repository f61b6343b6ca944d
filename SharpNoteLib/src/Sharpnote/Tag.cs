namespace Sharpnote
{
	/// <summary>
	/// A tag of the Tag bucket; its Id is the tag's name.
	/// </summary>
	public class Tag
	{
		public string Id { get; set; }
	}
}
