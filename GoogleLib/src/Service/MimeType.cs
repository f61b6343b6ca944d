namespace GoogleLib.Service
{
	public static class MimeType
	{
		/// <summary>
		/// The content type for a file name, from its extension ("application/octet-stream" when unknown).
		/// </summary>
		public static string GetMimeType(string fileName)
		{
			return System.Web.MimeMapping.GetMimeMapping(fileName ?? "");
		}
	}
}
