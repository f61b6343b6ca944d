using System.Configuration;

namespace GoogleLib.Service
{
	/// <summary>
	/// The OAuth client registration the sign-in flow presents, read from the program's appSettings
	/// ("Google.ClientID", "Google.SecretKey"). A stored token is refreshed with the same pair.
	/// </summary>
	internal static class KeyChain
	{
		public static string ClientID => ConfigurationManager.AppSettings["Google.ClientID"] ?? "";
		public static string SecretKey => ConfigurationManager.AppSettings["Google.SecretKey"] ?? "";
	}
}
