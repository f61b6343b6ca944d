using System;

namespace GoogleLib.Models.Keep
{
	/// <summary>
	/// One node of the Keep change feed: a note (parent "root") or a list item (parent its note).
	/// The client makes the id; the server stamps timestamps.updated when it stores a change, and
	/// timestamps.deleted marks a node for removal.
	/// </summary>
	public class GKNodeObject
	{
		public class Timestamps
		{
			public DateTime? created;
			public DateTime? updated;
			public DateTime? deleted;
		}

		public string id;
		public string parentId;
		public string type;
		public Timestamps timestamps;
	}
}
