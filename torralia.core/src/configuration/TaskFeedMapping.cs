/*
 * Holds all the settings for one task sync feed as public fields that XmlSerializer and Json.NET
 * can read and write. Defaults are set twice: once in the field initializers and again in the
 * default constructor. The copy constructor first runs the default constructor and then overwrites
 * fields from the source. Compare decides equality by serializing both objects to JSON and
 * comparing the strings, so every public field affects the result, including the generated FeedId
 * and the sync range taken from the current time. Nested enums and small types describe sources,
 * priorities, target kinds and how categories map onto ToodledoMappedField values.
 */
using System;
using System.Xml.Serialization;

namespace torralia.core.configuration
{
	[Serializable]
	[XmlRoot("TaskFeedMapping")]
	public class TaskFeedMapping
	{
		/// <summary>
		/// One entry of AutoSyncCategoryCustomMap, pairing a match character with the
		/// ToodledoMappedField it targets and a flag that switches the entry on.
		/// </summary>
		[Serializable]
		public class TaskCategoryCustomMap
		{
			public bool enabled;
			public string matchChar;
			public ToodledoMappedField fieldType;
		}

		/// <summary>
		/// Explicit values keep the numbers stable if members are reordered.
		/// </summary>
		public enum TaskSource
		{
			Calendar = 0,
			Tasks = 1,
		};

		public enum TaskPriority
		{
			Low = 0,
			Normal = 1,
			High = 2,
		};
		public enum TaskMappingType
		{
			Toodledo = 0,
			Rentevo = 1,
			PocketInformant = 2,
			Wunderlist = 3,
			Todoist = 4,
		};

		public bool SyncUserDefinedProps = false;

		public string WebDavServer = null;

		/// <summary>
		/// Feed Options
		/// </summary>
		public string FeedName = "";
		public bool SyncPrivateAppointments = true;
		public bool RestrictByCategory = false;
		public bool AssignCategores = true;
		public bool AssignCategoresToNewItems;
		public bool SyncTaskPropInDesc = true;
		public bool SyncTaskPropInNotes;
		public bool FilterByCategory = false;
		public string[] Categories = null;
		public bool OverwriteOlderEntries = true;

		/// <summary>
		/// These have no initializer and would be DateTime.MinValue, but the default constructor
		/// sets them to one year before and after the moment of construction.
		/// </summary>
		public DateTime SyncStartRange;
		public DateTime SyncEndRange;
		public bool SyncUseDayRange = false;
		public bool SyncUseDateRange = false;
		/// <summary>
		/// Both counts start at 365 here and are set to 365 again in the default constructor.
		/// </summary>
		public long SyncByDayStart = 365;
		public long SyncByDayEnd = 365;

		/// <summary>
		/// User Account Credentials
		/// </summary>
		public string Password = "";
		public string Username = "";
		public string GoogleFeedPath = "";
		public string OutlookFolderId = "";
		public string OutlookStoreId = "";
		public bool Sync2Google = true;
		public bool Sync2Outlook = true;
		public bool Enabled = true;
		public string GoogleFeedName = "";
		public bool FlagAsPrivate = false;
		public string DefaultReminderType = "Pop-up";
		/// <summary>
		/// Null marks that no time zone has been chosen; the default constructor sets it to null
		/// again.
		/// </summary>
		public string TimeZoneName = null;

		public bool SyncOutlookTasksWithoutDueDates = true;
		public bool SyncTasksByDueDateOnly;
		public bool SyncTasksByReminderDateTime;
		public bool SyncReminders = true;
		public bool DoNotSyncCompletedTasks;
		public bool ContinueOnError3;
		public bool OnlySyncSpecificOutlookTaskPriority;
		public bool SyncOutlookDueDateWithGoogleEndDate;
		public bool SyncOutlookUserDefinedFields;
		public string[] FollowupFolderId;
		public TaskPriority SyncSpecificOutlookTaskPriority = TaskPriority.Normal;
		public TaskPriority DefaultOutlookTaskPriority = TaskPriority.Normal;
		/// <summary>
		/// Defaults to 17:00:00 on a fixed date.
		/// </summary>
		public DateTime TaskDueTime = new DateTime(1970, 1, 1, 17, 0, 0);
		public bool UseOutlookDueTime = true;
		public bool UseToodleDoStandardAlarmTime = true;


		public ToodledoMappedField AutoSyncCategoryWithField = ToodledoMappedField.Folder;
		/// <summary>
		/// Starts empty here, but the default constructor replaces it with five disabled entries.
		/// </summary>
		public TaskCategoryCustomMap[] AutoSyncCategoryCustomMap = new TaskCategoryCustomMap[0];
		public bool OnlySyncUncategorizedItems;
		public bool SyncTaskNotes = true;
		public bool PreserveLongNotes = true;
		public bool AllowOutlookNoteUpdates = true;
		public bool IncludeEvernoteLink = true;
		public bool SyncCategory2Star = false;
		public string SyncCategory2StarCategory = "!Next";
		public bool SyncBody = true;
		public bool AllowTagColorUpdates = true;
		public bool SyncSubTasks = true;
		public string RefLinkType;
		public bool OnlySyncHavingReminder;



		public string[] FilterKeywords;
		public string FeedId;
		public KeyworkFilter KeyworkFilter;
		public bool AllowDeletes = true;
		public bool ConfirmDeletes = true;
		public bool EnableSSL = true;
		public string GoogleEventPrefix = "[Task]";
		public bool FlagGoogleAsPrivate;
		public SyncDirection PrimarySyncDirection = SyncDirection.Outlook2Google;
		public string GoogleAccountType;
		public bool SyncPublicAppointments = true;
		public bool AutoSyncCategoryWith;
		public bool AutoSyncCategoryWithFolder;
		public bool AutoSyncCategoryWithContext;
		public bool AutoSyncCategoryWithGoal;
		public bool AutoSyncCategoryWithTags;
		public bool SyncOnlyEventsWithPrefix;
		public ConflictResolution ConflictResolution;

		public bool SyncOutlookTaskStartDateWithGoogleDueDate = false;
		// allow completed tasks to be shifted to a different folder
		public bool MoveCompletedTasksToFolder = false;
		public string MoveToFolderId = null;
		public string MoveToFolderStoreId = null;


		/// <summary>
		/// Default Constructor
		/// </summary>
		public TaskFeedMapping()
		{
			this.SyncUserDefinedProps = false;

			this.WebDavServer = null;

			//needed for default state
			this.TimeZoneName = null;
			/// <summary>
			/// Feed Options
			/// </summary>
			this.FeedName = "";
			this.SyncPrivateAppointments = true;
			this.RestrictByCategory = false;
			this.AssignCategores = true;
			this.FilterByCategory = false;
			this.Categories = null;
			this.OverwriteOlderEntries = true;
			// Taken from DateTime.Now, so two default instances built at different moments hold
			// different ranges and do not compare equal in Compare.
			this.SyncStartRange = DateTime.Now.AddDays(-365);
			this.SyncEndRange = DateTime.Now.AddDays(365);
			this.SyncUseDayRange = false;
			this.SyncByDayStart = 365;
			this.SyncByDayEnd = 365;
			// One disabled entry per character: "*" Folder, "@" Context, "%" Tag, "+" Goal and "!"
			// Location; a feed turns mapping on by setting enabled on an entry.
			this.AutoSyncCategoryCustomMap = new TaskCategoryCustomMap[]
			{
				new TaskCategoryCustomMap{enabled=false, matchChar="*", fieldType= ToodledoMappedField.Folder},
				new TaskCategoryCustomMap{enabled=false, matchChar="@", fieldType= ToodledoMappedField.Context},
				new TaskCategoryCustomMap{enabled=false, matchChar="%", fieldType= ToodledoMappedField.Tag},
				new TaskCategoryCustomMap{enabled=false, matchChar="+", fieldType= ToodledoMappedField.Goal},
				new TaskCategoryCustomMap{enabled=false, matchChar="!", fieldType= ToodledoMappedField.Location},
			};

			this.Password = "";
			this.Username = "";
			this.GoogleFeedPath = "";
			// Unlike the field initializers, which set OutlookFolderId, OutlookStoreId and
			// GoogleFeedName to "", the constructor leaves these three null.
			this.OutlookFolderId = null;
			this.OutlookStoreId = null;
			this.Sync2Google = true;
			this.Sync2Outlook = true;
			this.Enabled = true;
			this.GoogleFeedName = null;
			this.FlagAsPrivate = false;

			// Each default-constructed instance gets a new GUID, so two independently created
			// instances never match in Compare; the copy constructor replaces this value with the
			// source's id.
			this.FeedId = Guid.NewGuid().ToString();

			// A new instance starts with one mapping from the Outlook name "@Context" to Context,
			// and the copy constructor keeps this entry when the source's array is empty.
			this.FieldMapping = new TaskFeedMapping.TaskFieldMap[]{
				new TaskFeedMapping.TaskFieldMap(){OutlookFieldName = "@Context", ToodledoFieldName = ToodledoMappedField.Context}
			};
		}

		/// <summary>
		/// Returns false for null; otherwise it returns true only if both objects serialize to
		/// identical JSON text.
		/// </summary>
		public bool Compare(TaskFeedMapping feedMapping)
		{
			if (feedMapping == null)
			{
				return false;
			}

			// Both objects have the same type, so Json.NET writes their fields in the same order.
			// Any difference in a value, in letter case or in the order of array elements makes
			// the strings differ.
			var values = Newtonsoft.Json.JsonConvert.SerializeObject(feedMapping);
			var thisValue = Newtonsoft.Json.JsonConvert.SerializeObject(this);
			return values == thisValue;
		}

		/// <summary>
		/// A value type, so each array element holds its own field name and target field, but the
		/// array holding them can still be shared between instances.
		/// </summary>
		[Serializable]
		public struct TaskFieldMap
		{
			public string OutlookFieldName;
			public ToodledoMappedField ToodledoFieldName;
		}
		/// <summary>
		/// There are no explicit values, so members are numbered from Project = 0 in declaration
		/// order. Json.NET writes enums as these numbers by default, so inserting a member changes
		/// the JSON used by Compare for every later member.
		/// </summary>
		public enum ToodledoMappedField
		{
			Project,
			Folder,
			Context,
			Location,
			Tag,
			Star,
			Priority,
			Goal,
			Meta,
			Length,
			Status,
			Next,
			ProjectSort,
			NextSort,
			GroupId,
			TaskId,
			AssignedTo,
			List,
			Label,
		}
		public TaskFeedMapping.TaskFieldMap[] FieldMapping;

		/// <summary>
		/// Copy Constructor
		/// </summary>
		/// <param name="feedMapping"></param>
		public TaskFeedMapping(TaskFeedMapping feedMapping)
			: this()
		{
			//refresh all new values
			if (feedMapping.FieldMapping.Length != 0)
			{
				// The source must have a non-null FieldMapping because its Length is read. An
				// empty array leaves the default "@Context" entry in place, and a non-empty one is
				// shared by reference, not copied element by element.
				this.FieldMapping = feedMapping.FieldMapping;
			}

			// Fields not assigned in this constructor keep the default constructor's values rather
			// than the source's values.
			this.SyncUserDefinedProps = feedMapping.SyncUserDefinedProps;
			this.ContinueOnError3 = feedMapping.ContinueOnError3;
			this.ConflictResolution = feedMapping.ConflictResolution;
			this.SyncSubTasks = feedMapping.SyncSubTasks;
			this.OnlySyncHavingReminder = feedMapping.OnlySyncHavingReminder;
			this.RefLinkType = feedMapping.RefLinkType;
			this.AllowTagColorUpdates = feedMapping.AllowTagColorUpdates;

			this.SyncBody = feedMapping.SyncBody;
			this.SyncCategory2Star = feedMapping.SyncCategory2Star;
			this.SyncCategory2StarCategory = feedMapping.SyncCategory2StarCategory;
			this.WebDavServer = feedMapping.WebDavServer;
			this.SyncTaskPropInNotes = feedMapping.SyncTaskPropInNotes;
			this.IncludeEvernoteLink = feedMapping.IncludeEvernoteLink;
			this.MoveToFolderStoreId = feedMapping.MoveToFolderStoreId;
			this.MoveToFolderId = feedMapping.MoveToFolderId;
			this.MoveCompletedTasksToFolder = feedMapping.MoveCompletedTasksToFolder;
			this.SyncOutlookTaskStartDateWithGoogleDueDate = feedMapping.SyncOutlookTaskStartDateWithGoogleDueDate;
			this.SyncTaskNotes = feedMapping.SyncTaskNotes;
			this.AllowOutlookNoteUpdates = feedMapping.AllowOutlookNoteUpdates;
			this.PreserveLongNotes = feedMapping.PreserveLongNotes;
			// This array is assigned by reference, as are FollowupFolderId, FilterKeywords and
			// Categories, so changing an element through the copy also changes the source.
			this.AutoSyncCategoryCustomMap = feedMapping.AutoSyncCategoryCustomMap;
			this.AutoSyncCategoryWith = feedMapping.AutoSyncCategoryWith;
			this.AutoSyncCategoryWithField = feedMapping.AutoSyncCategoryWithField;
			this.UseToodleDoStandardAlarmTime = feedMapping.UseToodleDoStandardAlarmTime;
			this.UseOutlookDueTime = feedMapping.UseOutlookDueTime;
			this.TaskDueTime = feedMapping.TaskDueTime;
			this.AutoSyncCategoryWithGoal = feedMapping.AutoSyncCategoryWithGoal;
			this.DefaultOutlookTaskPriority = feedMapping.DefaultOutlookTaskPriority;
			this.AutoSyncCategoryWithTags = feedMapping.AutoSyncCategoryWithTags;
			this.FollowupFolderId = feedMapping.FollowupFolderId;
			this.SyncOutlookUserDefinedFields = feedMapping.SyncOutlookUserDefinedFields;
			this.SyncOutlookDueDateWithGoogleEndDate = feedMapping.SyncOutlookDueDateWithGoogleEndDate;
			this.AutoSyncCategoryWithContext = feedMapping.AutoSyncCategoryWithContext;
			this.AutoSyncCategoryWithFolder = feedMapping.AutoSyncCategoryWithFolder;
			this.SyncSpecificOutlookTaskPriority = feedMapping.SyncSpecificOutlookTaskPriority;
			this.OnlySyncSpecificOutlookTaskPriority = feedMapping.OnlySyncSpecificOutlookTaskPriority;
			this.DoNotSyncCompletedTasks = feedMapping.DoNotSyncCompletedTasks;
			this.AssignCategoresToNewItems = feedMapping.AssignCategoresToNewItems;
			this.SyncTasksByReminderDateTime = feedMapping.SyncTasksByReminderDateTime;
			this.SyncReminders = feedMapping.SyncReminders;
			this.OnlySyncUncategorizedItems = feedMapping.OnlySyncUncategorizedItems;
			this.GoogleEventPrefix = feedMapping.GoogleEventPrefix;
			this.DefaultReminderType = feedMapping.DefaultReminderType;
			this.SyncOutlookTasksWithoutDueDates = feedMapping.SyncOutlookTasksWithoutDueDates;
			this.SyncTasksByDueDateOnly = feedMapping.SyncTasksByDueDateOnly;
			this.SyncOnlyEventsWithPrefix = feedMapping.SyncOnlyEventsWithPrefix;
			this.SyncUseDateRange = feedMapping.SyncUseDateRange;
			this.SyncTaskPropInDesc = feedMapping.SyncTaskPropInDesc;
			this.AllowDeletes = feedMapping.AllowDeletes;
			this.GoogleAccountType = feedMapping.GoogleAccountType;
			// The copy keeps the source's id instead of the new GUID. When the source's
			// FieldMapping is non-empty, Compare between source and copy therefore returns true.
			this.FeedId = feedMapping.FeedId;
			this.FilterKeywords = feedMapping.FilterKeywords;
			this.KeyworkFilter = feedMapping.KeyworkFilter;
			this.ConfirmDeletes = feedMapping.ConfirmDeletes;
			this.EnableSSL = feedMapping.EnableSSL;
			this.FlagGoogleAsPrivate = feedMapping.FlagGoogleAsPrivate;
			this.PrimarySyncDirection = feedMapping.PrimarySyncDirection;
			this.TimeZoneName = feedMapping.TimeZoneName;
			this.FeedName = feedMapping.FeedName;
			this.SyncPrivateAppointments = feedMapping.SyncPrivateAppointments;
			this.SyncPublicAppointments = feedMapping.SyncPublicAppointments;
			this.FlagAsPrivate = feedMapping.FlagAsPrivate;
			this.OverwriteOlderEntries = feedMapping.OverwriteOlderEntries;
			// The source's range replaces the range taken from the current time in the default
			// constructor.
			this.SyncStartRange = feedMapping.SyncStartRange;
			this.SyncEndRange = feedMapping.SyncEndRange;
			this.SyncUseDayRange = feedMapping.SyncUseDayRange;
			this.SyncByDayStart = feedMapping.SyncByDayStart;
			this.SyncByDayEnd = feedMapping.SyncByDayEnd;
			this.Password = feedMapping.Password;
			this.Username = feedMapping.Username;
			this.GoogleFeedPath = feedMapping.GoogleFeedPath;
			this.OutlookFolderId = feedMapping.OutlookFolderId;
			this.OutlookStoreId = feedMapping.OutlookStoreId;
			this.Sync2Google = feedMapping.Sync2Google;
			this.Sync2Outlook = feedMapping.Sync2Outlook;
			this.Enabled = feedMapping.Enabled;
			this.GoogleFeedName = feedMapping.GoogleFeedName;
			this.Categories = feedMapping.Categories;
			this.FilterByCategory = feedMapping.FilterByCategory;
			this.AssignCategores = feedMapping.AssignCategores;
			this.RestrictByCategory = feedMapping.RestrictByCategory;
		}
	}
}
