/*
 * Synchronizes tasks in both directions between one Outlook task folder and a CalDav to-do
 * collection, using a SyncTable to record which Outlook entry ID pairs with which server element
 * Id, source and ETag. UpdateOutlookTasks pulls server to-dos into Outlook through
 * WriteOutlookTask, and UpdateServerTasks pushes Outlook tasks to the server through
 * WriteServerTask. Before creating a new item, each first looks for an unpaired match with
 * FindOutlookTask or FindTodoTask. Both passes start from the feed's sync entries and strike off
 * each one they handle, and the entries left over are offered for deletion on the other side. The
 * shared _abortSync flag, set by AbortCurrentSync, is cleared at the start of each pass and
 * checked between items.
 */
using System;
using System.Collections.Specialized;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using WebDavLib;
using CalDav;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;

using torralia.core.utility;
using torralia.core.configuration;

namespace torralia.core
{
    /// <summary>
    /// Holds one Outlook application and one CalDav client for its lifetime. Each update method
    /// throws when the mapped Outlook folder cannot be opened. It returns false when its item loop
    /// sees the abort flag or when an error handler leaves retVal true, and true when it reaches
    /// its end.
    /// </summary>
    public class TaskDavController : IController
    {
        #region Class Members

        /// <summary>
        /// Raised by AbortCurrentSync and polled per item. Each update method resets it to false on
        /// entry, so an abort requested before a pass starts is discarded.
        /// </summary>
        private bool _abortSync;
        public string _activeSubject = "";
        private _Application _outlook;
        /// <summary>
        /// CalDav client whose EndpointUri is the collection listed, fetched from and saved to in
        /// every pass.
        /// </summary>
        private CalDavClient _taskService;
        /// <summary>
        /// Used for folder lookup and for task reads, creates, saves, deletes and subject searches.
        /// </summary>
        private OutlookService _outlookService;

        #endregion
        #region IController Implementation

        /// <summary>
        /// OnError gets the exception, the mapping, the current subject and a ref bool that decides
        /// whether the pass stops. OnStatus gets a caption, the current subject, a position and a
        /// total.
        /// </summary>
        public event OnTaskErrorHandler OnError;
        public event OnStatusEventHandler OnStatus;

        /// <summary>
        /// Summary or subject of the item being synced, passed to OnStatus and OnError so a handler
        /// can name the failing item.
        /// </summary>
        public string ActiveSubject { get; set; }
        public void AbortCurrentSync()
        {
            // Only raises the flag. The running pass stops at its next check, which comes before
            // each item and before each delete.
            _abortSync = true;
        }

        #endregion
        //================================================================
        #region Constructors and Destructors
        //----------------------------------------------------------------
        public TaskDavController(_Application outlook, CalDavClient taskService)
        {
            _abortSync   = false;
            _outlook     = outlook;
            _outlookService = new OutlookService(outlook);
            _taskService = taskService;
        }

        #endregion
        //================================================================
        public bool UpdateOutlookTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
        {
            EventLogger.Trace("UpdateOutlookTasks()");

            //Check for registration status...
            if (!Controller.IsRegistered())
            {
                // An unregistered install never deletes: clearing AllowDeletes skips the whole
                // delete phase at the end of this method.
                feedMapping.AllowDeletes = false;
            }

            //Get the tasks..
            _abortSync = false;
            // The folder is resolved from stored IDs. A null result stops the pass with an
            // exception rather than a false return.
            var outlookFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (outlookFolder == null)
            {
                throw new System.Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "CalDav tasks"));
            }

            // Starts as every sync entry recorded for this feed. The loop strikes off the entries
            // it handles, and whatever remains afterwards drives the Outlook delete phase.
            var currentEntries = syncTable.GetSyncEntries(feedMapping.FeedId);
            if (OnStatus != null) OnStatus(string.Format("Reading CalDav [{0}] Tasks ...", feedMapping.Username), "...", 0, 0);

            //Get the CalDav entries...
            var taskEntryList = _taskService.GetEventElements(new Uri(_taskService.EndpointUri));

            // 1-based position of the current to-do for status progress. Elements skipped for
            // having no to-do do not advance it.
            var index = 0;
            var checkPoint = 0;
            // taskCount is the progress total and counts every listed element, including those
            // that are later skipped.
            var taskCount = taskEntryList.Count();

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("CardDav Task Path     = [{0}] [{1}] [{2}]", feedMapping.GoogleAccountType, feedMapping.GoogleFeedName, _taskService.EndpointUri);
            EventLogger.Trace("Outlook Task Path     = [{0}]", outlookFolder.FolderPath);
            EventLogger.Trace("Sync Entries          = [{0}]", currentEntries.Count);
            EventLogger.Trace("CardDav Todos         = [{0}]", taskCount);
            EventLogger.Trace("Outlook Tasks         = [{0}]", outlookFolder.Items.Count);
            EventLogger.Trace("=================================================================");

            foreach (var serverTask in taskEntryList)
            {
                if (_abortSync)
                    return false;

                // The listed element carries Id, Url, CalendarId and eTag, and GetCalendar loads
                // its calendar. Elements with no calendar or no VTODO are skipped and stay out of
                // the index.
                var vToDo = _taskService.GetCalendar(serverTask);
                if (vToDo == null)
                    continue;
                if (vToDo.ToDos == null || !vToDo.ToDos.Any())
                    continue;

                // Only the first VTODO of a calendar is synced; any further to-dos in the same
                // resource are ignored.
                var toDoEvent = vToDo.ToDos.First();

                //--Show current subject....
                ActiveSubject = toDoEvent.Summary;

                index++;

                // checkPoint is passed by reference to Controller.NaggTime on every item. A true
                // result ends the item loop early, but the method still goes on to the delete
                // phase.
                if (Controller.NaggTime(ref checkPoint))
                    break;

                if (OnStatus != null) OnStatus(string.Format("Syncng CardDav [{0}] Tasks ...", feedMapping.GoogleFeedName), ActiveSubject, index, taskCount);

                TaskItemEx outlookTask = null;
                // Pairs are looked up by server element Id within this feed only.
                var syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, serverTask.Id);

                EventLogger.Trace("TASKS: [{0}] [{1}] [{2}] NEW: [{3}]", index, toDoEvent.UID, ActiveSubject, (syncEntry == null));


                //Check if there was an existing match else skip entry...
                if (syncEntry != null && !IsModified(syncEntry, serverTask))
                {
                    // An unchanged ETag means the pair is current, so the entry is struck off the
                    // leftover list and no Outlook work is done. The removal matches by ID, so it
                    // finds the list's own instance of the entry.
                    currentEntries.Remove(currentEntries.FirstOrDefault(x => (x.ID == syncEntry.ID)));
                    continue;
                }

                if (syncEntry != null)
                {
                    try
                    {                        
                        // A changed pair reopens its recorded Outlook task. If that read throws,
                        // the entry is struck off and the to-do is skipped, so it is neither
                        // rewritten nor offered for deletion in this pass.
                        outlookTask = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID);
                    }
                    catch (Exception failure)
                    {
                        EventLogger.TraceError("Failure reading Outlook entry.", failure);
                        currentEntries.Remove(currentEntries.FirstOrDefault(x => (x.ID == syncEntry.ID)));
                        continue;
                    }
                }

                //Is this a new Outlook entry?
                if ((outlookTask == null) && (syncEntry == null))
                {
                    if (OnStatus != null) OnStatus("Searching Outlook Tasks ...", null, index, taskCount);
                    // Only a to-do with no sync entry is searched for. A same-subject, same-date
                    // Outlook task that is not yet paired is adopted instead of being duplicated.
                    outlookTask = FindOutlookTask(outlookFolder, toDoEvent, serverTask, feedMapping, syncTable);
                }
                //=======================================================
                try
                {
                    // isnew is also true for a paired entry whose Outlook read returned null
                    // without throwing. In that case a fresh task is created and the existing sync
                    // entry is pointed at it.
                    var isnew = (outlookTask == null);
                    if (outlookTask == null)
                    {
                        outlookTask = _outlookService.CreateOutlookTask(outlookFolder);
                    }

                    // WriteOutlookTask overwrites the task fields from the to-do. isnew decides
                    // whether the mapping categories are added.
                    WriteOutlookTask(outlookTask, outlookFolder, toDoEvent, feedMapping, isnew);

                    // Saving comes first so that the EntryID and LastModificationTime recorded
                    // below are those of the saved task.
                    _outlookService.SaveOutlookTask(outlookTask, outlookFolder);

                    //============================================================
                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    syncEntry.GOOGLE_ENTRYID = serverTask.Id;
                    syncEntry.GOOGLE_ENTRYURI = serverTask.Url.ToString();
                    syncEntry.GOOGLE_SOURCE = serverTask.CalendarId;
                    // GOOGLE_LASTUPDATE is the local sync time in UTC, not a server timestamp.
                    syncEntry.GOOGLE_LASTUPDATE = DateTime.UtcNow;

                    // The next pass compares this stored ETag in IsModified, so a later server
                    // edit, which changes the ETag, triggers a rewrite.
                    syncEntry.EXTERNAL_SYNC_TAG = serverTask.eTag;

                    syncEntry.OUTLOOK_ENTRYID = outlookTask.EntryID;
                    // Stored in UTC, and the Outlook-side IsModified compares it to the second.
                    // The next UpdateServerTasks pass therefore sees this just-written task as
                    // unchanged and does not push it back.
                    syncEntry.OUTLOOK_LASTUPDATE = outlookTask.LastModificationTime.ToUniversalTime();
                    syncEntry.OUTLOOK_FOLDERID = outlookFolder.EntryID;

                    syncEntry.FEEDID = feedMapping.FeedId;

                    syncTable.Set(syncEntry, true);

                    currentEntries.Remove(currentEntries.FirstOrDefault(x => (x.ID == syncEntry.ID)));
                    //=======================================================
                }
                //============================================================
                catch (Exception ex)
                {
                    // An exception raised while an abort is pending ends the pass without calling
                    // OnError.
                    if (_abortSync)
                        return false;

                    // retVal starts true, so with no OnError subscriber any write failure stops
                    // the pass. A handler sets it false to continue with the next to-do.
                    var retVal = true;
                    if (OnError != null)
                    {
                        OnError(ex, feedMapping, ActiveSubject, ref retVal);
                    }
                    if (retVal == true)
                        return false;
                }

                // Also strikes off the entry when the handler chose to continue, so a failed item
                // is not offered for deletion.
                if (syncEntry != null)
                    currentEntries.Remove(syncEntry);
            }

            //=========================================================================
            if (feedMapping.AllowDeletes && currentEntries.Count > 0 && !_abortSync)
            {
                //================================================================
                var outlookDelDlg = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Task, outlookFolder.FullFolderPath);
                // Count is re-read on each iteration, and the loop only reads currentEntries, so
                // it visits each leftover entry once.
                for (var i = 0; ((i < currentEntries.Count) && (currentEntries.Count > 0)); i++)
                {
                    var syncEntry = currentEntries[i];
                    EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", i, syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);

                    TaskItemEx outlookTask = null;
                    try
                    {
                        if (OnStatus != null) OnStatus("Reading Outlook task ...", null, i + 1, currentEntries.Count);
                        // This read also passes FollowupFolderId, unlike the per-item read in the
                        // loop above.
                        outlookTask = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
                    }
                    catch (Exception failure)
                    {
                        EventLogger.TraceError("Failure while reading Outlook task. ", failure);
                    }

                    // Leftover entries whose Outlook task still opens become unchecked choices in
                    // the dialog. Entries whose read throws or returns null just lose their sync
                    // row, since there is nothing left to delete.
                    if (outlookTask != null)
                    {
                        outlookDelDlg.AddSelection(outlookTask.Subject, syncEntry, false);
                    }
                    else if (syncEntry != null)
                    {
                        syncTable.RemoveEntry(syncEntry);
                    }
                }

                //-----------------------------------------------------------------------
                var rd = DialogResult.OK;
                // Without ConfirmDeletes the dialog is never shown, rd stays OK and the current
                // selection is used as is. With it, the user's choices are read back after the
                // dialog closes, and Cancel clears the list so nothing is deleted or unpaired.
                var deleteItems = outlookDelDlg.GetSelection();
                if (feedMapping.ConfirmDeletes && (deleteItems.Count > 0))
                    rd = outlookDelDlg.ShowDialog();
                if (rd == DialogResult.OK)
                    deleteItems = outlookDelDlg.GetSelection();
                else deleteItems.Clear();

                if (deleteItems.Count > 0)
                {
                    // Items left unchecked keep their Outlook task but lose their sync row, so a
                    // later pass treats that task as unpaired.
                    deleteItems.ForEach(x =>
                    {
                        if (!x.Delete)
                            syncTable.RemoveEntry(x.Object as SyncEntry);
                    });
                    // Each checked item is re-read from Outlook, deleted, and its sync row
                    // removed. A failure on one item is logged and the remaining items are still
                    // tried.
                    deleteItems = deleteItems.Where(x => (x.Delete == true)).ToList();
                    var itemCount = 0;
                    foreach (var entry in deleteItems)
                    {
                        try
                        {
                            var syncEntry = entry.Object as SyncEntry;

                            // An abort here stops further deletes, but unlike in the item loop the
                            // method still returns true.
                            if (_abortSync)
                                break;

                            var outlookEntry = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);

                            if (OnStatus != null) OnStatus("Deleting Outlook Tasks ...", outlookEntry.Subject, ++itemCount, deleteItems.Count);

                            _outlookService.DeleteOutlookTask(outlookEntry);
                            syncTable.RemoveEntry(syncEntry);
                        }
                        catch (Exception deleteFailure)
                        {
                            EventLogger.TraceError("Failure while deleting task. ", deleteFailure);
                        }
                    }
                }
            }//<== ALLOW DELETES
            return true;
        }

        //==================================================================================
        private Calendar WriteServerTask(Calendar vCalendar, TaskItemEx taskItem, TaskFeedMapping feedMapping)
        {
            var todo = vCalendar.ToDos.FirstOrDefault();

            todo.Summary = taskItem.Subject;
            // Carriage returns are dropped and each line feed is written as a backslash followed
            // by n, so a body of a, CR, LF, b becomes a, backslash, n, b.
            todo.Description = taskItem.Body != null ? taskItem.Body.Replace("\r", "").Replace("\n", "\\n") : null;

            // The time of day of the existing server Due is kept and added to Outlook's DueDate.
            // For a DueDate at midnight of day D and an old Due at 14:30, the new Due is D at
            // 14:30; a to-do with no Due gets midnight. Year 4501 is what WriteOutlookTask writes
            // for a missing date, so that year maps back to no Due.
            var due_time = todo.Due?.TimeOfDay ?? new TimeSpan();
            todo.Due = (taskItem.DueDate.Year != 4501) ? taskItem.DueDate.Add(due_time) : (DateTime?)null;

            var start_time = todo.Start?.TimeOfDay ?? new TimeSpan();
            // Start follows the same rule as Due: the old time of day is kept, and year 4501 means
            // no start.
            todo.Start = (taskItem.StartDate.Year != 4501) ? taskItem.StartDate.Add(start_time) : (DateTime?)null;

            // Completed is sent only when Outlook's completion date is not in year 4501.
            todo.Completed = (!taskItem.DateCompleted.Year.Equals(4501)) ? (DateTime?)taskItem.DateCompleted : (DateTime?)null;
            // Sent as the decimal string, so 40 becomes "40"; WriteOutlookTask reads it back with
            // int.Parse.
            todo.PercentComplete = $"{taskItem.PercentComplete}";

            // The Outlook category string is split into a list, which WriteOutlookTask joins back
            // with ParseUtil.JoinString.
            todo.Categories = ParseUtil.SplitString(taskItem.Categories).Cast<string>().ToList();
            // High maps to 3 and Low to 7. Normal keeps 5 only when the to-do already has Priority
            // 5 and an ETag; otherwise Priority is cleared, as it is for any other importance.
            if (taskItem.Importance == OlImportance.olImportanceHigh)
                todo.Priority = 3;
            else
            if ((taskItem.Importance == OlImportance.olImportanceNormal) && (todo.Priority == 5 && todo.ETag != null))
                todo.Priority = 5;
            else
            if (taskItem.Importance == OlImportance.olImportanceLow)
                todo.Priority = 7;
            else
                todo.Priority = null;

            // Only complete or not complete is sent. Every other Outlook state becomes
            // NEEDS_ACTION, and progress travels in PercentComplete.
            if (taskItem.Complete)
                todo.Status = Statuses.COMPLETED;
            else
                todo.Status = Statuses.NEEDS_ACTION;

            // Alarms are rebuilt from scratch: the server's alarms are replaced by at most one
            // DISPLAY alarm, set to the Outlook reminder time in UTC.
            todo.Alarm = new System.Collections.ObjectModel.Collection<Alarm>();
            if (taskItem.ReminderSet)
            {
                todo.Alarm.Add(new Alarm
                {
                    Action = "DISPLAY",
                    Trigger = new Trigger
                    {
                        DateTime = taskItem.ReminderTime.ToUniversalTime()
                    },
                    Description = "Reminder"
                });
            }

            //=========================================================================
            //Recurrence
            if (taskItem.IsRecurring)
            {
                // RRuleParser turns the Outlook recurrence into RRULE text, which is parsed into a
                // fresh Recurrence. A non-recurring task clears any server recurrence.
                var dr = new RRuleParser((taskItem.OutlookObject as TaskItem));

                todo.Recurrence = new Recurrence();
                todo.Recurrence.Parse("RRULE:" + dr.ToString());
            }
            else todo.Recurrence = null;

            //--------------------------------------------------------------------------
            //Save additional tasks properties
            foreach (UserProperty prop in taskItem.UserProperties)
            {
                // Each Outlook user property is added as X-OL-PROP- plus its upper-cased name. The
                // value is carried only when it is a string; otherwise it is null.
                todo.Properties.Add(new Tuple<string, string, NameValueCollection>("X-OL-PROP-" + prop.Name.ToUpper(), prop.Value as string, null));
            }

            //---------------------------------------------------
            //Save user-defined fields...
            if (feedMapping.SyncUserDefinedProps)
            {
                // Earlier X-USER-PROP entries are removed first, so each save carries the current
                // set of named Outlook user properties and not an accumulation.
                todo.Properties = todo.Properties.Where(x => (x.Item1 != "X-USER-PROP")).ToList();

                foreach (UserProperty userProp in taskItem.UserProperties)
                {
                    if (!string.IsNullOrEmpty(userProp.Name))
                    {
                        var value = "";
                        // Keyword values arrive as string arrays and are joined with the first
                        // character of the first system separator. Other values use ToString, and
                        // a null value becomes the empty string.
                        if ((userProp.Type == OlUserPropertyType.olKeywords) && (userProp.Value != null))
                            value = ParseUtil.Tokenize((string[])userProp.Value, ParseUtil.GetSystemSeparatorList()[0][0]);
                        else
                        if (userProp.Value != null)
                            value = userProp.Value.ToString();

                        // The value goes in Item2 and the Outlook property name in a NAME
                        // parameter in Item3, which is where WriteOutlookTask reads them back.
                        var propForSave = new Tuple<string, string, NameValueCollection>("X-USER-PROP", value, new NameValueCollection());
                        propForSave.Item3["NAME"] = userProp.Name;
                        todo.Properties.Add(propForSave);
                    }
                }
            }
            return vCalendar;
        }//==WriteServerTask

        /// <summary>
        /// Overwrites the Outlook task's fields from the to-do, the reverse of WriteServerTask; the
        /// caller saves the task afterwards. newEntry affects only category assignment.
        /// </summary>
        private void WriteOutlookTask(TaskItemEx taskItem, MAPIFolder folder, ToDo todo, TaskFeedMapping feedMapping, bool newEntry)
        {
            if (taskItem == null)
            {
                taskItem = new TaskItemEx(folder.Items.Add("IPM.Task") as _TaskItem);
                taskItem.ReminderSet = false;
            }

            // The to-do's Recurrence text is applied through OutlookService. A to-do without a
            // Recurrence clears any existing Outlook pattern.
            if (todo.Recurrence != null)
                _outlookService.SetTaskRecurrence(taskItem.OutlookObject as TaskItem, (todo.Recurrence).ToString());
            else taskItem.ClearRecurrencePattern();

            taskItem.Subject = todo.Summary;
            taskItem.Body = todo.Description;
            // Year 4501 stands for no date here, matching how WriteServerTask and both Find
            // methods read that year.
            taskItem.DueDate = todo.Due != null ? todo.Due.Value : new DateTime(4501, 1, 1);
            taskItem.StartDate = todo.Start != null ? todo.Start.Value : new DateTime(4501, 1, 1);
            // A to-do without Completed leaves Outlook's DateCompleted as it was.
            if (todo.Completed != null)
                taskItem.DateCompleted = todo.Completed.Value;
            // A missing or empty PercentComplete leaves Outlook's value unchanged. A non-integer
            // makes int.Parse throw, and the caller's catch hands that exception to OnError.
            if (!string.IsNullOrEmpty(todo.PercentComplete))
                taskItem.PercentComplete = int.Parse(todo.PercentComplete);
            taskItem.Categories = ParseUtil.JoinString(todo.Categories);

            // Priority 1-4 maps to High and 6-9 to Low (the reverse mapping writes 3 and 7).
            if (todo.Priority >= 1 && todo.Priority <= 4)
                taskItem.Importance = OlImportance.olImportanceHigh;
            else
            if (todo.Priority >= 6 && todo.Priority <= 9)
                taskItem.Importance = OlImportance.olImportanceLow;
            else
                taskItem.Importance = OlImportance.olImportanceNormal;

            // Status is set in three steps. COMPLETED marks the task complete; any other status
            // reopens a completed task as not started and leaves other states alone. Then a
            // percentage strictly between 0 and 100 forces in progress, so 50 percent with
            // COMPLETED ends as in progress.
            if (todo.Status == Statuses.COMPLETED)
                taskItem.Status = OlTaskStatus.olTaskComplete;
            else
            if ((todo.Status != Statuses.COMPLETED) && (taskItem.Status == OlTaskStatus.olTaskComplete))
                taskItem.Status = OlTaskStatus.olTaskNotStarted;

            if ((taskItem.PercentComplete > 0) && (taskItem.PercentComplete < 100))
                taskItem.Status = OlTaskStatus.olTaskInProgress;


            // Any alarm turns the reminder on. An alarm without a trigger date does this but keeps
            // the previous reminder time, which is taken from the first alarm that has a trigger
            // date, converted to local time.
            if ((todo.Alarm != null) && todo.Alarm.Any())
            {
                taskItem.ReminderSet = true;
                // The first alarm with a trigger date gives the reminder time.
                if (todo.Alarm.Any(x => x.Trigger != null && (x.Trigger.DateTime != null)))
                    taskItem.ReminderTime = todo.Alarm.First(x => x.Trigger != null && (x.Trigger.DateTime != null)).Trigger.DateTime.Value.ToLocalTime();
            }
            else taskItem.ReminderSet = false;

            //Update Category if necessary...
            if (feedMapping.AssignCategoresToNewItems && newEntry || (feedMapping.FilterByCategory && !(feedMapping.RestrictByCategory)))
            {
                // This block is reached when new items get mapping categories, or when filtering
                // by category without restricting. Because && binds tighter than ||, the first
                // case needs both AssignCategoresToNewItems and newEntry.
                if (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores)
                {
                    if ((feedMapping.Categories != null) && (feedMapping.Categories.Length > 0))
                    {
                        // Mapping categories missing from the task are appended, with
                        // ParseUtil.Contains deciding duplicates. The list is rejoined with the
                        // current culture's list separator, so task "A" with mapping A and B
                        // becomes "A,B" where that separator is a comma.
                        var checkCategoryList = ParseUtil.SplitString(taskItem.Categories);
                        for (int i = 0; i < feedMapping.Categories.Length; i++)
                        {
                            if (!ParseUtil.Contains(checkCategoryList, feedMapping.Categories[i]))
                            {
                                checkCategoryList.Add(feedMapping.Categories[i]);
                            }
                        }
                        string checkCats = null;
                        foreach (string cat in checkCategoryList)
                        {
                            if (checkCats != null)
                                checkCats += System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                            checkCats += cat;
                        }
                        taskItem.Categories = checkCats;
                    }
                }
            }
            //===================================================
            //Update User-define fields if necessary
            if (feedMapping.SyncUserDefinedProps)
            {
                //--- Clear user properties ---
                while (taskItem.UserProperties.Count > 0)
                {
                    // All Outlook user properties are removed first, by 1-based index, so the task
                    // ends with only the X-USER-PROP fields that the to-do carries.
                    taskItem.UserProperties.Remove(1);
                }

                // Entries without a NAME parameter are skipped below.
                var userProperties = todo.Properties.Where(x => (x.Item1 == "X-USER-PROP"));
                foreach (var userProp in userProperties)
                {
                    var propName = userProp.Item3["NAME"];

                    if (propName != null)
                    {
                        EventLogger.Trace("User Property [{0}]", propName);

                        // After the clear above, a name is found here only if an earlier
                        // X-USER-PROP in the same to-do already added it.
                        var outlookProp = taskItem.UserProperties[propName] as UserProperty;

                        if (outlookProp == null)
                        {
                            //===================================================
                            //=== Determine whether Outlook has a custom field in a tasks list...
                            //=============================================================================
                            //--------------------------------------------------
                            try
                            {
                                UserDefinedProperty propDef = null;
                                // Folder field definitions are looked up only for Outlook major
                                // versions above 11. A matching definition supplies the property
                                // type; otherwise the property is added as text.
                                if (_outlookService.GetOutlookMajorVersion() > 11)
                                {
                                    propDef = folder.UserDefinedProperties.Find(propName);
                                }

                                if (propDef != null)
                                {
                                    outlookProp = taskItem.UserProperties.Add(propDef.Name, propDef.Type, false, null) as UserProperty;
                                }
                                else
                                {
                                    outlookProp = taskItem.UserProperties.Add(propName, OlUserPropertyType.olText, false, null) as UserProperty;
                                }
                            }
                            catch (Exception failAddUser)
                            {
                                // A failed add is only traced: outlookProp stays null and the
                                // value is skipped.
                                EventLogger.Trace("Error while adding Task user-defined field [" + propName + "]. " + failAddUser.Message, failAddUser);
                            }
                            //--------------------------------------
                        }

                        if (outlookProp != null)
                        {
                            // Keyword properties take a string array, so the text is split back
                            // into parts, reversing the join done in WriteServerTask.
                            if (outlookProp.Type == OlUserPropertyType.olKeywords)
                            {
                                var cats = ParseUtil.SplitString(userProp.Item2);
                                var catArr = new string[cats.Count];
                                cats.CopyTo(catArr, 0);
                                outlookProp.Value = catArr;
                            }
                            else
                                outlookProp.Value = userProp.Item2;
                        }
                    } //end if (propName ..
                }
            }
        }

        //==================================================================================

        private bool IsModified(SyncEntry syncEntry, WebDavLib.Calendar.EventElement entry)
        {
            // Compares ETags only, and any difference counts as a change. A null sync entry or
            // element reports unchanged.
            if ((syncEntry == null) || (entry == null))
                return false;

            EventLogger.Trace("IsModified(CalDav) => LastSync [{0} / {1}]", syncEntry.EXTERNAL_SYNC_TAG, entry.eTag);
            if (syncEntry.EXTERNAL_SYNC_TAG != entry.eTag)
                return true;

            return false;
        }

        //==================================================================================
        private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem)
        {
            if ((syncEntry == null) || (taskItem == null))
                return false;

            // Both times are in UTC and compared as "s" format strings, which drop fractions of a
            // second. So 10:00:00.2 and 10:00:00.9 count as equal, while any whole-second
            // difference counts as modified.
            DateTime checkSyncDate = syncEntry.OUTLOOK_LASTUPDATE;
            DateTime checkUpdateDate = taskItem.LastModificationTime.ToUniversalTime();
            EventLogger.Trace("IsModified(Outlook) => LastSync [{0}] CurrentSync [{1}]",
                checkSyncDate.ToString("s"), checkUpdateDate.ToString("s"));

            if (checkUpdateDate.ToString("s") == checkSyncDate.ToString("s"))
               return false;

            return true;
        }
        //=======================================================================
        //  SYNC - CLIENT => SERVER
        //=======================================================================
        public bool UpdateServerTasks(SyncTable syncTable, TaskFeedMapping feedMapping, UserSettings userSettings)
        {
            EventLogger.Trace("UpdateServerTasks()");

            //Check for registration status...
            if (!Controller.IsRegistered())
            {
                // Deletions are disabled for unregistered installs, in the same way as in
                // UpdateOutlookTasks.
                feedMapping.AllowDeletes = false;
            }

            _abortSync = false;
            var outlookFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (outlookFolder == null)
            {
                throw new System.Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "CalDav tasks"));
            }
            // outlookTasks only supplies the count traced below; the loop walks taskList.
            var outlookTasks = outlookFolder.Items;
            //=======================================================================
            if (OnStatus != null) OnStatus(string.Format("Reading CalDav [{0}] Tasks ...", feedMapping.GoogleFeedName), "...", 0, 0);

            var taskList = _outlookService.GetTasks(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, "[StartDate]");
            // The server listing is used here only for the traced count. FindTodoTask lists the
            // server again for each unpaired task.
            var taskEntryList = _taskService.GetEventElements(new Uri(_taskService.EndpointUri));
            // As in the download pass, entries struck off during the loop have been handled. The
            // rest become server delete candidates.
            var currentEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("CardDav Tasks Path    = [{0}] [{1}] [{2}]", feedMapping.GoogleAccountType, feedMapping.GoogleFeedName, _taskService.EndpointUri);
            EventLogger.Trace("Outlook Tasks Path    = [{0}]", outlookFolder.FolderPath);
            EventLogger.Trace("Sync Entries          = [{0}]", currentEntries.Count);
            EventLogger.Trace("CalDav Elements       = [{0}]", taskEntryList.Count());
            EventLogger.Trace("Outlook Tasks         = [{0}]", outlookTasks.Count);
            EventLogger.Trace("=================================================================");

            var index = 0;
            var checkPoint = 0;
            foreach (TaskItemEx taskItem in taskList)
            {
                if (_abortSync)
                    return false;

                var outlookTask = taskItem;

                index++;
                // A true result from NaggTime ends the loop, but the server delete phase still
                // runs.
                if (Controller.NaggTime(ref checkPoint))
                    break;


                if (OnStatus != null) OnStatus("Syncing Outlook Task ...", outlookTask?.Subject ?? "", index, taskList.Count);
                ActiveSubject = outlookTask.Subject;

                // Pairs are found by Outlook EntryID within this feed.
                var syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, taskItem.EntryID);
                EventLogger.Trace("TASK: [{0}] [{1}] [{2}] [{3}] [{4}] NEW: [{5}]", index,
                    outlookTask.EntryID, outlookTask.DueDate, outlookTask.LastModificationTime,
                    outlookTask.Subject,
                    (syncEntry == null));

                Calendar syncTaskDAV = null;
                // An unchanged task is struck off without contacting the server.
                // OnlySyncUncategorizedItems then skips changed or new tasks that have any
                // category, leaving their entries in currentEntries.
                if ((syncEntry != null) && !IsModified(syncEntry, taskItem))
                {
                    currentEntries.Remove(currentEntries.FirstOrDefault(x => (x.ID == syncEntry.ID)));
                    continue;
                }
                else if (feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(outlookTask.Categories))
                {
                    continue;
                }

                // A paired task re-fetches its server calendar by stored ID and source, so the
                // existing VTODO is updated in place.
                syncTaskDAV = (syncEntry != null) ? _taskService.GetCalendar(syncEntry.GOOGLE_ENTRYID, syncEntry.GOOGLE_SOURCE) : null;
                // With FilterByCategory, tasks lacking a mapping category are skipped. With
                // RestrictByCategory, tasks carrying one are excluded: a synced one loses its sync
                // row, and also its server to-do when deletes are allowed and the server copy was
                // fetched.
                if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
                {
                    bool containsFilter = _outlookService.ContainsFilteredCategory(outlookTask.Categories, feedMapping.Categories);
                    if (!containsFilter && feedMapping.FilterByCategory)
                    { if (feedMapping.FilterByCategory) continue; }
                    else if (containsFilter && (feedMapping.RestrictByCategory))
                    {
                        if (syncEntry != null)
                        {
                            if (feedMapping.AllowDeletes)
                            {
                                if (syncEntry != null && syncEntry.GOOGLE_ENTRYID.Length > 0 && OnStatus != null)
                                    OnStatus("Reading CalDav task ...", null, index, index);

                                if (syncTaskDAV != null)
                                {
                                    if (OnStatus != null)
                                        OnStatus("Removing CalDav task ...", null, index, index);

                                    _taskService.Delete(syncEntry.GOOGLE_SOURCE, syncEntry.GOOGLE_ENTRYID);
                                }
                            }
                            syncTable.RemoveEntry(syncEntry);
                        }
                        EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                        continue;
                    }
                }
                // Unpaired tasks, and pairs whose server copy could not be fetched, look for an
                // existing server to-do by subject, recurrence and dates.
                if (syncTaskDAV == null)
                {
                    syncTaskDAV = FindTodoTask(outlookTask.Subject, outlookTask.IsRecurring, outlookTask.DueDate, outlookTask.StartDate, feedMapping, syncTable);
                }
                try
                {
                    if (syncTaskDAV == null)
                    {
                        syncTaskDAV = new Calendar();
                        syncTaskDAV.AddItem(new ToDo());
                        syncTaskDAV.ToDos.First().UID = Guid.NewGuid().ToString();
                        syncTaskDAV.ID = null;
                    }

                    // The full calendar text is traced only at the verbose log level.
                    if (userSettings.LOG_LEVEL == TraceLevel.Verbose)
                        EventLogger.TraceDebug(syncTaskDAV.ToString());

                    syncTaskDAV = WriteServerTask(syncTaskDAV, outlookTask, feedMapping);

                    var newContact = new WebDavLib.Calendar.EventElement();
                    {
                        EventLogger.Trace(string.Format("Saving task ... UID [{0}]", syncTaskDAV.Items.First().UID));
                        // The element returned by Save supplies the Id, Url, CalendarId and eTag
                        // recorded below. Storing that eTag means the next UpdateOutlookTasks pass
                        // sees this to-do as unchanged.
                        newContact = _taskService.Save(new Uri(_taskService.EndpointUri), syncTaskDAV, null);
                    }

                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    syncEntry.GOOGLE_ENTRYID = newContact.Id;
                    syncEntry.GOOGLE_ENTRYURI = newContact.Url.ToString();
                    syncEntry.GOOGLE_SOURCE = newContact.CalendarId;
                    syncEntry.GOOGLE_LASTUPDATE = DateTime.UtcNow;

                    syncEntry.EXTERNAL_SYNC_TAG = newContact.eTag;

                    syncEntry.OUTLOOK_ENTRYID = taskItem.EntryID;
                    // The Outlook stamp comes from the task as enumerated at the start of this
                    // pass, so an Outlook edit made after that is picked up in the next pass.
                    syncEntry.OUTLOOK_LASTUPDATE = taskItem.LastModificationTime.ToUniversalTime();
                    syncEntry.OUTLOOK_FOLDERID = outlookFolder.EntryID;

                    syncEntry.FEEDID = feedMapping.FeedId;

                    syncTable.Set(syncEntry, true);
                }
                catch (Exception ex)
                {
                    if (_abortSync)
                        return false;

                    // Same rule as the download pass: the pass stops unless an OnError handler
                    // sets retVal to false.
                    var retVal = true;
                    if (OnError != null)
                    {
                        OnError(ex, feedMapping, ActiveSubject, ref retVal);
                    }
                    if (retVal == true)
                        return false;
                }

                if (syncEntry != null)
                    currentEntries.Remove(currentEntries.FirstOrDefault(x => (x.ID == syncEntry.ID)));

            }//<== OUTLOOK TASK-LIST

            //=========================================================================
            if (feedMapping.AllowDeletes && currentEntries.Count > 0 && !_abortSync)
            {
                //================================================================
                var serverDelDlg = new frmDeleteItems(frmDeleteItems.DeleteType.CalDav,
                    frmDeleteItems.DeleteItemType.Task,
                    "(" + feedMapping.Username + ") " + feedMapping.GoogleFeedName);

                // Each leftover entry's server calendar is fetched. If it still holds a to-do, it
                // is offered in the dialog by summary; otherwise only the sync row is removed.
                for (var i = 0; ((i < currentEntries.Count) && (currentEntries.Count > 0)); i++)
                {
                    var syncEntry = currentEntries[i];
                    var entry = _taskService.GetCalendar(syncEntry.GOOGLE_ENTRYID, syncEntry.GOOGLE_SOURCE);
                    ToDo outlookEntry = entry?.ToDos.FirstOrDefault();

                    if (outlookEntry != null)
                    {
                        EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", i,
                            syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);

                        serverDelDlg.AddSelection(outlookEntry.Summary, syncEntry, false);
                    }
                    else
                    {
                        syncTable.RemoveEntry(syncEntry);
                    }
                }

                //-----------------------------------------------------------------------
                var rd = DialogResult.OK;
                var deleteItems = serverDelDlg.GetSelection();
                // Same confirmation rule as the Outlook delete phase, and Cancel clears the
                // selection.
                if (feedMapping.ConfirmDeletes && (deleteItems.Count > 0))
                    rd = serverDelDlg.ShowDialog();
                if (rd == DialogResult.OK)
                    deleteItems = serverDelDlg.GetSelection();
                else deleteItems.Clear();

                if (deleteItems.Count > 0)
                {
                    var itemCount = serverDelDlg.GetItemCount();
                    var iRow = 0;

                    foreach (var entry in deleteItems)
                    {
                        try
                        {
                            var syncEntry = entry.Object as SyncEntry;
                            // The calendar is fetched here for the summary shown in the status
                            // line.
                            var eventEntry = _taskService.GetCalendar(syncEntry.GOOGLE_ENTRYID, syncEntry.GOOGLE_SOURCE);
                            var syncTodo = eventEntry?.ToDos.FirstOrDefault();

                            // An abort here returns false, whereas the Outlook delete phase breaks
                            // and returns true.
                            if (_abortSync)
                                return false;

                            // Unchecked items keep their server to-do but drop their sync row, so
                            // later passes treat both sides as unpaired.
                            if (!entry.Delete)
                            {
                                if (syncEntry != null)
                                    syncTable.RemoveEntry(syncEntry);
                                continue;
                            }

                            if (OnStatus != null) OnStatus("Deleting CalDav Task ...", syncTodo.Summary, ++iRow, itemCount);

                            if ((syncEntry != null))
                            {
                                // The server delete uses the stored source and ID, then the sync
                                // row is removed. A failure on one item is logged and the next
                                // item is tried.
                                _taskService.Delete(syncEntry.GOOGLE_SOURCE, syncEntry.GOOGLE_ENTRYID);
                                syncTable.RemoveEntry(syncEntry);
                            }
                        }
                        catch (Exception deleteFailure)
                        {
                            EventLogger.TraceError("Failure while deleting CalDav task. ", deleteFailure);
                        }
                    }
                }
            }//<== ALLOW DELETES
            return true;
        }//=== UpdateServerTasks

        /// <summary>
        /// Loads each listed server calendar in turn and returns the first whose first to-do
        /// matches on subject, recurrence and dates and has no sync row in this feed; returns null
        /// if none does. Each call fetches one calendar per element until a match is found.
        /// </summary>
        public Calendar FindTodoTask(string subject, bool recurring, DateTime dueDate, DateTime startDate, TaskFeedMapping feedMapping, SyncTable syncTable)
        {
            var foundTask = (Calendar)null;
            var allEntries = _taskService.GetEventElements(new Uri(_taskService.EndpointUri));
            foreach (var entry in allEntries)
            {
                var vEvent = _taskService.GetCalendar(entry);
                if (vEvent?.ToDos != null)
                {
                    if (vEvent.ToDos.Any())
                    {
                        var todo = vEvent.ToDos.FirstOrDefault();
                        // A recurring Outlook task matches only a to-do with a Recurrence, and a
                        // one-off task matches only a to-do without one.
                        if ((todo.Recurrence != null) != recurring) continue;

                        // The dates are compared without their time of day, as in FindOutlookTask.
                        var checkDateDue = (dueDate.Date == (todo.Due.HasValue ? todo.Due.Value.Date : new DateTime(4501, 1, 1)));
                        var checkDateStart = (startDate.Date == (todo.Start.HasValue ? todo.Start.Value.Date : new DateTime(4501, 1, 1)));

                        // Null summaries and subjects become empty strings, so the trimmed,
                        // case-insensitive comparison below does not fail on them.
                        todo.Summary = (todo.Summary != null) ? todo.Summary : "";
                        subject = (subject != null) ? subject : "";

                        if ((string.Compare(todo.Summary.Trim(), subject.Trim(), System.StringComparison.CurrentCultureIgnoreCase) == 0))
                        {
                            // Subject matches are then filtered by date. A matching due date
                            // accepts; otherwise a matching start date accepts only when the to-do
                            // has no Due. With Outlook start S, a to-do starting on S without a
                            // Due is accepted, but the same to-do with a non-matching Due is
                            // rejected.
                            if (!checkDateDue)
                            {
                                if (!checkDateStart) { continue; }
                                else
                                if (todo.Due.HasValue) { continue; }
                            }
                            // A to-do already paired in this feed is passed over, so it is not
                            // claimed a second time.
                            if (syncTable.FindByGoogleID(feedMapping.FeedId, entry.Id) == null)
                            {
                                foundTask = vEvent;
                                break;
                            }
                        }
                    }
                }
            }
            return foundTask;
        }

        /// <summary>
        /// Searches folder through OutlookService by the to-do's summary. Returns the first task
        /// whose due or start date matches and which the sync table does not already pair with this
        /// calendar, folder and feed, or null.
        /// </summary>
        private TaskItemEx FindOutlookTask(MAPIFolder folder, ToDo taskEntry, WebDavLib.Calendar.EventElement eventEntry, TaskFeedMapping feedMapping, SyncTable syncTable)
        {
            var foundTask = (TaskItemEx)null;
            var outlookEntries = _outlookService.FindOutlookTask(folder, taskEntry.Summary);
            foreach (TaskItemEx task in outlookEntries)
            {
                // The condition is false only for a recurring task that is complete, so such tasks
                // are not adopted; every other task goes on to the date checks.
                if ((((task.IsRecurring && !task.Complete) == task.IsRecurring)))
                {
                    var checkDateDue = false;
                    // With SyncTasksByReminderDateTime, the reminder date stands in for the due
                    // date. Either way only the calendar day is compared, and a to-do without Due
                    // is compared against year 4501.
                    if (feedMapping.SyncTasksByReminderDateTime)
                        checkDateDue = (task.ReminderTime.Date == (taskEntry.Due.HasValue ? taskEntry.Due.Value.Date : new DateTime(4501, 1, 1)));
                    else
                        checkDateDue = (task.DueDate.Date == (taskEntry.Due.HasValue ? taskEntry.Due.Value.Date : new DateTime(4501, 1, 1)));

                    var checkDateStart = (task.StartDate.Date == (taskEntry.Start.HasValue ? taskEntry.Start.Value.Date : new DateTime(4501, 1, 1)));

                    // Unlike FindTodoTask, a match on either date is enough here.
                    if (((checkDateDue) || (checkDateStart)) &&
                            (syncTable.FindByOutlookGoogleID(task.EntryID, eventEntry.CalendarId,
                                folder.EntryID, feedMapping.FeedId) == null))
                    {
                        foundTask = task;
                        break;
                    }
                }
            }
            return foundTask;
        }
    }
}
