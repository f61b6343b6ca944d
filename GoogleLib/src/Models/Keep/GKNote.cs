using System;
using System.Collections.Generic;

namespace GoogleLib.Models.Keep
{
	/// <summary>
	/// A Keep note. Its body lives in its list items; the server merges labelIds, adding the
	/// labels sent and removing those sent with a deleted stamp.
	/// </summary>
	public class GKNote : GKNodeObject
	{
		public string title;
		public string text;
		public bool isPinned;
		public List<GKLabelID> labelIds = new List<GKLabelID>();

		public void AddLabel(GKLabel label)
		{
			labelIds.RemoveAll(x => x.labelId == label.mainId);
			labelIds.Add(new GKLabelID { labelId = label.mainId });
		}

		public void DeleteLabel(GKLabel label)
		{
			labelIds.RemoveAll(x => x.labelId == label.mainId);
			labelIds.Add(new GKLabelID { labelId = label.mainId, deleted = DateTime.UtcNow });
		}
	}
}
