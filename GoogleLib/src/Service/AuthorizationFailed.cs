using System;

namespace GoogleLib.Service
{
	/// <summary>
	/// Thrown by Initialize when the sign-in flow gives no credential; the message is the flow's own.
	/// </summary>
	public class AuthorizationFailed : Exception
	{
		public AuthorizationFailed(string message) : base(message) { }
	}
}
