/*
 * Selects how the code receiver authorizes; TaskService defaults to InternetExplorer.
 */
namespace GoogleLib.Service
{
	public enum AuthMode
	{
		InternetExplorer = 0,
		Native = 1,
	}
}
