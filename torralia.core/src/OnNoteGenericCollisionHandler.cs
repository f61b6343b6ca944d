using Microsoft.Office.Interop.Outlook;
namespace torralia.core
{
	/// <summary> This delegate is raised when a collision is found because both the Google and Outlook notes have been modified </summary>
	public delegate void OnNoteGenericCollisionHandler(_NoteItem taskItem, object noteEntry, ref ConflictResolve resolution);
}
