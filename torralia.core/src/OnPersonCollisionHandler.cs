using Google.Apis.PeopleService.v1.Data;
using Microsoft.Office.Interop.Outlook;

namespace torralia.core
{
	/// <summary> This delegate is raised when a collision is found because the contact has been modified since the last sync </summary>
	public delegate void OnPersonCollisionHandler(_ContactItem contactItem, Person eventEntry, ref ConflictResolve resolution);
}
