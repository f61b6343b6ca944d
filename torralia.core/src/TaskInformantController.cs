/*
 * Synchronises tasks between an Outlook task folder and a remote task service reached through
 * PIService, in either direction. UpdateOutlookTasks pulls service tasks into Outlook, and
 * UpdateInformantTasks pushes Outlook tasks to the service. Each one walks one side and pairs
 * every item with the other side, first through a SyncEntry in the SyncTable and otherwise by
 * subject and date. It settles conflicts by timestamp or through OnCollision, writes the item with
 * UpsertOutlookTask or UpsertInformantTask, and records the pairing. Links left unclaimed after a
 * run become delete candidates shown in a frmDeleteItems dialog. Both loops poll the shared
 * m_bAbortSync flag, which AbortCurrentSync sets.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using torralia.core.configuration;
using torralia.core.utility;
using ObjectCache;
using Microsoft.Office.Interop.Outlook;
using PocketInformantLib;

namespace torralia.core
{
  /// <summary>
  /// One instance holds a single Outlook wrapper and a single service session. Its four events let
  /// the caller show progress, handle per-item errors, confirm single deletes and settle conflicts
  /// while a sync runs.
  /// </summary>
  public class TaskInformantController : IController
  {
    /// <summary>
    /// Set only by AbortCurrentSync and cleared at the start of each Update method, after the
    /// folder checks. The loops test it before each item and before each delete, and a set flag
    /// turns any per-item exception into a false return.
    /// </summary>
    private bool m_bAbortSync;
    /// <summary>
    /// Holds the title or subject of the item being processed. It is passed to OnError so the
    /// handler can name the item that failed.
    /// </summary>
    private string m_activeSubject;
    /// <summary>
    /// Built in the constructor around the Outlook application. Every folder and item read, write,
    /// move and delete in this class goes through it.
    /// </summary>
    private OutlookService _outlookService;
    /// <summary>
    /// Supplied by the caller and not authenticated here. GetFolders and the finalizer both end its
    /// session.
    /// </summary>
    private PIService _service;

    /// <summary>
    /// Raised by the two DeleteTask overloads, but only when their confirm flag is true. The
    /// handler receives a label, a date and a ref bool it can clear to keep the item.
    /// </summary>
    public event OnDeleteItemHandler OnDelete;

    /// <summary>
    /// Raised from the per-item catch blocks with the exception, the mapping and ActiveSubject. The
    /// ref bool decides whether the Update method returns.
    /// </summary>
    public event OnTaskErrorHandler OnError;

    /// <summary>
    /// Receives a message, an optional detail, a current index and a total. Both numbers are 0 when
    /// no count is known yet.
    /// </summary>
    public event OnStatusEventHandler OnStatus;

    /// <summary>
    /// Raised only when both sides changed and OverwriteOlderEntries is off. The handler receives
    /// the Outlook task, the service task and a ref ConflictResolve that starts as SkipOver.
    /// </summary>
    public event OnTaskGenericCollisionHandler2 OnCollision;

    public string ActiveSubject
    {
      get
      {
        return m_activeSubject;
      }
      set
      {
        m_activeSubject = value;
      }
    }

    /// <summary>
    /// This only sets the flag. The running loop notices it at its next check, so work already
    /// under way for the current item still runs.
    /// </summary>
    public void AbortCurrentSync()
    {
      EventLogger.TraceEntry();
      m_bAbortSync = true;
    }

    /// <summary>
    /// Runs on the finalizer thread whenever the object is collected, with no ordering against
    /// other calls, and ends the service session if one was given.
    /// </summary>
    ~TaskInformantController()
    {
      if (_service != null)
        _service.SessionEnd();
    }

    /// <summary>
    /// The sync state starts cleared. The service is stored as given and is used for every later
    /// call.
    /// </summary>
    public TaskInformantController(_Application outlook, PIService service)
    {
      m_bAbortSync = false;
      _outlookService = new OutlookService(outlook);
      _service = service;
    }

    /// <summary>
    /// Checks credentials by building a separate PIService that is never stored. It gets a per-user
    /// JSON cache under WorkingDir\Cache\PocketInformant\&lt;username&gt; and then calls
    /// Authenticate. Any failure is rethrown as a plain Exception whose message wraps the original
    /// one, so callers see only that message and not the original exception type.
    /// </summary>
    public static void ValidateAccount(_Application outlook, UserSettings userSettings, TaskFeedMapping feedMapping)
    {
      try
      {
        // The using block disposes the cache when the method leaves, on success and on failure.
        using (JsonObjectCache jsonObjectCache = new JsonObjectCache(
          System.IO.Path.Combine(Controller.WorkingDir, "Cache\\PocketInformant", feedMapping.Username), JsonObjectCache.CacheMode.PerSync, "cache"))
        {
          PISessionContext sessionContext = new PISessionContext();
          sessionContext.Credentials = new NetworkCredential(feedMapping.Username, feedMapping.Password);
          sessionContext.Cache = jsonObjectCache;
          PIService piService = new PIService(sessionContext);
          piService.Proxy = Controller.Proxy;
          piService.Authenticate(false);
        }
      }
      catch (System.Exception ex)
      {
        throw new System.Exception("Operation failed (" + ex.Message + ")");
      }
    }

    /// <summary>
    /// Refreshes the service cache before it reads the folder list. The finally block ends the
    /// session whether the read succeeds or throws.
    /// </summary>
    public List<PIFolder> GetFolders()
    {
      try
      {
        _service.RefreshCache(false, false, false);
        return _service.getFolders(true);
      }
      finally
      {
        _service.SessionEnd();
      }
    }

    /// <summary>
    /// Pulls service tasks into Outlook and returns false when the sync is aborted or an item error
    /// stops it, and true otherwise. It throws when the mapping has no Outlook folder or the folder
    /// cannot be opened. It also rethrows errors from reading the service list and
    /// invalid-credential errors.
    /// </summary>
    public bool UpdateOutlookTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
    {
      EventLogger.TraceEntry();
      // This changes the caller's mapping object, so deletes stay disabled on that object after
      // this call returns.
      if (!Controller.IsRegistered())
        feedMapping.AllowDeletes = false;
      if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
        throw new System.Exception("No Outlook task folder selected for mapping.");
      m_bAbortSync = false;
      MAPIFolder mapiFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
      if (mapiFolder == null)
        throw new System.Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.",
          "Informant tasks"));
      // This holds every link ID for the feed. Each service task that is handled removes its link,
      // so only links no service task claimed remain for the delete step.
      IList<long> syncEntryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId);
      EventLogger.Trace("=================================================================");
      EventLogger.Trace("Informant Task List  = " + feedMapping.GoogleFeedPath);
      EventLogger.Trace("Outlook Folder       = " + mapiFolder.FolderPath);
      EventLogger.Trace("Sync Entries         = " + syncEntryIds.Count);
      EventLogger.Trace("=================================================================");
      if (OnStatus != null)
        OnStatus("Reading Informant tasks ...", "...", 0L, 0L);
      string googleFeedPath = feedMapping.GoogleFeedPath;
      List<PITask> list;
      try
      {
        // Completed tasks are sorted first (true before false), so they are processed before open
        // ones.
        list = (from x in _service.GetTasks(googleFeedPath) orderby x.Completed descending select x).ToList();
      }
      catch (System.Exception ex)
      {
        EventLogger.Trace("Error reading Informant tasks. " + ex.Message);
        throw;
      }
      TaskItemEx outlookTask = null;
      // taskIndex and itemsRead both count tasks read. The first drives progress and the second
      // the summary trace. num2 is the counter passed by reference to NaggTime.
      int taskIndex = 0;
      int num2 = 0;
      int itemsRead = 0;
      int itemsUpdated = 0;
      int itemsDeleted = 0;
      int itemsAdded = 0;
      foreach (PITask taskEntry in list)
      {
        if (m_bAbortSync)
          return false;
        SyncEntry syncEntry = null;
        try
        {
          // ActiveSubject is set before anything that can throw, so OnError names this task.
          ActiveSubject = taskEntry.title;
          ++taskIndex;
          ++itemsRead;
          if (OnStatus != null)
            OnStatus("Reading Informant task ...", ActiveSubject, taskIndex, list.Count);
          outlookTask = null;
          EventLogger.Trace("Reading sync entry ...");
          // The link is looked up by the service uid together with the feed, the list path and the
          // Outlook folder.
          syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, taskEntry.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
          EventLogger.Trace("=================================================================");
          EventLogger.Trace("Task EntryId   : " + taskEntry.uid);
          EventLogger.Trace("Task Name      : " + ActiveSubject);
          EventLogger.Trace("=================================================================");
          // NaggTime can end the loop early after a count kept in num2. Entries not yet read stay
          // in syncEntryIds, so they may be offered for deletion below.
          if (Controller.NaggTime(ref num2))
            break;
          // An unchanged service timestamp means there is nothing to push. Removing the ID keeps
          // the linked Outlook task out of the delete list.
          if (syncEntry != null && !IsModified(syncEntry, taskEntry))
          {
            syncEntryIds.Remove(syncEntry.ID);
          }
          else
          {
            outlookTask = null;
            if (syncEntry != null)
            {
              try
              {
                // The linked Outlook task is fetched by its stored EntryID. The follow-up folder
                // IDs are passed as well, so a task found in a follow-up folder counts as linked.
                outlookTask = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
              }
              catch (System.Exception ex)
              {
                EventLogger.TraceError("Failure reading Outlook task.", ex);
                // A linked Outlook task that cannot be read is skipped and removed from the delete
                // candidates, so a read failure never leads to a deletion.
                if (syncEntry != null)
                  syncEntryIds.Remove(syncEntry.ID);
                continue;
              }
            }
            if (feedMapping.DoNotSyncCompletedTasks)
            {
              // When completed tasks are excluded and both sides are complete, the link is dropped
              // rather than synced.
              if (syncEntry != null && outlookTask != null && (taskEntry.Completed && outlookTask.Complete))
              {
                syncTable.RemoveEntry(syncEntry);
                syncEntryIds.Remove(syncEntry.ID);
                EventLogger.Trace("Skipping Entry - Item marked as completed.");
                continue;
              }
              // A new service task that is already complete is not created in Outlook unless
              // completed tasks are being moved to a folder.
              if (syncEntry == null && taskEntry.Completed && !feedMapping.MoveCompletedTasksToFolder)
              {
                EventLogger.Trace("Skipping Entry - Item marked as completed.");
                continue;
              }
            }
            // Unlinked tasks, and linked ones whose Outlook item came back null, are searched for
            // by title and date. The main folder is searched first and then each follow-up folder
            // in order, and the first match wins.
            if (outlookTask == null)
            {
              if (OnStatus != null)
                OnStatus("Searching Outlook tasks ...", null, taskIndex, list.Count);
              outlookTask = FindOutlookTask(mapiFolder, taskEntry, feedMapping, syncTable);
              if (outlookTask == null && feedMapping.FollowupFolderId != null)
              {
                foreach (string folderId in feedMapping.FollowupFolderId)
                {
                  MAPIFolder followupFolder = _outlookService.GetFolder(folderId, feedMapping.OutlookStoreId);
                  outlookTask = FindOutlookTask(followupFolder, taskEntry, feedMapping, syncTable);
                  if (outlookTask != null)
                    break;
                }
              }
            }
            // A collision can only exist for a task that already has a link and a matching Outlook
            // item, because IsCollision compares both sides with the stored timestamps.
            if (outlookTask != null && syncEntry != null && IsCollision(taskEntry, outlookTask, syncEntry))
            {
              if (feedMapping.OverwriteOlderEntries)
              {
                // With overwrite-older enabled, the service version wins only when it is strictly
                // newer. Otherwise the task is left alone and kept out of deletion.
                if (!IsInformantTaskNewer(taskEntry, outlookTask))
                {
                  syncEntryIds.Remove(syncEntry.ID);
                  continue;
                }
              }
              else
              {
                // SkipOver is the default if the handler leaves the action unchanged. OnCollision
                // is called without a null check, so a subscriber must be attached when
                // overwrite-older is off.
                ConflictResolve action = ConflictResolve.SkipOver;
                OnCollision(outlookTask, taskEntry, ref action);
                if (action == ConflictResolve.KeepOther || action == ConflictResolve.SkipOver)
                {
                  if (action == ConflictResolve.KeepOther && syncEntry != null)
                  {
                    // Keeping the Outlook side records the current service timestamp, so the same
                    // conflict is not reported on the next run.
                    syncEntry.GOOGLE_LASTUPDATE = taskEntry.lastUpdated;
                    syncTable.Set(syncEntry, true);
                  }
                  if (syncEntry != null)
                    syncEntryIds.Remove(syncEntry.ID);
                  continue;
                }
              }
            }
            if (OnStatus != null)
              OnStatus("Saving Outlook task ...", null, taskIndex, list.Count);
            // isNew is taken before the upsert, because UpsertOutlookTask always returns an item,
            // creating one when given null.
            bool isNew = outlookTask == null;
            outlookTask = UpsertOutlookTask(taskEntry, mapiFolder, outlookTask, feedMapping, isNew);
            if (isNew)
              ++itemsAdded;
            else
              ++itemsUpdated;
            if (syncEntry == null)
              syncEntry = new SyncEntry();
            syncEntry.GOOGLE_ENTRYID = taskEntry.uid;
            syncEntry.GOOGLE_ENTRYURI = taskEntry.uid;
            syncEntry.OUTLOOK_ENTRYID = outlookTask.EntryID;
            // The Outlook modification time is read after the save, so the stored value matches
            // the saved item and the next run's IsModified sees no change.
            syncEntry.OUTLOOK_LASTUPDATE = outlookTask.LastModificationTime.ToUniversalTime();
            syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
            syncEntry.GOOGLE_LASTUPDATE = taskEntry.lastUpdated;
            syncEntry.OUTLOOK_FOLDERID = mapiFolder.EntryID;
            syncEntry.FEEDID = feedMapping.FeedId;
            syncTable.Set(syncEntry, true);
            syncEntryIds.Remove(syncEntry.ID);
          }
        }
        catch (System.Exception ex)
        {
          // During an abort, any exception ends the sync. Invalid credentials are always rethrown
          // to the caller.
          if (m_bAbortSync)
            return false;
          if (ex is PocketInformantInvalidCredException)
            throw ex;
          bool continueOnError = true;
          if (OnError != null)
            OnError(ex, feedMapping, ActiveSubject, ref continueOnError);
          // Both return false when the handler leaves continueOnError set to true, which is the
          // default. Processing of the list continues only when the handler sets it to false.
          if (continueOnError)
            return false;
        }
        // This runs after normal completion and after an error the handler chose to continue past.
        // Every continue inside the try skips it, and those paths remove the ID themselves where
        // needed.
        if (syncEntry != null)
          syncEntryIds.Remove(syncEntry.ID);
      }
      // Completed tasks are moved after every service task has been processed and before delete
      // candidates are read.
      if (feedMapping.MoveCompletedTasksToFolder && !string.IsNullOrEmpty(feedMapping.MoveToFolderId))
        MoveCompletedOutlookTasks(feedMapping, syncTable, mapiFolder);
      // Only sync entries that no service task claimed during this run remain in syncEntryIds, and
      // these are the delete candidates. Unregistered copies never delete, because AllowDeletes is
      // cleared at the top.
      if (feedMapping.AllowDeletes && syncEntryIds.Count > 0 && !m_bAbortSync)
      {
        EventLogger.Trace("=================================================================");
        EventLogger.Trace("Deleting [" + syncEntryIds.Count + "] Outlook task(s)");
        EventLogger.Trace("=================================================================");
        frmDeleteItems dialog = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Task, mapiFolder.FullFolderPath);
        // Each leftover link is resolved to its Outlook task for the dialog. When the task cannot
        // be read, the link is removed instead, because nothing is left to delete. A read failure
        // is only logged.
        for (int index = 0; index < syncEntryIds.Count && syncEntryIds.Count > 0; ++index)
        {
          SyncEntry entry = syncTable.GetEntry(syncEntryIds[index], feedMapping.FeedId);
          outlookTask = null;
          try
          {
            if (OnStatus != null)
              OnStatus("Reading Outlook task ...", null, index + 1, syncEntryIds.Count);
            outlookTask = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, entry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
          }
          catch (System.Exception ex)
          {
            EventLogger.TraceError("Failure while reading Outlook task. ", ex);
          }
          if (outlookTask != null)
          {
            string sortWeight = "NoDueDate ";
            // Outlook uses year 4501 for an unset task date. The label prefers the start date,
            // then the due date, and otherwise shows "NoDueDate".
            if (outlookTask.StartDate.Year != 4501)
              sortWeight = outlookTask.StartDate.ToString("yyyy-MM-dd");
            else if (outlookTask.DueDate.Year != 4501)
              sortWeight = outlookTask.DueDate.ToString("yyyy-MM-dd");
            dialog.AddSelection("[" + sortWeight + "] " + outlookTask.Subject + " " + (outlookTask.IsRecurring ? "[Recurring]" : ""), outlookTask, false);
          }
          else if (entry != null)
            syncTable.RemoveEntry(entry);
        }
        // GetSelection is read before any dialog is shown, so it holds the dialog's default
        // choices. Without ConfirmDeletes these are used as they are.
        List<frmDeleteItems.DeleteEntry> selection = dialog.GetSelection();
        // Without ConfirmDeletes the dialog's default selection is used without showing it.
        // Cancelling the dialog deletes nothing.
        if (feedMapping.ConfirmDeletes && selection.Count > 0)
        {
          if (dialog.ShowDialog() == DialogResult.OK)
            selection = dialog.GetSelection();
          else
            selection.Clear();
        }
        if (selection.Count > 0)
        {
          // The progress total comes from the dialog's item count, not from the selection, so the
          // shown total can be larger than the number actually deleted.
          int totalItems = dialog.GetItemCount();
          int deleteIndex = 0;
          foreach (frmDeleteItems.DeleteEntry deleteEntry in selection)
          {
            try
            {
              // deleteEntry.Object is the TaskItemEx that was added with AddSelection above.
              outlookTask = deleteEntry.Object as TaskItemEx;
              if (m_bAbortSync)
                return false;
              // The link is found again by Outlook EntryID. Unticked entries only lose their link,
              // so they are not offered again on later runs. Ticked entries are deleted only if
              // their link exists, and the link is removed only after DeleteTask reports success.
              SyncEntry syncEntry = syncTable.FindByOutlookGoogleID(outlookTask.EntryID, feedMapping.GoogleFeedPath, mapiFolder.EntryID, feedMapping.FeedId);
              if (!deleteEntry.Delete)
              {
                if (syncEntry != null)
                  syncTable.RemoveEntry(syncEntry);
              }
              else
              {
                if (OnStatus != null)
                  OnStatus("Deleting Outlook task ...", outlookTask.Subject, ++deleteIndex, totalItems);
                // DeleteTask is called with confirmation off here, because the dialog already
                // served as confirmation.
                if (syncEntry != null && DeleteTask(outlookTask, false))
                {
                  ++itemsDeleted;
                  syncTable.RemoveEntry(syncEntry);
                }
              }
            }
            catch (System.Exception ex)
            {
              EventLogger.TraceError("Failure while deleting task. ", ex);
            }
          }
        }
      }
      // The counters cover only this run. Skipped and unchanged tasks count as read but not as
      // updated.
      EventLogger.Trace("=================================================================");
      EventLogger.Trace("Items Read    = " + itemsRead);
      EventLogger.Trace("Items Deleted = " + itemsDeleted);
      EventLogger.Trace("Items Added   = " + itemsAdded);
      EventLogger.Trace("Items Updated = " + itemsUpdated);
      EventLogger.Trace("=================================================================");
      return true;
    }

    /// <summary>
    /// Pushes Outlook tasks to the service. Items are gathered and then examined one by one. New
    /// tasks are queued for insert and changed ones for update. The two queues are sent in batches
    /// of 25, and links are written from what the service returns. Completed tasks are then moved,
    /// and deletions of service tasks are offered for links no Outlook item claimed. Returns false
    /// on abort or when an item error stops the run.
    /// </summary>
    public bool UpdateInformantTasks(SyncTable syncTable, TaskFeedMapping feedMapping)
    {
      EventLogger.TraceEntry();
      // Deletes are switched off on the caller's mapping object for unregistered copies, as in
      // UpdateOutlookTasks.
      if (!Controller.IsRegistered())
        feedMapping.AllowDeletes = false;
      if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
        throw new System.Exception("No Outlook task folder selected for mapping.");
      m_bAbortSync = false;
      MAPIFolder taskFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
      if (taskFolder == null)
        throw new System.Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.",
          "Informant tasks"));
      // As in the pull direction, this holds every link ID for the feed, and each Outlook item
      // that keeps its link removes its ID.
      IList<long> syncEntryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId);
      Items items = taskFolder.Items;
      if (OnStatus != null)
        OnStatus("Searching Outlook Tasks ...", null, 0L, 0L);
      items = taskFolder.Items;
      // Items uses 1-based indexing in the loop below. Follow-up folder items are added to the
      // list first, and items that are not tasks are skipped.
      items.Sort("[IsRecurring] AND [Ordinal]", OlSortOrder.olAscending);
      int count = items.Count;
      List<TaskItemEx> taskItemExList = new List<TaskItemEx>();
      // Follow-up folder items come first, so they are matched and queued before items in the main
      // folder.
      taskItemExList.AddRange(_outlookService.GetFollowupItems(feedMapping.FollowupFolderId, feedMapping.OutlookStoreId));
      for (int index = 0; index < count; ++index)
      {
        // The as cast yields null for items that are not tasks, and those are left out of the
        // list.
        _TaskItem _TaskItem = items[index + 1] as _TaskItem;
        if (_TaskItem != null)
          taskItemExList.Add(new TaskItemEx(_TaskItem));
      }
      int outlookCount = taskItemExList.Count;
      EventLogger.Trace("=================================================================");
      EventLogger.Trace("Informant Task List  = " + feedMapping.GoogleFeedPath);
      EventLogger.Trace("Outlook Folder       = " + taskFolder.FolderPath);
      EventLogger.Trace("Sync Entries         = " + syncEntryIds.Count);
      EventLogger.Trace("=================================================================");
      // taskItemEx holds the wrapper of the previous item so it can be disposed at the start of
      // the next iteration.
      TaskItemEx taskItemEx = null;
      int itemsRead = 0;
      int num4 = 0;
      List<PITask> tasksToInsert = new List<PITask>();
      List<PITask> tasksToUpdate = new List<PITask>();
      foreach (TaskItemEx taskItem in taskItemExList)
      {
        if (m_bAbortSync)
          return false;
        PITask taskEntry = null;
        SyncEntry syncEntry = null;
        ++itemsRead;
        try
        {
          // The previous item is disposed at the start of each iteration, so only one item wrapper
          // is held at a time.
          if (taskItemEx != null)
          {
            taskItemEx.Dispose();
            taskItemEx = null;
          }
          taskItemEx = taskItem;
          if (taskItemEx == null)
          {
            EventLogger.Trace("Folder contains an unsupported object type");
          }
          else
          {
            if (OnStatus != null)
              OnStatus("Reading Outlook task ...", taskItemEx != null ? taskItemEx.Subject : "", itemsRead, outlookCount);
            ActiveSubject = taskItemEx.Subject;
            // The link is found by the Outlook EntryID, the list path, the folder EntryID and the
            // feed.
            syncEntry = syncTable.FindByOutlookGoogleID(taskItemEx.EntryID, feedMapping.GoogleFeedPath, taskFolder.EntryID, feedMapping.FeedId);
            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Task EntryId   : " + taskItemEx.Subject);
            EventLogger.Trace("Task DueDate   : " + taskItemEx.DueDate);
            EventLogger.Trace("Task Name      : " + taskItemEx.ConversationIndex);
            EventLogger.Trace("Task EntryID   : " + taskItemEx.EntryID);
            if (syncEntry != null)
              EventLogger.Trace("Informant ID   : " + syncEntry.GOOGLE_ENTRYID);
            EventLogger.Trace("=================================================================");
            // Unlinked tasks with an empty subject are never pushed.
            if (syncEntry != null || !string.IsNullOrEmpty(taskItemEx.Subject))
            {
              // NaggTime is called only for items that pass the subject check, so skipped
              // empty-subject items do not add to its counter.
              if (Controller.NaggTime(ref num4))
                break;
              if (feedMapping.OnlySyncSpecificOutlookTaskPriority)
              {
                OlImportance olImportance = OlImportance.olImportanceNormal;
                if (feedMapping.SyncSpecificOutlookTaskPriority == TaskFeedMapping.TaskPriority.Low)
                  olImportance = OlImportance.olImportanceLow;
                else if (feedMapping.SyncSpecificOutlookTaskPriority == TaskFeedMapping.TaskPriority.High)
                  olImportance = OlImportance.olImportanceHigh;
                if (olImportance != taskItemEx.Importance)
                {
                  EventLogger.Trace("Skipping entry - Item does not contain specified task importance level.");
                  continue;
                }
              }
              // An Outlook item unchanged since the last sync is not sent, and its link is kept
              // out of the delete list.
              if (syncEntry != null && !IsModified(syncEntry, taskItemEx))
              {
                syncEntryIds.Remove(syncEntry.ID);
                continue;
              }
              if (feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(taskItemEx.Categories))
                continue;
              if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
              {
                // inFilteredCategory is true when the task's categories include one of the
                // mapping's categories, as decided by OutlookService.
                bool inFilteredCategory = _outlookService.ContainsFilteredCategory(taskItemEx.Categories, feedMapping.Categories);
                if (!inFilteredCategory && feedMapping.FilterByCategory && feedMapping.FilterByCategory)
                  continue;
                // With RestrictByCategory, a task carrying a filtered category is excluded. Its
                // link is removed, and its service copy is deleted as well when deletes are
                // allowed.
                if (inFilteredCategory && feedMapping.RestrictByCategory)
                {
                  if (syncEntry != null)
                  {
                    if (feedMapping.AllowDeletes)
                    {
                      if (syncEntry != null && syncEntry.GOOGLE_ENTRYID.Length > 0)
                      {
                        if (OnStatus != null)
                          OnStatus("Reading Informant task ...", null, itemsRead, outlookCount);
                        taskEntry = _service.GetTask(syncEntry.GOOGLE_ENTRYURI);
                      }
                      if (taskEntry != null)
                      {
                        if (OnStatus != null)
                          OnStatus("Removing Informant task ...", null, itemsRead, outlookCount);
                        DeleteTask(taskEntry, true);
                      }
                    }
                    syncTable.RemoveEntry(syncEntry);
                    syncEntryIds.Remove(syncEntry.ID);
                  }
                  EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                  continue;
                }
              }
              // The stored URI holds the service uid, because links are written with
              // GOOGLE_ENTRYURI equal to the uid.
              if (syncEntry != null)
                taskEntry = _service.GetTask(syncEntry.GOOGLE_ENTRYURI);
              if (taskEntry == null)
              {
                if (OnStatus != null)
                  OnStatus("Searching Informant tasks ...", null, itemsRead, outlookCount);
                string subject = taskItemEx.Subject;
                bool isRecurring = taskItemEx.IsRecurring;
                DateTime dueDate;
                // When syncing by reminder, the match uses the reminder's date instead of the due
                // date, because that date is what is sent as the service due date.
                if (!feedMapping.SyncTasksByReminderDateTime || !taskItemEx.ReminderSet)
                  dueDate = taskItemEx.DueDate;
                else
                  dueDate = taskItemEx.ReminderTime.Date;
                taskEntry = FindInformantTask(subject, isRecurring, dueDate, taskItemEx.StartDate, feedMapping, syncTable);
                if (taskEntry != null)
                  syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, taskEntry.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
              }
              // The same completed-task rules as the pull direction apply: a link where both sides
              // are complete is dropped, and a new completed item is skipped unless completed
              // tasks are being moved.
              if (feedMapping.DoNotSyncCompletedTasks)
              {
                if (syncEntry != null && taskEntry != null && (taskEntry.Completed && taskItemEx.Complete))
                {
                  syncTable.RemoveEntry(syncEntry);
                  syncEntryIds.Remove(syncEntry.ID);
                  EventLogger.Trace("Skipping Entry - Item marked as completed.");
                  continue;
                }
                if (syncEntry == null && taskItemEx.Complete && !feedMapping.MoveCompletedTasksToFolder)
                {
                  EventLogger.Trace("Skipping Entry - Item marked as completed.");
                  continue;
                }
              }
              if (taskItemEx != null && syncEntry != null && IsCollision(taskEntry, taskItemEx, syncEntry))
              {
                if (feedMapping.OverwriteOlderEntries)
                {
                  // With overwrite-older on, the Outlook version is sent only when it is strictly
                  // newer than the service task. Otherwise the item is left alone and its link
                  // kept.
                  if (!IsOutlookEntryNewer(taskEntry, taskItemEx))
                  {
                    syncEntryIds.Remove(syncEntry.ID);
                    continue;
                  }
                }
                else
                {
                  ConflictResolve action = ConflictResolve.SkipOver;
                  OnCollision(taskItemEx, taskEntry, ref action);
                  if (action == ConflictResolve.KeepOther || action == ConflictResolve.SkipOver)
                  {
                    // Keeping the service side records the current Outlook time, so the same
                    // conflict is not raised again next run.
                    if (action == ConflictResolve.KeepOther && syncEntry != null)
                    {
                      syncEntry.OUTLOOK_LASTUPDATE = taskItemEx.LastModificationTime.ToUniversalTime();
                      syncTable.Set(syncEntry, true);
                    }
                    if (syncEntry != null)
                      syncEntryIds.Remove(syncEntry.ID);
                    continue;
                  }
                }
              }
              // A task with no service uid is new. New tasks are batched for insert and existing
              // ones for update. Sync entries for new tasks are only written once the insert
              // returns their uid.
              bool isNew = taskEntry == null || taskEntry.uid == null;
              // UpsertInformantTask fills the fetched task in place, or builds a new one when
              // taskEntry is null.
              taskEntry = UpsertInformantTask(taskEntry, taskItemEx, feedMapping, taskFolder);
              // refid carries the Outlook EntryID through the insert call, and each returned task
              // is matched back to Outlook by it.
              taskEntry.refid = taskItemEx.EntryID;
              // Any earlier queued update for the same uid is dropped, so each uid is sent only
              // once with its latest data.
              tasksToUpdate = tasksToUpdate.Where(x => x.uid != taskEntry.uid).ToList();
              if (isNew)
                tasksToInsert.Add(taskEntry);
              else
                tasksToUpdate.Add(taskEntry);
              // New tasks get no link here because they have no uid yet. Their links are written
              // from the insert results further down.
              if (!isNew)
              {
                if (syncEntry == null)
                  syncEntry = new SyncEntry();
                syncEntry.GOOGLE_ENTRYID = taskEntry.uid;
                syncEntry.GOOGLE_ENTRYURI = taskEntry.uid;
                syncEntry.OUTLOOK_ENTRYID = taskItemEx.EntryID;
                syncEntry.OUTLOOK_LASTUPDATE = taskItemEx.LastModificationTime.ToUniversalTime();
                syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                syncEntry.GOOGLE_LASTUPDATE = taskEntry.lastUpdated;
                syncEntry.OUTLOOK_FOLDERID = taskFolder.EntryID;
                syncEntry.FEEDID = feedMapping.FeedId;
                // This update writes the sync entry with the second argument set to false, and it
                // is written again after the batch update returns the new timestamps.
                syncTable.Set(syncEntry, false);
              }
            }
          }
        }
        catch (System.Exception ex)
        {
          if (m_bAbortSync)
            return false;
          if (ex is PocketInformantInvalidCredException)
            throw ex;
          bool continueOnError = true;
          if (OnError != null)
            OnError(ex, feedMapping, ActiveSubject, ref continueOnError);
          if (continueOnError)
            return false;
        }
        if (syncEntry != null)
          syncEntryIds.Remove(syncEntry.ID);
      }
      // Updates, inserts and deletes are sent to the service in batches of 25. With 50 items the
      // loop runs 3 times and the last pass has 0 items, which is skipped. The delete loop has no
      // such guard, so it sends an empty batch in that case.
      int batchSize = 25;
      if (tasksToUpdate != null && tasksToUpdate.Count > 0)
      {
        if (OnStatus != null)
          OnStatus("Updating Informant tasks ...", null, 0L, 0L);
    // Example: 30 queued updates give 30 / 25 + 1 = 2 passes. The first sends items 0 to 24, and
    // the second sends the remaining 5 starting at index 25.
    for (int batch = 0; batch < tasksToUpdate.Count / batchSize + 1; ++batch)
    {
      int length = tasksToUpdate.Count - batch * batchSize;
      int batchLength = length < batchSize ? length : batchSize;
      if (batchLength != 0)
      {
        PITask[] array = new PITask[batchLength];
        tasksToUpdate.CopyTo(batch * batchSize, array, 0, batchLength);
        foreach (PITask pitask in _service.Update(array.ToArray()))
        {
          SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, pitask.uid, feedMapping.GoogleFeedPath, taskFolder.EntryID);
          if (syncEntry == null)
            continue;
          taskItemEx = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, syncEntry.OUTLOOK_ENTRYID, feedMapping.FollowupFolderId);
          if (taskItemEx != null)
          {
            syncEntry.GOOGLE_ENTRYID = pitask.uid;
            syncEntry.GOOGLE_ENTRYURI = pitask.uid;
            syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
            syncEntry.GOOGLE_LASTUPDATE = pitask.lastUpdated;
            syncEntry.OUTLOOK_LASTUPDATE = taskItemEx.LastModificationTime.ToUniversalTime();
            syncEntry.OUTLOOK_ENTRYID = taskItemEx.EntryID;
            syncTable.Set(syncEntry, true);
          }
          syncEntryIds.Remove(syncEntry.ID);
          taskItemEx = null;
        }
      }
    }
  }
  if (tasksToInsert != null && tasksToInsert.Count > 0)
  {
    if (OnStatus != null)
      OnStatus("Inserting Informant tasks ...", null, 0L, 0L);
        // Example: 3 queued inserts give one pass of length 3. The array is filled with CopyTo
        // from offset 0.
        for (int batch = 0; batch < tasksToInsert.Count / batchSize + 1; ++batch)
        {
          int length = tasksToInsert.Count - batch * batchSize;
          int batchLength = length < batchSize ? length : batchSize;
          if (batchLength != 0)
          {
            PITask[] array = new PITask[batchLength];
            tasksToInsert.CopyTo(batch * batchSize, array, 0, batchLength);
            foreach (PITask pitask in _service.Insert(array.ToArray()))
            {
              // Inserted tasks are matched back to Outlook through refid, which is set to the
              // Outlook EntryID before queuing.
              taskItemEx = _outlookService.GetOutlookTask(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, pitask.refid, feedMapping.FollowupFolderId);
              if (taskItemEx == null)
              {
                EventLogger.Trace("Entry [" + pitask.refid + " not found");
              }
              else
              {
                SyncEntry syncEntry = new SyncEntry
                {
                  GOOGLE_ENTRYID = pitask.uid,
                  GOOGLE_ENTRYURI = pitask.uid,
                  OUTLOOK_ENTRYID = taskItemEx.EntryID,
                  OUTLOOK_LASTUPDATE = taskItemEx.LastModificationTime.ToUniversalTime(),
                  GOOGLE_SOURCE = feedMapping.GoogleFeedPath,
                  GOOGLE_LASTUPDATE = pitask.lastUpdated,
                  OUTLOOK_FOLDERID = taskFolder.EntryID,
                  FEEDID = feedMapping.FeedId
                };
                syncTable.Set(syncEntry, true);
                syncEntryIds.Remove(syncEntry.ID);
                taskItemEx = null;
              }
            }
          }
        }
      }
      // The move runs after all service writes, so links written for inserts in this run are
      // included in the IDs passed on.
      if (feedMapping.MoveCompletedTasksToFolder && !string.IsNullOrEmpty(feedMapping.MoveToFolderId))
        MoveCompletedOutlookTasks(feedMapping, syncTable, taskFolder);
      if (feedMapping.AllowDeletes && syncEntryIds.Count > 0 && !m_bAbortSync)
      {
        EventLogger.Trace("=================================================================");
        EventLogger.Trace("Deleting [" + syncEntryIds.Count + "] Informant Task(s)");
        EventLogger.Trace("=================================================================");
        // The dialog title shows the account name in brackets followed by the mapped list's name.
        frmDeleteItems dialog = new frmDeleteItems(frmDeleteItems.DeleteType.PocketInformant, frmDeleteItems.DeleteItemType.Task, "(" + feedMapping.Username + ") " + feedMapping.GoogleFeedName);
        List<string> uidsToDelete = new List<string>();
        for (int index = 0; index < syncEntryIds.Count && syncEntryIds.Count > 0; ++index)
        {
          PITask taskEntry = null;
          SyncEntry syncEntry = syncTable.GetEntry(syncEntryIds[index], feedMapping.FeedId);
          if (OnStatus != null)
            OnStatus("Reading Informant task ...", null, index + 1, syncEntryIds.Count);
          // A link whose service task is no longer returned, or has no uid, only loses its link.
          // It is not offered for deletion.
          if (syncEntry != null)
            taskEntry = _service.GetTask(syncEntry.GOOGLE_ENTRYURI);
          if (taskEntry != null && taskEntry.uid != null)
          {
            string sortWeight = "NoDueDate ";
            if (taskEntry.HasStartDate)
              sortWeight = taskEntry.StartDate.ToLocalTime().ToString("yyyy-MM-dd");
            else if (taskEntry.HasDueDate)
              sortWeight = taskEntry.DueDate.ToLocalTime().ToString("yyyy-MM-dd");
            dialog.AddSelection("[" + sortWeight + "] " + taskEntry.title + " " + (taskEntry.IsRepeating ? "[Recurring]" : ""), taskEntry, false);
          }
          else if (syncEntry != null)
            syncTable.RemoveEntry(syncEntry);
        }
        List<frmDeleteItems.DeleteEntry> selection = dialog.GetSelection();
        if (feedMapping.ConfirmDeletes && selection.Count > 0)
        {
          if (dialog.ShowDialog() == DialogResult.OK)
            selection = dialog.GetSelection();
          else
            selection.Clear();
        }
        // Each entry's Object is the PITask added above. Ticked ones are collected by uid for
        // batch deletion, and unticked ones lose their link.
        foreach (frmDeleteItems.DeleteEntry deleteEntry in selection)
        {
          // Tasks marked for deletion are deleted in batches by uid. Kept tasks only lose their
          // link.
          string uid = ((PITask) deleteEntry.Object).uid;
          if (deleteEntry.Delete)
          {
            uidsToDelete.Add(uid);
          }
          else
          {
            SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
            if (syncEntry != null)
              syncTable.RemoveEntry(syncEntry);
          }
        }
        // Each uid is wrapped in a PITask that carries only the uid. Links are removed only for
        // tasks the Delete call returns, so uids it does not return keep their links.
        if (uidsToDelete.Count > 0)
        {
          if (OnStatus != null)
            OnStatus("Deleting Informant tasks ...", "...", 0L, 0L);
          for (int batch = 0; batch < uidsToDelete.Count / batchSize + 1; ++batch)
          {
            int length = uidsToDelete.Count - batch * batchSize;
            int batchLength = length < batchSize ? length : batchSize;
            string[] array = new string[batchLength];
            uidsToDelete.CopyTo(batch * batchSize, array, 0, batchLength);
            List<PITask> deleted = _service.Delete(array.Select(id =>
            {
              return new PITask()
              {
                uid = id
              };
            }).ToArray());
            foreach (PITask pitask in deleted)
            {
              SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, pitask.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
              if (syncEntry != null)
                syncTable.RemoveEntry(syncEntry);
            }
          }
        }
      }
      return true;
    }

    /// <summary>
    /// Collects the Outlook EntryID of every link for the feed and passes them to OutlookService
    /// with the target folder, the target store and the source store. Which of these items are
    /// moved is left to OutlookService. The method returns true once that call returns.
    /// </summary>
    private bool MoveCompletedOutlookTasks(TaskFeedMapping feedMapping, SyncTable syncTable, MAPIFolder taskFolder)
    {
      if (OnStatus != null)
        OnStatus("Moving completed tasks ...", null, 0L, 0L);
      SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);
      List<string> outlookIds = new List<string>();
      syncEntries.ForEach(x => outlookIds.Add(x.OUTLOOK_ENTRYID));
      _outlookService.MoveCompletedOutlookTasks(feedMapping.MoveToFolderId, feedMapping.MoveToFolderStoreId, outlookIds, feedMapping.OutlookStoreId);
      return true;
    }

    private bool IsModified(SyncEntry syncEntry, PITask taskEntry)
    {
      // The service side counts as modified on any difference in its timestamp, whether newer or
      // older.
      return !(syncEntry.GOOGLE_LASTUPDATE == taskEntry.lastUpdated);
    }

    /// <summary>
    /// Returns false when either argument is null. Example: a stored time of 10:00:05 and an
    /// Outlook time of 12:00:05 local in a UTC+2 zone give the same UTC string, so the first test
    /// returns false and no change is seen.
    /// </summary>
    private bool IsModified(SyncEntry syncEntry, TaskItemEx taskItem)
    {
      // Times are compared at one-second precision ("s" format). The second comparison uses local
      // time, so a difference must appear in both forms to count as a change.
      if (syncEntry == null || taskItem == null || !(taskItem.LastModificationTime.ToUniversalTime().ToString("s") != syncEntry.OUTLOOK_LASTUPDATE.ToString("s")))
        return false;
      return taskItem.LastModificationTime.ToString("s") != syncEntry.OUTLOOK_LASTUPDATE.ToString("s");
    }

    /// <summary>
    /// Returns whether the Outlook task was deleted. OnDelete receives the subject, the label
    /// "Outlook" and the task's start date. Exceptions from OutlookService are not caught here and
    /// reach the caller's try block.
    /// </summary>
    private bool DeleteTask(TaskItemEx taskItem, bool confirmDeletes)
    {
      bool delete = true;
      // OnDelete can cancel the deletion only when confirmation is requested and a handler is
      // attached. Otherwise the task is always deleted.
      if (OnDelete != null && confirmDeletes)
        OnDelete(taskItem.Subject, "Outlook", ref delete, taskItem.StartDate);
      if (delete)
      {
        _outlookService.DeleteOutlookTask(taskItem);
        return true;
      }
      else
        return false;
    }

    /// <summary>
    /// Same flow for a service task. OnDelete receives the title, the label "Informant" and the
    /// task's last-updated time instead of a start date.
    /// </summary>
    private bool DeleteTask(PITask entry, bool confirmDelete)
    {
      EventLogger.Trace("Informant Entry [" + entry.title + "] [" + entry.uid + "]");
      bool delete = true;
      if (OnDelete != null && confirmDelete)
        OnDelete(entry.title, "Informant", ref delete, entry.lastUpdated);
      if (delete)
      {
        try
        {
          // A failure from the service is logged and reported as not deleted, so the caller keeps
          // the sync entry.
          _service.Delete(entry);
          return true;
        }
        catch (System.Exception ex)
        {
          EventLogger.TraceError("Failure deleting Informant entry.", ex);
          return false;
        }
      }
      else
        return false;
    }

    /// <summary>
    /// Candidates come from OutlookService by title. Each one is checked in turn, and the first
    /// candidate whose dates and recurrence match and that is not yet linked is returned. Otherwise
    /// the result is null.
    /// </summary>
    private TaskItemEx FindOutlookTask(MAPIFolder folder, PITask taskEntry, TaskFeedMapping feedMapping, SyncTable syncTable)
    {
      List<TaskItemEx> taskItemExList = _outlookService.FindOutlookTask(folder, taskEntry.title);
      foreach (TaskItemEx taskItemEx in taskItemExList)
      {
        DateTime outlookDate = taskItemEx.DueDate;
        // Dates are compared as local calendar days. A service date without a time is taken at
        // face value, and a missing date becomes 4501-01-01 so it matches Outlook's "none" value.
        bool dueMatches = outlookDate == (!taskEntry.HasDueDate ? new DateTime(4501, 1, 1) : (taskEntry.dueDateHasTime ? taskEntry.DueDate.ToLocalTime().Date : taskEntry.DueDate.Date));
        outlookDate = taskItemEx.StartDate;
        DateTime entryStartDate = !taskEntry.HasStartDate ? new DateTime(4501, 1, 1) : (taskEntry.startDateHasTime ? taskEntry.StartDate.ToLocalTime().Date : taskEntry.StartDate.Date);
        bool startMatches = outlookDate == entryStartDate;
        // For regenerating tasks, Outlook's start date may hold the service due date, so that
        // pairing also counts as a start-date match.
        if (!startMatches && taskEntry.recurrenceType == PIRecurrenceEnum.PIRecurrenceRegeneration)
        {
          DateTime startDate = taskItemEx.StartDate;
          DateTime date = !taskEntry.HasDueDate ? new DateTime(4501, 1, 1) : (taskEntry.dueDateHasTime ? taskEntry.DueDate.ToLocalTime().Date : taskEntry.DueDate.Date);
          startMatches = startDate == date;
        }
        // A candidate is accepted only if its date and recurrence flag match and it is not already
        // linked to another sync entry. This keeps one Outlook task from being paired with two
        // service tasks.
        if (dueMatches | startMatches && taskEntry.IsRepeating == taskItemEx.IsRecurring && syncTable.FindByOutlookGoogleID(taskItemEx.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId) == null)
          return taskItemEx;
      }
      return null;
    }

    /// <summary>
    /// Returns false when either item is null or the link lacks an ID. Otherwise it returns true
    /// only if the Outlook side and the service side both differ from their stored timestamps, and
    /// it logs all four times in that case.
    /// </summary>
    public bool IsCollision(PITask entry, TaskItemEx taskItem, SyncEntry syncEntry)
    {
      bool collision = false;
      if (entry == null || taskItem == null)
        return false;
      // A link missing either ID cannot be in conflict.
      if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
        return false;
      DateTimeFormatInfo dateTimeFormat = new CultureInfo("en-US", false).DateTimeFormat;
      // A conflict exists only when both sides changed since the last sync.
      if (IsModified(syncEntry, taskItem) && IsModified(syncEntry, entry))
        collision = true;
      if (collision)
      {
        EventLogger.Trace("=================================================================");
        EventLogger.Trace("Outlook Item Modified   = " + taskItem.LastModificationTime.ToString("s"));
        EventLogger.Trace("Outlook Item Sync       = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));
        EventLogger.Trace("Informant Item Modified = " + entry.lastUpdated.ToString("s"));
        EventLogger.Trace("Informant Item Sync     = " + syncEntry.GOOGLE_LASTUPDATE.ToString("s"));
        EventLogger.Trace("=================================================================");
      }
      EventLogger.Trace("Results = " + collision.ToString());
      return collision;
    }

    /// <summary>
    /// The comparison is strict. Example: Outlook and service both at 10:00:00 UTC means neither
    /// side counts as newer, so the caller skips the item.
    /// </summary>
    public bool IsOutlookEntryNewer(PITask entry, TaskItemEx taskItem)
    {
      EventLogger.Trace(string.Format("Criteria: Informant [{0}] Outlook [{1}]", entry.lastUpdated.ToString("s"), taskItem.LastModificationTime.ToUniversalTime().ToString("s")));
      return taskItem.LastModificationTime.ToUniversalTime() > entry.lastUpdated;
    }

    /// <summary>
    /// This is the mirror of IsOutlookEntryNewer and is also strict, so equal times return false.
    /// </summary>
    public bool IsInformantTaskNewer(PITask entry, TaskItemEx taskItem)
    {
      EventLogger.Trace(string.Format("Criteria: Informant [{0}] Outlook [{1}]", entry.lastUpdated.ToString("s"), taskItem.LastModificationTime.ToUniversalTime().ToString("s")));
      return taskItem.LastModificationTime.ToUniversalTime() < entry.lastUpdated;
    }

    /// <summary>
    /// Writes a service task into Outlook. A new item is created in the folder with its reminder
    /// off. Subject, categories, dates, recurrence, category mappings, reminders, importance,
    /// status, sensitivity, body and user fields are then set in that order, and the item is saved
    /// once at the end. Field setters run on the live Outlook item, so a later step can overwrite
    /// an earlier one, as the category and date steps do.
    /// </summary>
    private TaskItemEx UpsertOutlookTask(PITask entry, MAPIFolder folder, TaskItemEx taskItem, TaskFeedMapping feedMapping, bool newEntry)
    {
      EventLogger.Trace("Updating Task [" + entry.title + "]");
      if (taskItem == null)
      {
        taskItem = new TaskItemEx((_TaskItem) folder.Items.Add("IPM.Task"));
        taskItem.ReminderSet = false;
      }
      // A service priority code is written back as a "code:title" subject prefix.
      // UpsertInformantTask strips it again with its regex.
      if (!string.IsNullOrEmpty(entry.fcPriority))
        taskItem.Subject = string.Format("{0}:{1}", entry.fcPriority, entry.title);
      else
        taskItem.Subject = entry.title;
      // The mapping's categories are merged into the item's when the mapping has any and either of
      // two cases holds: the item is new with AssignCategoresToNewItems, or FilterByCategory is on
      // without RestrictByCategory and an assign flag is set. Categories already present are not
      // added twice.
      if (((feedMapping.AssignCategoresToNewItems && newEntry) || (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory)) && (feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores) && (feedMapping.Categories != null && feedMapping.Categories.Length > 0))
      {
        StringCollection stringCollection = ParseUtil.SplitString(taskItem.Categories);
        for (int index = 0; index < feedMapping.Categories.Length; ++index)
        {
          if (!ParseUtil.Contains(stringCollection, feedMapping.Categories[index]))
            stringCollection.Add(feedMapping.Categories[index]);
        }
        // Example: existing "A" plus mapped "B", with a current-culture list separator of ",",
        // gives "A,B". The first item gets no leading separator.
        string categories = null;
        foreach (string category in stringCollection)
        {
          if (categories != null)
            categories += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
          categories += category;
        }
        taskItem.Categories = categories;
      }
      // A date-only service start is used as its calendar date, and a timed one is converted to
      // local time. A missing start resets the item to 4501 unless it is already there.
      if (entry.HasStartDate)
        taskItem.StartDate = !entry.startDateHasTime ? entry.StartDate.Date : entry.StartDate.ToLocalTime();
      else if (taskItem.StartDate.Year != 4501)
        taskItem.StartDate = new DateTime(4501, 1, 1);
      // The due date is applied only if it is not before the start date, because Outlook does not
      // allow due before start.
      if (entry.HasDueDate && (!entry.HasStartDate || !(entry.DueDate < entry.StartDate)))
        taskItem.DueDate = !entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime();
      else if (taskItem.DueDate.Year != 4501 && !entry.HasStartDate)
        taskItem.DueDate = new DateTime(4501, 1, 1);
      // A completed service task clears recurrence, so Outlook does not generate a new occurrence.
      if (entry.Completed)
        taskItem.ClearRecurrencePattern();
      if (entry.IsRepeating && !entry.Completed)
      {
        RecurrencePattern recurrencePattern = taskItem.GetRecurrencePattern();
        recurrencePattern.Regenerate = entry.recurrenceType == PIRecurrenceEnum.PIRecurrenceRegeneration;
        if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleDaily)
          recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursDaily;
        else if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleWeekly)
          recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
        else if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleMontly)
          recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursMonthly;
        else if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleYearly)
          recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursYearly;
        // Example: a fixed yearly service interval of 2 becomes an Outlook interval of 24. Daily,
        // weekly and monthly intervals, and every regenerating interval, are copied unchanged.
        if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleDaily || entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleWeekly || (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleMontly || recurrencePattern.Regenerate))
          recurrencePattern.Interval = entry.recurrence.interval;
        else if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleYearly)
          recurrencePattern.Interval = entry.recurrence.interval * 12;
        if (entry.recurrence.nthWeekDays != null && entry.recurrence.nthWeekDays.Length > 0)
        {
          if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleMontly)
            recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursMonthNth;
          if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleYearly)
            recurrencePattern.RecurrenceType = OlRecurrenceType.olRecursYearNth;
          // A week number of -1 means the last week of the month, which Outlook stores as Instance
          // 5. Only the first nth-weekday sets the instance, and every entry adds its day to
          // daysOfWeek.
          recurrencePattern.Instance = entry.recurrence.nthWeekDays[0].weekNumber == -1 ? 5 : entry.recurrence.nthWeekDays[0].weekNumber;
          // This overwrites daysOfWeek on the service task object so that the weekday mask below
          // picks up the nth-weekday days.
          entry.recurrence.daysOfWeek = new int[entry.recurrence.nthWeekDays.Length];
          for (int index = 0; index < entry.recurrence.nthWeekDays.Length; ++index)
            entry.recurrence.daysOfWeek[index] = entry.recurrence.nthWeekDays[index].dayOfWeek;
        }
        if (entry.recurrence.daysOfWeek != null)
        {
          // The mask starts from no days, so weekdays no longer in the service task are cleared.
          OlDaysOfWeek olDaysOfWeek = 0;
          // The service numbers weekdays 1 = Sunday to 7 = Saturday. DayOfWeekToPIDayOfWeek
          // performs the reverse mapping.
          if (entry.recurrence.daysOfWeek.Contains(1))
            olDaysOfWeek |= OlDaysOfWeek.olSunday;
          if (entry.recurrence.daysOfWeek.Contains(2))
            olDaysOfWeek |= OlDaysOfWeek.olMonday;
          if (entry.recurrence.daysOfWeek.Contains(3))
            olDaysOfWeek |= OlDaysOfWeek.olTuesday;
          if (entry.recurrence.daysOfWeek.Contains(4))
            olDaysOfWeek |= OlDaysOfWeek.olWednesday;
          if (entry.recurrence.daysOfWeek.Contains(5))
            olDaysOfWeek |= OlDaysOfWeek.olThursday;
          if (entry.recurrence.daysOfWeek.Contains(6))
            olDaysOfWeek |= OlDaysOfWeek.olFriday;
          if (entry.recurrence.daysOfWeek.Contains(7))
            olDaysOfWeek |= OlDaysOfWeek.olSaturday;
          recurrencePattern.DayOfWeekMask = olDaysOfWeek;
        }
        // Only the first listed month is used, and only for yearly rules with a positive month.
        if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleYearly && entry.recurrence.monthsOfYear != null && (entry.recurrence.monthsOfYear.Length > 0 && entry.recurrence.monthsOfYear[0] > 0))
          recurrencePattern.MonthOfYear = entry.recurrence.monthsOfYear[0];
        if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleMontly || entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleDaily)
        {
          // DayOfMonth is taken only when there is no weekday list, because a weekday-based
          // pattern uses DayOfWeekMask instead.
          if (entry.recurrence.daysOfMonth != null && entry.recurrence.daysOfMonth.Length > 0 && entry.recurrence.daysOfMonth[0] > 0 && (entry.recurrence.daysOfWeek == null || entry.recurrence.daysOfWeek.Length == 0))
            recurrencePattern.DayOfMonth = entry.recurrence.daysOfMonth[0];
        }
        // The pattern starts on the local calendar day of the start date, or of the due date when
        // there is no start.
        if (entry.HasStartDate)
          recurrencePattern.PatternStartDate = !entry.startDateHasTime ? entry.StartDate.Date : entry.StartDate.ToLocalTime().Date;
        else if (entry.HasDueDate)
          recurrencePattern.PatternStartDate = !entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime().Date;
        // A year of 1 is DateTime's default value, meaning no end date was given, so the pattern
        // end is left open.
        if (entry.recurrence.EndDate.Year != 1)
          recurrencePattern.PatternEndDate = entry.recurrence.EndDate;
        recurrencePattern.Regenerate = entry.recurrenceType == PIRecurrenceEnum.PIRecurrenceRegeneration;
        // Interval is set a second time after the pattern dates are assigned. Because Regenerate
        // is repeated inside the condition, every regenerating pattern takes the raw interval, and
        // only fixed yearly patterns are multiplied by 12.
        if (recurrencePattern.Regenerate && (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleDaily ||
          entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleWeekly || (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleMontly || recurrencePattern.Regenerate)))
          recurrencePattern.Interval = entry.recurrence.interval;
        else if (entry.recurrence.type == PIRecurrenceRuleEnum.PIRecurrenceRuleYearly)
          recurrencePattern.Interval = entry.recurrence.interval * 12;
      }
      // The four custom category filters run in the order tag, folder, context, location. Each
      // changes the categories only if an enabled custom map exists for that field. Tags are
      // passed as the text from getTags.
      taskItem.Categories = CategoryCustomFilter(taskItem.Categories, feedMapping, TaskFeedMapping.ToodledoMappedField.Tag, _service.getTags(entry.tags));
      taskItem.Categories = CategoryCustomFilter(taskItem.Categories, feedMapping, TaskFeedMapping.ToodledoMappedField.Folder, entry.project);
      taskItem.Categories = CategoryCustomFilter(taskItem.Categories, feedMapping, TaskFeedMapping.ToodledoMappedField.Context, entry.context);
      taskItem.Categories = CategoryCustomFilter(taskItem.Categories, feedMapping, TaskFeedMapping.ToodledoMappedField.Location, entry.location);
      // The auto-sync options then replace the whole category string with the folder title, the
      // context title or the tag text, so they override the custom filters above. A folder or
      // context not found gives an empty string.
      if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Folder)
      {
        PIFolder projectFolder = _service.getFolder(entry.project);
        if (projectFolder != null)
          taskItem.Categories = projectFolder.title;
        else
          taskItem.Categories = "";
      }
      if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Context)
      {
        PIContext context = _service.getContext(entry.context);
        if (context != null)
          taskItem.Categories = context.title;
        else
          taskItem.Categories = "";
      }
      if (feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Tag)
        taskItem.Categories = _service.getTags(entry.tags);
      // Non-recurring tasks have their dates set again after the categories are applied. The due
      // date is written both before and after the start date so the pair satisfies Outlook's
      // start-not-after-due rule whichever one changes.
      if (!entry.IsRepeating)
      {
        if (entry.HasDueDate && (!entry.HasStartDate || !(entry.DueDate < entry.StartDate)))
          taskItem.DueDate = !entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime();
        else if (taskItem.DueDate.Year != 4501)
          taskItem.DueDate = new DateTime(4501, 1, 1);
        if (entry.HasStartDate && !(entry.DueDate < entry.StartDate))
          taskItem.StartDate = !entry.startDateHasTime ? entry.StartDate : entry.StartDate.ToLocalTime();
        else if (taskItem.StartDate.Year != 4501)
          taskItem.StartDate = new DateTime(4501, 1, 1);
        if (entry.HasDueDate && (!entry.HasStartDate || !(entry.DueDate < entry.StartDate)))
          taskItem.DueDate = !entry.dueDateHasTime ? entry.DueDate.Date : entry.DueDate.ToLocalTime();
      }
      // A start date with no due date is marked with year 4500 rather than 4501. On the way back,
      // UpsertInformantTask turns a 4500 due date into 4501 (no due date) when a start date
      // exists.
      if (entry.HasStartDate && !entry.HasDueDate)
        taskItem.DueDate = new DateTime(4500, 1, 1);
      // Alarms are fetched once by uid and used for both reminder steps below.
      List<PIAlarm> alarmsForEntity = _service.GetAlarmsForEntity(entry.uid);
      if (feedMapping.SyncReminders)
        taskItem.ReminderSet = alarmsForEntity != null && alarmsForEntity.Count > 0;
      // Reminder-driven sync puts the reminder at the due time, or at the due day's midnight for
      // date-only tasks, and turns it off when there is no due date. This overrides the
      // SyncReminders flag set just above.
      if (feedMapping.SyncTasksByReminderDateTime)
      {
        if (entry.HasDueDate)
        {
          taskItem.ReminderTime = entry.dueDateHasTime ? entry.DueDate.ToLocalTime() : entry.DueDate.Date;
          taskItem.ReminderSet = true;
        }
        else
          taskItem.ReminderSet = false;
      }
      // Without a service alarm, the reminder time is reset to 4501 and the reminder turned off.
      if (!feedMapping.SyncTasksByReminderDateTime && feedMapping.SyncReminders)
      {
        if (alarmsForEntity != null && alarmsForEntity.Count > 0)
        {
          // A relative alarm is mapped to the due date minus its offset. For example, a 15-minute
          // alarm on a 10:00 due time becomes a reminder at 09:45.
          if (alarmsForEntity[0].ReminderType == PIAlarm.ReminderTypeEnum.PIAlarmRelativeMinutesBefore)
            taskItem.ReminderTime = (entry.dueDateHasTime ? entry.DueDate.ToLocalTime() : entry.DueDate.Date).Subtract(alarmsForEntity[0].TimeSpanBefore);
          else
            taskItem.ReminderTime = alarmsForEntity[0].TriggerDate.ToLocalTime();
          taskItem.ReminderSet = true;
        }
        else
        {
          taskItem.ReminderTime = new DateTime(4501, 1, 1);
          taskItem.ReminderSet = false;
        }
      }
      // Priorities outside these four values leave the Outlook importance unchanged.
      if (entry.priority == PIPriorityEnum.PIPriorityHigh)
        taskItem.Importance = OlImportance.olImportanceHigh;
      else if (entry.priority == PIPriorityEnum.PIPriorityNormal || entry.priority == PIPriorityEnum.PIPriorityNone)
        taskItem.Importance = OlImportance.olImportanceNormal;
      else if (entry.priority == PIPriorityEnum.PIPriorityLow)
        taskItem.Importance = OlImportance.olImportanceLow;
      // Percent complete is copied only for open tasks, so a completed task keeps whatever Outlook
      // set.
      if (!entry.Completed)
        taskItem.PercentComplete = entry.complete;
      if (entry.Completed)
      {
        // Completion is written only on the transition to complete, so an existing completion date
        // is not overwritten.
        if (taskItem.Status != OlTaskStatus.olTaskComplete)
        {
          taskItem.Status = OlTaskStatus.olTaskComplete;
          taskItem.Complete = entry.Completed;
          taskItem.DateCompleted = entry.CompletionDate.ToLocalTime();
        }
      }
      else if (entry.action == PIActionEnum.PIActionEnumNone)
        taskItem.Status = OlTaskStatus.olTaskNotStarted;
      else if (entry.action == PIActionEnum.PIActionEnumWaiting || entry.action == PIActionEnum.PIActionEnumDone)
        taskItem.Status = OlTaskStatus.olTaskWaiting;
      else if (entry.action == PIActionEnum.PIActionEnumInProgress)
        taskItem.Status = OlTaskStatus.olTaskInProgress;
      else if (entry.action == PIActionEnum.PIActionEnumCanceled)
        taskItem.Status = OlTaskStatus.olTaskDeferred;
      else if (entry.action == PIActionEnum.PIActionEnumNextAction)
        taskItem.Status = OlTaskStatus.olTaskInProgress;
      // Sensitivities outside these four values leave the Outlook setting unchanged.
      if (entry.sensitivity == PISensitivityEnum.PISensitivityConfidential)
        taskItem.Sensitivity = OlSensitivity.olConfidential;
      else if (entry.sensitivity == PISensitivityEnum.PISensitivityNormal)
        taskItem.Sensitivity = OlSensitivity.olNormal;
      else if (entry.sensitivity == PISensitivityEnum.PISensitivityPersonal)
        taskItem.Sensitivity = OlSensitivity.olPersonal;
      else if (entry.sensitivity == PISensitivityEnum.PISensitivityPrivate)
        taskItem.Sensitivity = OlSensitivity.olPrivate;
      if (feedMapping.AllowOutlookNoteUpdates)
      {
        // The HTML note is turned into plain text. Div and br tags become line breaks, any other
        // tag is removed, and then entities are decoded.
        entry.note = entry.note ?? "";
        entry.note = entry.note.Replace("&nbsp;", " ");
        entry.note = entry.note.Replace("<div><br></div>", "\r\n");
        entry.note = entry.note.Replace("<br>", "\r\n");
        entry.note = entry.note.Replace("<div>", "\r\n");
        entry.note = Regex.Replace(entry.note, "<.*?>", string.Empty);
        taskItem.Body = ParseUtil.DecodeHtml(entry.note);
      }
      // Each mapped user field is written only if the mapping lists it. Status and priority are
      // stored as enum names, which UpsertInformantTask parses back. Star is stored as a bool.
      // Folder and context store their titles, or an empty string when the lookup fails, and
      // location comes from GetLocationForEntity.
      if (feedMapping.SyncOutlookUserDefinedFields)
      {
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Status))
          _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Status),
            entry.action.ToString(), typeof (string));
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Priority))
          _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Priority),
            entry.priority.ToString(), typeof (string));
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star))
          _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star),
            entry.flagged.ToString(), typeof (bool));
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Tag))
          _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Tag),
            _service.getTags(entry.tags), typeof (string));
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Folder))
        {
          PIFolder pifolder = _service.getFolder(entry.project);
          _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Folder),
            pifolder != null ? pifolder.title : "", typeof (string));
        }
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Context))
        {
          PIContext context = _service.getContext(entry.context);
          _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Context),
            context != null ? context.title : "", typeof (string));
        }
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Location))
        {
          PILocation locationForEntity = _service.GetLocationForEntity(entry.uid);
          _outlookService.SetTaskItemUserPropertyValue(folder, taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Location),
            locationForEntity != null ? locationForEntity.title : "", typeof (string));
        }
      }
      // The save happens only here, after all fields are set.
      _outlookService.SaveOutlookTask(taskItem, folder);
      return taskItem;
    }

    /// <summary>
    /// Builds or updates a service task from an Outlook item. A null entry means a new PITask is
    /// created. The given object is changed in place and returned. Enum.Parse failures and service
    /// errors from creating folders, contexts or tags propagate to the caller's per-item catch.
    /// </summary>
    private PITask UpsertInformantTask(PITask entry, TaskItemEx taskItem, TaskFeedMapping feedMapping, MAPIFolder mapiFolder)
    {
      EventLogger.Trace("Updating Task [" + taskItem.Subject + "]");
      bool isNew = false;
      if (entry == null)
      {
        isNew = true;
        entry = new PITask();
      }
      string Src = "";
      // Src is empty, so str is just the body with special characters stripped. It is cleaned
      // again into the note further down.
      string str = Src + ParseUtil.StripSpecialChars(taskItem.Body);
      // The project defaults to the list path. It may be replaced by the folder user field or the
      // category mapping below.
      if (!string.IsNullOrEmpty(feedMapping.GoogleFeedPath))
        entry.project = feedMapping.GoogleFeedPath;
      // Sensitivities outside these four values keep the task's previous value.
      if (taskItem.Sensitivity == OlSensitivity.olConfidential)
        entry.sensitivity = PISensitivityEnum.PISensitivityConfidential;
      else if (taskItem.Sensitivity == OlSensitivity.olNormal)
        entry.sensitivity = PISensitivityEnum.PISensitivityNormal;
      else if (taskItem.Sensitivity == OlSensitivity.olPersonal)
        entry.sensitivity = PISensitivityEnum.PISensitivityPersonal;
      else if (taskItem.Sensitivity == OlSensitivity.olPrivate)
        entry.sensitivity = PISensitivityEnum.PISensitivityPrivate;
      // Priority and action are reset here and then refilled from user fields or from Outlook's
      // importance and status below.
      entry.priority = PIPriorityEnum.PIPriorityNone;
      entry.action = PIActionEnum.PIActionEnumNone;
      if (feedMapping.SyncOutlookUserDefinedFields)
      {
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Priority))
        {
          string informantFieldId = GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Priority);
          // The text must be a PIPriorityEnum name, as UpsertOutlookTask writes it. An empty field
          // keeps the reset value None, so the importance fallback below fills it.
          if (!string.IsNullOrEmpty(_outlookService.GetTaskItemUserPropertyValue(taskItem, informantFieldId)))
            entry.priority = (PIPriorityEnum) Enum.Parse(typeof (PIPriorityEnum), _outlookService.GetTaskItemUserPropertyValue(taskItem, informantFieldId));
        }
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Status))
        {
          string propertyValue = _outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Status));
          // Outlook's "Cancelled" spelling is normalised to the enum's "Canceled" before parsing.
          // Any other unknown text makes Enum.Parse throw.
          if (string.CompareOrdinal(propertyValue, "Cancelled") == 0)
            propertyValue = "Canceled";
          if (!string.IsNullOrEmpty(propertyValue))
            entry.action = (PIActionEnum) Enum.Parse(typeof (PIActionEnum), propertyValue);
          else
            entry.action = PIActionEnum.PIActionEnumNone;
        }
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star))
        {
          bool result;
          string propertyValue = _outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Star));
          // "true" or "false" is parsed in either case. Any other non-empty text counts as
          // flagged, and an empty field leaves flagged unchanged.
          if (bool.TryParse(propertyValue, out result))
            entry.flagged = result ? true : false;
          else if (!string.IsNullOrEmpty(propertyValue))
            entry.flagged = true;
        }
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Tag))
        {
          entry.tags = _service.getTagIds(_outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Tag)));
          // A null result becomes an empty array, so an empty tag field clears the task's tags
          // instead of leaving them unset.
          if (entry.tags == null)
            entry.tags = new string[0];
        }
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Context))
        {
          string name = _outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Context));
          PIContext pIContext = null;
          // The context is cleared first, so an empty field removes it. A name not found on the
          // service is created.
          entry.context = null;
          if (!string.IsNullOrEmpty(name))
          {
            pIContext = _service.getContextByName(name.Trim());
            if (pIContext == null)
            {
              EventLogger.Trace("Creating Informant Context [" + name + "]");
              pIContext = _service.createContext(name.Trim());
            }
          }
          if (pIContext != null)
            entry.context = pIContext.uid;
        }
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Location))
          entry.location = _outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Location));
        if (ContainsFieldMapping(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Folder))
        {
          string name = _outlookService.GetTaskItemUserPropertyValue(taskItem, GetOutlookFieldNameFromInformantFieldId(feedMapping.FieldMapping, TaskFeedMapping.ToodledoMappedField.Folder));
          PIFolder pifolder = null;
          // The project is cleared first, so an empty folder field also discards the list-path
          // default set above. A missing folder is created.
          entry.project = null;
          if (!string.IsNullOrEmpty(name))
          {
            pifolder = _service.getFolderByName(name.Trim());
            if (pifolder == null)
              pifolder = _service.createFolder(name.Trim());
          }
          if (pifolder != null)
            entry.project = pifolder.uid;
        }
      }
      // The category mappings run only when the item has categories. A task with none keeps the
      // project, context and tags set above.
      if (!string.IsNullOrEmpty(taskItem.Categories))
      {
        if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Folder) || feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Folder)
        {
          entry.project = null;
          StringCollection stringCollection;
          if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Folder))
            stringCollection = ParseUtil.SplitString(taskItem.Categories, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, TaskFeedMapping.ToodledoMappedField.Folder));
          else
            stringCollection = ParseUtil.SplitString(taskItem.Categories);
          // Only the first category among the split items becomes the service folder or context. A
          // missing one is created.
          if (stringCollection.Count > 0 && !string.IsNullOrEmpty(stringCollection[0]))
          {
            PIFolder pifolder = _service.getFolderByName(stringCollection[0].Trim());
            if (pifolder == null)
            {
              EventLogger.Trace("Creating Informant Folder [" + stringCollection[0].Trim() + "]");
              pifolder = _service.createFolder(stringCollection[0].Trim());
            }
            entry.project = pifolder.uid;
          }
        }
        if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Context) || feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Context)
        {
          entry.context = null;
          StringCollection stringCollection;
          if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Context))
            stringCollection = ParseUtil.SplitString(taskItem.Categories, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, TaskFeedMapping.ToodledoMappedField.Context));
          else
            stringCollection = ParseUtil.SplitString(taskItem.Categories);
          if (stringCollection.Count > 0 && !string.IsNullOrEmpty(stringCollection[0]))
          {
            PIContext pIContext = _service.getContextByName(stringCollection[0].Trim());
            if (pIContext == null)
            {
              EventLogger.Trace("Creating Informant Context [" + stringCollection[0].Trim() + "]");
              pIContext = _service.createContext(stringCollection[0].Trim());
            }
            entry.context = pIContext.uid;
          }
        }
        if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Tag) || feedMapping.AutoSyncCategoryWith && feedMapping.AutoSyncCategoryWithField == TaskFeedMapping.ToodledoMappedField.Tag)
        {
          entry.tags = null;
          StringCollection stringCollection;
          List<string> stringList = new List<string>();
          if (HasCustomCategoryMappingFor(feedMapping, TaskFeedMapping.ToodledoMappedField.Tag))
            stringCollection = ParseUtil.SplitString(taskItem.Categories, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, TaskFeedMapping.ToodledoMappedField.Tag));
          else
            stringCollection = ParseUtil.SplitString(taskItem.Categories);
          // Every split category becomes a tag. A missing tag is created with the Outlook
          // category's colour, and the tag uids replace the task's tag list.
          foreach (string tag in stringCollection)
          {
            PITag pitag = _service.getTagByName(tag.Trim());
            string categoryColor = _outlookService.GetCategoryColor(tag.Trim(), mapiFolder);
            if (pitag == null)
            {
              EventLogger.Trace("Creating Informant Tag [" + tag.Trim() + "] Color [" + categoryColor + "]");
              pitag = _service.createTag(tag.Trim(), categoryColor);
            }
            // A tag's colour is updated from Outlook only when colour updates are allowed.
            if (pitag.color != categoryColor && feedMapping.AllowTagColorUpdates)
            {
              pitag.color = categoryColor;
              EventLogger.Trace("Updating Informant Tag [" + pitag.title + "] Color [" + pitag.color + "]");
              _service.Upsert(pitag);
            }
            stringList.Add(pitag.uid);
          }
          entry.tags = stringList.ToArray();
        }
      }
      entry.title = taskItem.Subject;
      // A service task never gets an empty title, but "(no title)" then goes through the prefix
      // check at the end like any title.
      if (string.IsNullOrEmpty(entry.title))
        entry.title = "(no title)";
      // Example: with a fixed due time of 17:30:00 and UseOutlookDueTime on, an Outlook due day
      // becomes that day at 17:30 local time, stored in UTC.
      if (feedMapping.SyncTasksByReminderDateTime && taskItem.ReminderSet)
      {
        entry.dueDateHasTime = true;
        entry.DueDate = taskItem.ReminderTime.ToUniversalTime();
      }
      else
      {
        // Unless the reminder drives the due date, a fixed configured due time can be applied.
        // Otherwise, an existing task keeps its current time of day on the new date.
        if (feedMapping.UseOutlookDueTime && taskItem.DueDate.Year != 4501)
        {
          entry.dueDateHasTime = true;
          entry.DueDate = new DateTime(taskItem.DueDate.Year, taskItem.DueDate.Month, taskItem.DueDate.Day, feedMapping.TaskDueTime.Hour, feedMapping.TaskDueTime.Minute, feedMapping.TaskDueTime.Second).ToUniversalTime();
        }
        else if (isNew)
        {
          entry.dueDateHasTime = false;
          entry.DueDate = taskItem.DueDate.Date;
        }
        else if (entry.dueDateHasTime)
          entry.DueDate = taskItem.DueDate.Date.Add(entry.DueDate.ToLocalTime().TimeOfDay).ToUniversalTime();
        else
          entry.DueDate = taskItem.DueDate.Date;
      }
      // The start date keeps the existing time of day the same way. A date-only start is taken as
      // the Outlook calendar date.
      if (entry.startDateHasTime)
        entry.StartDate = taskItem.StartDate.Date.Add(entry.StartDate.ToLocalTime().TimeOfDay).ToUniversalTime();
      else
        entry.StartDate = taskItem.StartDate.Date;
      // An open Outlook task sends 4501-01-01 as the completion date. A completed one sends its
      // completion time in UTC.
      entry.CompletionDate = !taskItem.Complete ? new DateTime(4501, 1, 1) : taskItem.DateCompleted.ToUniversalTime();
      entry.note = ParseUtil.CleanupNotes(str);
      entry.complete = taskItem.PercentComplete;
      // Year 4500 is the marker written by UpsertOutlookTask for start-only tasks. It is turned
      // back into the 4501 value so the service task again has no due date.
      if (entry.DueDate.Year == 4500 && entry.HasStartDate)
        entry.DueDate = new DateTime(4501, 1, 1);
      // Reminders are considered only when a due date exists. Without a due date, the task's
      // Reminder is left as it was.
      if (entry.HasDueDate)
      {
        if (feedMapping.SyncReminders && taskItem.ReminderSet)
        {
          entry.Reminder = new PIAlarm()
          {
            relativeTrigger = 0
          };
          List<PIAlarm> forEntity = _service.GetAlarmsForEntity(entry.uid);
          if (forEntity != null && forEntity.Count > 0)
            entry.Reminder = forEntity[0];
          // An existing alarm is reused when present, so its identity stays the same. The trigger
          // is set from Outlook's reminder time.
          entry.Reminder.TriggerDate = taskItem.ReminderTime.ToUniversalTime();
          entry.Reminder.relativeTrigger = 0;
        }
        else
          entry.Reminder = null;
      }
      // Importance is the fallback for priority when user fields are off, when no priority came
      // from them, or when the task has no project. In that case it overwrites a parsed priority.
      // Other importance values leave it.
      if (!feedMapping.SyncOutlookUserDefinedFields || entry.priority == PIPriorityEnum.PIPriorityNone || string.IsNullOrEmpty(entry.project))
      {
        if (taskItem.Importance == OlImportance.olImportanceHigh)
          entry.priority = PIPriorityEnum.PIPriorityHigh;
        else if (taskItem.Importance == OlImportance.olImportanceNormal)
          entry.priority = PIPriorityEnum.PIPriorityNormal;
        else if (taskItem.Importance == OlImportance.olImportanceLow)
          entry.priority = PIPriorityEnum.PIPriorityLow;
      }
      // Status is the fallback for action when user fields are off or gave no action. A completed
      // Outlook task sends action None.
      if (!feedMapping.SyncOutlookUserDefinedFields || entry.action == PIActionEnum.PIActionEnumNone)
      {
        if (taskItem.Status == OlTaskStatus.olTaskNotStarted)
          entry.action = PIActionEnum.PIActionEnumNone;
        else if (taskItem.Status == OlTaskStatus.olTaskWaiting)
          entry.action = PIActionEnum.PIActionEnumWaiting;
        else if (taskItem.Status == OlTaskStatus.olTaskInProgress)
        {
          // In-progress does not override NextAction, since both map to in-progress in Outlook.
          if (entry.action != PIActionEnum.PIActionEnumNextAction)
            entry.action = PIActionEnum.PIActionEnumInProgress;
        }
        else if (taskItem.Status == OlTaskStatus.olTaskDeferred)
          entry.action = PIActionEnum.PIActionEnumCanceled;
        else if (taskItem.Status == OlTaskStatus.olTaskComplete)
          entry.action = PIActionEnum.PIActionEnumNone;
      }
      // Recurrence is rebuilt each time, so a non-recurring or completed Outlook task sends none.
      entry.recurrence = null;
      if (taskItem.IsRecurring && !taskItem.Complete)
      {
        RecurrencePattern recurrencePattern = taskItem.GetRecurrencePattern();
        OlRecurrenceType recurrenceType = recurrencePattern.RecurrenceType;
        // The blob is read through MAPI, which only an item with a MAPI object has.
        if (recurrencePattern.Regenerate && taskItem.MAPIOBJECT != null)
        {
          short restOfRecurPattern = 0;
          // For regenerating patterns the RecurrenceType reported by Outlook is not used as is;
          // the rest of the recurrence blob is read through MAPI and its code picks daily, weekly,
          // monthly or yearly instead. Any other code keeps the type reported by the pattern.
          MAPI.GetTaskRecurrence(Marshal.GetIUnknownForObject(taskItem.MAPIOBJECT), ref restOfRecurPattern);
          if (restOfRecurPattern == 8202)
            recurrenceType = OlRecurrenceType.olRecursDaily;
          else if (restOfRecurPattern == 8203)
            recurrenceType = OlRecurrenceType.olRecursWeekly;
          else if (restOfRecurPattern == 8204)
            recurrenceType = OlRecurrenceType.olRecursMonthly;
          else if (restOfRecurPattern == 8205)
            recurrenceType = OlRecurrenceType.olRecursYearly;
        }
        entry.recurrenceType = !recurrencePattern.Regenerate ? PIRecurrenceEnum.PIRecurrenceFixed : PIRecurrenceEnum.PIRecurrenceRegeneration;
        entry.recurrence = new PIRecurrence();
        // The creation time zone is derived from the machine's standard time zone name through
        // TimeZoneMap.
        entry.recurrence.creationTz = TimeZoneMap.ToICalTimeZone(System.TimeZone.CurrentTimeZone.StandardName);
        // An interval of 0 or less becomes 1.
        entry.recurrence.interval = recurrencePattern.Interval > 0 ? recurrencePattern.Interval : 1;
        if (recurrencePattern.MonthOfYear > 0)
          entry.recurrence.monthsOfYear = new int[1]
          {
            recurrencePattern.MonthOfYear
          };
        if (recurrencePattern.DayOfMonth > 0)
          entry.recurrence.daysOfMonth = new int[1]
          {
            recurrencePattern.DayOfMonth
          };
        // The end date and occurrence count are sent only when the Outlook pattern has an end.
        if (!recurrencePattern.NoEndDate)
        {
          entry.recurrence.EndDate = recurrencePattern.PatternEndDate.ToUniversalTime();
          entry.recurrence.count = recurrencePattern.Occurrences;
        }
        if (recurrenceType == OlRecurrenceType.olRecursDaily)
          entry.recurrence.type = PIRecurrenceRuleEnum.PIRecurrenceRuleDaily;
        else if (recurrenceType == OlRecurrenceType.olRecursMonthNth || recurrenceType == OlRecurrenceType.olRecursMonthly)
          entry.recurrence.type = PIRecurrenceRuleEnum.PIRecurrenceRuleMontly;
        else if (recurrenceType == OlRecurrenceType.olRecursWeekly)
          entry.recurrence.type = PIRecurrenceRuleEnum.PIRecurrenceRuleWeekly;
        else if (recurrenceType == OlRecurrenceType.olRecursYearly || recurrenceType == OlRecurrenceType.olRecursYearNth)
        {
          entry.recurrence.type = PIRecurrenceRuleEnum.PIRecurrenceRuleYearly;
          // Yearly patterns hold their interval in months (the push to Outlook multiplies by 12),
          // so an interval of 24 becomes 2 years. Values of 11 or less are kept as they are.
          if (entry.recurrence.interval > 11)
            entry.recurrence.interval /= 12;
        }
        if (recurrenceType == OlRecurrenceType.olRecursMonthNth || recurrenceType == OlRecurrenceType.olRecursYearNth)
        {
          // Example: a mask of Monday and Wednesday with Instance 2 gives {day 2, week 2} and {day
          // 4, week 2}. Instance 5 becomes week -1, which reverses the push mapping.
          List<nthWeekDays> nthWeekDaysList = new List<nthWeekDays>();
          foreach (int num in DayOfWeekToPIDayOfWeek(recurrencePattern.DayOfWeekMask))
            nthWeekDaysList.Add(new nthWeekDays()
            {
              dayOfWeek = num,
              weekNumber = recurrencePattern.Instance > 4 ? -1 : recurrencePattern.Instance
            });
          entry.recurrence.nthWeekDays = nthWeekDaysList.ToArray();
        }
        else
          entry.recurrence.daysOfWeek = DayOfWeekToPIDayOfWeek(recurrencePattern.DayOfWeekMask);
      }
      // A leading "X9:" style prefix in the subject is moved into fcPriority and the rest becomes
      // the title, matching how UpsertOutlookTask builds the subject.
      Match match = Regex.Match(entry.title, "^([A-z][0-9])\\s*:(.*)");
      // Example: "A1: Call" gives fcPriority "A1" and title " Call". The space after the colon
      // stays in the title because only whitespace before the colon is consumed.
      if (match.Success)
      {
        entry.fcPriority = match.Groups[1].Value;
        entry.title = match.Groups[2].Value;
      }
      // An existing recurring task completed in Outlook is sent without recurrence.
      if (!isNew && taskItem.IsRecurring && taskItem.Complete)
        entry.recurrence = null;
      return entry;
    }

    /// <summary>
    /// Example: a mask of 2 | 8 = 10 gives [2, 4], meaning Monday and Wednesday. An empty mask
    /// gives an empty array.
    /// </summary>
    private int[] DayOfWeekToPIDayOfWeek(OlDaysOfWeek daysOfWeek)
    {
      List<int> intList = new List<int>();
      // Outlook's mask bits run from Sunday = 1 to Saturday = 64, and they map to service days
      // 1–7.
      if (((int) daysOfWeek & 1) == 1)
        intList.Add(1);
      if (((int) daysOfWeek & 2) == 2)
        intList.Add(2);
      if (((int) daysOfWeek & 4) == 4)
        intList.Add(3);
      if (((int) daysOfWeek & 8) == 8)
        intList.Add(4);
      if (((int) daysOfWeek & 16) == 16)
        intList.Add(5);
      if (((int) daysOfWeek & 32) == 32)
        intList.Add(6);
      if (((int) daysOfWeek & 64) == 64)
        intList.Add(7);
      return intList.ToArray();
    }

    /// <summary>
    /// Returns the Outlook field name of the first map entry for the given service field, or null
    /// when there is none. Callers check ContainsFieldMapping first.
    /// </summary>
    private string GetOutlookFieldNameFromInformantFieldId(IEnumerable<TaskFeedMapping.TaskFieldMap> fieldList, TaskFeedMapping.ToodledoMappedField fieldName)
    {
      foreach (TaskFeedMapping.TaskFieldMap field in fieldList)
      {
        if (field.ToodledoFieldName == fieldName)
          return field.OutlookFieldName;
      }
      return null;
    }

    private bool ContainsFieldMapping(IEnumerable<TaskFeedMapping.TaskFieldMap> fieldList, TaskFeedMapping.ToodledoMappedField fieldName)
    {
      foreach (TaskFeedMapping.TaskFieldMap field in fieldList)
      {
        if (field.ToodledoFieldName == fieldName)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Only enabled maps count here, while GetCustomCategoryMatchChar returns the match string of
    /// the first map for the field whether it is enabled or not.
    /// </summary>
    private bool HasCustomCategoryMappingFor(TaskFeedMapping feedMapping, TaskFeedMapping.ToodledoMappedField fieldType)
    {
      foreach (TaskFeedMapping.TaskCategoryCustomMap categoryCustomMap in feedMapping.AutoSyncCategoryCustomMap)
      {
        if (categoryCustomMap.enabled && categoryCustomMap.fieldType == fieldType)
          return true;
      }
      return false;
    }

    private string GetCustomCategoryMatchChar(IEnumerable<TaskFeedMapping.TaskCategoryCustomMap> mapList, TaskFeedMapping.ToodledoMappedField fieldType)
    {
      foreach (TaskFeedMapping.TaskCategoryCustomMap map in mapList)
      {
        if (map.fieldType == fieldType)
          return map.matchChar;
      }
      return null;
    }

    /// <summary>
    /// Candidates come from FindTasks by subject within the list. The first one that passes the
    /// recurrence, title and date checks and is not yet linked is returned, otherwise null. Titles
    /// are compared trimmed and ignoring case.
    /// </summary>
    public PITask FindInformantTask(string subject, bool recurring, DateTime dueDate, DateTime startDate, TaskFeedMapping feedMapping, SyncTable syncTable)
    {
      EventLogger.Trace("Criteria: Subject [" + subject + "] Due Date [" + dueDate.ToString("s") + "] Start Date [" + startDate.ToString("s") + "]");
      List<PITask> pitaskList = _service.FindTasks(subject, feedMapping.GoogleFeedPath);
      foreach (PITask pitask in pitaskList)
      {
        if (pitask.IsRepeating == recurring)
        {
          // Service dates are reduced to local calendar days and a missing date becomes
          // 4501-01-01, matching how Outlook stores an unset date.
          bool dueMatches = dueDate == (!pitask.HasDueDate ? new DateTime(4501, 1, 1) : (pitask.dueDateHasTime ? pitask.DueDate.ToLocalTime().Date : pitask.DueDate.Date));
          bool startMatches = startDate == (!pitask.HasStartDate ? new DateTime(4501, 1, 1) : (pitask.startDateHasTime ? pitask.StartDate.ToLocalTime().Date : pitask.StartDate.Date));
          // A start-date match counts only when the service task has no due date. A task already
          // linked in the sync table is never returned, so two Outlook tasks cannot claim it.
          if (string.Compare(pitask.title.Trim(), subject.Trim(), true) == 0 && (dueMatches || startMatches && !pitask.HasDueDate) && syncTable.FindByGoogleID(feedMapping.FeedId, pitask.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId) == null)
            return pitask;
        }
      }
      return null;
    }

    /// <summary>
    /// Replaces the categories that belong to one mapped field. IDs for folder and context are
    /// resolved to titles, and a location is looked up by name. Unknown values become empty, which
    /// only removes the old categories. With no enabled map for the field, the input is returned
    /// unchanged.
    /// </summary>
    private string CategoryCustomFilter(string categories, TaskFeedMapping feedMapping, TaskFeedMapping.ToodledoMappedField fieldType, string sourceValue)
    {
      if (HasCustomCategoryMappingFor(feedMapping, fieldType))
      {
        if (fieldType == TaskFeedMapping.ToodledoMappedField.Folder)
        {
          PIFolder folder = _service.getFolder(sourceValue);
          sourceValue = folder != null ? folder.title : "";
        }
        else if (fieldType == TaskFeedMapping.ToodledoMappedField.Context)
        {
          PIContext context = _service.getContext(sourceValue);
          sourceValue = context != null ? context.title : "";
        }
        else if (fieldType == TaskFeedMapping.ToodledoMappedField.Location)
        {
          PILocation location = _service.getLocationByName(sourceValue);
          sourceValue = location != null ? location.title : "";
        }
        StringCollection stringCollection = ParseUtil.SplitString(categories);
        StringCollection list = ParseUtil.RemoveItemsThatStartWith(stringCollection, GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, fieldType));
        // Earlier categories that start with the match prefix are removed first, and then the
        // current values are added. This keeps the mapped field from piling up stale values.
        if (!string.IsNullOrEmpty(sourceValue))
          list = ParseUtil.AppendItems(list, sourceValue.Split(','), GetCustomCategoryMatchChar(feedMapping.AutoSyncCategoryCustomMap, fieldType));
        // The list is joined with the first character of the first system separator. Example: a
        // match string "@" with old "@Home" and a new value "Work" removes "@Home" and then
        // appends "Work" through AppendItems.
        return ParseUtil.Tokenize(list, ParseUtil.GetSystemSeparatorList()[0][0]);
      }
      return categories;
    }
  }
}
