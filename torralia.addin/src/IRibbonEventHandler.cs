namespace torralia.addin
{
	/// <summary>
	/// The commands the add-in's ribbon and toolbar buttons call.
	/// </summary>
	public interface IRibbonEventHandler
	{
		void OnSync();
		void OnSettings();
		void OnSyncCalendars();
		void OnSyncContacts();
		void OnSyncTasks();
		void OnSyncNotes();
		void OnRemoveDuplicates();
		void OnHelp();
	}
}
