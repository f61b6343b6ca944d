/*
 * Exceptions that carry an HTTP status code and use the status description as their message, so
 * callers can catch a login failure in general or wrong credentials in particular.
 */
using System;
using System.Net;

namespace Google.GData.Tasks
{
	public abstract class WebResponseException : Exception
	{
		public WebResponseException(HttpStatusCode statusCode, string statusDescription)
			: base(statusDescription)
		{
			StatusCode = statusCode;
		}

		public HttpStatusCode StatusCode { get; private set; }
	}

	public class LoginFailedException : WebResponseException
	{
		public LoginFailedException(HttpStatusCode statusCode, string statusDescription)
			: base(statusCode, statusDescription)
		{
		}
	}

	public class IncorrectUsernameOrPasswordException : LoginFailedException
	{
		public IncorrectUsernameOrPasswordException(HttpStatusCode statusCode, string statusDescription)
			: base(statusCode, statusDescription)
		{
		}
	}
}
