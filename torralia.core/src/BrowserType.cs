namespace torralia.core
{
	/// <summary>Provides a list of (for this application) supported Browsers </summary>
	public enum BrowserType
	{
		/// <summary>
		/// Members use default numbering from zero; if these values are stored or compared as
		/// integers, new kinds belong at the end.
		/// </summary>
		InternetExplorer,
		Chrome,
		FireFox,
		Other,
		Safari,
		Opera
	}
}
