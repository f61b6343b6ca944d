using Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary> This delegate is raised when a collision is found because both the Google and Outlook tasks have been modified </summary>
	public delegate void OnTaskGenericCollisionHandler(_TaskItem taskItem, object taskEntry, ref ConflictResolve resolution);

	/// <summary>
	/// Same shape as the handler above but takes TaskItemEx, so conflict prompts can use the
	/// wrapped task type.
	/// </summary>
	public delegate void OnTaskGenericCollisionHandler2(TaskItemEx taskItem, object taskEntry, ref ConflictResolve resolution);
}
