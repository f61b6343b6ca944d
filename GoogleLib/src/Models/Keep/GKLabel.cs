/*
 * Holds a label's id and name as plain public fields.
 */
namespace GoogleLib.Models.Keep
{
	public class GKLabel
	{
		public string mainId;
		public string name;
	}
}
