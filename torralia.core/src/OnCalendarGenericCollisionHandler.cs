using Microsoft.Office.Interop.Outlook;
namespace torralia.core
{
	/// <summary> This delegate is raised when a collision is found because both the Google and Outlook events have been modified </summary>
	public delegate void OnCalendarGenericCollisionHandler(_AppointmentItem taskItem, object eventEntry, ref ConflictResolve resolution);
}
