using System;
using torralia.core.configuration;
namespace torralia.core
{
	/// <summary>This delegate handles contact error messages</summary>
	public delegate void OnContactErrorHandler(
		Exception ex,
		ContactFeedMapping feedMapping,
		string contactName,
		ref bool cancel);
}
