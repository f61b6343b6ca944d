/*
 * Synchronizes one calendar mapping in both directions between an Outlook folder and a service
 * calendar reached through PIService, pairing items through SyncTable rows that hold both IDs and
 * both last-update stamps. UpdateOutlookEvents reads service events, matches each to an
 * appointment by its stored row or by FindOutlookAppointment, and writes it with
 * UpsertOutlookEvent. UpdateInformantEvents walks the folder's appointments, fills events with
 * UpsertInformantEvent, queues them and sends them in batches of 25 through the private batch
 * methods. In both directions, row IDs still left in entryIds after the loop name items that were
 * not seen again, and these are offered for deletion when deletes are allowed. The m_bAbortSync
 * flag is cleared near the start of each pass and checked for every item, and progress, errors,
 * collisions and delete prompts go out through the four events.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ObjectCache;
using Microsoft.Office.Interop.Outlook;
using PocketInformantLib;
using torralia.core.configuration;
using torralia.core.Utility;
using torralia.core.utility;
using Exception = System.Exception;

namespace torralia.core
{
	/// <summary>
	/// Holds one OutlookService wrapper and one PIService for its whole lifetime. Both sync
	/// directions share these, plus the abort flag and ActiveSubject, so two passes on the same
	/// instance should not run at once.
	/// </summary>
	public class CalendarInformantController : IController
	{
		/// <summary>
		/// Raised by AbortCurrentSync and cleared by each sync method. It is checked before every
		/// item, in both error handlers and before the delete phases, so setting it stops the
		/// running pass at its next check with a false result.
		/// </summary>
		private bool m_bAbortSync;
		/// <summary>
		/// Title or subject of the item being processed right now. The error handlers pass it to
		/// OnError so the handler can name the item that failed.
		/// </summary>
		private string m_activeSubject;
		private readonly OutlookService _outlookService;
        /// <summary>
        /// Every service read, batch write, tag, alarm, location and attendee lookup in this class
        /// goes through this single instance.
        /// </summary>
        private PIService _service;
		
		public string ActiveSubject
		{
			get { return m_activeSubject; }
			set { m_activeSubject = value; }
		}

		/// <summary>
		/// Raised only from the two DeleteEvent overloads, and only when they are called with
		/// confirmation on. The handler can clear the ref flag to veto the delete.
		/// </summary>
		public event OnDeleteItemHandler OnDelete;
		/// <summary>
		/// Receives each per-item failure other than a credential failure. Its ref bTryAgain starts
		/// as true, and true ends the pass with false; a handler that sets it to false lets the
		/// loop move on to the next item.
		/// </summary>
		public event OnCalendarErrorHandler OnError;
		/// <summary>
		/// Receives a message, an optional subject, and a position and total for progress. It is
		/// only reported, never read back.
		/// </summary>
		public event OnStatusEventHandler OnStatus;
		/// <summary>
		/// Invoked directly on every collision when OverwriteOlderEntries is off, so a handler has
		/// to be attached in that setup. The ref ConflictResolve starts as SkipOver and the handler
		/// may change it.
		/// </summary>
		public event OnCalendarGenericCollisionHandler OnCollision;

		/// <summary>
		/// Only raises the flag. Rows already written in the SyncTable stay written; the running
		/// loop returns false at its next check, and the deletion phase does not run.
		/// </summary>
		public void AbortCurrentSync()
		{
			EventLogger.TraceEntry();
			m_bAbortSync = true;
		}

		#region Constructors

		/// <param name="outlook"></param>
		/// <param name="service"></param>
		public CalendarInformantController(Microsoft.Office.Interop.Outlook._Application outlook, PIService service)
		{
			// Wraps the Outlook application in a new OutlookService. The PIService is stored as
			// given and is later ended by the finalizer.
			m_bAbortSync = false;
			_outlookService = new OutlookService(outlook);
			_service = service;
		}

		~CalendarInformantController()
		{
			// Ends the service session when the controller is collected, if a service was
			// supplied.
			if (_service != null)
			{
				_service.SessionEnd();
			}
		}

		#endregion

		public static void ValidateAccount(Microsoft.Office.Interop.Outlook._Application outlook, UserSettings userSettings, CalendarFeedMapping feedMapping)
		{
			// Checks credentials by building a separate service over a per-user JSON cache folder
			// under WorkingDir\Cache\PocketInformant and calling Authenticate. Any failure is
			// rethrown as a plain Exception that carries only the inner message, so callers cannot
			// tell failure kinds apart by type.
			try
			{
                // The cache is disposed when the using block ends, which is right after
                // authentication, whether it succeeds or throws.
                using (var cache = new JsonObjectCache(System.IO.Path.Combine(Controller.WorkingDir,"Cache\\PocketInformant", feedMapping.Username),JsonObjectCache.CacheMode.Mobile,"cache"))
				{
                     var context = new PISessionContext();
                      context.Credentials = new NetworkCredential(feedMapping.Username, feedMapping.Password);
                      context.Cache = cache;
                      var service = new PIService(context);
                        service.Proxy = Controller.Proxy;
						service.Authenticate(false);
				}
			}
			catch (Exception ex)
			{
                throw new System.Exception("Operation failed (" + ex.Message + ")");
			}
		}

		public List<PICalendar> GetCalendars()
		{
		    // Refreshes the service cache before reading the calendar list. SessionEnd runs in
		    // finally, so the session is ended even when the refresh or the read throws.
		    try
		    {
                _service.RefreshCache(false, false, false);
		        var calendars = _service.getCalendars(true);
		        return calendars;
		    }
		    finally
		    {
		        _service.SessionEnd();
		    }
		}

		/// <summary>
		/// Update items within the given range
		/// </summary>
		/// <param name="startTime">Starting point to sync from</param>
		/// <param name="endTime">End point to sync to</param>
		/// <param name="syncTable">The internal database of item mappings</param>
		/// <param name="feedMapping">The Calendar sync mapping being sync'ed</param>
		/// <returns>Whether or not the update was successful</returns>
		public bool UpdateOutlookEvents(DateTime startTime, DateTime endTime, SyncTable syncTable, CalendarFeedMapping feedMapping)
		{
			EventLogger.TraceEntry();

			// Deletions are switched off on the mapping object when Controller reports no
			// registration, so the deletion phase below is skipped.
			if (!Controller.IsRegistered())
				feedMapping.AllowDeletes = false;

			if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
			{
				throw new Exception("No Outlook calendar folder selected for mapping.");
			}
			// Cleared here so that an abort left over from an earlier pass does not stop this one.
			// A folder that cannot be opened still throws right after.
			m_bAbortSync = false;
			var folderEntry = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
			if (folderEntry == null)
			{
				throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Informant Calendar"));
			}
			// Row IDs of every mapping row for this feed. Each event handled below removes its own
			// row, so rows left at the end belong to events the service no longer returned, and
			// these become delete candidates.
			IList<long> entryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Informant CalID   = " + feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Folder    = " + folderEntry.FolderPath);
            EventLogger.Trace("Sync Entries      = " + (entryIds.Count).ToString());
            EventLogger.Trace("=================================================================");

			var itemsDeleted = 0;
			var itemsUpdated = 0;
			var itemsAdded = 0;
			var itemsRead = 0;

			OnStatus?.Invoke("Reading Informant events ...", "...", 0, 0);

			List<PIEvent> eventFeed;
			string calendarUid = feedMapping.GoogleFeedPath;
			try
			{
				// The exact pair DateTime(1,1,1) and DateTime(4501,1,1) asks for the whole
				// calendar. Any other pair is widened to whole days: a start at 14:00 on day 5 and
				// an end at 09:00 on day 7 become 00:00 on day 5 through 23:59:59 on day 7.
				if (startTime.CompareTo(new DateTime(1,1,1)) == 0 && 
                    endTime.CompareTo(new DateTime(4501,1,1)) == 0)
				{
					eventFeed = _service.GetEvents(calendarUid);
				}
				else 
				{
					DateTime after = startTime.Date;
					DateTime before = new DateTime(endTime.Year, endTime.Month, endTime.Day, 23, 59, 59, DateTimeKind.Unspecified);
					EventLogger.Trace("Range: {0} {1}", after, before);
					eventFeed = _service.GetEvents(calendarUid, after, before);
				}
			}
			catch (Exception ex)
			{
				// Read failures are logged and rethrown unchanged, so the caller sees the
				// service's own exception and no Outlook item has been touched yet.
				EventLogger.Trace("Error reading Informant events. " + ex.Message);
				throw;
			}

			// Declared outside the loop because the deletion phase reuses it after the loop ends.
			Microsoft.Office.Interop.Outlook._AppointmentItem apptItem = null;

			var index = 0;
			foreach (var eventEntry in eventFeed)
			{
				// An abort returns at once, without the deletion phase or the summary log.
				if (m_bAbortSync)
					return false;

				SyncEntry syncEntry = null;
				try
				{
					// Set first so that any error raised later for this event is reported under
					// its title.
					ActiveSubject = eventEntry.title;

					index++;
					itemsRead++;

					OnStatus?.Invoke("Syncing Informant event ...", ActiveSubject, index, eventFeed.Count);
				
					apptItem = null;

					EventLogger.Trace("Reading sync entry ...");
					// The row is looked up by event uid, scoped to feed, calendar path and folder.
					// Null means this event has never been paired in this mapping.
					syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, eventEntry.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);

                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Calendar EntryId   : " + eventEntry.uid);
                    EventLogger.Trace("Calendar Name      : " + ActiveSubject);
                    EventLogger.Trace("=================================================================");

                    // Check to see if appt was moved within the calendar ...
                    PILocation location = _service.GetLocationForEntity(eventEntry.uid);
				    // A newer location stamp is copied onto the event, so a change of its location
				    // alone syncs the event again. It is copied on every pass, so the stamp stored
				    // then matches on the next one.
				    if (location != null && syncEntry != null && location.lastUpdated > eventEntry.lastUpdated)
				        eventEntry.lastUpdated = location.lastUpdated;

                    // An unchanged event (its stored stamp equals lastUpdated, see IsModified) is
                    // skipped. Its row is taken out of the delete candidates so its appointment
                    // survives the deletion phase.
                    if (syncEntry != null && !IsModified(syncEntry, eventEntry))
					{
						entryIds.Remove(syncEntry.ID);
						continue;
					}

                    // CONFIDENTIAL and PRIVATE events need SyncPrivateAppointments; PUBLIC and
                    // NON_BLOCKING events need SyncPublicAppointments; any other sensitivity
                    // passes. A filtered event loses its row, and because its ID also leaves
                    // entryIds, the appointment already in Outlook is left in place.
                    if (((eventEntry.sensitivity == PISensitivityEnum.CONFIDENTIAL || 
                        eventEntry.sensitivity == PISensitivityEnum.PRIVATE) && !feedMapping.SyncPrivateAppointments) || 
                            ((eventEntry.sensitivity == PISensitivityEnum.PUBLIC || 
                            eventEntry.sensitivity == PISensitivityEnum.NON_BLOCKING) && 
                            !feedMapping.SyncPublicAppointments))
                    {
                        if (syncEntry != null)
					    {
							syncTable.RemoveEntry(syncEntry);
							entryIds.Remove(syncEntry.ID);
					    }

                        EventLogger.Trace("Skipping entry - Private/Confidential/Public Item.");
                        continue;
                    }

					// When only accepted meetings are synced, a tentative event that has attendees
					// is skipped, and any existing row for it is removed from the table.
					if ( feedMapping.OnlySyncAcceptedMeetings && 
						( eventEntry.eventStatus == PIEventStatusEnum.TENTATIVE ) &&
						eventEntry.Attendees != null && eventEntry.Attendees.Any() )
					{
						if ( syncEntry != null ) 
						{
							syncTable.RemoveEntry(syncEntry);
							continue;
						}
						EventLogger.Trace("Skipping Entry - User has not accepted appointment request. Status = " + eventEntry.eventStatus.ToString());
						continue;
					}

					apptItem = null;

                    // If entry is a recurring event or occurence:
					// 	(1) Recurring event: Occurrence (parentEvent Attribute is not USED)
					// (2) Occurrence: Exception (parentEvent Attribute is USED)
					if (syncEntry != null && eventEntry.parentEvent == null)
					{
					    try
					    {
					        // A paired top-level event is opened by its stored EntryID. If the
					        // open throws, the event is skipped for this pass and its row is kept
					        // out of the delete candidates, so an unreadable appointment is never
					        // offered for deletion.
					        apptItem = _outlookService.GetOutlookAppointment(folderEntry, syncEntry.OUTLOOK_ENTRYID);
					    }
					    catch (Exception ex)
					    {
					        EventLogger.TraceError("Failure reading Outlook appointment.", ex);
					        if (syncEntry != null)
					            entryIds.Remove(syncEntry.ID);
					        continue;
					    }
					}

					// A top-level event that has no appointment yet, either unpaired or with an
					// appointment that could not be found, is first matched against existing
					// appointments by start and subject. This keeps an event already present in
					// Outlook from being created a second time.
					if (apptItem == null && eventEntry.parentEvent == null)
					{
						if (OnStatus != null)
							OnStatus.Invoke("Searching Outlook appointments ...", null, index, eventFeed.Count);
						apptItem = FindOutlookAppointment(folderEntry, eventEntry, feedMapping, syncTable);
					}

					// A newly matched meeting that is still tentative or unanswered in Outlook is
					// left unpaired when the service event is tentative as well.
					if (apptItem != null && syncEntry == null && apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting)
					{
						if (apptItem.ResponseStatus == OlResponseStatus.olResponseTentative || apptItem.ResponseStatus == OlResponseStatus.olResponseNotResponded)
						{
							if (eventEntry.eventStatus == PIEventStatusEnum.TENTATIVE)
							{
								EventLogger.Trace("Skipping Entry - Tentative Status");
								continue;
							}
						}
					}
					_AppointmentItem parent = null;

                    // Stays MinValue for top-level events. It is only used to build the day suffix
                    // of an exception key.
                    DateTime occurrence = DateTime.MinValue;
					SyncEntry entryMapping = null;							
					// An event with parentEvent set is one instance of a recurring series. Its
					// parent's row must exist and the parent appointment must open; otherwise the
					// instance is skipped for this pass.
					if (apptItem == null && eventEntry.parentEvent != null)
					{
						entryMapping = syncTable.FindByGoogleID(feedMapping.FeedId, eventEntry.parentEvent, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
						if (entryMapping == null)
						{
							continue;
						}
						parent = _outlookService.GetOutlookAppointment(folderEntry, entryMapping.OUTLOOK_ENTRYID);
						if (parent == null)
						{
							continue;
						}
						// The parent's pattern gives access to both regular occurrences and its
						// exceptions.
						RecurrencePattern rpat = parent.GetRecurrencePattern();

                        // This should work for both TZ set and unset
                        occurrence = eventEntry.isAllDay
                          ? eventEntry.occurrence
                          : eventEntry.occurrence.ToLocalTime();

                        // GetOccurrence finds a regular instance by its start, which is local time
                        // for timed events and the stored value for all-day ones. If it throws,
                        // the series exceptions are scanned instead. A non-deleted exception whose
                        // original date falls on the same day is taken, and occurrence becomes
                        // that exception's original date; if several share the day, the last one
                        // wins.
                        try
                        {
                            EventLogger.TraceError("Occurrence = [" + eventEntry.occurrence.ToString() + "]");
                            apptItem = rpat.GetOccurrence(occurrence);
                        }
						catch (System.Exception ex1)
						{
                            // GetOccurrence doesn't work for exceptions
                            // Iterate through exceptions ...
						    EventLogger.TraceError(ex1.Message);
							apptItem = null;
							foreach (Microsoft.Office.Interop.Outlook.Exception ex2 in rpat.Exceptions)
							{
								if (!ex2.Deleted)
								{

                                    if (ex2.OriginalDate.Date == occurrence.Date)
                                    {
                                        occurrence = ex2.OriginalDate;
								        try
								        {
								            apptItem = ex2.AppointmentItem;
								        }
								        catch
								        {
								            apptItem = null;
								        }
								    }
								}
							}
							// An instance found neither among the occurrences nor among the
							// exceptions is skipped.
							if (apptItem == null)
								continue;
						}
						rpat = null;
						// A deleted service instance removes the matched Outlook instance and its
						// row. The parent row's Outlook stamp is then refreshed, because deleting
						// an instance changes the master's modification time, which would
						// otherwise be read as an Outlook-side edit on the next pass.
						if (eventEntry.isDeleted)
						{
							if (apptItem != null)
								apptItem.Delete();
							if (syncEntry != null)
								syncTable.RemoveEntry(syncEntry);

							entryMapping.OUTLOOK_LASTUPDATE = parent.LastModificationTime.ToUniversalTime();
							syncTable.Set(entryMapping, true);
							continue;
						}
					}

					// The collision check only covers paired top-level items; instances take
					// whatever the service sends.
					if (apptItem != null && syncEntry != null && eventEntry.parentEvent == null)
					{
						// A collision means both sides changed since the row's stamps. With
						// OverwriteOlderEntries, the Outlook item is kept unless the service copy
						// is strictly newer, and the row stays a non-candidate.
						if (IsCollision(eventEntry, apptItem, syncEntry))
						{
							if (feedMapping.OverwriteOlderEntries)
							{
                                // Don't Overwrite Older Entries
								if (!IsInformantEventNewer(eventEntry, apptItem))
								{
									entryIds.Remove(syncEntry.ID);
									continue;
								}
							}
							else
							{
                                // KeepOther stores the service stamp as synced, so the next pass
                                // sees only the Outlook change. SkipOver stores nothing, so the
                                // same collision comes back next time. Any other answer falls
                                // through and overwrites Outlook.
                                ConflictResolve resolve = ConflictResolve.SkipOver;
								OnCollision.Invoke(apptItem, eventEntry, ref resolve);
								if (resolve == ConflictResolve.KeepOther || resolve == ConflictResolve.SkipOver)
								{
                                    if (resolve == ConflictResolve.KeepOther && syncEntry != null)
                                    {
                                        syncEntry.GOOGLE_LASTUPDATE = eventEntry.lastUpdated;
                                        syncTable.Set(syncEntry, true);
                                    }
                                    if (syncEntry != null) 
                                        entryIds.Remove(syncEntry.ID);
                                    continue;
                                }
                            }
                        }
                    }

                    if (OnStatus != null)
                        OnStatus.Invoke("Saving Outlook appointment ...", null, index, eventFeed.Count);

					// Whether this is a create is fixed before the upsert, because afterwards
					// apptItem is no longer null; only the counters use it.
					bool createEntry = apptItem == null;
					apptItem = UpsertOutlookEvent(eventEntry, folderEntry, apptItem, feedMapping, createEntry);		
					// Saved before the row is written, so the EntryID and LastModificationTime
					// read below are the values after the save.
					apptItem.Save();
					if (createEntry) itemsAdded++;
					else itemsUpdated++;

					if (syncEntry == null)
						syncEntry = new SyncEntry();

					// Assign and/or update metadata
					syncEntry.GOOGLE_ENTRYID = eventEntry.uid;
					syncEntry.GOOGLE_ENTRYURI = eventEntry.uid;
					// Instances of a series share the master's EntryID, so an exception row is
					// keyed as EntryID + "_" + its day in yyyyMMdd form.
					// UpdateInformantEventExceptions splits on '_' to get the two parts back.
					syncEntry.OUTLOOK_ENTRYID = apptItem.RecurrenceState == OlRecurrenceState.olApptException ? apptItem.EntryID + "_" + occurrence.ToString("yyyyMMdd") : apptItem.EntryID;
					// Stored in UTC to match the first comparison in IsModified.
					syncEntry.OUTLOOK_LASTUPDATE = apptItem.LastModificationTime.ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                    syncEntry.GOOGLE_LASTUPDATE = eventEntry.lastUpdated;
                    syncEntry.OUTLOOK_FOLDERID = folderEntry.EntryID;
                    syncEntry.FEEDID = feedMapping.FeedId;

                    syncTable.Set(syncEntry, true);
                    entryIds.Remove(syncEntry.ID);

                    // After writing an instance, the parent appointment is reopened and its new
                    // modification time stored. Editing an instance changes the master, and
                    // without this the master would count as modified on the next pass.
                    if (entryMapping != null)
                    {
                        parent = _outlookService.GetOutlookAppointment(folderEntry, parent.EntryID);
                        entryMapping.OUTLOOK_LASTUPDATE = parent.LastModificationTime.ToUniversalTime();
                        syncTable.Set(entryMapping, true);
                    }

					// After a series master is saved, every other row the table relates to this
					// master's EntryID is removed, leaving the master's own row.
					if (syncEntry != null && apptItem.IsRecurring && apptItem.RecurrenceState == OlRecurrenceState.olApptMaster)
					{
						foreach (long rowId in syncTable.FindByRelatedOutlookIDs(apptItem.EntryID, feedMapping.GoogleFeedPath, folderEntry.EntryID, feedMapping.FeedId)) 
						{
							// Row IDs come back as long and are narrowed to int for the comparison
							// with SyncEntry.ID.
							int rowId2 = (int)rowId;
							if (syncEntry.ID != rowId2)
							{
								syncTable.RemoveEntry(syncTable.GetEntry(rowId2, feedMapping.FeedId));
							}
						}
					}
					apptItem = null;
					entryMapping = null;
				}
				catch (Exception ex)
				{
					// Inside a failed item, an abort ends the pass with false and credential
					// failures propagate to the caller. Everything else goes to OnError, whose
					// bTryAgain decides: true ends the pass with false, while false continues with
					// the next event.
					if (m_bAbortSync)
						return false;

				    if (ex is PocketInformantInvalidCredException) 
				        throw ex;

					 var bTryAgain = true;
					 if (OnError != null)
						 OnError.Invoke(ex, feedMapping, ActiveSubject, ref bTryAgain);

					 if (bTryAgain)
						return false;
				}
				// Reached after a handled error (bTryAgain false) and after a normal finish, so
				// the row of a processed event is never treated as a delete candidate.
				if (syncEntry != null)
					entryIds.Remove(syncEntry.ID);
			}

			// Whatever rows remain here belong to events the service no longer returned. They are
			// collected for deletion only when deletes are allowed and no abort was requested.
			if (feedMapping.AllowDeletes && entryIds.Count > 0 && !m_bAbortSync)
			{

				EventLogger.Trace("=================================================================");
				EventLogger.Trace("Deleting [" + entryIds.Count + "] Outlook appointment(s)");
				EventLogger.Trace("=================================================================");

				// The form gathers candidates either way. It is only shown as a dialog when
				// ConfirmDeletes is set.
				frmDeleteItems frmItems = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Event, folderEntry.FullFolderPath);
				for (int rowId = 0; rowId < entryIds.Count && entryIds.Count > 0; rowId++)
				{
					// Candidates are walked by index in order. A row whose appointment cannot be
					// opened is removed from the table and nothing is deleted for it.
					SyncEntry syncEntry = syncTable.GetEntry(entryIds[rowId], feedMapping.FeedId);

					apptItem = null;
					try
					{
						if (OnStatus != null)
							OnStatus.Invoke("Reading Outlook appointment ...", null, rowId + 1, entryIds.Count);
						apptItem = _outlookService.GetOutlookAppointment(folderEntry, syncEntry.OUTLOOK_ENTRYID);
					}
					catch (Exception ex)
					{
						EventLogger.TraceError("Failure while reading Outlook appointment. ", ex);
					}	
					if (apptItem == null)
					{
						if (syncEntry != null)
							syncTable.RemoveEntry(syncEntry);

						continue;
					}

					// With a day-range sync and range deletes off, appointments outside the range
					// are kept in Outlook and only lose their row. A single item is outside when
					// it starts before startTime or on or after the day after endTime, so an
					// endTime of 18:00 on day 7 gives a bound of 00:00 on day 8. A series master
					// is outside when RecurrenceOcurrsWithin finds no occurrence in the range.
					if (feedMapping.SyncUseDayRange && !feedMapping.AllowDayRangeDeletes)
					{
						EventLogger.Trace(string.Format("{0} {1} {2}", startTime, endTime, apptItem.Start));
						bool exists = false;
						if (apptItem != null && apptItem.RecurrenceState == OlRecurrenceState.olApptMaster && apptItem.IsRecurring)
						{
							exists = !_outlookService.RecurrenceOcurrsWithin(apptItem, startTime, endTime);
						}
						EventLogger.Trace("EXISTS: {0}", exists);

						if (syncEntry != null && 
							((apptItem.RecurrenceState != OlRecurrenceState.olApptMaster && (apptItem.Start < startTime || apptItem.Start >= endTime.Date.AddDays(1)))
							 || exists))
						{
							syncTable.RemoveEntry(syncEntry);
							continue;
						}
					}

					// All-day items are labeled at midnight. The label reads "[yyyy-MM-dd time]
					// Subject", with the time in the culture's short pattern and " [Occurrence]"
					// added for exception instances.
					DateTime apptStart = apptItem.AllDayEvent ? apptItem.Start.Date : apptItem.Start;

					string apptStartString = apptStart.ToString("yyyy-MM-dd") + " " + apptStart.ToString("t");
					frmItems.AddSelection("[" + apptStartString + "] " + apptItem.Subject + (apptItem.RecurrenceState == OlRecurrenceState.olApptException ? " [Occurrence]" : ""), apptItem, Controller.IsDuplicate(syncTable, syncEntry));
				}

				// The selection is read before any dialog, so without ConfirmDeletes the form's
				// initial selection is used as it is. A dialog closed without OK clears it, and
				// then nothing is deleted.
				List<frmDeleteItems.DeleteEntry> aDeleteSelection = frmItems.GetSelection();
				if (feedMapping.ConfirmDeletes && aDeleteSelection.Count > 0)
				{
					var results = frmItems.ShowDialog();

					if (results == DialogResult.OK)
					{
						aDeleteSelection = frmItems.GetSelection();
					}
					else
					{
						aDeleteSelection.Clear();
					}
				}

				if (aDeleteSelection.Count > 0)
				{
					// The total covers every listed item and is only used for progress.
					int totalSelected = frmItems.GetItemCount();
					int currentSelected = 0;
					foreach (var entry in aDeleteSelection)
					{
						try
						{
							// Rows are looked up again by the appointment's EntryID. An item the
							// user unticked keeps its appointment but loses its row, so it is not
							// offered again.
							apptItem = entry.Object as _AppointmentItem;
							if (m_bAbortSync)
								return false;

							var syncEntry = syncTable.FindByOutlookGoogleID(apptItem.EntryID, feedMapping.GoogleFeedPath, folderEntry.EntryID, feedMapping.FeedId);							
							if (!entry.Delete)
							{
								if (syncEntry != null)
									syncTable.RemoveEntry(syncEntry);
								continue;
							}

							if (OnStatus != null)
								OnStatus.Invoke("Deleting Outlook appointment ...", apptItem.Subject, ++currentSelected, totalSelected);

							if (syncEntry != null)
							{
								 // Deletes without an OnDelete prompt, since confirmation happened
								 // in the dialog. The row is removed and the counter raised only
								 // when Outlook's Delete succeeded.
								 if (DeleteEvent(apptItem, false))
								 {
								 	 itemsDeleted++;
								 	 syncTable.RemoveEntry(syncEntry);
								 }
							}
						}
						catch (Exception ex)
						{
							EventLogger.TraceError("Failure while deleting task. ", ex);
						}		
					}
				}
			}

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Items Read    = " + itemsRead.ToString());
            EventLogger.Trace("Items Deleted = " + itemsDeleted.ToString());
            EventLogger.Trace("Items Added   = " + itemsAdded.ToString());
            EventLogger.Trace("Items Updated = " + itemsUpdated.ToString());
            EventLogger.Trace("=================================================================");

			// True even when some items were skipped through OnError with bTryAgain false; false
			// is reserved for aborts and for errors the handler chose not to continue past.
			return true;
		}


		/// <summary>
		///   Update items within the given range
		/// </summary>
		/// <param name="startTime">Starting point to sync from</param>
		/// <param name="endTime">End point to sync to</param>
		/// <param name="syncTable">The internal database of item mappings</param>
		/// <param name="feedMapping">The Calendar sync mapping being sync'ed</param>
		/// <returns>Whether or not the update was successful</returns>
		public bool UpdateInformantEvents(DateTime startTime, DateTime endTime, SyncTable syncTable, CalendarFeedMapping feedMapping)
		{
			EventLogger.TraceEntry();

			// Same registration rule as the other direction: without it, nothing is deleted in the
			// service.
			if (!Controller.IsRegistered())
				feedMapping.AllowDeletes = false;

			if (string.IsNullOrEmpty(feedMapping.OutlookFolderId))
			{
				throw new Exception("No Outlook calendar folder selected for mapping.");
			}
			// Cleared only after the folder ID check passes; a missing folder still throws below.
			m_bAbortSync = false;

			MAPIFolder folder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

			if (folder == null)
			{
				throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Informant Calendar"));
			}
			// Here the rows left at the end belong to events whose appointment was not seen in
			// this pass.
			IList<long> entryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId); 

			if (OnStatus != null)
				OnStatus.Invoke("Searching Outlook appointments ...", null, 0, 0);

			// Appointments of the mapped folder for the given range, iterated directly below.
			Microsoft.Office.Interop.Outlook.Items folderAppointments = _outlookService.GetOutlookEvents(folder, startTime, endTime, true);

			// If work calendar contains recurring items, the count will always be int32 max, 
			// so manually iterate the count instead ...
			long countOfResults = folderAppointments.Count;
			// The count only feeds the progress totals, so a slow manual count is accepted just
			// for the oversized case.
			if (countOfResults > 20000000)
			{
				countOfResults = 0;
				foreach (var item in folderAppointments)
				{
					countOfResults++;
				}
			}

            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Informant Calendar = " + feedMapping.GoogleFeedPath);
            EventLogger.Trace("Outlook Folder     = " + folder.FolderPath);
            EventLogger.Trace("Sync Entries       = " + (entryIds.Count).ToString());
            EventLogger.Trace("=================================================================");
			// Kept across iterations so the previous COM reference can be released at the top of
			// the next one.
			_AppointmentItem apptItem = null;
			var itemsRead = 0;
			var itemsDeleted = 0;
			var itemsUpdated = 0;
			var itemsAdded = 0;

            // Events and exceptions are not sent one at a time. They are queued here and sent in
            // batches after the loop, and the batch results write the stamps and rows for inserts.
            List<PIEvent> insertInformantEvents = new List<PIEvent>();
            List<PIEvent> updateInformantEvents = new List<PIEvent>();
            List<PIEventException> insertInformantEventExceptions = new List<PIEventException>();
            List<PIEventException> updateInformantEventExceptions = new List<PIEventException>();
            List<SyncEntry> syncEntriesCreated = new List<SyncEntry>();
            // Collects rows whose service event was deleted by the category filter below. The
            // delete phase checks it before its Outlook existence test.
            List<SyncEntry> syncEntriesUpdated = new List<SyncEntry>();

			foreach (_AppointmentItem item in folderAppointments)
			{
				if (m_bAbortSync)
					return false;

                PIEvent eventEntry = null;
				SyncEntry syncEntry = null;
				itemsRead++;
				// Get subjects of all visible items in the default Calendar folder.
				try
				{
					// The previous item is released at the top of the next iteration, not at the
					// end, so every continue path still gets it released.
					if (apptItem != null)
					{
						// Outlook's items are COM objects; a managed stand-in has nothing to release.
						if (Marshal.IsComObject(apptItem))
							Marshal.FinalReleaseComObject(apptItem);
						apptItem = null;
					}
					
					apptItem = item;
					if (apptItem == null)
					{
						EventLogger.Trace("Folder contains an unsupported object type");
						continue;
					}

					// Skip if the event was updated by a merge
                    if (insertInformantEvents.Count(a => a.refid == apptItem.EntryID) > 0)
					    continue;

					// Re-obtain the appointment because Categories and attendees wont be in
					// the collection unless we re-read it here ...
					try
					{
					    // A null result or a failed read skips the appointment for this pass. This
					    // happens before its row is looked up, so entryIds is not touched.
					    apptItem = _outlookService.GetOutlookAppointment(folder, apptItem.EntryID);
                        if (apptItem == null)
                            throw new Exception("Appointment not found.");

                        EventLogger.Trace("=================================================================");
                        EventLogger.Trace("Appointment EntryId   : " + apptItem.EntryID);
                        EventLogger.Trace("Appointment Subject   : " + apptItem.Subject);
                        EventLogger.Trace("Appointment StartDate : " + apptItem.Start.ToString());
                        EventLogger.Trace("Appointment Recurring : " + apptItem.IsRecurring.ToString());
                        EventLogger.Trace("Appointment Recurrence: " + apptItem.RecurrenceState.ToString());
                        EventLogger.Trace("=================================================================");
					}
					catch (Exception ex)
					{
						EventLogger.TraceError("Failed to read appointment.", ex);
						continue;
					}

					if (OnStatus != null)
						OnStatus.Invoke("Reading Outlook appointment ...", apptItem != null ? apptItem.Subject : "", itemsRead, countOfResults);

                    ActiveSubject = apptItem.Subject;
					// Looked up by Outlook EntryID, scoped to calendar path, folder and feed.
					syncEntry = syncTable.FindByOutlookGoogleID(apptItem.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId);

                    if (syncEntry != null)
                    {
                        EventLogger.Trace("=================================================================");
                        EventLogger.Trace("SyncEntry ID                : " + syncEntry.ID);
                        EventLogger.Trace("SyncEntry PI_ENTRYID        : " + syncEntry.GOOGLE_ENTRYID);
                        EventLogger.Trace("SyncEntry PI_ENTRYURI       : " + syncEntry.GOOGLE_ENTRYURI);
                        EventLogger.Trace("SyncEntry PI_LASTUPDATE     : " + syncEntry.GOOGLE_LASTUPDATE.ToString());
                        EventLogger.Trace("SyncEntry OUTLOOK_ENTRYID   : " + syncEntry.OUTLOOK_ENTRYID);
                        EventLogger.Trace("SyncEntry OUTLOOK_LASTUPDATE: " + syncEntry.OUTLOOK_LASTUPDATE.ToString());
                        EventLogger.Trace("=================================================================");
                    }

					// An unpaired appointment with no subject is skipped. A paired one goes on, so
					// clearing a subject still syncs, and UpsertInformantEvent writes it as "(no
					// title)".
					if (syncEntry == null && string.IsNullOrEmpty(apptItem.Subject))
					{
						continue;
					}

					// For an unchanged appointment, its own row and every related row (such as
					// exception rows of a series) are removed from the candidates, so nothing of
					// an unchanged series is offered for deletion.
					if (syncEntry != null && !IsModified(syncEntry, apptItem))
					{
						entryIds.Remove(syncEntry.ID);
						foreach (long rowId in syncTable.FindByRelatedOutlookIDs(apptItem.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId))
						{
							entryIds.Remove((int)rowId);
						}							
						continue;
					}

				    // Don't bother syncing private appts if setting is disabled
					if ((_outlookService.IsPrivateConfidential(apptItem) && !feedMapping.SyncPrivateAppointments)
                        || (_outlookService.IsPublic(apptItem) && !feedMapping.SyncPublicAppointments))
					{
					    // A filtered private or public item loses its row and leaves the
					    // candidates, so its service event is neither updated nor deleted.
					    if (syncEntry != null)
					    {
							syncTable.RemoveEntry(syncEntry);
							entryIds.Remove(syncEntry.ID);
					    }

						EventLogger.Trace("Skipping Entry - Private/Confidential/Public Item.");
						continue;
					}

					// Sync only when User has accepted Appointment request
					if ( feedMapping.OnlySyncAcceptedMeetings &&
						apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting &&
						apptItem.ResponseRequested &&
						apptItem.ResponseStatus != OlResponseStatus.olResponseAccepted && 
						apptItem.ResponseStatus != OlResponseStatus.olResponseOrganized)
					{
						// A meeting that asks for a response and is neither accepted nor organized
						// by the user is skipped. Its row is dropped and the service event is left
						// as it is.
						if ( syncEntry != null ) 
						{
							syncTable.RemoveEntry(syncEntry);
							entryIds.Remove(syncEntry.ID);
						}
						EventLogger.Trace("Skipping Entry - User has not accepted appointment request. Status = ResponseNotResponded");
						continue;
					}

					// With OnlySyncUncategorizedItems, any category at all skips the item; its row
					// is not changed here.
					if (feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(apptItem.Categories))
					{
						continue;
					}

					// FilterByCategory keeps only items that carry a listed category, and
					// RestrictByCategory drops items that do. With Categories {Work}, an item
					// tagged Personal is skipped under FilterByCategory, and an item tagged Work
					// is skipped under RestrictByCategory.
					if ((feedMapping.FilterByCategory || feedMapping.RestrictByCategory))
					{
						var containsCategory = _outlookService.ContainsFilteredCategory(apptItem.Categories, feedMapping.Categories);
						var skipItem = false;
						if (!containsCategory && feedMapping.FilterByCategory)
						{
							skipItem = true;
							EventLogger.Trace("Skipping Entry - FILTER BY: No Matching Categories.");
						}
						else if (containsCategory && feedMapping.RestrictByCategory)
						{
							skipItem = true;
							EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
						}

						if (skipItem)
						{
							// A skipped item that was paired has its service event deleted when
							// deletes are allowed, after the OnDelete prompt if a handler is
							// attached. Either way the row is removed and leaves the candidates.
							if (syncEntry != null)
							{
								if (feedMapping.AllowDeletes)
								{
									if (syncEntry != null)
									{
										// The stored service ID must be non-empty before the event
										// is fetched for deletion.
										if (syncEntry.GOOGLE_ENTRYID.Length > 0)
										{
											if (OnStatus != null)
												OnStatus.Invoke("Reading Informant event ...", null, itemsRead, countOfResults);
                                            eventEntry = _service.GetEvent(syncEntry.GOOGLE_ENTRYURI);
										}
									}
									if (eventEntry != null)
									{
										if (OnStatus != null)
											OnStatus.Invoke("Removing Informant event ...", null, itemsRead, countOfResults);
										syncEntriesUpdated.Add(syncEntry);
										DeleteEvent(eventEntry, true);
										itemsDeleted++;
									}
								}
								syncTable.RemoveEntry(syncEntry);
								entryIds.Remove(syncEntry.ID);
							}
							continue;
						}
					}

                    // A paired item reloads its service event by the stored uid.
                    if (syncEntry != null)
                    {
                        eventEntry = _service.GetEvent(syncEntry.GOOGLE_ENTRYURI);
                    }

                    // When there is no row, or the stored uid finds nothing, FindInformantEvent
                    // looks for an unclaimed service event with the same subject, recurrence flag
                    // and UTC start. A match then has its row looked up with the folder-scoped
                    // key.
                    if (eventEntry == null)
                    {
                        if (OnStatus != null)
                            OnStatus.Invoke("Searching Informant events ...", null, itemsRead, countOfResults);

                        eventEntry = FindInformantEvent(apptItem.Subject, apptItem.IsRecurring, _outlookService.GetApptStartUTC(apptItem),  feedMapping, syncTable);
						if (eventEntry != null)
							syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, eventEntry.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
					}						

					// A newly matched meeting still tentative or unanswered in Outlook is left
					// unpaired when the service event is tentative too, mirroring the other
					// direction.
					if (eventEntry != null && syncEntry == null)
					{
						if (apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting)
						{
							if (apptItem.ResponseStatus == OlResponseStatus.olResponseTentative || apptItem.ResponseStatus == OlResponseStatus.olResponseNotResponded)
							{
								if (eventEntry.eventStatus == PIEventStatusEnum.TENTATIVE)
								{
									EventLogger.Trace("Skipping Entry - Tenative Status");
									continue;
								}
							}
						}
					}

					// Mirrors the Outlook-side collision rule. With OverwriteOlderEntries, the
					// service copy is replaced only when the Outlook item is strictly newer;
					// KeepOther stores the Outlook stamp so only the service change remains
					// pending.
					if (apptItem != null && syncEntry != null && IsCollision(eventEntry, apptItem, syncEntry))
					{
						if (feedMapping.OverwriteOlderEntries)
						{
							// Don't Overwrite Older Entries
							if (!IsOutlookEntryNewer(eventEntry, apptItem))
							{
								entryIds.Remove(syncEntry.ID);
								continue;
							}
						}
						else
						{
                            ConflictResolve resolve = ConflictResolve.SkipOver;
							OnCollision.Invoke(apptItem, eventEntry, ref resolve);
							if (resolve == ConflictResolve.KeepOther || resolve == ConflictResolve.SkipOver)
							{
								if (resolve == ConflictResolve.KeepOther && syncEntry != null)
								{
									syncEntry.OUTLOOK_LASTUPDATE =  apptItem.LastModificationTime.ToUniversalTime();
                                    syncTable.Set(syncEntry, true);
                                }
                                if (syncEntry != null) 
                                    entryIds.Remove(syncEntry.ID);
                                continue;
                            }
                        }
                    }

					// A null event, or one without a uid, is a create. The flag is fixed before
					// UpsertInformantEvent fills the object, which may hand back the same
					// instance.
					bool createEntry = (eventEntry == null || eventEntry.uid == null);

					// Remote object may have been modified by a previous update or Merge operation
					eventEntry = UpsertInformantEvent(eventEntry, apptItem, feedMapping, folder);
                    // refid carries the Outlook EntryID, so batch insert results can be matched
                    // back to their appointment, and so later items in this loop can tell that
                    // this one is already queued.
                    eventEntry.refid = apptItem.EntryID;

					// Remove any entries scheduled (from a previous loop) for an update
					updateInformantEvents = updateInformantEvents.Where(x => x.uid != eventEntry.uid).ToList();

                    if (createEntry)
                        insertInformantEvents.Add(eventEntry);
                    else
                        updateInformantEvents.Add(eventEntry);
                                                                                                                                 
					// Assign and/or update metadata
					if (!createEntry)
					{
					    // Rows are written here only for updates. Inserted events have no uid
					    // until the batch insert returns, and their rows are created there.
					    if (syncEntry == null)
					        syncEntry = new SyncEntry();
						syncEntry.GOOGLE_ENTRYID = eventEntry.uid;
						syncEntry.GOOGLE_ENTRYURI = eventEntry.uid;
						syncEntry.OUTLOOK_ENTRYID = apptItem.EntryID;
						syncEntry.OUTLOOK_LASTUPDATE = apptItem.LastModificationTime.ToUniversalTime();
                        syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
                        syncEntry.GOOGLE_LASTUPDATE = eventEntry.lastUpdated;
                        syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                        syncEntry.FEEDID = feedMapping.FeedId;

						syncTable.Set(syncEntry, true);
					}
					if (syncEntry != null)
						entryIds.Remove(syncEntry.ID);

					// For a recurring item, stale related rows are removed and then each Outlook
					// exception is turned into a queued service exception with its own row.
					if (apptItem.IsRecurring)
					{
                        EventLogger.Trace("Syncing recurring entries ...");
						if (syncEntry != null)
						{
							// Delete possible stale syncEntry
							foreach (long rowId in syncTable.FindByRelatedOutlookIDs(apptItem.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId))
							{
								// Row IDs come back as long and are narrowed to int for the
								// comparison with SyncEntry.ID.
								int rowId2 = (int)rowId;
								if (syncEntry.ID != rowId2)
								{
									syncTable.RemoveEntry(syncTable.GetEntry(rowId2, feedMapping.FeedId));
								}
							}
						}
						// Each exception is keyed as master EntryID + "_" + its original day in
						// yyyyMMdd form, the same key UpdateOutlookEvents writes for instances.
						// Note that syncEntry is reused for each exception in turn.
						Exceptions ex = apptItem.GetRecurrencePattern().Exceptions;
						if (ex != null)
						{
							foreach (Microsoft.Office.Interop.Outlook.Exception apptRecurEx in ex)
							{
								PIEventException eventExceptionEntry = null;
								string eventExceptionEntryId = apptItem.EntryID + "_" + apptRecurEx.OriginalDate.ToString("yyyyMMdd");
								// An exception that has a row is fetched by its stored uid.
								// Otherwise the service is asked for an exception of the parent
								// uid on that original date, and if there is none a new exception
								// is created.
								syncEntry = syncTable.FindByOutlookGoogleID(eventExceptionEntryId, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId);
								if (syncEntry != null)
								{
                                    eventExceptionEntry = _service.GetEventException(syncEntry.GOOGLE_ENTRYURI);
								}
								else
								{
                                    eventExceptionEntry = _service.FindException(feedMapping.GoogleFeedPath,
										eventEntry.uid, apptRecurEx.OriginalDate);
								}
								bool createException = eventExceptionEntry == null;
								if (eventExceptionEntry == null)
                                    eventExceptionEntry = new PIEventException();
								// A deleted Outlook occurrence is sent as a deleted exception
								// titled "(deleted)", using the series' start and end times placed
								// on the original day; one already marked deleted is skipped. A
								// timed series whose zone has a standard offset of -5 hours gets
								// zone text "-18000|<iCal zone>|", and an all-day series gets no
								// zone text.
								if (apptRecurEx.Deleted)
								{
									if (eventExceptionEntry.isDeleted)
										continue;
									eventExceptionEntry.isDeleted = true;
                                    eventExceptionEntry.title = "(deleted)";
									eventExceptionEntry.isAllDay = apptItem.AllDayEvent;										
									eventExceptionEntry.StartDateUTC = apptRecurEx.OriginalDate.Add(
										apptItem.GetRecurrencePattern().StartTime.TimeOfDay).ToUniversalTime();
									eventExceptionEntry.EndDateUTC = apptRecurEx.OriginalDate.Add(
										apptItem.GetRecurrencePattern().EndTime.TimeOfDay).ToUniversalTime();

                                    TimeZoneInfo startTimeZoneInfo = TimeZoneUtil.GetTimeZoneInfo(_outlookService.GetApptStartTimeZoneId(apptItem));
                                    TimeZoneInfo endTimeZoneInfo = TimeZoneUtil.GetTimeZoneInfo(_outlookService.GetApptEndTimeZoneId(apptItem));

									eventExceptionEntry.startDateTz = apptItem.AllDayEvent ? "" : startTimeZoneInfo.BaseUtcOffset.TotalSeconds.ToString() + "|" +
                                            TimeZoneMap.ToICalTimeZone(_outlookService.GetApptStartTimeZoneId(apptItem)) + "|";
									eventExceptionEntry.endDateTz = apptItem.AllDayEvent ? "" : endTimeZoneInfo.BaseUtcOffset.TotalSeconds.ToString() + "|" +
                                            TimeZoneMap.ToICalTimeZone(_outlookService.GetApptEndTimeZoneId(apptItem)) + "|";
								}
								else
								{
                                    // A changed occurrence is filled from its own appointment, the
                                    // same way a full event is.
                                    UpsertInformantEvent(eventExceptionEntry, apptRecurEx.AppointmentItem,
										feedMapping, folder);
								}

								// These fields tie the exception to its series. occurrence is the
								// original day at the series start time converted to UTC, so a
								// series starting at 09:00 local with original day D gives D 09:00
								// local expressed in UTC.
								eventExceptionEntry.refid = eventExceptionEntryId;
								eventExceptionEntry.cal = eventEntry.cal;
								eventExceptionEntry.parentEvent = eventEntry.uid;
								eventExceptionEntry.occurrence = apptRecurEx.OriginalDate.Date.Add(
									apptItem.GetRecurrencePattern().StartTime.TimeOfDay).ToUniversalTime();
								eventExceptionEntry.occurrenceHasTime =	1;

								// Queued like events. Its row is written now, with the uid known
								// at this point, and the batch step later refreshes the stamps.
								if (createException)
                                    insertInformantEventExceptions.Add(eventExceptionEntry);
								else
                                    updateInformantEventExceptions.Add(eventExceptionEntry);
								// Assign and/or update metadata
								if (syncEntry == null)
                                    syncEntry = new SyncEntry();
                                syncEntry.GOOGLE_ENTRYID = eventExceptionEntry.uid;
                                syncEntry.GOOGLE_ENTRYURI = eventExceptionEntry.uid;
                                syncEntry.OUTLOOK_ENTRYID = eventExceptionEntryId;
								syncEntry.OUTLOOK_LASTUPDATE =  apptItem.LastModificationTime.ToUniversalTime();
                                syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
								syncEntry.GOOGLE_LASTUPDATE = eventExceptionEntry.lastUpdated;
                                syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
                                syncEntry.FEEDID = feedMapping.FeedId;

								syncTable.Set(syncEntry, true);
								entryIds.Remove(syncEntry.ID);
							}
						}
					}
				}
				catch (Exception ex)
				{
					// The same error rules as the other direction: abort ends with false,
					// credential failures propagate, and OnError's bTryAgain decides whether to
					// stop.
					if (m_bAbortSync)
						return false;

				    if (ex is PocketInformantInvalidCredException) 
				        throw ex;

                    bool bTryAgain = true;
					if (OnError != null)
						OnError.Invoke(ex, feedMapping, ActiveSubject, ref bTryAgain);

					if (bTryAgain)
						return false;
				}
				if (syncEntry != null)
					entryIds.Remove(syncEntry.ID);
			}			

			// Perform inserts and updates for Informant Events ...
		    UpdateInformantEvents(feedMapping, syncTable, folder, updateInformantEvents, insertInformantEvents, ref entryIds, ref itemsUpdated, ref itemsAdded);
		    // Both batch calls write rows and remove affected IDs from entryIds through the ref
		    // parameters. That is why they run before the delete phase reads entryIds; events are
		    // sent before exceptions.
		    UpdateInformantEventExceptions(feedMapping, syncTable, folder, updateInformantEventExceptions, insertInformantEventExceptions, ref entryIds, ref itemsUpdated, ref itemsAdded);

			// By this point, only (Informant) Entries left in list are 
			// those that are no longer in Outlook so they should be deleted ...
			if (feedMapping.AllowDeletes && entryIds.Count > 0 && !m_bAbortSync)
			{
				EventLogger.Trace("=================================================================");
				EventLogger.Trace("Deleting [" + entryIds.Count + "] Informant Events(s)");
				EventLogger.Trace("=================================================================");

				// Each remaining row is checked before it is offered for deletion. The form is
				// titled with the account name and calendar name.
				frmDeleteItems frmItems = new frmDeleteItems(frmDeleteItems.DeleteType.PocketInformant, frmDeleteItems.DeleteItemType.Event,  "(" + feedMapping.Username + ") " + feedMapping.GoogleFeedName);

				List<string> parentDelete = new List<string>();
				List<string> eventDelete = new List<string>();

				for (int rowId = 0; rowId < entryIds.Count && entryIds.Count > 0; rowId++)
				{
				    PIEvent eventEntry = null;
                    SyncEntry syncEntry = syncTable.GetEntry(entryIds[rowId], feedMapping.FeedId);
					if (OnStatus != null)
						OnStatus.Invoke("Reading Informant event ...", null, rowId+1, entryIds.Count);

					// A row with no stored entry, or whose event cannot be fetched, ends up
					// dropped from the table further down instead of being offered.
					if (syncEntry != null)
					{
                        eventEntry = _service.GetEvent(syncEntry.GOOGLE_ENTRYURI);
                    }

					// A row whose appointment still exists in Outlook by ID only loses its row.
					// Without SyncUseAllItems, a service event that does not occur within the
					// range also only loses its row. Only what is left is offered for deletion.
					if (eventEntry != null)
					{
						if (!syncEntriesUpdated.Any(x => x.ID == syncEntry.ID))
						{
							if (_outlookService.ExistsInOutlook(syncEntry.OUTLOOK_ENTRYID, syncEntry.OUTLOOK_FOLDERID, feedMapping.OutlookStoreId))
							{
								if (syncEntry != null)
									syncTable.RemoveEntry(syncEntry);
								continue;
							}
						}
						if (!feedMapping.SyncUseAllItems)
						{
                            if (syncEntry != null && !_service.OccursWithin(eventEntry,startTime.ToUniversalTime(), endTime.ToUniversalTime()))
							{
								syncTable.RemoveEntry(syncEntry);
								continue;
							}
						}
					}

					// Events that are missing, have no uid or are already marked deleted only lose
					// their row. Live events are listed at their local start, or at their UTC date
					// when all-day.
					if (eventEntry != null && eventEntry.uid != null && !eventEntry.isDeleted)
					{
						DateTime entryStart = !eventEntry.isAllDay ? eventEntry.StartDateUTC.ToLocalTime() : eventEntry.StartDateUTC.Date;
						string apptStartString = entryStart.ToString("yyyy-MM-dd") + " " + entryStart.ToString("t");

                        frmItems.AddSelection("[" + apptStartString + "] " + eventEntry.title + (eventEntry.parentEvent != null ? " [Occurrence]" : ""), eventEntry, Controller.IsDuplicate(syncTable, syncEntry));
					}
					else
					{
						if (syncEntry != null)
							syncTable.RemoveEntry(syncEntry);
					}
				}

				// Same selection rule as the Outlook side: without ConfirmDeletes the initial
				// selection is used, and a canceled dialog clears it.
				List<frmDeleteItems.DeleteEntry> aDeleteSelection = frmItems.GetSelection();
				if (feedMapping.ConfirmDeletes && aDeleteSelection.Count > 0)
				{
					var results = frmItems.ShowDialog();

					if (results == DialogResult.OK)
					{
						aDeleteSelection = frmItems.GetSelection();
					}
					else
					{
						aDeleteSelection.Clear();
					}
				}

				// Ticked items are split into instances, which have a parentEvent, and series or
				// single events, because the two go to different batch delete calls. Unticked
				// items only lose their row.
				foreach (var de in aDeleteSelection)
				{
					var entryId = ((PIEvent)de.Object).uid;
					if (de.Delete)
					{
						if (((PIEvent)de.Object).parentEvent != null)
						{
							eventDelete.Add(entryId);
						}
						else
						{
							parentDelete.Add(entryId);
						}
					}
					else
					{
						var syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, entryId, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
						if (syncEntry != null)
						{
							syncTable.RemoveEntry(syncEntry);
						}
					}
				}

				if (parentDelete.Count > 0)
				{
                    if (OnStatus != null) 
                        OnStatus.Invoke("Deleting Informant events ...", "...", 0, parentDelete.Count);

                    // The batch loops run Count/25+1 times; with 30 IDs that gives two batches, of
                    // 25 and then 5.
                    int batchSize = 25;
				    for (int batchCount = 0; batchCount < eventDelete.Count / batchSize + 1; batchCount++)
				    {
				        int size = eventDelete.Count - (batchCount*batchSize);
				        size = size < batchSize ? size : batchSize;
				        if (OnStatus != null)
                            OnStatus.Invoke("Deleting Informant events (exceptions) ...", "...", batchCount * size, parentDelete.Count);
				        string[] deleteIds = new string[size];
				        eventDelete.CopyTo(batchCount*batchSize, deleteIds, 0, size);

                        List<PIEventException> piEvents = new List<PIEventException>();
				        foreach (string id in deleteIds)
				        {
				            piEvents.Add(new PIEventException {uid = id});
				        }
                        List<PIEventException> results = _service.Delete(piEvents.ToArray());

						// Rows are removed only for exceptions the service reports back as
						// deleted, and only those are counted.
						foreach (var piEvent in results)
						{
							SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, piEvent.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);
							if (syncEntry != null)
							{
								itemsDeleted++;
								syncTable.RemoveEntry(syncEntry);
							}
						}
				    }

					
                    for (int batchCount = 0; batchCount < parentDelete.Count / batchSize + 1; batchCount++)
				    {
				        int size = parentDelete.Count - (batchCount*batchSize);
				        size = size < batchSize ? size : batchSize;
				        if (OnStatus != null)
                            OnStatus.Invoke("Deleting Informant events ...", "...", batchCount * size, parentDelete.Count);
				        string[] deleteIds = new string[size];
				        parentDelete.CopyTo(batchCount*batchSize, deleteIds, 0, size);

                        List<PIEvent> piEvents = new List<PIEvent>();
				        foreach (string id in deleteIds)
				        {
				            piEvents.Add(new PIEvent {uid = id});
				        }
                        List<PIEvent> results = _service.Delete(piEvents.ToArray());

						// Parent deletions are counted when the service returns them and their row
						// is still found.
						foreach (var piEvent in results)
						{
							SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, piEvent.uid, feedMapping.GoogleFeedPath, feedMapping.OutlookFolderId);												
							if (syncEntry != null)
							{
								itemsDeleted++;
							}
						}
				    }
				}                
			}

			EventLogger.Trace("=================================================================");
            EventLogger.Trace("Items Read    = " + itemsRead.ToString());
            EventLogger.Trace("Items Deleted = " + itemsDeleted.ToString());
            EventLogger.Trace("Items Added   = " + itemsAdded.ToString());
            EventLogger.Trace("Items Updated = " + itemsUpdated.ToString());
			EventLogger.Trace("=================================================================");

			return true;
		}

        private bool IsModified(SyncEntry syncEntry, PIEvent eventEntry)
        {
            // Exact equality. Any difference in the stamp, even to an older value, counts as a
            // change.
            return (syncEntry.GOOGLE_LASTUPDATE != eventEntry.lastUpdated);
        }

		private bool IsModified(SyncEntry syncEntry, _AppointmentItem apptItem)
		{
			// A null row or item counts as unchanged.
			if (syncEntry == null || apptItem == null) return false;

			// Must convert to UTC to compare with the stored timestamp
			if (apptItem.LastModificationTime.ToUniversalTime().ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s")) return false;

			// Local fallback if user doesn't have access to the Outlook ExchProps library or VBA Fails ...
			if (apptItem.LastModificationTime.ToString("s") == syncEntry.OUTLOOK_LASTUPDATE.ToString("s")) return false;

			// Stamps are compared at whole-second precision through the sortable "s" format, first
			// in UTC and then in local time. A stored 12:00:00Z against an Outlook local time of
			// 13:00:00.4 at UTC+1 matches on the UTC string, so the item is unchanged.
			return true;
		}

		/// <summary>
		///   Deletes an event from Outlook
		/// </summary>
		/// <param name = "apptItem">Appointment to be deleted</param>
		private bool DeleteEvent(_AppointmentItem apptItem, bool confirmDeletes)
		{
			// OnDelete is asked only when confirmDeletes is true and a handler is attached, and it
			// gets the subject and the start. The result is true only when Outlook's Delete
			// succeeds; failures are logged and give false.
			bool delete = true;
			if (OnDelete != null & confirmDeletes)
            {
			    OnDelete.Invoke(apptItem.Subject, "Outlook", ref delete, apptItem.Start);
			}

			if (delete)
			{
				try
				{
                    EventLogger.Trace("Outlook Entry [" + apptItem.Subject + "] [" + apptItem.EntryID + "]");
					apptItem.Delete();
					return true;
				}
				catch(Exception ex)
				{
					EventLogger.TraceError("Failure while deleting Outlook event", ex);
					return false;
				}
			}
			return false;
		}

		/// <summary>
		///   Deletes an event from Informant
		/// </summary>
		/// <param name = "entry">Event entry to be deleted</param>
		private bool DeleteEvent(PIEvent entry, bool confirmDelete)
		{
            // Same contract as the Outlook overload, except the handler receives the event's
            // lastUpdated stamp, and the delete goes through the service.
            EventLogger.Trace("Informant Entry [" + entry.title + "] [" + entry.uid + "]");
            
			bool delete = true;
			if (OnDelete != null & confirmDelete)
            {
			    OnDelete.Invoke(entry.title, "Informant", ref delete, entry.lastUpdated);
			}

			if (delete)
			{
				try
				{
					_service.Delete(entry);
					return true;
				}
				catch (Exception ex)
				{
					EventLogger.TraceError("Failure deleting Informant entry.", ex);
					return false;
				}
			}
			return false;
		}
        
		/// <summary>
		///   Searches an Outlook folder and returns an appointment item matching the Informant event passed
		/// </summary>
		/// <param name="folder">Outlook folder to search</param>
		/// <param name="eventEntry">Informant event entry</param>
		/// <returns>Returns an appointment item if a match is found otherwise a null reference</returns>
		private _AppointmentItem FindOutlookAppointment(MAPIFolder folder, PIEvent eventEntry, CalendarFeedMapping feedMapping, SyncTable syncTable)
		{
			// Narrows the folder with a Restrict filter from the day before the event to the day
			// after. It then walks the hits, which are 1-based, for an unpaired appointment whose
			// start matches and whose trimmed subject matches ignoring case. Any exception is
			// logged and gives null.
			_AppointmentItem apptItem = null;
			try
			{
				string filter = "";

				// All-day events use the UTC date with inclusive bounds in the "g" format. Timed
				// events use the local date with exclusive bounds in the "d" format, so an event
				// on local day D gives Start > D-1 and Start < D+1 in the current culture's short
				// date pattern.
				if (eventEntry.isAllDay)
				{
					filter = string.Format("[Start] >= '{0}' and [Start] <= '{1}'",
										   eventEntry.StartDateUTC.Date.AddDays(-1).ToString(
											"g"),
										   eventEntry.StartDateUTC.Date.AddDays(1).ToString(
											"g"));
				}
				else
				{
				    filter = string.Format("[Start] > '{0}' and [Start] < '{1}'",
										   eventEntry.StartDateUTC.ToLocalTime().Date.AddDays(-1).ToString(
											"d"),
										   eventEntry.StartDateUTC.ToLocalTime().Date.AddDays(1).ToString(
											"d"));
				}

                EventLogger.Trace("Criteria: Folder [" + folder.FolderPath + "] Filter [" + filter + "]");

			    folder.Items.IncludeRecurrences = true;
			    var filteredItems = folder.Items.Restrict(filter);
                if (filteredItems.Count == 0)
                {
                    EventLogger.Trace("Match not found (no search results found).");
                    return null;
                }

                EventLogger.Trace("Tentative Matches: (" + filteredItems.Count.ToString() + ")");

				for (int i = 1; i <= filteredItems.Count; i++)
				{
					apptItem = filteredItems[i] as _AppointmentItem;

					// Appointments already paired in this mapping are never taken again.
					if (syncTable.FindByOutlookGoogleID(apptItem.EntryID, feedMapping.GoogleFeedPath, folder.EntryID, feedMapping.FeedId) != null)
					{
						apptItem = null;
						continue;
					}

					// A private event against a blank-subject appointment, or a pair where both
					// titles are empty, is accepted at once: the loop breaks with apptItem still
					// set.
					if ((eventEntry.sensitivity == PISensitivityEnum.PRIVATE && 
                        (apptItem.Subject == null || apptItem.Subject.Trim() == "")) || 
                            (string.IsNullOrEmpty(apptItem.Subject) && string.IsNullOrEmpty(eventEntry.title))) break;

					DateTime eventStartDateUTC = eventEntry.StartDateUTC;
					DateTime apptStartDateUTC = _outlookService.GetApptStartUTC(apptItem);

					// A start match is either the same calendar day for all-day events or the
					// exact UTC instant otherwise. A title match compares trimmed, upper-cased
					// text, or accepts two null titles.
					if ((eventEntry.isAllDay && eventStartDateUTC.Date == apptItem.Start.Date) || eventStartDateUTC == apptStartDateUTC)
						if ((apptItem.Subject != null && eventEntry.title != null && apptItem.Subject.Trim().ToUpper() == eventEntry.title.ToUpper().Trim()) || 
                                (apptItem.Subject == null && eventEntry.title == null))
						{
							break;
						}
					apptItem = null;
				}

				if (apptItem == null)
				{
				    EventLogger.Trace("Match not found (no items matched).");
					return null;
				}

				// A match is rejected only when the event recurs and the appointment is a single
				// occurrence or exception instead of a master.
				if (
					eventEntry.recurrence == null ||
					apptItem.RecurrenceState == OlRecurrenceState.olApptNotRecurring ||
					(apptItem.RecurrenceState == OlRecurrenceState.olApptMaster && eventEntry.recurrence != null))
				{
				    EventLogger.Trace("Match found.");
					return apptItem;
				}

                EventLogger.Trace("Match not found (does not match recurrence state).");
				return null;
			}
			catch (Exception ex)
			{
				EventLogger.TraceError("Failure searching for Outlook event", ex);
				return null;
			}
		}

		/// <summary>
		///   Determines if an Informant event was modified in the same time period as an Outlook entry
		/// </summary>
		/// <param name = "entry">Informant event to test with</param>
		/// <param name = "apptItem">Outlook appointment item reference to test against</param>
		/// <param name = "syncEntry">The datastore entry that maps the two entries togethers</param>
		/// <returns>true/false if a collision occurred/not</returns>
		public bool IsCollision(PIEvent entry, _AppointmentItem apptItem, SyncEntry syncEntry)
		{
			// A collision means both sides changed since the last sync, judged by the two
			// IsModified overloads against the row's stamps. A missing item, or a row without both
			// stored IDs, gives false; both stamp pairs are logged when it is true.
			if (entry == null || apptItem == null) return false;
			bool results = false;

			if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "") return false;

            DateTimeFormatInfo dtfi = new CultureInfo("en-US", false).DateTimeFormat;

			// If the item was modified in the same time period as a previous sync
			if (IsModified(syncEntry, apptItem) && IsModified(syncEntry, entry))
				results = true;

			if (results)
			{
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Outlook Item Modified     = " + apptItem.LastModificationTime.ToString("s"));
                EventLogger.Trace("Outlook Item Sync         = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));
                EventLogger.Trace("Informant Item Modified   = " + entry.lastUpdated.ToString("s"));
                EventLogger.Trace("Informant Item Sync       = " + syncEntry.GOOGLE_LASTUPDATE.ToString("s"));
                EventLogger.Trace("=================================================================");
            }

            EventLogger.Trace("Results = " + results.ToString());
			return results;
		}

		/// <summary>
		/// Determines if the Outlook entry dated after the Informant entry
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="apptItem"></param>
		/// <returns></returns>
		public bool IsOutlookEntryNewer(PIEvent entry, _AppointmentItem apptItem)
		{
            EventLogger.Trace(String.Format("Criteria: Informant [{0}] Outlook [{1}]", entry.lastUpdated.ToString("s"), apptItem.LastModificationTime.ToUniversalTime().ToString("s")));
			// Strictly later. Equal stamps count as not newer, so with OverwriteOlderEntries a tie
			// leaves the service copy unchanged.
			return (apptItem.LastModificationTime.ToUniversalTime() > entry.lastUpdated);
		}

		/// <summary>
		/// Determines if the Informant entry dated after the Outlook entry
		/// </summary>
		/// <param name="entry"></param>
		/// <param name="apptItem"></param>
		/// <returns></returns>
		public bool IsInformantEventNewer(PIEvent entry, _AppointmentItem apptItem)
		{
            EventLogger.Trace(String.Format("Criteria: Informant [{0}] Outlook [{1}]", entry.lastUpdated.ToString("s"), apptItem.LastModificationTime.ToUniversalTime().ToString("s")));
            // Strictly earlier on the Outlook side. A tie leaves the Outlook item unchanged when
            // OverwriteOlderEntries is set.
            return (apptItem.LastModificationTime.ToUniversalTime() < entry.lastUpdated);
		}
 
		/// <summary>
		///   Copy/Update all the values from an Informant event to an Outlook appointment item
		/// </summary>
		/// <param name = "eventEntry">Event to be used as a template for update</param>
		/// <param name = "apptItem">Outlook appointment to updated</param>
		/// <returns>The updated appointment item</returns>
		private _AppointmentItem UpsertOutlookEvent(PIEvent eventEntry, MAPIFolder folder, 
            _AppointmentItem apptItem, CalendarFeedMapping feedMapping, bool newEntry)
		{
            // Fills an appointment from a service event, adding one to the folder when none is
            // passed, and returns the appointment to use. The result can be a reopened object
            // after MAPI writes, and it is null when the user's own attendee status is canceled,
            // so callers must use the return value.
            EventLogger.Trace("Updating Event [" + eventEntry.title + "]");
			// apptItem == null means add a new appointment item

			if (apptItem == null)
			{
				// New appointments start with the reminder off; the reminder block further down
				// sets it when reminders are synced.
				apptItem = (_AppointmentItem) folder.Items.Add("IPM.Appointment");
				apptItem.ReminderSet = false;
			}
			
			apptItem.Subject = eventEntry.title;

			// Times and zones are written only for non-recurring events or items never saved.
			// Saved series take their times from the pattern further down, and a saved master that
			// is no longer recurring has its pattern cleared first.
			if (eventEntry.recurrence == null || apptItem.EntryID == null)
			{
                if (!newEntry && apptItem.IsRecurring && apptItem.RecurrenceState == OlRecurrenceState.olApptMaster)
                {
                    apptItem.ClearRecurrencePattern();
                }
                EventLogger.Trace("WriteOutlookEvent() Time Zone [{0}]", eventEntry.startDateTz??"");
			    if (!eventEntry.isAllDay && !string.IsNullOrEmpty(eventEntry.startDateTz))
				{
                    // Zone text has the form "offset|zone|", for example "3600|<iCal zone>|".
                    // Index 1 is mapped to an Outlook zone name and looked up in the application's
                    // TimeZones; text without a separator is ignored.
                    var chunkStart = eventEntry.startDateTz.Split('|');
                    if (chunkStart.Length > 1)
                    {
                        var startTz = chunkStart[1];
                        string startTimeZone = TimeZoneMap.ToOutlookTimeZone(startTz);
                        EventLogger.Trace("WriteOutlookEvent() Time Zone [{0}]", startTimeZone);
                        apptItem.StartTimeZone = apptItem.Application.TimeZones[startTimeZone];
                    }
                }
                EventLogger.Trace("WriteOutlookEvent() Time Zone [{0}]", eventEntry.endDateTz??"");
                if (!eventEntry.isAllDay && !string.IsNullOrEmpty(eventEntry.endDateTz))
                {
                    var chunkEnd = eventEntry.endDateTz.Split('|');
                    if (chunkEnd.Length > 1)
                    {
                        var endTz = chunkEnd[1];
                        string endTimeZone = TimeZoneMap.ToOutlookTimeZone(endTz);
                        EventLogger.Trace("WriteOutlookEvent() Time Zone [{0}]", endTimeZone);
                        apptItem.EndTimeZone = apptItem.Application.TimeZones[endTimeZone];
                    }
                }
				// All-day events keep the stored UTC date; timed ones are converted to local time.
				// The end is written only when it is not before the start, and an all-day end
				// moves to the next midnight, so an event ending on day 7 ends at 00:00 on day 8.
				// UpsertInformantEvent subtracts a minute on the way back.
				apptItem.Start = eventEntry.isAllDay ? eventEntry.StartDateUTC.Date : eventEntry.StartDateUTC.ToLocalTime();
				if (eventEntry.EndDateUTC >= eventEntry.StartDateUTC)
					apptItem.End = eventEntry.isAllDay ? eventEntry.EndDateUTC.Date.AddDays(1).Date : eventEntry.EndDateUTC.ToLocalTime();

				apptItem.AllDayEvent = eventEntry.isAllDay;
			}

            var location = _service.GetLocationForEntity(eventEntry.uid);
            // The location comes from the service's location entity for the event; none clears the
            // field.
            apptItem.Location = location != null ? location.title : null;

            // Set to empty so the replacements below never meet a null note.
            eventEntry.note = eventEntry.note ?? "";
			bool rtfDone = false;
			// The note is sent as RTF only when it is HTML and the conversion succeeds. Otherwise
			// div and br tags become line breaks, other tags are removed and entities decoded.
			if (feedMapping.SyncRichText && !string.IsNullOrEmpty(eventEntry.note) && _outlookService.SupportsRTF())
			{
				if (HtmlToText.isHtml(eventEntry.note))
				{
					var result = HtmlToText.convertHtmltoRtf(_outlookService.Instance, eventEntry.note, false, false);
					if (result != null)
					{
						apptItem.RTFBody = result;
						rtfDone = true;
					}
				}
			}
			if (!rtfDone)
			{
				// The empty-div pattern is replaced before the plain br and div tags, so an empty
				// line yields one break instead of two. Any remaining tags are then stripped
				// non-greedily and HTML entities decoded.
				eventEntry.note = eventEntry.note.Replace("&nbsp;", " ");
				eventEntry.note = eventEntry.note.Replace("<div><br></div>", "\r\n");
				eventEntry.note = eventEntry.note.Replace("<br>", "\r\n");
				eventEntry.note = eventEntry.note.Replace("<div>", "\r\n");
				eventEntry.note = System.Text.RegularExpressions.Regex.Replace(eventEntry.note, "<.*?>", string.Empty);
				apptItem.Body = ParseUtil.DecodeHtml(eventEntry.note);
			}

            // Workaround for Outlook/CDO behavior which doesn't consider a 1440 event
            // to be "all day" unless the special flag (AllDayEvent) is set

            if (eventEntry.recurrence == null)
            {
                if (eventEntry.isAllDay != apptItem.AllDayEvent)
                {
                    apptItem.AllDayEvent = eventEntry.isAllDay;
                }
                
                if (apptItem.AllDayEvent)
                {
                    // Duration becomes whole days times 1440, so a span of 2 days and 23 hours
                    // gives 2880.
                    TimeSpan span = apptItem.End - apptItem.Start;

                    // This mimics the dialog behavior in Outlook ... it can't sync none multiple day values
                    apptItem.Duration = 1440 * span.Days;
                }
            }

			// Categories and sensitivity are written only on single items or series masters, never
			// on individual occurrences.
			if (!apptItem.IsRecurring || apptItem.RecurrenceState == OlRecurrenceState.olApptMaster)
			{
				if (feedMapping.AutoSyncCategoryWithTag)
				{
					apptItem.Categories = _service.getTags(eventEntry.tags);
				}
				// Mapping categories are merged in when the item is new and
				// AssignCategoresToNewItems is set, or whenever FilterByCategory is on without
				// RestrictByCategory. Either way one of the two assign options must also be on and
				// the list must be non-empty; existing categories are kept and missing ones
				// appended.
				if ((feedMapping.AssignCategoresToNewItems && newEntry) || (feedMapping.FilterByCategory && !feedMapping.RestrictByCategory))
				{
					if ((feedMapping.AssignCategoresToNewItems || feedMapping.AssignCategores) &&
						feedMapping.Categories != null && feedMapping.Categories.Length > 0)
					{
                        StringCollection tags = ParseUtil.SplitString(apptItem.Categories);
						for (int x = 0; x < feedMapping.Categories.Length; x++)
						{
                            if (!ParseUtil.Contains(tags, feedMapping.Categories[x]))
						    {
						        tags.Add(feedMapping.Categories[x]);
						    }
						}

						// Joined with the current culture's list separator, so {Work, Home}
						// becomes "Work,Home" under en-US.
						string categories = null;
						foreach (string category in tags)
						{
							if (categories != null) categories += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
							categories += category;
						}
						apptItem.Categories = categories;
					}
				}
			}


			// Busy values outside these five leave the appointment's status unchanged.
			if (eventEntry.busyStatus == PIBusyStatusEnum.FREE)
				apptItem.BusyStatus = OlBusyStatus.olFree;
			else if (eventEntry.busyStatus == PIBusyStatusEnum.BUSY)
				apptItem.BusyStatus = OlBusyStatus.olBusy;
			else if (eventEntry.busyStatus == PIBusyStatusEnum.OUT_OF_OFFICE)
				apptItem.BusyStatus = OlBusyStatus.olOutOfOffice;
			else if (eventEntry.busyStatus == PIBusyStatusEnum.TENTATIVE)
				apptItem.BusyStatus = OlBusyStatus.olTentative;
			else if (eventEntry.busyStatus == PIBusyStatusEnum.WORKING_ELSEWHERE)
				apptItem.BusyStatus = OlBusyStatus.olWorkingElsewhere;

			if (!apptItem.IsRecurring || apptItem.RecurrenceState == OlRecurrenceState.olApptMaster)
			{			
				if (eventEntry.sensitivity == PISensitivityEnum.PRIVATE)
					apptItem.Sensitivity = OlSensitivity.olPrivate;
				else if (eventEntry.sensitivity == PISensitivityEnum.PUBLIC)
					apptItem.Sensitivity = OlSensitivity.olNormal;
				else if (eventEntry.sensitivity == PISensitivityEnum.NON_BLOCKING)
					apptItem.Sensitivity = OlSensitivity.olPersonal;
				else if (eventEntry.sensitivity == PISensitivityEnum.CONFIDENTIAL)
					apptItem.Sensitivity = OlSensitivity.olConfidential;
			}

            // Only the alarm without a trigger date, meaning DateTime(1,1,1), sets the reminder,
            // and negative minutes are clamped to 0. With SyncReminders on and no such alarm, the
            // reminder is switched off.
            var pAlarms = _service.GetAlarmsForEntity(eventEntry.uid);
            if (feedMapping.SyncReminders)
			{
                PIAlarm alarm = null;
                if (pAlarms != null && pAlarms.Any())
                {
                    alarm = pAlarms.FirstOrDefault(x => x.TriggerDate == new DateTime(1, 1, 1));
                }
                if (alarm != null)
                {
                    int reminderMinutes = (int)alarm.TimeSpanBefore.TotalMinutes;
                    if (reminderMinutes < 0)
                        reminderMinutes = 0;

                    apptItem.ReminderMinutesBeforeStart = reminderMinutes;
                    apptItem.ReminderSet = true;
                }
                else
                    apptItem.ReminderSet = false;
			}

			if (eventEntry.recurrence != null)
			{
				// A pattern that has exceptions is cleared first, which removes Outlook's
				// exceptions. The service's own exceptions arrive as separate events with
				// parentEvent set and are applied by UpdateOutlookEvents.
				RecurrencePattern rPattern = apptItem.GetRecurrencePattern();
				if (rPattern.Exceptions.Count > 0)
				{
					apptItem.ClearRecurrencePattern();
				}
				if (eventEntry.recurrence.type == PIRecurrenceRuleEnum.DAILY)
				{
					rPattern.RecurrenceType = OlRecurrenceType.olRecursDaily;
				}
				else if (eventEntry.recurrence.type == PIRecurrenceRuleEnum.WEEKLY)
				{
					rPattern.RecurrenceType = OlRecurrenceType.olRecursWeekly;
				}
				else if (eventEntry.recurrence.type == PIRecurrenceRuleEnum.MONTHLY)
				{
					rPattern.RecurrenceType = OlRecurrenceType.olRecursMonthly;
				}
				else if (eventEntry.recurrence.type == PIRecurrenceRuleEnum.YEARLY)
				{
					rPattern.RecurrenceType = OlRecurrenceType.olRecursYearly;
				}

				if (apptItem.AllDayEvent != eventEntry.isAllDay)
				{ 
					apptItem.AllDayEvent = eventEntry.isAllDay;
				}

                // An EndDate in year 1 means the series has no end.
                rPattern.NoEndDate = (eventEntry.recurrence.EndDate.Year == 1);
                rPattern.PatternStartDate = eventEntry.isAllDay
                    ? eventEntry.StartDateUTC.Date
                    : eventEntry.StartDateUTC.ToLocalTime().Date;

				// An end before the pattern start is raised to the start day.
				if (eventEntry.recurrence.EndDate.Year != 1 && !rPattern.NoEndDate)
				{
                    if (eventEntry.recurrence.EndDate.Date < rPattern.PatternStartDate)
					    rPattern.PatternEndDate = rPattern.PatternStartDate;
					else
                        rPattern.PatternEndDate = eventEntry.recurrence.EndDate.Date;
				}
				// The duration comes from the event span in minutes. All-day adds one because the
				// stored end is a minute before midnight: start D 00:00 and end D 23:59 give 1439
				// + 1 = 1440.
				rPattern.Duration = (int) (eventEntry.EndDateUTC  - eventEntry.StartDateUTC).TotalMinutes;
				if (apptItem.AllDayEvent)
					rPattern.Duration += 1;

				// Nth-weekday rules switch to the Nth pattern types. Instance comes from the first
				// entry, with week -1 becoming 5, and daysOfWeek is rebuilt from every entry, so a
				// second Tuesday gives MonthNth, Instance 2 and daysOfWeek {3}.
				if (eventEntry.recurrence.nthWeekDays != null && eventEntry.recurrence.nthWeekDays.Length > 0)
				{
					if (eventEntry.recurrence.type == PIRecurrenceRuleEnum.MONTHLY)
					{
						rPattern.RecurrenceType = OlRecurrenceType.olRecursMonthNth;
					}
					if (eventEntry.recurrence.type == PIRecurrenceRuleEnum.YEARLY)
					{
						rPattern.RecurrenceType = OlRecurrenceType.olRecursYearNth;
					}
					rPattern.Instance = eventEntry.recurrence.nthWeekDays[0].weekNumber == -1 ? 5 : eventEntry.recurrence.nthWeekDays[0].weekNumber;
					eventEntry.recurrence.daysOfWeek = new int[eventEntry.recurrence.nthWeekDays.Length];
					for (int x = 0; x < eventEntry.recurrence.nthWeekDays.Length; x++)
					{
						eventEntry.recurrence.daysOfWeek[x] = eventEntry.recurrence.nthWeekDays[x].dayOfWeek;
					}
				}

				// Outook appears unable to set a DayOfMonth while specifying a DayOfWeekMask
				// It results in a Com Exception "Property Set Failed"
				// But also it's necessary to set the Interval before setting the DayOfMonth
				if (rPattern.RecurrenceType == OlRecurrenceType.olRecursDaily ||
					rPattern.RecurrenceType == OlRecurrenceType.olRecursWeekly ||
					rPattern.RecurrenceType == OlRecurrenceType.olRecursMonthly ||
					rPattern.RecurrenceType == OlRecurrenceType.olRecursMonthNth ||
					rPattern.Regenerate)
				{
					// DayOfMonth is set only when the rule has no weekdays, since Outlook rejects
					// both together.
					if (rPattern.RecurrenceType == OlRecurrenceType.olRecursMonthly &&
						eventEntry.recurrence.daysOfMonth != null && eventEntry.recurrence.daysOfMonth.Length > 0 && eventEntry.recurrence.daysOfMonth[0] > 0)
					{
						if (eventEntry.recurrence.daysOfWeek == null || eventEntry.recurrence.daysOfWeek.Length == 0)
						{
							rPattern.DayOfMonth = eventEntry.recurrence.daysOfMonth[0];
						}
					}
					rPattern.Interval = eventEntry.recurrence.interval;

				}
				else if (rPattern.RecurrenceType == OlRecurrenceType.olRecursYearly ||
						 rPattern.RecurrenceType == OlRecurrenceType.olRecursYearNth)
				{
					// Yearly patterns take their interval in months, so every 2 years becomes 24;
					// UpsertInformantEvent divides by 12 on the way back.
					rPattern.Interval = eventEntry.recurrence.interval * 12;
				}

				if (eventEntry.recurrence.daysOfWeek != null)
				{
					// The mask starts empty and days 1 to 7 map to Sunday through Saturday, so
					// {2,4} gives Monday|Wednesday.
					OlDaysOfWeek pirDayOfWeek = rPattern.DayOfWeekMask;
					pirDayOfWeek = 0;
					if (eventEntry.recurrence.daysOfWeek.Contains(1))
					{
						pirDayOfWeek |= OlDaysOfWeek.olSunday;
					}
					if (eventEntry.recurrence.daysOfWeek.Contains(2))
					{
						pirDayOfWeek |= OlDaysOfWeek.olMonday;
					}
					if (eventEntry.recurrence.daysOfWeek.Contains(3))
					{
						pirDayOfWeek |= OlDaysOfWeek.olTuesday;
					}
					if (eventEntry.recurrence.daysOfWeek.Contains(4))
					{
						pirDayOfWeek |= OlDaysOfWeek.olWednesday;
					}
					if (eventEntry.recurrence.daysOfWeek.Contains(5))
					{
						pirDayOfWeek |= OlDaysOfWeek.olThursday;
					}
					if (eventEntry.recurrence.daysOfWeek.Contains(6))
					{
						pirDayOfWeek |= OlDaysOfWeek.olFriday;
					}
					if (eventEntry.recurrence.daysOfWeek.Contains(7))
					{
						pirDayOfWeek |= OlDaysOfWeek.olSaturday;
					}
					rPattern.DayOfWeekMask = pirDayOfWeek;
				}

				if (rPattern.RecurrenceType == OlRecurrenceType.olRecursYearly && 
                    eventEntry.recurrence.monthsOfYear != null && eventEntry.recurrence.monthsOfYear.Length > 0)
				{
					// Only the first month is used, since an Outlook yearly pattern holds a single
					// month.
					rPattern.MonthOfYear = eventEntry.recurrence.monthsOfYear[0];
				}

				if (rPattern.RecurrenceType == OlRecurrenceType.olRecursMonthly ||
				    rPattern.RecurrenceType == OlRecurrenceType.olRecursYearly) 
				{
					if (eventEntry.recurrence.daysOfMonth != null && 
                         eventEntry.recurrence.daysOfMonth.Length > 0 && eventEntry.recurrence.daysOfMonth[0] > 0)
					{
						if (eventEntry.recurrence.daysOfWeek == null || eventEntry.recurrence.daysOfWeek.Length == 0)
						{
							rPattern.DayOfMonth = eventEntry.recurrence.daysOfMonth[0];
						}
					}
				}

				// A positive count sets the occurrence total. A real end date is then written
				// last, so it is the final value applied.
				if (eventEntry.recurrence.count > 0)
				{
					rPattern.Occurrences = eventEntry.recurrence.count;
				}

				if (eventEntry.recurrence.EndDate.Year != 1)
				{
					rPattern.PatternEndDate = eventEntry.recurrence.EndDate.Date;
				}
			}

			// Attendees are reloaded from the service, and the organizer is the first attendee
			// flagged as organizer.
			eventEntry.Attendees = _service.GetAttendeesForEntity(eventEntry.uid);
		    PIAttendee org = eventEntry.Attendees.FirstOrDefault(x => x.isOrganizer);
			string organizerEmail = org != null ? org.email : null;

			EventLogger.Trace("EventToAppointment() [VEVENT Organizer] [{0}]", organizerEmail);

            // Treated as the user's own appointment when the service names no organizer, when the
            // Outlook organizer is the current user, or when the organizer email equals the
            // mapping username, ignoring case.
            bool newOlAppt = ((string.IsNullOrEmpty(organizerEmail)) ||
                              (String.Compare(apptItem.Organizer, apptItem.Application.Session.CurrentUser.Name, true) == 0) || 
                                  ((String.Compare(organizerEmail, feedMapping.Username, true) == 0)));

            string outlookOrganizerEmail = _outlookService.GetAppointmentOrganizerEmail(apptItem);

            EventLogger.Trace("EventToAppointment() [Outlook Organizer] [{0}]", outlookOrganizerEmail);

            bool organizerIsUpdated = (organizerEmail != outlookOrganizerEmail);

			// If a meeting was organized by others, after an Outlook appt is saved its organizer
			// is changed and can be read from Outlook, so it is not treated as a new appointment ...
			if (newOlAppt && apptItem.Organizer != _outlookService.GetCurrentUserName(apptItem.Application))
			{
				newOlAppt = false;
				organizerIsUpdated = false;
			}

			// If the client is an attendee but has not modified the meeting status
			// Then use the eventStatus returned from Informant to set the Response status in Outlook
			if (!newOlAppt && apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting)
			{
				// Meetings the user only attends take their Outlook response from the service
				// event status: tentative, confirmed or canceled.
				if (eventEntry.eventStatus == PIEventStatusEnum.TENTATIVE)
				{
					apptItem.Respond(OlMeetingResponse.olMeetingTentative, Type.Missing, Type.Missing);
				}
				else if (eventEntry.eventStatus == PIEventStatusEnum.CONFIRMED)
				{
					apptItem.Respond(OlMeetingResponse.olMeetingAccepted, Type.Missing, Type.Missing);
				}
				else if (eventEntry.eventStatus == PIEventStatusEnum.CANCELED)
				{
					apptItem.Respond(OlMeetingResponse.olMeetingDeclined, Type.Missing, Type.Missing);
				}
			}

			// Each non-organizer attendee with an email is added unless a recipient already
			// matches it by raw address or by SMTP address. Then every recipient that resolves but
			// whose SMTP address is not among the attendees is removed.
			if (feedMapping.SyncParticipants && eventEntry.Attendees != null && 
			     eventEntry.Attendees.Any()) 
			{
				EventLogger.Trace("EventToAppointment() [SyncParticipants]");
                apptItem.Recipients.ResolveAll();

				IEnumerable<PIAttendee> recipients = eventEntry.Attendees.Where(x => x != null && 
					!String.IsNullOrEmpty(x.email) &&
					x.email != organizerEmail && 
					x.isOrganizer == false);
					
				foreach (PIAttendee attendee in recipients)
				{
					EventLogger.Trace("EventToAppointment() [SyncParticipants] {0}", attendee.email);

					bool exists = false;
					Recipient recpExists = null;
					// recpExists is set only for a raw-address match, so an SMTP-only match skips
					// the trace below.
					foreach (Recipient r in apptItem.Recipients)
					{
						if (r.Address == attendee.email)
						{
							exists = true;
							recpExists = r;
							break;
						}
						var smtpAddress = _outlookService.GetSMTPAddress(r.Address ?? r.Name);
						if (smtpAddress == attendee.email)
						{
							exists = true;
							break;
						}
					}

					if (!exists)
					{
						recpExists = apptItem.Recipients.Add(attendee.email);
					}
					if (recpExists != null)
					{
                        EventLogger.Trace("EventToAppointment() [SyncParticipants] {0} {1}", 
                            recpExists.Address, (OlResponseStatus)recpExists.Type);
					}
				}

                // Resolved recipients are copied to a list first, so deleting from the collection
                // does not disturb the loop that reads it.
                var rList = new List<Recipient>();
				foreach (Recipient recipient in apptItem.Recipients)
				{
					if (recipient.Resolve())
					{
					    rList.Add(recipient);
					}
				}

				// If user removes email address, make sure you delete it from Outlook ...
				EventLogger.Trace("EventToAppointment() [SyncParticipants] Pruning ...");
				foreach (Recipient recipient in rList)
				{
					string recipientEmail = _outlookService.GetSMTPAddress(recipient.Address??recipient.Name);

                    var temp = eventEntry.Attendees.Any(x => x.email == recipientEmail);

					if (!temp)
					{
						recipient.Delete();
					}
				}
			}
			// The organizer is written through MAPI, which only an item with a MAPI object has.
			if ((feedMapping.SyncParticipants && eventEntry.Attendees != null && eventEntry.Attendees.Any()) && (newEntry || organizerIsUpdated) && (!newOlAppt) && apptItem.MAPIOBJECT != null)
			{
				// Saves first so the item has a MAPI message, then writes the sender and
				// sent-representing properties named below, plus one-off entry IDs, to the
				// organizer's address and saves again. The item is reopened by EntryID so the
				// returned object shows these writes.
				EventLogger.Trace("EventToAppointment() [SyncOrganizer]");
				_outlookService.SaveOutlookAppointment(apptItem);
				// Both the display name and the address are set to the organizer's email.
				string organizerName = organizerEmail;
				string smtpAddress = organizerName;

				int PR_SENT_REPRESENTING_EMAIL_ADDRESS = 0x0065001E;
				int PR_SENT_REPRESENTING_NAME = 0x0042001E;
				int PR_SENDER_EMAIL_ADDRESS = 0x0C1F001E;
				int PR_DISPLAY_TO = 0x0E04001E;
				int PR_SENDER_NAME = 0x0C1A001E;
				uint PR_SENDER_NAME_FLAGS = 0x0C1A001E;

				MAPI.SetMessageProperty(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), PR_SENDER_NAME_FLAGS, 0x00000005);
				MAPI.SetMessageProperty(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 0x80510003, 0x00000003);
				MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), PR_SENT_REPRESENTING_EMAIL_ADDRESS, smtpAddress);
				MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), PR_SENT_REPRESENTING_NAME, smtpAddress);
				MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), PR_SENDER_EMAIL_ADDRESS, smtpAddress);
				MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), PR_SENDER_NAME, smtpAddress);
				MAPI.SetMessagePropertyS(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), PR_DISPLAY_TO, smtpAddress);

				uint PR_SENDER_ENTRYID = 0x0C190102;
				uint PR_SENT_REPRESENTING_ENTRYID = 0x00410102;
				MAPI.SetMessageOneOff(Marshal.GetIUnknownForObject(apptItem.Session.MAPIOBJECT), Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), PR_SENT_REPRESENTING_ENTRYID, smtpAddress, organizerName);
				MAPI.SetMessageOneOff(Marshal.GetIUnknownForObject(apptItem.Session.MAPIOBJECT), Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), PR_SENDER_ENTRYID, smtpAddress, organizerName);
				MAPI.SetMessageNamedProperty(apptItem.MAPIOBJECT, 0x62002, 0x8229, 1);
				MAPI.SetMessageNamedProperty(apptItem.MAPIOBJECT, 0x62002, 0x8217, 3);
				MAPI.SaveMessage(Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT));
				apptItem  = _outlookService.GetOutlookAppointment(folder, apptItem.EntryID);
			}

			if (feedMapping.SyncParticipants && !newOlAppt 
                && apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting)
			{
				EventLogger.Trace("EventToAppointment() [SyncMeetingStatus] {0}", 
                    eventEntry.eventStatus);
				// The user's own attendee is the one whose email starts with the mapping username,
				// ignoring case, so a username without a domain still matches a full address.
				// Responses are sent only when they differ from Outlook's, and any failure is
				// logged and skipped.
				try
				{
					// Set the current user's attendee status
                    var me = eventEntry.Attendees.FirstOrDefault(x => x.email != null && x.email.ToLower().StartsWith(feedMapping.Username.ToLower()));
					if (me != null) apptItem.MeetingStatus = OlMeetingStatus.olMeetingReceived;
					if (me != null && me.status == PIAttendeeStatusEnum.CONFIRMED && 
                        apptItem.ResponseStatus != OlResponseStatus.olResponseAccepted)
					{
						apptItem.Respond(OlMeetingResponse.olMeetingAccepted, true, false);
					}
					if (me != null && me.status == PIAttendeeStatusEnum.TENTATIVE && 
                        apptItem.ResponseStatus != OlResponseStatus.olResponseTentative)
					{
						apptItem.Respond(OlMeetingResponse.olMeetingTentative, true, false);
					}
					if (me != null && me.status == PIAttendeeStatusEnum.CANCELED)
					{
						if (apptItem.ResponseStatus != OlResponseStatus.olResponseDeclined)
							apptItem.Respond(OlMeetingResponse.olMeetingDeclined, true, false);
						// A canceled attendance declines in Outlook and returns null.
						return null;
					}
				}
				catch (Exception ex)
				{
					EventLogger.TraceError("Failed to set event response status.", ex);
				}
			}

			// For a meeting the user organizes, a new or re-organized item is saved, marked as
			// sent through the MAPI message status, and reopened so the caller gets the updated
			// object.
			if (feedMapping.SyncParticipants && eventEntry.Attendees != null && eventEntry.Attendees.Any() 
                && (newEntry || organizerIsUpdated) 
                && newOlAppt && apptItem.MeetingStatus == OlMeetingStatus.olMeeting && apptItem.MAPIOBJECT != null)
			{
				_outlookService.SaveOutlookAppointment(apptItem);
				MAPI.SetMessageNamedProperty(apptItem.MAPIOBJECT, 0x62002, 0x8229, 0);
				MAPI.SetMessageStatus(Marshal.GetIUnknownForObject(folder.MAPIOBJECT), Marshal.GetIUnknownForObject(apptItem.MAPIOBJECT), 0x00004000); // MSGSTATUS_SENT
				apptItem = _outlookService.GetOutlookAppointment(folder, apptItem.EntryID);
			}

			return apptItem;
		}

		/// <summary>
		///   Updates an Informant event ensuring that all attributes are set
		/// </summary>
		/// <param name = "eventEntry">The Informant event to be filled with current data from Outlook</param>
        /// <param name="apptItem"></param>
		/// <param name="mapiFolder"></param>
		/// <returns>PIEvent</returns>
        private PIEvent UpsertInformantEvent(PIEvent eventEntry, _AppointmentItem apptItem, CalendarFeedMapping feedMapping, MAPIFolder mapiFolder)
		{
            // Fills a new or existing service event from an appointment and returns it. Tags and
            // alarms are looked up or created through the service on the way, but the event itself
            // is only sent by the caller's batch step.
            EventLogger.Trace("Updating Event [" + apptItem.Subject + "]");
            if (eventEntry == null)
                eventEntry = new PIEvent();
			eventEntry.cal = feedMapping.GoogleFeedPath;
			// A 1440-minute item counts as all-day even without the flag, while the time
			// conversions below still follow the flag.
			eventEntry.isAllDay = (apptItem.AllDayEvent || apptItem.Duration == 1440);

            TimeZoneInfo startTimeZoneInfo = TimeZoneUtil.GetTimeZoneInfo(_outlookService.GetApptStartTimeZoneId(apptItem));
            TimeZoneInfo endTimeZoneInfo = TimeZoneUtil.GetTimeZoneInfo(_outlookService.GetApptEndTimeZoneId(apptItem));

            // Timed starts are converted to UTC; all-day starts keep their date.
            eventEntry.StartDateUTC = !apptItem.AllDayEvent ? apptItem.Start.ToUniversalTime() : apptItem.Start.Date;

			// BaseUtcOffset is the zone's standard offset, so the seconds value does not change
			// with daylight saving; a UTC+1 zone gives "3600|<iCal zone>|".
			eventEntry.startDateTz =  !apptItem.AllDayEvent ? startTimeZoneInfo.BaseUtcOffset.TotalSeconds.ToString() + "|" +
                    TimeZoneMap.ToICalTimeZone(_outlookService.GetApptStartTimeZoneId(apptItem)) + "|" : "";

			// An all-day end loses one minute, so Outlook's exclusive end of 00:00 on day D+1 is
			// stored as 23:59 on day D.
			eventEntry.EndDateUTC = !apptItem.AllDayEvent ? apptItem.End.ToUniversalTime() : apptItem.End.AddMinutes(-1);

			eventEntry.endDateTz =  !apptItem.AllDayEvent ? endTimeZoneInfo.BaseUtcOffset.TotalSeconds.ToString() + "|" +
                    TimeZoneMap.ToICalTimeZone(_outlookService.GetApptEndTimeZoneId(apptItem)) + "|" : "";
            
			eventEntry.Location = apptItem.Location;
			// Rich text goes out as HTML converted from the RTF body; otherwise the plain body is
			// cleaned up.
			if (feedMapping.SyncRichText && _outlookService.SupportsRTF())
			{
				eventEntry.note = HtmlToText.convertRtfToHtml(_outlookService.Instance, apptItem.RTFBody);
			}
			else
			{
				eventEntry.note = ParseUtil.CleanupNotes(_outlookService.GetAppointmentBody(apptItem));
			}
			eventEntry.title = apptItem.Subject;

			if (string.IsNullOrEmpty(eventEntry.title))
			{
				// Gives untitled items a visible title; UpsertOutlookEvent writes it back as the
				// subject.
				eventEntry.title = "(no title)";
			}

			// Busy values outside these five leave the event's status unchanged.
			if (apptItem.BusyStatus == OlBusyStatus.olFree)
				eventEntry.busyStatus = PIBusyStatusEnum.FREE;
			else if (apptItem.BusyStatus == OlBusyStatus.olBusy)
				eventEntry.busyStatus = PIBusyStatusEnum.BUSY;
			else if (apptItem.BusyStatus == OlBusyStatus.olOutOfOffice)
				eventEntry.busyStatus = PIBusyStatusEnum.OUT_OF_OFFICE;
			else if (apptItem.BusyStatus == OlBusyStatus.olTentative)
				eventEntry.busyStatus = PIBusyStatusEnum.TENTATIVE;
			else if (apptItem.BusyStatus == OlBusyStatus.olWorkingElsewhere)
				eventEntry.busyStatus = PIBusyStatusEnum.WORKING_ELSEWHERE;

			// The reverse of the sensitivity mapping in UpsertOutlookEvent, so the same pairs
			// round-trip.
			if (apptItem.Sensitivity == OlSensitivity.olPrivate)
				eventEntry.sensitivity = PISensitivityEnum.PRIVATE;
			else if (apptItem.Sensitivity == OlSensitivity.olNormal)
				eventEntry.sensitivity = PISensitivityEnum.PUBLIC;
			else if (apptItem.Sensitivity == OlSensitivity.olPersonal)
				eventEntry.sensitivity = PISensitivityEnum.NON_BLOCKING;
			else if (apptItem.Sensitivity == OlSensitivity.olConfidential)
				eventEntry.sensitivity = PISensitivityEnum.CONFIDENTIAL;

			// Only tentative, accepted and declined responses set eventStatus; any other response
			// leaves it as it was.
			if (apptItem.ResponseStatus == OlResponseStatus.olResponseTentative) 
				eventEntry.eventStatus = PIEventStatusEnum.TENTATIVE;
			else if (apptItem.ResponseStatus == OlResponseStatus.olResponseAccepted) 
				eventEntry.eventStatus = PIEventStatusEnum.CONFIRMED;
			else if (apptItem.ResponseStatus == OlResponseStatus.olResponseDeclined) 
				eventEntry.eventStatus = PIEventStatusEnum.CANCELED;

		    if (feedMapping.AutoSyncCategoryWithTag)
		    {
		        // Tags are rebuilt from the categories. Each trimmed name is looked up as a tag
		        // and created with the Outlook category color when missing, then recolored when
		        // colors differ and AllowTagColorUpdates is set; the event ends up with tag uids
		        // in category order.
		        eventEntry.tags = null;
				
                StringCollection arrCategories = ParseUtil.SplitString(apptItem.Categories);
				EventLogger.Trace("Categories: " + apptItem.Categories);
				List<string> tagIds = new List<string>();
                foreach (string category in arrCategories)
                {
                    //Determine if Category Tag exists ...
                    var apCategory = _service.getTagByName(category.Trim());

					var color = _outlookService.GetCategoryColor(category.Trim(), mapiFolder);
                    if (apCategory == null)
                    {
                        // Add if it doesn't ...
                        EventLogger.Trace("Creating Informant Tag [" + (category.Trim()) + "] Color [" + color + "]");

                        apCategory = _service.createTag(category.Trim(), color);
                    }
					if (apCategory.color != color && feedMapping.AllowTagColorUpdates)
					{
						// Update the tag
						apCategory.color = color;
						EventLogger.Trace("Updating Informant Tag [" + (apCategory.title) + "] Color [" + apCategory.color + "]");
						_service.Upsert(apCategory);
					}
					EventLogger.Trace("Add Tag [" + (apCategory.title) + "] Color [" + apCategory.color + "]");
					tagIds.Add(apCategory.uid);
                }
				eventEntry.tags = tagIds.ToArray();

		    }
            if (feedMapping.SyncReminders)
			{
                // Alarms are read for the event's current uid. The reminder settings then either
                // reuse the relative alarm, meaning one without a trigger date, or add a new one;
                // a turned-off reminder clears them all.
                List<PIAlarm> alarms = _service.GetAlarmsForEntity(eventEntry.uid);
				if (feedMapping.SyncReminders && (apptItem.ReminderSet))
				{
					// A reminder of 0 minutes becomes an absolute alarm with a trigger of 0. Any
					// other value becomes a relative alarm in seconds, so 15 minutes gives 900.
					var alarmType = (apptItem.ReminderMinutesBeforeStart == 0) ? PIAlarm.ReminderTypeEnum.ABSOLUTE : PIAlarm.ReminderTypeEnum.RELATIVE;
                    PIAlarm alarm = alarms.FirstOrDefault(x => x.TriggerDate == new DateTime(1, 1, 1));
                    if (alarm == null)
                    {
                        alarm = new PIAlarm(){relativeTrigger = (int)alarmType};
                        alarms.Add(alarm);
                    }

					if (alarmType == PIAlarm.ReminderTypeEnum.ABSOLUTE) 
					{
                        alarm.action = PIAlarmActionEnum.CUSTOM;
                        alarm.relativeTrigger = 0;
                        alarm.TriggerDate = new DateTime(1,1,1);
					}
					else if (alarmType == PIAlarm.ReminderTypeEnum.RELATIVE) 
					{
						alarm.TriggerDate = new DateTime(1,1,1);
						alarm.action = PIAlarmActionEnum.CUSTOM;
						alarm.relativeTrigger = 1;
						int reminderSeconds = apptItem.ReminderMinutesBeforeStart * 60;
						alarm.relativeTrigger = reminderSeconds;
					}
                    eventEntry.Reminder = alarms.ToArray();
				}
				else
				{
					alarms.Clear();
				    eventEntry.Reminder = null;
				}
			}

			if (apptItem.IsRecurring)
			{
				// Update recurrence

				RecurrencePattern rPattern = apptItem.GetRecurrencePattern();

                // A fresh rule is built every time. The interval is at least 1, the month and day
                // of month are set only when positive, and end date and count only when the
                // pattern has an end.
                eventEntry.recurrence = new PIRecurrence();

                eventEntry.recurrence.creationTz = eventEntry.startDateTz;
                eventEntry.recurrence.interval = rPattern.Interval > 0 ? rPattern.Interval : 1;
                if (rPattern.MonthOfYear > 0)
                {
                    eventEntry.recurrence.monthsOfYear = new int[] { rPattern.MonthOfYear };
                }

				if (rPattern.DayOfMonth > 0)
				{
					eventEntry.recurrence.daysOfMonth = new int[] { rPattern.DayOfMonth };
				}

				if (!rPattern.NoEndDate)
				{
					eventEntry.recurrence.EndDate = rPattern.PatternEndDate.ToUniversalTime();
                    eventEntry.recurrence.count = rPattern.Occurrences;
				}

				if (rPattern.RecurrenceType == OlRecurrenceType.olRecursDaily)
				{
                    eventEntry.recurrence.type = PIRecurrenceRuleEnum.DAILY;
				}
				else if (rPattern.RecurrenceType == OlRecurrenceType.olRecursMonthly ||
					 rPattern.RecurrenceType == OlRecurrenceType.olRecursMonthNth)
				{
                   eventEntry.recurrence.type = PIRecurrenceRuleEnum.MONTHLY;
				}
				else if (rPattern.RecurrenceType == OlRecurrenceType.olRecursWeekly)
				{
                    eventEntry.recurrence.type = PIRecurrenceRuleEnum.WEEKLY;
				}
				else if (rPattern.RecurrenceType == OlRecurrenceType.olRecursYearly ||
					 rPattern.RecurrenceType == OlRecurrenceType.olRecursYearNth)
				{						
                    eventEntry.recurrence.type = PIRecurrenceRuleEnum.YEARLY;
					// Yearly intervals of 12 or more are taken as months and divided, so 24
					// becomes 2; smaller values are kept as they are.
					if (eventEntry.recurrence.interval > 11)
						eventEntry.recurrence.interval /= 12;	
				}

				// Nth patterns keep their instance alongside the weekdays; other patterns keep the
				// weekdays only.
				if (rPattern.RecurrenceType == OlRecurrenceType.olRecursMonthNth ||
					rPattern.RecurrenceType == OlRecurrenceType.olRecursYearNth)
				{
                    eventEntry.recurrence.nthWeekDays = DayOfWeekToPIDayOfWeek(rPattern.DayOfWeekMask, rPattern.Instance);
				}
				else
				{
                    eventEntry.recurrence.daysOfWeek = DayOfWeekToPIDayOfWeek(rPattern.DayOfWeekMask);
				}
			}
			else 
			{
                eventEntry.recurrence = null;
			}

			// Update attendee information
			if (feedMapping.SyncParticipants && (apptItem.MeetingStatus != OlMeetingStatus.olNonMeeting))
			{
				// Runs only for meetings when participants are synced and the organizer email
				// contains '@'. If the user organizes, the attendee list is cleared and rebuilt
				// from Outlook; otherwise recipients are merged into it.
				bool organizerIsUser = _outlookService.IsMeetingOrganizer(apptItem) ||
									   eventEntry.Attendees.Any(
										x => (x.isOrganizer == true) && 
											(x.email == feedMapping.Username));

			   string organizerEmail = _outlookService.GetOrganizerEmail(apptItem);
				EventLogger.Trace("Organizer: [{0}]", organizerEmail);
				if (organizerEmail.Contains("@"))
				{
					if (organizerIsUser)
					{
                        eventEntry.Attendees.Clear();
					}

					// The organizer is assumed to be the current user
					if (string.IsNullOrEmpty(organizerEmail)) organizerIsUser = true;

                    // A working copy of the attendees: each matched recipient is removed from it,
                    // so whatever is left at the end no longer has a recipient and is removed from
                    // the event.
                    var attendees = eventEntry.Attendees.ToList();
					foreach (Recipient recipient in apptItem.Recipients)
					{							
						string recipientEmail = _outlookService.ResolveRecipientEmail(recipient);
						
						if (recipientEmail != null)
						{
                            PIAttendee attendee = attendees.FirstOrDefault(x => x.email == recipientEmail);
                            attendees = attendees.Where(x => x.email != recipientEmail).ToList();
							
							EventLogger.Trace("Recipient: [{0}]", recipientEmail);
							// If the attendee doesn't exist in Informant, but does in Outlook add a new attendee
							if (attendee == null)
							{
                                attendee = new PIAttendee();
                                eventEntry.Attendees.Add(attendee); 
							}
							attendee.parentEvent = eventEntry.uid;
							attendee.email = recipientEmail;
							attendee.name = recipient.Name;
							attendee.isOrganizer = false;
							attendee.isRequired = false;
							attendee.isResource = false;

							// Recipient type sets the resource, required and organizer flags.
							// Optional recipients keep the false default set above.
							switch ((OlMeetingRecipientType)recipient.Type)
							{
								case OlMeetingRecipientType.olResource:
									attendee.isResource = true;
								break;
								case OlMeetingRecipientType.olRequired:
									attendee.isRequired = true;
								break;	
								case OlMeetingRecipientType.olOptional:
									attendee.isRequired = false;
								break;
								case OlMeetingRecipientType.olOrganizer:
									attendee.isOrganizer = true;
								break;
							}
							// A recipient matching the organizer by resolved email or raw address,
							// or one without a resolved email, is marked as organizer.
							if (recipientEmail == organizerEmail || recipient.Address == organizerEmail || string.IsNullOrEmpty(recipientEmail))
							{
								attendee.isOrganizer = true;
							}

							// Outlook responses map to attendee status, with no response and not
							// responded both becoming NEEDS_ACTION.
							switch (recipient.MeetingResponseStatus)
							{
								case OlResponseStatus.olResponseAccepted:
									attendee.status = PIAttendeeStatusEnum.CONFIRMED;
								break;
								case OlResponseStatus.olResponseDeclined:
									attendee.status = PIAttendeeStatusEnum.CANCELED;
								break;
								case OlResponseStatus.olResponseNone:
									attendee.status = PIAttendeeStatusEnum.NEEDS_ACTION;
								break;
								case OlResponseStatus.olResponseNotResponded:
									attendee.status = PIAttendeeStatusEnum.NEEDS_ACTION;
								break;
								case OlResponseStatus.olResponseOrganized:
									attendee.status = PIAttendeeStatusEnum.CONFIRMED;
								break;
								case OlResponseStatus.olResponseTentative:
									attendee.status = PIAttendeeStatusEnum.TENTATIVE;
								break;
							}
							// When the recipient is the organizer and impersonation is allowed,
							// report the organizer with the user's account email address.
							if (feedMapping.AllowGoogleAttendeeImpersonation && string.Compare(recipientEmail, organizerEmail, true) == 0)
							{
								attendee.email = feedMapping.Username;
							}
						}
					}

					foreach (var deleteAttendee in attendees)
					{
                        eventEntry.Attendees.Remove(deleteAttendee);
					}
				} 
			}

			return eventEntry;
		}
        
		private nthWeekDays[] DayOfWeekToPIDayOfWeek(Microsoft.Office.Interop.Outlook.OlDaysOfWeek daysOfWeek, int instance)
		{
			// Instance 5 becomes -1, mirroring the -1 to 5 mapping in UpsertOutlookEvent. Each day
			// in the mask becomes an entry numbered 1 for Sunday through 7 for Saturday, so
			// Monday|Friday with instance 2 gives (2,2) and (6,2).
			List<nthWeekDays> nthDayList = new List<nthWeekDays>();

			if (instance == 5) instance = -1;

			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday)
				nthDayList.Add(new nthWeekDays() { dayOfWeek = 1, weekNumber = instance });	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday)
				nthDayList.Add(new nthWeekDays() { dayOfWeek = 2, weekNumber = instance });	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday)
				nthDayList.Add(new nthWeekDays() { dayOfWeek = 3, weekNumber = instance });	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday)
				nthDayList.Add(new nthWeekDays() { dayOfWeek = 4, weekNumber = instance });	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday)
				nthDayList.Add(new nthWeekDays() { dayOfWeek = 5, weekNumber = instance });	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday)
				nthDayList.Add(new nthWeekDays() { dayOfWeek = 6, weekNumber = instance });	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday)
				nthDayList.Add(new nthWeekDays() { dayOfWeek = 7, weekNumber = instance });	

			return nthDayList.ToArray();
		}

		private int[] DayOfWeekToPIDayOfWeek(Microsoft.Office.Interop.Outlook.OlDaysOfWeek daysOfWeek)
		{
			// Same numbering without week numbers, so Tuesday|Thursday gives {3,5}, in
			// Sunday-first order.
			List<int> dayList = new List<int>();
			
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSunday)
				dayList.Add(1);	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olMonday)
				dayList.Add(2);	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olTuesday)
				dayList.Add(3);	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olWednesday)
				dayList.Add(4);	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olThursday)
				dayList.Add(5);	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olFriday)
				dayList.Add(6);	
			if ((daysOfWeek & Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday) == Microsoft.Office.Interop.Outlook.OlDaysOfWeek.olSaturday)
				dayList.Add(7);	

			return dayList.ToArray();
		}

        #region ======== Informant Calendar Routines ==================

		public PIEvent FindInformantEvent(string subject, bool recurring, DateTime startDateUTC, CalendarFeedMapping feedMapping, SyncTable syncTable)
		{
			// Asks the service for events in this calendar with the given subject, UTC start and
			// recurrence flag, and returns the first one that no row of this feed claims. It gives
			// null when nothing qualifies or the service returns null.
			EventLogger.Trace("Criteria: Subject [" + subject + "] Start Date [" + startDateUTC.ToLocalTime().ToString("s") + "]");

            List<PIEvent> results = _service.FindEvent(feedMapping.GoogleFeedPath, subject, startDateUTC, recurring);
			if (results != null)
			{
				return results.FirstOrDefault(piEvent => syncTable.FindByGoogleID(feedMapping.FeedId, piEvent.uid) == null);
			}
			return null;
		}

		/// <summary>
		///   Sends the collected inserts and updates to Informant in batches
		/// </summary>
		/// <param name = "feedMapping">The Calendar sync mapping being sync'ed</param>
		/// <param name = "syncTable">List of the synchronized entries</param>
		private void UpdateInformantEvents(CalendarFeedMapping feedMapping, SyncTable syncTable, MAPIFolder folder, 
			List<PIEvent> updateItems, List<PIEvent> insertItems, ref IList<long> entryIds, ref int itemsUpdated, ref int itemsAdded)
		{
            // Sends the queued events, inserts first and then updates. Inserts are matched back to
            // their appointments through refid and get new rows; updates find their row by uid and
            // refresh both stamps.
            List<PIEvent> batchResults;

            int batchSize = 25;
            if (insertItems != null && insertItems.Count > 0)
            {
                if (OnStatus != null) 
                    OnStatus.Invoke("Inserting Informant events ...", null, 0, insertItems.Count);
				// The loop runs Count/25+1 times: 60 items give batches of 25, 25 and 10, while
				// exactly 50 items reach a third pass of size 0 and stop there.
				for (int batchCount = 0; batchCount < insertItems.Count / batchSize + 1; batchCount++)
				{
					int size = insertItems.Count - (batchCount * batchSize);
					size = size < batchSize ? size : batchSize;
	                if (size == 0)
	                    break;

	                if (OnStatus != null) 
	                    OnStatus.Invoke("Inserting Informant events ...", null, (batchCount + 1)* size, insertItems.Count);
	                PIEvent[] events = new PIEvent[size];
	                insertItems.CopyTo(batchCount * batchSize, events, 0, size);

	                // Counts and rows come from the returned events, which carry the uid and
	                // lastUpdated the service assigned.
	                batchResults = _service.Insert(events.ToArray());
	                foreach (var piEvent in batchResults)
				    {
				        itemsAdded++;
	                    // An appointment that can no longer be opened is still counted as added
	                    // but gets no row.
	                    _AppointmentItem apptItem = _outlookService.GetOutlookAppointment(folder, piEvent.refid);
	                    if (apptItem == null)
	                    {
	                        EventLogger.Trace("Entry [" + piEvent.refid + " not found");
	                        continue;
	                    }
	                    SyncEntry syncEntry = new SyncEntry();
	                    syncEntry.GOOGLE_ENTRYID = piEvent.uid;
	                    syncEntry.GOOGLE_ENTRYURI = piEvent.uid;
	                    syncEntry.OUTLOOK_ENTRYID = apptItem.EntryID;
	                    syncEntry.OUTLOOK_LASTUPDATE = apptItem.LastModificationTime.ToUniversalTime();
	                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
	                    syncEntry.GOOGLE_LASTUPDATE = piEvent.lastUpdated;
	                    syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
	                    syncEntry.FEEDID = feedMapping.FeedId;
	                    syncTable.Set(syncEntry, true);
	                    entryIds.Remove(syncEntry.ID);
	                    apptItem = null;
					}
				}
            }
            if (updateItems != null && updateItems.Count > 0)
            {
                if (OnStatus != null)
                    OnStatus.Invoke("Updating Informant events ...", null, 1, updateItems.Count);
				for (int batchCount = 0; batchCount < updateItems.Count / batchSize + 1; batchCount++)
				{
					int size = updateItems.Count - (batchCount * batchSize);
					size = size < batchSize ? size : batchSize;
	                if (OnStatus != null)
	                    OnStatus.Invoke("Updating Informant events ...", null, batchCount * size, updateItems.Count);
	                if (size == 0)
	                    break;

	                PIEvent[] events = new PIEvent[size];
	                updateItems.CopyTo(batchCount * batchSize, events, 0, size);

	                batchResults = _service.Update(events.ToArray());
	                foreach (var piEvent in batchResults)
				    {
				        itemsUpdated++;
	                    // The row is expected to exist for every updated event, since updates were
	                    // only queued for items that already had a row.
	                    SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, piEvent.uid, feedMapping.GoogleFeedPath, folder.EntryID);
	                    _AppointmentItem apptItem = _outlookService.GetOutlookAppointment(folder, syncEntry.OUTLOOK_ENTRYID);
	                    syncEntry.GOOGLE_ENTRYID = piEvent.uid;
	                    syncEntry.GOOGLE_ENTRYURI = piEvent.uid;
	                    syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
	                    syncEntry.GOOGLE_LASTUPDATE = piEvent.lastUpdated;
	                    syncEntry.OUTLOOK_LASTUPDATE = apptItem.LastModificationTime.ToUniversalTime();
	                    syncEntry.OUTLOOK_ENTRYID = apptItem.EntryID;
	                    syncTable.Set(syncEntry, true);
	                    entryIds.Remove(syncEntry.ID);
	                    apptItem = null;
					}
				}
			}
		}

		private void UpdateInformantEventExceptions(CalendarFeedMapping feedMapping, SyncTable syncTable, MAPIFolder folder, 
			List<PIEventException> updateItems, List<PIEventException> insertItems, ref IList<long> entryIds, ref int itemsUpdated, ref int itemsAdded)
		{
            List<PIEventException> batchResults;

            int batchSize = 25;
            if (insertItems != null && insertItems.Count > 0)
            {
                if (OnStatus != null)
                    OnStatus.Invoke("Inserting Informant events (exceptions) ...", null, 0, insertItems.Count);
				for (int batchCount = 0; batchCount < insertItems.Count / batchSize + 1; batchCount++)
				{
					int size = insertItems.Count - (batchCount * batchSize);
					size = size < batchSize ? size : batchSize;
	                if (OnStatus != null)
	                    OnStatus.Invoke("Inserting Informant events (exceptions) ...", null, (batchCount + 1) * size, insertItems.Count);
	                if (size == 0)
	                    break;

	                PIEventException[] events = new PIEventException[size];
	                insertItems.CopyTo(batchCount * batchSize, events, 0, size);

	                batchResults = _service.Insert(events.ToArray());
	                foreach (var piEventException in batchResults)
				    {
				        itemsAdded++;
	                    EventLogger.Trace(string.Format("Batch Entry [{0}] [{1}]", itemsAdded, piEventException.uid));
	                    SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, piEventException.uid, feedMapping.GoogleFeedPath, folder.EntryID);
	                    if (syncEntry == null) EventLogger.TraceError("ERROR => ** SYNC ENTRY NOT FOUND **");
	                    if (syncEntry != null && syncEntry.OUTLOOK_ENTRYID.Split('_').Length > 1)
	                    {
	                        // Parses the day part of the key, so "<EntryID>_yyyyMMdd" yields that
	                        // calendar day for GetOutlookAppointmentException.
	                        DateTime exceptionDate = DateTime.ParseExact(syncEntry.OUTLOOK_ENTRYID.Split('_')[1], "yyyyMMdd", null);
	                        _AppointmentItem apptItem = _outlookService.GetOutlookAppointmentException(folder, syncEntry.OUTLOOK_ENTRYID.Split('_')[0], exceptionDate);

	                        syncEntry.GOOGLE_ENTRYID = piEventException.uid;
	                        syncEntry.GOOGLE_ENTRYURI = piEventException.uid;
	                        // If the instance cannot be reopened, the row keeps its old Outlook
	                        // stamp and only the service fields change.
	                        if (apptItem != null) syncEntry.OUTLOOK_LASTUPDATE = apptItem.LastModificationTime.ToUniversalTime();
	                        syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
	                        syncEntry.GOOGLE_LASTUPDATE = piEventException.lastUpdated;
	                        syncEntry.OUTLOOK_FOLDERID = folder.EntryID;
	                        syncEntry.FEEDID = feedMapping.FeedId;
	                        syncTable.Set(syncEntry, true);
	                        apptItem = null;
	                    }
	                    if (syncEntry != null) entryIds.Remove(syncEntry.ID);
					}
				}
            }
            if (updateItems != null && updateItems.Count > 0)
            {
                if (OnStatus != null)
                    OnStatus.Invoke("Updating Informant events (exceptions) ...", null, 0, updateItems.Count);
				for (int batchCount = 0; batchCount < updateItems.Count / batchSize + 1; batchCount++)
				{
					int size = updateItems.Count - (batchCount * batchSize);
					size = size < batchSize ? size : batchSize;
	                if (OnStatus != null) 
	                    OnStatus.Invoke("Updating Informant events (exceptions) ...", null, (batchCount + 1) * size, updateItems.Count);
	                if (size == 0)
	                    break;
	                PIEventException[] events = new PIEventException[size];
	                updateItems.CopyTo(batchCount * batchSize, events, 0, size);

	                batchResults = _service.Update(events.ToArray());
	                foreach (var piEventException in batchResults)
				    {
				        itemsUpdated++;
	                    EventLogger.Trace(string.Format("Batch Entry [{0}] [{1}]", itemsUpdated, piEventException.uid));
	                    SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, piEventException.uid, feedMapping.GoogleFeedPath, folder.EntryID);
	                    if (syncEntry == null) EventLogger.TraceError("ERROR => ** SYNC ENTRY NOT FOUND **");
	                    // Same key split as the inserts. Only keys that contain a day part are
	                    // refreshed, and the row leaves the candidates either way.
	                    if (syncEntry != null && syncEntry.OUTLOOK_ENTRYID.Split('_').Length > 1)
	                    {
	                        DateTime exceptionDate = DateTime.ParseExact(syncEntry.OUTLOOK_ENTRYID.Split('_')[1], "yyyyMMdd", null);
	                        _AppointmentItem apptItem = _outlookService.GetOutlookAppointmentException(folder, syncEntry.OUTLOOK_ENTRYID.Split('_')[0], exceptionDate);

	                        syncEntry.GOOGLE_ENTRYID = piEventException.uid;
	                        syncEntry.GOOGLE_ENTRYURI = piEventException.uid;
	                        syncEntry.GOOGLE_SOURCE = feedMapping.GoogleFeedPath;
	                        syncEntry.GOOGLE_LASTUPDATE = piEventException.lastUpdated;
	                        if (apptItem != null)
	                        {
	                            syncEntry.OUTLOOK_LASTUPDATE = apptItem.LastModificationTime.ToUniversalTime();
	                        }
	                        syncTable.Set(syncEntry, true);
	                        apptItem = null;
	                    }
					    if (syncEntry != null) entryIds.Remove(syncEntry.ID);
					}
				}
			}
		}
		#endregion
	}
}
