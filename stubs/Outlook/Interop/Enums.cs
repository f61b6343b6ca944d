// Stand-in for the Outlook interop (Microsoft.Office.Interop.Outlook): the enumerations, numbered as in Outlook.
namespace Microsoft.Office.Interop.Outlook
{
	public enum OlDaysOfWeek { olSunday = 1, olMonday = 2, olTuesday = 4, olWednesday = 8, olThursday = 16, olFriday = 32, olSaturday = 64 }
	public enum OlRecurrenceType { olRecursDaily = 0, olRecursWeekly = 1, olRecursMonthly = 2, olRecursMonthNth = 3, olRecursYearly = 5, olRecursYearNth = 6 }
	public enum OlRecurrenceState { olApptNotRecurring = 0, olApptMaster = 1, olApptOccurrence = 2, olApptException = 3 }
	public enum OlSensitivity { olNormal = 0, olPersonal = 1, olPrivate = 2, olConfidential = 3 }
	public enum OlImportance { olImportanceLow = 0, olImportanceNormal = 1, olImportanceHigh = 2 }
	public enum OlTaskStatus { olTaskNotStarted = 0, olTaskInProgress = 1, olTaskComplete = 2, olTaskWaiting = 3, olTaskDeferred = 4 }
	public enum OlBusyStatus { olFree = 0, olTentative = 1, olBusy = 2, olOutOfOffice = 3, olWorkingElsewhere = 4 }
	public enum OlResponseStatus { olResponseNone = 0, olResponseOrganized = 1, olResponseTentative = 2, olResponseAccepted = 3, olResponseDeclined = 4, olResponseNotResponded = 5 }
	public enum OlMeetingStatus { olNonMeeting = 0, olMeeting = 1, olMeetingReceived = 3, olMeetingCanceled = 5, olMeetingReceivedAndCanceled = 7 }
	public enum OlMeetingResponse { olMeetingTentative = 2, olMeetingAccepted = 3, olMeetingDeclined = 4 }
	public enum OlMeetingRecipientType { olOrganizer = 0, olRequired = 1, olOptional = 2, olResource = 3 }
	public enum OlGender { olUnspecified = 0, olFemale = 1, olMale = 2 }
	public enum OlMailingAddress { olNone = 0, olHome = 1, olBusiness = 2, olOther = 3 }
	public enum OlUserPropertyType { olOutlookInternal = 0, olText = 1, olNumber = 3, olDateTime = 5, olYesNo = 6, olDuration = 7, olKeywords = 11, olPercent = 12, olCurrency = 14, olFormula = 18, olCombination = 19, olInteger = 20 }
	public enum OlAttachmentType { olByValue = 1, olByReference = 4, olEmbeddeditem = 5, olOLE = 6 }
	public enum OlItemType { olMailItem = 0, olAppointmentItem = 1, olContactItem = 2, olTaskItem = 3, olJournalItem = 4, olNoteItem = 5, olPostItem = 6, olDistributionListItem = 7 }
	public enum OlSortOrder { olSortNone = 0, olAscending = 1, olDescending = 2 }
	public enum OlTaskDelegationState { olTaskNotDelegated = 0, olTaskDelegationUnknown = 1, olTaskDelegationAccepted = 2, olTaskDelegationDeclined = 3 }
	public enum OlTaskOwnership { olNewTask = 0, olDelegatedTask = 1, olOwnTask = 2 }
	public enum OlTaskResponse { olTaskSimple = 0, olTaskAssign = 1, olTaskAccept = 2, olTaskDecline = 3 }
	public enum OlRemoteStatus { olRemoteStatusNone = 0, olUnMarked = 1, olMarkedForDownload = 2, olMarkedForCopy = 3, olMarkedForDelete = 4 }
	/// <summary>
	/// Only part of Outlook's OlObjectClass is defined here. Outlook's enumeration has many more
	/// classes, such as olJournal and olPost, which cannot be named against this stub.
	/// </summary>
	public enum OlObjectClass { olApplication = 0, olNamespace = 1, olFolder = 2, olRecipient = 4, olAttachment = 5, olExplorer = 34, olInspector = 35, olAppointment = 26, olContact = 40, olMail = 43, olNote = 44, olTask = 48, olDistributionList = 69 }
	public enum OlInspectorClose { olSave = 0, olDiscard = 1, olPromptForSave = 2 }
	public enum OlDownloadState { olHeaderOnly = 0, olFullItem = 1 }
	public enum OlFlagStatus { olNoFlag = 0, olFlagComplete = 1, olFlagMarked = 2 }
	public enum OlSaveAsType { olTXT = 0, olRTF = 1, olTemplate = 2, olMSG = 3, olDoc = 4, olHTML = 5, olVCard = 6, olVCal = 7, olICal = 8, olMSGUnicode = 9 }
	/// <summary>
	/// Only ten default folders are defined here. Outlook's OlDefaultFolders also has members such
	/// as olFolderJunk and olFolderToDo, which this stub lacks.
	/// </summary>
	public enum OlDefaultFolders { olFolderDeletedItems = 3, olFolderOutbox = 4, olFolderSentMail = 5, olFolderInbox = 6, olFolderCalendar = 9, olFolderContacts = 10, olFolderJournal = 11, olFolderNotes = 12, olFolderTasks = 13, olFolderDrafts = 16 }
	public enum OlCategoryColor
	{
		olCategoryColorNone = 0, olCategoryColorRed = 1, olCategoryColorOrange = 2, olCategoryColorPeach = 3, olCategoryColorYellow = 4, olCategoryColorGreen = 5,
		olCategoryColorTeal = 6, olCategoryColorOlive = 7, olCategoryColorBlue = 8, olCategoryColorPurple = 9, olCategoryColorMaroon = 10, olCategoryColorSteel = 11,
		olCategoryColorDarkSteel = 12, olCategoryColorGray = 13, olCategoryColorDarkGray = 14, olCategoryColorBlack = 15, olCategoryColorDarkRed = 16,
		olCategoryColorDarkOrange = 17, olCategoryColorDarkPeach = 18, olCategoryColorDarkYellow = 19, olCategoryColorDarkGreen = 20, olCategoryColorDarkTeal = 21,
		olCategoryColorDarkOlive = 22, olCategoryColorDarkBlue = 23, olCategoryColorDarkPurple = 24, olCategoryColorDarkMaroon = 25
	}
}
