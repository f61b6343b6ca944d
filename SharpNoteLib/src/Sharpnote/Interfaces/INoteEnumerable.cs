using System.Collections.Generic;

namespace Sharpnote.Interfaces
{
	/// <summary>
	/// One page of the note index; Mark asks for the next page, null when there is none.
	/// </summary>
	public interface INoteEnumerable<T> : IEnumerable<T>
	{
		string Mark { get; }
	}

	/// <summary>
	/// The tags of the account.
	/// </summary>
	public interface ITagEnumerable<T> : IEnumerable<T>
	{
	}
}
