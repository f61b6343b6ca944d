/*
 * Declares two delegate types: a parameterless callback and one receiving an AuthorizeWindow.
 */
using Google.Apis.Auth.OAuth2;

namespace GoogleLib.Authentication
{
	public delegate void CloseWindowHandler();
	public delegate void UsernameHandler(AuthorizeWindow o);

}
