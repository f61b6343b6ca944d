using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using torralia.core.utility;
using Exception = System.Exception;

namespace torralia.core
{
    /// <summary>
    /// The Outlook object model helpers shared by the sync controllers. Items are looked up by
    /// EntryID in the store of the folder they are expected in; an item found in another folder
    /// counts as missing.
    /// </summary>
    public class OutlookService
    {
        /// <summary>
        /// The fields a matching Outlook contact is searched by. Empty or null fields take no part
        /// in the search.
        /// </summary>
        public class ContactSearchCriteria
        {
            public string[] emailAddress;
            public string fullName;
            public string firstName;
            public string lastName;
            public string companyName;
            public string fileAs;
            public string yomiFirstName;
            public string yomiLastName;
        }

        // Outlook's category colour table, indexed by OlCategoryColor (0 = none).
        private static readonly string[] CategoryColors =
        {
            null, "#E7A1A2", "#F9BA89", "#F7DD8F", "#FCFA90", "#78D168", "#9FDCC9", "#C6D2B0", "#9DB7E8",
            "#B5A1E2", "#DAAEC2", "#DAD9DC", "#6B7994", "#BFBFBF", "#6F6F6F", "#4F4F4F", "#C11A25",
            "#E2620D", "#C79930", "#B9B300", "#368F2B", "#329B7A", "#778B45", "#2858A5", "#5C3FA3", "#93446B"
        };

        // PidLidGlobalObjectId: the fixed 16-byte prefix, and the marker that carries an iCalendar UID.
        private const string GlobalObjectIdPrefix = "040000008200E00074C5B7101A82E008";
        private const string VCalUidMarker = "7643616C2D55696401000000";

        private readonly _Application _outlook;
        private static bool s_mapiHelperMissing;

        public OutlookService(_Application outlook)
        {
            _outlook = outlook;
        }

        public _Application Instance
        {
            get { return _outlook; }
        }

        #region Version and profile

        /// <summary>
        /// The major version from Application.Version, for example 16 for "16.0.0.0". An unreadable
        /// version gives 0.
        /// </summary>
        public int GetOutlookMajorVersion()
        {
            int version;
            return int.TryParse((_outlook.Version ?? "").Split('.')[0], out version) ? version : 0;
        }

        /// <summary>
        /// RTFBody exists from Outlook 2010 (14) on.
        /// </summary>
        public bool SupportsRTF()
        {
            return GetOutlookMajorVersion() > 13;
        }

        public string GetOutlookSessionProfileName()
        {
            return _outlook.Session.CurrentProfileName;
        }

        /// <summary>
        /// The profile of the running session. Outlook 2003 and older have no CurrentProfileName,
        /// so the name is read through MAPI there.
        /// </summary>
        public string GetOutlookProfileName()
        {
            if (GetOutlookMajorVersion() > 11)
            {
                return GetOutlookSessionProfileName();
            }

            StringBuilder profileName = new StringBuilder(256);
            IntPtr session = Marshal.GetIUnknownForObject(_outlook.Session.MAPIOBJECT);
            return MAPI.GetOutlookProfileName(session, profileName, (uint)profileName.Capacity) ? profileName.ToString() : null;
        }

        /// <summary>
        /// The default MAPI profile, read without starting Outlook. When the MAPI helper is not
        /// available the value MAPI keeps in the registry is read. Null when there is none.
        /// </summary>
        public static string GetOutlookDefaultProfileName()
        {
            try
            {
                StringBuilder profileName = new StringBuilder(256);
                if (!s_mapiHelperMissing && MAPI.GetOutlookDefaultProfileName(profileName, (uint)profileName.Capacity))
                {
                    return profileName.ToString();
                }
            }
            catch (Exception ex)
            {
                s_mapiHelperMissing = true;
                EventLogger.TraceError("MAPI profile lookup failed. " + ex.Message);
            }

            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Windows Messaging Subsystem\Profiles"))
            {
                return key != null ? key.GetValue("DefaultProfile") as string : null;
            }
        }

        public string GetCurrentUserName(_Application outlook)
        {
            return outlook.Session.CurrentUser.Name;
        }

        #endregion

        #region Folders and items by id

        /// <summary>
        /// Null when the folder id is empty or the folder cannot be opened.
        /// </summary>
        public MAPIFolder GetFolder(string folderId, string storeId)
        {
            if (string.IsNullOrEmpty(folderId))
            {
                return null;
            }

            try
            {
                return _outlook.Session.GetFolderFromID(folderId, storeId);
            }
            catch (Exception ex)
            {
                EventLogger.TraceError("Failed to open Outlook folder [" + folderId + "]. " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Opens the item by EntryID in the folder's store. An item Outlook cannot find, one of
        /// another kind, or one that sits in another folder gives null. Other errors are thrown.
        /// </summary>
        private T GetItem<T>(MAPIFolder folder, string entryId) where T : class
        {
            EventLogger.Trace("Criteria: EntryID = [" + entryId + "]");
            if (folder == null || string.IsNullOrEmpty(entryId))
            {
                return null;
            }

            T item;
            try
            {
                item = _outlook.Session.GetItemFromID(entryId, folder.StoreID) as T;
            }
            catch (Exception ex)
            {
                if (ex.Message != null && ex.Message.Contains("The message you specified cannot be found"))
                {
                    return null;
                }
                throw;
            }

            if (item != null)
            {
                MAPIFolder parent = item.GetType().InvokeMember("Parent", System.Reflection.BindingFlags.GetProperty, null, item, null) as MAPIFolder;
                if (parent != null && parent.EntryID == folder.EntryID)
                {
                    return item;
                }
                EventLogger.Trace("Results = Outlook item [" + entryId + "] Not Found (Not in expected folder)");
            }
            return null;
        }

        /// <summary>
        /// An id of the form "masterId_yyyyMMdd" or "masterId_yyyyMMddTHHmmssZ" names one occurrence
        /// of a recurring appointment; any other id names the appointment itself.
        /// </summary>
        public _AppointmentItem GetOutlookAppointment(MAPIFolder folder, string entryId)
        {
            if (entryId != null && entryId.Contains("_"))
            {
                string[] parts = entryId.Split('_');
                DateTime date;
                if (parts[1].Length == 8)
                {
                    date = DateTime.ParseExact(parts[1], "yyyyMMdd", null);
                    return GetOutlookAppointmentException(folder, parts[0], date);
                }
                date = DateTime.ParseExact(parts[1], "yyyyMMdd\\THHmmss\\Z", null, System.Globalization.DateTimeStyles.AssumeUniversal);
                return GetOccurrence(GetItem<_AppointmentItem>(folder, parts[0]), date);
            }
            return GetItem<_AppointmentItem>(folder, entryId);
        }

        /// <summary>
        /// The occurrence of the master on the given day, or the exception that replaced it. A
        /// deleted occurrence gives null.
        /// </summary>
        public _AppointmentItem GetOutlookAppointmentException(MAPIFolder folder, string masterId, DateTime date)
        {
            _AppointmentItem master = GetItem<_AppointmentItem>(folder, masterId);
            if (master == null || !master.IsRecurring)
            {
                return null;
            }
            return GetOccurrence(master, date.Date.Add(master.GetRecurrencePattern().StartTime.TimeOfDay));
        }

        private _AppointmentItem GetOccurrence(_AppointmentItem master, DateTime originalDate)
        {
            if (master == null || !master.IsRecurring)
            {
                return null;
            }

            RecurrencePattern pattern = master.GetRecurrencePattern();
            try
            {
                return pattern.GetOccurrence(originalDate);
            }
            catch (Exception ex)
            {
                // Moved or deleted occurrences are only found among the exceptions.
                EventLogger.Trace("RECURRENCE EXCEPTION: " + ex.Message);
            }

            foreach (Microsoft.Office.Interop.Outlook.Exception exception in pattern.Exceptions)
            {
                if (exception.OriginalDate.Date == originalDate.Date && !exception.Deleted)
                {
                    return exception.AppointmentItem;
                }
            }
            return null;
        }

        public bool ExistsInOutlook(string entryId, string folderId, string storeId)
        {
            return GetOutlookAppointment(GetFolder(folderId, storeId), entryId) != null;
        }

        public _ContactItem GetOutlookContact(MAPIFolder folder, string entryId)
        {
            return GetItem<_ContactItem>(folder, entryId);
        }

        public NoteItem GetOutlookNote(MAPIFolder folder, string entryId)
        {
            return GetItem<NoteItem>(folder, entryId);
        }

        public _DistListItem GetOutlookDistributionList(MAPIFolder folder, string entryId)
        {
            return GetItem<_DistListItem>(folder, entryId);
        }

        /// <summary>
        /// Looks in the mapped folder first, then in each follow-up folder. Tasks, and mail or
        /// contacts flagged for follow-up, are returned wrapped.
        /// </summary>
        public TaskItemEx GetOutlookTask(string folderId, string storeId, string entryId, string[] followupFolderIds = null)
        {
            List<string> folderIds = new List<string> { folderId };
            if (followupFolderIds != null)
            {
                folderIds.AddRange(followupFolderIds);
            }

            foreach (string id in folderIds)
            {
                object item = GetItem<object>(GetFolder(id, storeId), entryId);
                if (item != null && TaskItemEx.IsSupposed(item))
                {
                    return new TaskItemEx(item);
                }
            }
            return null;
        }

        #endregion

        #region Lists

        public List<TaskItemEx> GetTasks(string folderId, string storeId, string sortBy)
        {
            List<TaskItemEx> result = new List<TaskItemEx>();
            MAPIFolder folder = GetFolder(folderId, storeId);
            if (folder == null)
            {
                return result;
            }

            Items items = folder.Items;
            items.Sort(sortBy);
            // Items are 1-based; posts and other kinds in a task folder are skipped.
            for (int i = 1; i <= items.Count; i++)
            {
                _TaskItem task = items[i] as _TaskItem;
                if (task != null)
                {
                    result.Add(new TaskItemEx(task));
                }
            }
            return result;
        }

        /// <summary>
        /// The mail and contacts flagged for follow-up in the given folders.
        /// </summary>
        public List<TaskItemEx> GetFollowupItems(string[] folderIds, string storeId)
        {
            List<TaskItemEx> result = new List<TaskItemEx>();
            if (folderIds == null)
            {
                return result;
            }

            foreach (string folderId in folderIds)
            {
                MAPIFolder folder = GetFolder(folderId, storeId);
                if (folder == null)
                {
                    continue;
                }

                Items items = folder.Items;
                for (int i = 1; i <= items.Count; i++)
                {
                    object item = items[i];
                    if (item is _MailItem || item is _ContactItem)
                    {
                        TaskItemEx task = new TaskItemEx(item);
                        if (task.IsFollowupTask())
                        {
                            result.Add(task);
                        }
                    }
                }
            }
            return result;
        }

        public List<TaskItemEx> GetFollowupItems(_Application outlook, string[] folderIds, string storeId)
        {
            return new OutlookService(outlook).GetFollowupItems(folderIds, storeId);
        }

        public List<_NoteItem> GetNotes(string folderId, string storeId)
        {
            List<_NoteItem> result = new List<_NoteItem>();
            MAPIFolder folder = GetFolder(folderId, storeId);
            if (folder != null)
            {
                foreach (object item in folder.Items)
                {
                    if (item is _NoteItem)
                    {
                        result.Add((_NoteItem)item);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// The appointments that overlap the range, sorted by start. With recurrences included every
        /// occurrence is an item of its own, and Outlook then reports an unbounded Count.
        /// </summary>
        public Items GetOutlookEvents(MAPIFolder folder, DateTime start, DateTime end, bool includeRecurrences)
        {
            Items items = folder.Items;
            items.Sort("[Start]");
            items.IncludeRecurrences = includeRecurrences;
            return items.Restrict("[Start] <= '" + end.ToString("g") + "' AND [End] >= '" + start.ToString("g") + "'");
        }

        public List<_DistListItem> GetOutlookDistributionLists(string folderId, string storeId)
        {
            List<_DistListItem> result = new List<_DistListItem>();
            MAPIFolder folder = GetFolder(folderId, storeId);
            if (folder == null)
            {
                return result;
            }

            // The folder holds contacts and lists together.
            foreach (object item in folder.Items.Restrict("[MessageClass] = 'IPM.DistList'"))
            {
                if (item is _DistListItem)
                {
                    result.Add((_DistListItem)item);
                }
            }
            return result;
        }

        public _DistListItem GetOutlookDistributionListByName(string folderId, string storeId, string name)
        {
            return GetOutlookDistributionLists(folderId, storeId).FirstOrDefault(x => string.Compare(x.DLName, name, true) == 0);
        }

        public List<Recipient> GetOutlookDistributionListMembers(_DistListItem distList)
        {
            List<Recipient> result = new List<Recipient>();
            // GetMember is 1-based.
            for (int i = 0; i < distList.MemberCount; i++)
            {
                result.Add(distList.GetMember(i + 1));
            }
            return result;
        }

        #endregion

        #region Find by content

        private static string Quote(string value)
        {
            return "\"" + (value ?? "").Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Contacts that match on a name (full name, last and first name, file-as or the phonetic
        /// names) or on any e-mail address. The company is searched only when no name is given.
        /// Oldest first.
        /// </summary>
        public List<_ContactItem> FindOutlookContact(MAPIFolder folder, ContactSearchCriteria criteria)
        {
            List<string> terms = new List<string>();
            if (!string.IsNullOrEmpty(criteria.fullName))
                terms.Add("[FullName] = " + Quote(criteria.fullName.Trim()));
            if (!string.IsNullOrEmpty(criteria.lastName))
                terms.Add("([LastName] = " + Quote(criteria.lastName) + " AND [FirstName] = " + Quote(criteria.firstName) + ")");
            if (!string.IsNullOrEmpty(criteria.fileAs))
                terms.Add("[FileAs] = " + Quote(criteria.fileAs.Trim()));
            if (!string.IsNullOrEmpty(criteria.yomiLastName))
                terms.Add("([YomiLastName] = " + Quote(criteria.yomiLastName) + " AND [YomiFirstName] = " + Quote(criteria.yomiFirstName) + ")");
            if (terms.Count == 0 && !string.IsNullOrEmpty(criteria.companyName))
                terms.Add("[CompanyName] = " + Quote(criteria.companyName.Trim()));
            foreach (string email in (criteria.emailAddress ?? new string[0]).Where(x => !string.IsNullOrEmpty(x)))
                terms.Add("[Email1Address] = " + Quote(email) + " OR [Email2Address] = " + Quote(email) + " OR [Email3Address] = " + Quote(email));

            List<_ContactItem> result = new List<_ContactItem>();
            if (terms.Count == 0)
            {
                return result;
            }

            string filter = string.Join(" OR ", terms);
            EventLogger.Trace("Outlook Filter = " + filter);
            Items items = folder.Items.Restrict(filter);
            items.Sort("[CreationTime]");
            for (int i = 1; i <= items.Count; i++)
            {
                _ContactItem contact = items[i] as _ContactItem;
                if (contact != null)
                {
                    result.Add(contact);
                }
            }
            EventLogger.Trace("Results = {0} Contact(s) Found", result.Count);
            return result;
        }

        private List<object> FindBySubject(MAPIFolder folder, string subject)
        {
            List<object> result = new List<object>();
            foreach (object item in folder.Items.Restrict("[Subject] = " + Quote((subject ?? "").Trim())))
            {
                result.Add(item);
            }
            return result;
        }

        public List<_NoteItem> FindOutlookNote(MAPIFolder folder, string subject)
        {
            return FindBySubject(folder, subject).OfType<_NoteItem>().ToList();
        }

        /// <summary>
        /// Tasks with the subject. With a due date, a task also has to be due that day, or start
        /// that day when a start date is given as well.
        /// </summary>
        public List<TaskItemEx> FindOutlookTask(MAPIFolder folder, string subject, DateTime? dueDate = null, DateTime? startDate = null)
        {
            return FindBySubject(folder, subject).Where(TaskItemEx.IsSupposed).Select(x => new TaskItemEx(x))
                .Where(x => dueDate == null || x.DueDate.Date == dueDate.Value.Date ||
                            (startDate != null && x.StartDate.Date == startDate.Value.Date))
                .ToList();
        }

        /// <summary>
        /// Appointments that start at the same time (all-day: on the same day), have the same
        /// recurrence flag and the same subject. When only free/busy is published the subject is
        /// not compared; with a category, the appointment must carry it.
        /// </summary>
        public List<_AppointmentItem> FindOutlookAppointment(MAPIFolder folder, string subject, DateTime start, bool allDay, bool recurring, bool pubFreeBusy, string category)
        {
            DateTime localStart = start.Kind == DateTimeKind.Utc ? start.ToLocalTime() : start;
            string filter = "[Start] >= '" + localStart.Date.AddDays(-1).ToString("g") + "' and [Start] <= '" + localStart.Date.AddDays(2).ToString("g") + "'";

            List<_AppointmentItem> result = new List<_AppointmentItem>();
            foreach (object item in folder.Items.Restrict(filter))
            {
                _AppointmentItem appt = item as _AppointmentItem;
                if (appt == null || appt.IsRecurring != recurring)
                    continue;
                if (allDay ? appt.Start.Date != localStart.Date : appt.Start.ToUniversalTime() != localStart.ToUniversalTime())
                    continue;
                if (!pubFreeBusy && string.Compare((appt.Subject ?? "").Trim(), (subject ?? "").Trim(), true) != 0)
                    continue;
                if (category != null && !ContainsFilteredCategory(appt.Categories, new[] { category }))
                    continue;
                result.Add(appt);
            }
            return result;
        }

        /// <summary>
        /// True when any of the filter categories is among the item's categories, ignoring case.
        /// </summary>
        public bool ContainsFilteredCategory(string categories, string[] filter)
        {
            if (string.IsNullOrEmpty(categories) || filter == null)
            {
                return false;
            }

            StringCollection itemCategories = ParseUtil.SplitString(categories.ToUpper());
            foreach (string category in filter)
            {
                if (category != null && itemCategories.Contains(category.Trim().ToUpper()))
                {
                    EventLogger.Trace("Category Match: " + category.ToUpper());
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Create, save, delete, move

        public _AppointmentItem CreateOutlookAppointment(MAPIFolder folder)
        {
            return (_AppointmentItem)folder.Items.Add("IPM.Appointment");
        }

        public _ContactItem CreateOutlookContact(MAPIFolder folder)
        {
            return (_ContactItem)folder.Items.Add("IPM.Contact");
        }

        public _NoteItem CreateOutlookNote(MAPIFolder folder)
        {
            return (_NoteItem)folder.Items.Add("IPM.StickyNote");
        }

        public TaskItemEx CreateOutlookTask(MAPIFolder folder)
        {
            return new TaskItemEx((_TaskItem)folder.Items.Add("IPM.Task"));
        }

        public _DistListItem CreateOutlookDistributionList(MAPIFolder folder, string name)
        {
            _DistListItem distList = (_DistListItem)folder.Items.Add("IPM.DistList");
            distList.DLName = name;
            return distList;
        }

        public void SaveOutlookAppointment(_AppointmentItem apptItem)
        {
            apptItem.Save();
        }

        public void SaveOutlookContact(_ContactItem contactItem)
        {
            contactItem.Save();
        }

        public void SaveOutlookNote(_NoteItem noteItem, MAPIFolder folder)
        {
            noteItem.Save();
        }

        /// <summary>
        /// Saves the task. Saving a recurring task can leave the changes on a new item, so the
        /// item last modified since the save is returned for it.
        /// </summary>
        public TaskItemEx SaveOutlookTask(TaskItemEx taskItem, MAPIFolder folder)
        {
            DateTime now = DateTime.Now;
            taskItem.Save();
            if (taskItem.IsRecurring)
            {
                Items items = folder.Items.Restrict("[LastModificationTime] >= '" + now.ToString("g") + "'");
                items.Sort("[LastModificationTime]", false);
                _TaskItem last = items.GetLast() as _TaskItem;
                if (last != null)
                {
                    return new TaskItemEx(last);
                }
            }
            return taskItem;
        }

        public void DeleteOutlookEvent(_AppointmentItem apptItem)
        {
            apptItem.Delete();
        }

        public void DeleteOutlookContact(_ContactItem contactItem)
        {
            contactItem.Delete();
        }

        public void DeleteOutlookDistributionList(_DistListItem distList)
        {
            distList.Delete();
        }

        public void DeleteOutlookNote(_NoteItem noteItem)
        {
            noteItem.Delete();
        }

        public void DeleteOutlookTask(TaskItemEx taskItem)
        {
            taskItem.Delete();
        }

        public void MoveToFolder(string entryId, string storeId, string folderId, string folderStoreId)
        {
            MAPIFolder target = GetFolder(folderId, folderStoreId);
            object item = _outlook.Session.GetItemFromID(entryId, storeId);
            if (target != null && TaskItemEx.IsSupposed(item))
            {
                new TaskItemEx(item).Move(target);
            }
        }

        /// <summary>
        /// Moves the listed tasks that are complete into the target folder and returns their ids.
        /// Ids that cannot be read or moved are logged and left out.
        /// </summary>
        public List<string> MoveCompletedOutlookTasks(string folderId, string folderStoreId, List<string> entryIds, string storeId)
        {
            List<string> moved = new List<string>();
            MAPIFolder target = GetFolder(folderId, folderStoreId);
            if (target == null)
            {
                return moved;
            }

            foreach (string entryId in entryIds)
            {
                try
                {
                    object item = _outlook.Session.GetItemFromID(entryId, storeId);
                    if (!TaskItemEx.IsSupposed(item))
                        continue;

                    TaskItemEx task = new TaskItemEx(item);
                    if (task.Complete)
                    {
                        task.Move(target);
                        moved.Add(entryId);
                    }
                }
                catch (Exception ex)
                {
                    EventLogger.TraceError("Failed to move item", ex);
                }
            }
            return moved;
        }

        #endregion

        #region Appointment properties

        public string GetAppointmentBody(_AppointmentItem apptItem)
        {
            try
            {
                return apptItem.Body ?? "";
            }
            catch (Exception ex)
            {
                EventLogger.TraceError("Failed to read appointment body. " + ex.Message);
                return "";
            }
        }

        public DateTime GetApptStartUTC(_AppointmentItem apptItem)
        {
            return apptItem.Start.ToUniversalTime();
        }

        /// <summary>
        /// The Windows zone id of the start; Outlook 2003 and older keep every appointment in the
        /// zone of the machine.
        /// </summary>
        public string GetApptStartTimeZoneId(_AppointmentItem apptItem)
        {
            return GetOutlookMajorVersion() > 11 && apptItem.StartTimeZone != null ? apptItem.StartTimeZone.ID : TimeZoneInfo.Local.Id;
        }

        public string GetApptEndTimeZoneId(_AppointmentItem apptItem)
        {
            return GetOutlookMajorVersion() > 11 && apptItem.EndTimeZone != null ? apptItem.EndTimeZone.ID : TimeZoneInfo.Local.Id;
        }

        public bool IsPrivateConfidential(_AppointmentItem apptItem)
        {
            return apptItem.Sensitivity == OlSensitivity.olPrivate || apptItem.Sensitivity == OlSensitivity.olConfidential;
        }

        public bool IsPrivateConfidential(TaskItemEx taskItem)
        {
            return taskItem.Sensitivity == OlSensitivity.olPrivate || taskItem.Sensitivity == OlSensitivity.olConfidential;
        }

        public bool IsPublic(_AppointmentItem apptItem)
        {
            return apptItem.Sensitivity == OlSensitivity.olNormal;
        }

        public bool IsPublic(TaskItemEx taskItem)
        {
            return taskItem.Sensitivity == OlSensitivity.olNormal;
        }

        /// <summary>
        /// True for an occurrence or a changed occurrence of a series, not for the master.
        /// </summary>
        public bool IsRecurringEventException(_AppointmentItem apptItem)
        {
            return apptItem.RecurrenceState == OlRecurrenceState.olApptOccurrence || apptItem.RecurrenceState == OlRecurrenceState.olApptException;
        }

        public string GetOutlookAppointmentType(_AppointmentItem apptItem)
        {
            switch (apptItem.RecurrenceState)
            {
                case OlRecurrenceState.olApptMaster: return "Recurring";
                case OlRecurrenceState.olApptOccurrence: return "Occurrence";
                case OlRecurrenceState.olApptException: return "Exception";
            }
            return apptItem.MeetingStatus == OlMeetingStatus.olNonMeeting ? "Appointment" : "Meeting";
        }

        public void ClearRecurrencePattern(_AppointmentItem apptItem)
        {
            if (apptItem.IsRecurring)
            {
                apptItem.ClearRecurrencePattern();
            }
        }

        /// <summary>
        /// True when the series has an occurrence, or a changed occurrence, between start and end.
        /// </summary>
        public bool RecurrenceOcurrsWithin(_AppointmentItem apptItem, DateTime start, DateTime end)
        {
            if (!apptItem.IsRecurring)
            {
                return apptItem.Start < end && apptItem.End > start;
            }

            RecurrencePattern pattern = apptItem.GetRecurrencePattern();
            DateTime last = pattern.NoEndDate || pattern.PatternEndDate.Date > end.Date ? end.Date : pattern.PatternEndDate.Date;
            for (DateTime day = pattern.PatternStartDate.Date > start.Date ? pattern.PatternStartDate.Date : start.Date; day <= last; day = day.AddDays(1))
            {
                try
                {
                    pattern.GetOccurrence(day.Add(pattern.StartTime.TimeOfDay));
                    return true;
                }
                catch
                {
                    // no occurrence that day
                }
            }

            foreach (Microsoft.Office.Interop.Outlook.Exception exception in pattern.Exceptions)
            {
                if (!exception.Deleted && exception.AppointmentItem.Start >= start && exception.AppointmentItem.Start <= end)
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsMeetingOrganizer(_AppointmentItem apptItem)
        {
            return string.Compare(apptItem.Organizer, GetCurrentUserName(apptItem.Application), true) == 0;
        }

        /// <summary>
        /// The organizer's e-mail address: the address of the recipient listed as organizer, the
        /// user's own address when the user organizes, else the organizer's name.
        /// </summary>
        public string GetAppointmentOrganizerEmail(_AppointmentItem apptItem)
        {
            foreach (Recipient recipient in apptItem.Recipients)
            {
                if (recipient.Type == (int)OlMeetingRecipientType.olOrganizer || string.Compare(recipient.Name, apptItem.Organizer, true) == 0)
                {
                    return GetSMTPAddress(recipient.Address ?? recipient.Name);
                }
            }

            if (IsMeetingOrganizer(apptItem))
            {
                Recipient user = apptItem.Application.Session.CurrentUser;
                return GetSMTPAddress(user.Address ?? user.Name);
            }
            return apptItem.Organizer;
        }

        public string GetOrganizerEmail(_AppointmentItem apptItem)
        {
            return GetAppointmentOrganizerEmail(apptItem) ?? "";
        }

        /// <summary>
        /// The iCalendar UID of the appointment: the UID carried in its global object id when it
        /// came from a calendar server, else the global object id itself.
        /// </summary>
        public string GetAppointmentCalDavUID(_AppointmentItem apptItem)
        {
            string globalId = apptItem.GlobalAppointmentID;
            int marker = globalId != null && globalId.Length > 80 ? globalId.IndexOf(VCalUidMarker, 80, StringComparison.OrdinalIgnoreCase) : -1;
            if (marker != 80)
            {
                return globalId;
            }

            StringBuilder uid = new StringBuilder();
            for (int i = marker + VCalUidMarker.Length; i + 1 < globalId.Length; i += 2)
            {
                char c = (char)System.Convert.ToByte(globalId.Substring(i, 2), 16);
                if (c == '\0')
                    break;
                uid.Append(c);
            }
            return uid.ToString();
        }

        /// <summary>
        /// Writes the global object id (and its clean form) for the UID, so Outlook matches the
        /// appointment with invitations and updates of the same event. An occurrence carries its
        /// original date.
        /// </summary>
        public void SetAppointmentGlobalConversationID(_AppointmentItem apptItem, string uid, DateTime? recurrenceDate)
        {
            // Layout: prefix, original date (YH YL M D), creation time and 8 reserved bytes, then
            // the size and the data.
            string data;
            if (uid.StartsWith(GlobalObjectIdPrefix, StringComparison.OrdinalIgnoreCase) && uid.Length > 72)
            {
                data = uid.Substring(72);
            }
            else
            {
                byte[] uidBytes = Encoding.ASCII.GetBytes(uid + "\0");
                data = BitConverter.ToString(BitConverter.GetBytes(12 + uidBytes.Length)).Replace("-", "") +
                       VCalUidMarker + BitConverter.ToString(uidBytes).Replace("-", "");
            }

            string date = recurrenceDate.HasValue
                ? recurrenceDate.Value.Year.ToString("X4") + recurrenceDate.Value.Month.ToString("X2") + recurrenceDate.Value.Day.ToString("X2")
                : "00000000";
            string reserved = new string('0', 32);

            PropertyAccessor accessor = apptItem.PropertyAccessor;
            accessor.SetProperty(MAPI.PidLidGlobalObjectId, HexToBytes(GlobalObjectIdPrefix + date + reserved + data));
            accessor.SetProperty(MAPI.PidLidCleanGlobalObjectId, HexToBytes(GlobalObjectIdPrefix + "00000000" + reserved + data));
        }

        private static byte[] HexToBytes(string hex)
        {
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = System.Convert.ToByte(hex.Substring(i * 2, 2), 16);
            }
            return bytes;
        }

        /// <summary>
        /// The colour of the category as "#RRGGBB", or null when the category is unknown or has no
        /// colour.
        /// </summary>
        public string GetCategoryColor(string category, MAPIFolder folder)
        {
            foreach (Category c in _outlook.Session.Categories)
            {
                if (string.Compare(c.Name, category, true) == 0)
                {
                    int color = (int)c.Color;
                    return color > 0 && color < CategoryColors.Length ? CategoryColors[color] : null;
                }
            }
            return null;
        }

        #endregion

        #region Recipients and addresses

        /// <summary>
        /// The SMTP form of an address. An Exchange address is resolved through the address book;
        /// an address that cannot be resolved is returned unchanged.
        /// </summary>
        public string GetSMTPAddress(string address)
        {
            if (string.IsNullOrEmpty(address) || address.Contains("@"))
            {
                return address;
            }

            try
            {
                Recipient recipient = _outlook.Session.CreateRecipient(address);
                if (recipient.Resolve() && recipient.AddressEntry != null && (recipient.AddressEntry.Address ?? "").Contains("@"))
                {
                    return recipient.AddressEntry.Address;
                }
            }
            catch (Exception ex)
            {
                EventLogger.TraceError("Failed to resolve address [" + address + "]. " + ex.Message);
            }
            return address;
        }

        /// <summary>
        /// A recipient for the address when the address book resolves it, else null.
        /// </summary>
        public Recipient ResolveRecipient(string address, string name)
        {
            Recipient recipient = _outlook.Session.CreateRecipient(address);
            return recipient != null && recipient.Resolve() ? recipient : null;
        }

        /// <summary>
        /// A one-off recipient for an address the address book does not know.
        /// </summary>
        public Recipient CreateRecipient(string address, string name)
        {
            Recipient recipient = _outlook.Session.CreateRecipient(address);
            recipient.Resolve();
            return recipient;
        }

        /// <summary>
        /// The recipient's e-mail address, or null when it has none.
        /// </summary>
        public string ResolveRecipientEmail(Recipient recipient)
        {
            string address = GetSMTPAddress(recipient.Address ?? recipient.Name);
            return address != null && address.Contains("@") ? address : null;
        }

        #endregion

        #region Contacts

        public bool ContactHasPicture(_ContactItem contactItem)
        {
            try
            {
                return contactItem.HasPicture;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the contact picture, the embedded "ContactPicture.jpg" attachment or else the first
        /// attachment, to the file. False when the contact has none.
        /// </summary>
        public bool SavePicture(_ContactItem contactItem, string filePath)
        {
            EventLogger.Trace("FilePath = [" + filePath + "]");
            foreach (Attachment attachment in contactItem.Attachments)
            {
                if (attachment.Type == OlAttachmentType.olEmbeddeditem && attachment.FileName == "ContactPicture.jpg")
                {
                    attachment.SaveAsFile(filePath);
                    return true;
                }
            }

            if (contactItem.Attachments.Count > 0)
            {
                contactItem.Attachments[1].SaveAsFile(filePath);
                return true;
            }
            return false;
        }

        #endregion

        #region Tasks

        public string GetTaskBody2(_Application outlook, TaskItemEx taskItem)
        {
            try
            {
                return taskItem.Body ?? "";
            }
            catch (Exception ex)
            {
                EventLogger.TraceError("Failed to read task body. " + ex.Message);
                return "";
            }
        }

        private ItemProperty GetTaskItemProperty(TaskItemEx taskItem, string propName)
        {
            foreach (ItemProperty prop in taskItem.ItemProperties)
            {
                if (prop != null && prop.Name != null && string.Compare(propName.Trim(), prop.Name.Trim(), true) == 0)
                {
                    return prop;
                }
            }
            return null;
        }

        /// <summary>
        /// The value of the named field, built-in or user-defined (name compared ignoring case),
        /// as text; null when the task has no such field.
        /// </summary>
        public string GetTaskItemUserPropertyValue(TaskItemEx taskItem, string propName)
        {
            if (string.IsNullOrEmpty(propName))
            {
                return null;
            }
            ItemProperty prop = GetTaskItemProperty(taskItem, propName);
            return prop != null ? System.Convert.ToString(prop.Value) : null;
        }

        /// <summary>
        /// Writes the named field and saves the task. A missing field is added as a user property
        /// of the type the folder defines for it, else of itemType (and, from Outlook 2007 on,
        /// defined on the folder). An empty value deletes a user property.
        /// </summary>
        public void SetTaskItemUserPropertyValue(MAPIFolder folder, TaskItemEx item, string propName, string value, Type itemType)
        {
            if (string.IsNullOrEmpty(propName))
            {
                return;
            }

            try
            {
                ItemProperty prop = GetTaskItemProperty(item, propName);
                if (prop != null && string.IsNullOrEmpty(value) && prop.IsUserProperty)
                {
                    prop.Delete();
                    item.Save();
                    return;
                }

                OlUserPropertyType propType;
                if (prop != null)
                {
                    propType = prop.Type;
                }
                else
                {
                    UserDefinedProperty definition = GetOutlookMajorVersion() > 11 ? folder.UserDefinedProperties.Find(propName) : null;
                    propType = definition != null ? definition.Type
                        : itemType == typeof(int) ? OlUserPropertyType.olInteger
                        : itemType == typeof(bool) ? OlUserPropertyType.olYesNo
                        : OlUserPropertyType.olText;
                    if (definition == null && GetOutlookMajorVersion() > 11)
                    {
                        folder.UserDefinedProperties.Add(propName, propType, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    }
                }

                object newValue = propType == OlUserPropertyType.olInteger ? (object)(string.IsNullOrEmpty(value) ? 0 : int.Parse(value)) : value;
                if (prop != null)
                {
                    prop.Value = newValue;
                }
                else
                {
                    item.UserProperties.Add(propName, propType, false, null).Value = newValue;
                }
                item.Save();
            }
            catch (Exception ex)
            {
                // The field stays unchanged and the sync goes on.
                EventLogger.TraceError("Failed to write task field [" + propName + "]. " + ex.Message);
            }
        }

        /// <summary>
        /// Applies an iCalendar RRULE ("FREQ=WEEKLY;INTERVAL=2;BYDAY=MO,WE;UNTIL=...") to the task.
        /// </summary>
        public void SetTaskRecurrence(TaskItem taskItem, string rrule)
        {
            if (taskItem == null || string.IsNullOrEmpty(rrule))
            {
                return;
            }

            StringDictionary parts = CalendarDavController.ParseRRule(rrule.Replace("RRULE:", "").Trim());
            string freq = parts["FREQ"], byDay = parts["BYDAY"];

            RecurrencePattern pattern = taskItem.GetRecurrencePattern();
            switch (freq)
            {
                case "WEEKLY": pattern.RecurrenceType = OlRecurrenceType.olRecursWeekly; break;
                case "MONTHLY": pattern.RecurrenceType = byDay != null ? OlRecurrenceType.olRecursMonthNth : OlRecurrenceType.olRecursMonthly; break;
                case "YEARLY": pattern.RecurrenceType = byDay != null ? OlRecurrenceType.olRecursYearNth : OlRecurrenceType.olRecursYearly; break;
                default: pattern.RecurrenceType = OlRecurrenceType.olRecursDaily; break;
            }

            if (byDay != null)
            {
                OlDaysOfWeek days = 0;
                string[] names = { "SU", "MO", "TU", "WE", "TH", "FR", "SA" };
                foreach (string day in byDay.Split(','))
                {
                    days |= (OlDaysOfWeek)(1 << Array.IndexOf(names, day.Substring(day.Length - 2)));
                    // "2MO" is the second Monday, "-1FR" the last Friday (instance 5).
                    if (day.Length > 2 && pattern.RecurrenceType != OlRecurrenceType.olRecursWeekly)
                    {
                        int instance = int.Parse(day.Substring(0, day.Length - 2));
                        pattern.Instance = instance < 0 ? 5 : instance;
                    }
                }
                pattern.DayOfWeekMask = days;
            }

            if (parts["BYMONTHDAY"] != null)
                pattern.DayOfMonth = int.Parse(parts["BYMONTHDAY"]);
            if (parts["BYMONTH"] != null)
                pattern.MonthOfYear = int.Parse(parts["BYMONTH"]);
            // Outlook keeps a yearly interval in months: INTERVAL=2 becomes 24, as RRuleParser reads it.
            if (parts["INTERVAL"] != null)
                pattern.Interval = int.Parse(parts["INTERVAL"]) * (freq == "YEARLY" ? 12 : 1);

            if (parts["COUNT"] != null)
            {
                pattern.Occurrences = int.Parse(parts["COUNT"]);
            }
            else if (parts["UNTIL"] != null)
            {
                pattern.PatternEndDate = DateTime.ParseExact(parts["UNTIL"].Substring(0, 8), "yyyyMMdd", null);
            }
            else
            {
                pattern.NoEndDate = true;
            }
        }

        #endregion
    }
}
