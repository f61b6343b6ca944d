namespace torralia.core
{
	/// <summary>
	///     This delegate type is used to define a Status event handler
	/// </summary>
	public delegate void OnStatusEventHandler(string statusMessage, string activeEvent, long index, long total);
}
