using System.Drawing;

namespace torralia.core.Properties
{
	/// <summary>
	/// Images of the settings dialog. The original artwork is not in the repository, so each is a
	/// blank placeholder of its size.
	/// </summary>
	internal static class Resources
	{
		internal static Bitmap notebook => new Bitmap(16, 16);
		internal static Bitmap facebook => new Bitmap(100, 26);
	}
}
