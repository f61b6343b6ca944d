/*
 * Converts embedded image resources into the COM picture objects that Office command bar buttons
 * take, through AxHost's picture conversion. Names are looked up in the calling method's assembly,
 * and a missing resource throws.
 */
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Reflection;

namespace torralia.addin{
	/// <summary>
	/// The class derives from AxHost to reach its protected static GetIPictureDispFromPicture.
	/// </summary>
	public class OlePicture :AxHost 
	{
		public OlePicture () : base ("59EE46BA-677D-4d20-BF10-8D8067CB8B33") 
		{

		}

		public static Bitmap LoadBitmapFromResource(string strResName)
		{
			Stream i = null ;
			i = System.Reflection.Assembly.GetCallingAssembly().GetManifestResourceStream(strResName);
			if ( i == null )
				throw new System.Exception("mainifest resource not found.");

			Bitmap outBitmap = new Bitmap(i);
			i.Close();
			return outBitmap;
		}

		public static stdole.IPictureDisp LoadImageFromResource (string strResName) 
		{
			stdole.IPictureDisp ipicture = null;
			Stream i = null ;

			i = System.Reflection.Assembly.GetCallingAssembly().GetManifestResourceStream(strResName);
			if ( i == null )
				throw new System.Exception("mainifest resource not found.");

			ipicture = OlePicture.IPictureDisp(Image.FromStream(i));
			i.Close();
			i =  null;

			return ipicture;
		}

		public static stdole.IPictureDisp IPictureDisp (Image Image) 
		{
			return GetIPictureDispFromPicture(Image) as stdole.IPictureDisp;
		}
	}
}
