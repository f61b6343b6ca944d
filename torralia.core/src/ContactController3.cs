using System;
using System.Net;
using System.Globalization;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using System.Windows.Forms;
using System.IO;
using System.Web;

using Ols = Microsoft.Office.Interop.Outlook;
using torralia.core.utility;
using torralia.core.configuration;
using Google.Apis.PeopleService.v1.Data;
using GoogleLib.Service;

namespace torralia.core
{
	public class ContactController3 : IController
	{
		bool _abortSync = false;

        public string ActiveSubject { set; get; }
            
        public event OnContactErrorHandler OnError = null;

		public event OnStatusEventHandler OnStatus = null;

		public event OnPersonCollisionHandler OnCollision = null;

        public void AbortCurrentSync()
        {
            _abortSync = true;
        }

		public String _activeSubject = "";

		public ContactController3(Ols._Application outlook, PersonService contactService)
		{
			_abortSync = false;
			_outlook = outlook;
            _outlookService = new OutlookService(outlook);
            _contactService = contactService;
		}

		Ols._Application _outlook;
		PersonService _contactService;
        OutlookService _outlookService;

		public ContactSyncResult UpdateGoogleContacts(SyncTable syncTable, ContactFeedMapping feedMapping)
		{
			EventLogger.Trace("UpdateGoogleContacts()");

			if (!Controller.IsRegistered())
			{
				feedMapping.AllowDeletes = false; 
			}

			_abortSync = false;
			
			// get the Outlook foldeer to sync with           
            Ols.MAPIFolder olFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (olFolder == null)
            {
                throw new Exception(String.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Gmail contacts"));
            }
            Ols.Items olItems = olFolder.Items;
			if (OnStatus != null) OnStatus("Reading Google contacts ...", "...", 0, 0);

            IEnumerable<Person> contactEntries = _contactService.GetContacts(feedMapping.ContactGroupPath);
			SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);

			EventLogger.Trace("=================================================================");
			EventLogger.Trace("Google Contact Path   = [{0}] [{1}]", feedMapping.ContactGroupPath, feedMapping.ContactGroupName);
			EventLogger.Trace("Outlook Contact Path  = [{0}]", olFolder.FolderPath);
			EventLogger.Trace("Sync Entries          = [{0}]", syncEntries.Count);
			EventLogger.Trace("Google Contacts       = [{0}]", contactEntries.Count());
			EventLogger.Trace("Outlook Contacts      = [{0}]", olItems.Count);
			EventLogger.Trace("=================================================================");

			Int32 nCtr = 0;
			Int32 nThreshhold = 0;
			List<Person> insertContacts = new List<Person>();
			List<Person> updateContacts = new List<Person>();
			List<Person> deleteContacts = new List<Person>();
			List<Person> deleteGroupContacts = new List<Person>();
			var pendingEntries = new List<SyncEntry>();
			
			for (int i = 0; i < olFolder.Items.Count; i++)
			{
				// get the next contact item
				var contactItem = olFolder.Items[i + 1] as Ols._ContactItem;
                if (contactItem == null)
                {
                    continue;
                }
                if (_abortSync)
                {
                    return ContactSyncResult.FALSE;
                }
                nCtr++;
			    if (Controller.NaggTime(ref nThreshhold))
			    {
					break;
			    }
				if (OnStatus != null) OnStatus("Syncing Outlook contact ...", contactItem.Subject, nCtr, olItems.Count);
                ActiveSubject = contactItem.Subject;

                SyncEntry syncEntry = syncTable.FindByOutlookID(feedMapping.FeedId, contactItem.EntryID);

				EventLogger.Trace("CONTACT: [{0}] [{1}] [{2}] [{3}] NEW: [{4}]", 
                    nCtr, contactItem.EntryID, contactItem.LastModificationTime, contactItem.Subject, syncEntry == null);

				// if the Outlook entry has already been synced    
                if (syncEntry != null)
                {
                    if (!IsModified(syncEntry, contactItem))
                    {
                        syncEntries.Remove(syncEntry);
                        continue;
                    }
                }

                // get a fully populated Outlook record
                contactItem = _outlookService.GetOutlookContact(olFolder, contactItem.EntryID);
                if (contactItem == null)
                {
                    continue;
                }
				
				// skip the contact if the user has selected not to sync private contacts
                if (!feedMapping.SyncPrivateContacts && contactItem.Sensitivity == Ols.OlSensitivity.olPrivate)
                {
                    continue;
                }

				// skip the contact if the user has turned on unassigned category only sync and the category is not blank
                if (feedMapping.OnlySyncUncategorizedItems && !String.IsNullOrEmpty(contactItem.Categories))
                {
                    continue;
                }

				// if we found a google entry earlier, fetch the full entry now 
				Person googleContact = (syncEntry != null ? _contactService.GetContact(syncEntry.GOOGLE_ENTRYID, true) : null);

                // Apply the category filter and restrict criteria
                if (feedMapping.FilterByCategory || (feedMapping.RestrictByCategory))
                {
                    bool hasValidCategory = _outlookService.ContainsFilteredCategory(contactItem.Categories, feedMapping.Categories);

                    if (feedMapping.FilterByCategory && !hasValidCategory)
                    {
						if (syncEntry != null && googleContact != null && feedMapping.RemoveFromPrimaryGroupOnDeleteOnly)
						{
							var contactGroup = _contactService.GetContactGroup(feedMapping.ContactGroupName);
							if (contactGroup == null) continue;
							RemoveGoogleContactFromGroup(googleContact, contactGroup.ResourceName);
							updateContacts.Add(googleContact);
                            deleteContacts.Add(googleContact);
							pendingEntries.Add(syncEntry);
							syncEntries.Remove(syncEntry);
							continue;
						}
						
						EventLogger.Trace("Skipping Entry - No Matching Categories.");
                        continue;
                    }

                    if (feedMapping.RestrictByCategory && hasValidCategory)
                    {
						if (syncEntry != null && googleContact != null && feedMapping.RemoveFromPrimaryGroupOnDeleteOnly)
						{
							var contactGroup = _contactService.GetContactGroup(feedMapping.ContactGroupName);
							if (contactGroup == null) continue;
							RemoveGoogleContactFromGroup(googleContact, contactGroup.ResourceName);
							updateContacts.Add(googleContact);
                            deleteContacts.Add(googleContact);
							pendingEntries.Add(syncEntry);
							syncEntries.Remove(syncEntry);
							continue;
						}
						else if (!feedMapping.AllowDeletes || syncEntry == null || googleContact == null)
						{
							if (syncEntry != null)
							{
								syncEntries.Remove(syncEntry);
							}
						}
						EventLogger.Trace("Skipping Entry - Excluded based on category filter.");
                        continue;
                    }
                }

                // if we did not find a google entry earlier, try to find it now via special criteria
                if (googleContact == null)
                {
                    List<string> emailList = new List<string>();
                    if (!String.IsNullOrEmpty(contactItem.Email1Address))
                    {
                        emailList.Add(_outlookService.GetSMTPAddress(contactItem.Email1Address));
                    }
                    if (!String.IsNullOrEmpty(contactItem.Email2Address))
                    {
                        emailList.Add(_outlookService.GetSMTPAddress(contactItem.Email2Address));
                    }
                    if (!String.IsNullOrEmpty(contactItem.Email3Address))
                    {
                        emailList.Add(_outlookService.GetSMTPAddress(contactItem.Email3Address));
                    }

                    PersonService.ContactSearchCriteria sc = new PersonService.ContactSearchCriteria()
                    {
						emailAddress = emailList.ToArray(),
                        fullName = contactItem.FullName,
                        firstName = contactItem.FirstName,
                        lastName = contactItem.LastName,
                        yomiFirstName = contactItem.YomiFirstName,
                        yomiLastName = contactItem.YomiLastName,
                        companyName = contactItem.CompanyName,
                        fileAs = contactItem.FileAs,
						useCache = true
                    };
					List<Person> entries = _contactService.FindContact(sc);
					googleContact = entries.FirstOrDefault(x =>
					{
						return syncTable.FindByGoogleID(feedMapping.FeedId, x.ResourceName) == null && pendingEntries.All(y => y.GOOGLE_ENTRYID != x.ResourceName);
					});
				}

				if (contactItem != null && syncEntry != null && feedMapping.Sync2Outlook && IsCollision(googleContact, contactItem, syncEntry))
                {
                    if (feedMapping.OverwriteOlderEntries)
                    {
                        if (IsOutlookEntryNewer(googleContact, contactItem))
                        {
							// fall through and overwrite Google entry
						}
                        else
                        {
                            syncEntries.Remove(syncEntry);
                            continue;
                        }
                    }
                    else
                    {
                        ConflictResolve cr = ConflictResolve.SkipOver;
                        OnCollision(contactItem, googleContact, ref cr);
                        if (cr == ConflictResolve.KeepOther ||
                            cr == ConflictResolve.SkipOver)
                        {
                            if (cr == ConflictResolve.KeepOther && syncEntry != null)
                            {
                                syncEntry.OUTLOOK_LASTUPDATE = contactItem.LastModificationTime.ToUniversalTime();
                                syncTable.Set(syncEntry, true);
                            }
                            if (syncEntry != null)
                            {
                                syncEntries.Remove(syncEntry);
                            }
                            continue;
                        }
                        // fall through and overwrite Google entry
                    }
                }

				// write the Google entry
				try
                {
                    if (googleContact == null)
                    {
                        googleContact = new Person();
                    }
					googleContact = WriteGoogleContact(googleContact, contactItem, feedMapping);
					if (googleContact.ResourceName == null)
					{
						insertContacts.Add(googleContact);
					}
					else
					{
						updateContacts.Add(googleContact);
					}

					// create the sync entry
					if (syncEntry == null)
					{
						syncEntry = new SyncEntry();
					}

                    // set the references on the sync entry
					syncEntry.GOOGLE_ENTRYID = googleContact.ResourceName != null ? googleContact.ResourceName : googleContact.GetHashCode().ToString();
					syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
					syncEntry.OUTLOOK_ENTRYID = contactItem.EntryID;
					syncEntry.OUTLOOK_LASTUPDATE = contactItem.LastModificationTime.ToUniversalTime();
					syncEntry.OUTLOOK_FOLDERID = olFolder.EntryID;
					syncEntry.FEEDID = feedMapping.FeedId;

					pendingEntries.Add(syncEntry);
				}
                catch (Exception exCI)
                {
                    if (_abortSync) return ContactSyncResult.FALSE;
					bool bContinue = true;
					if (OnError != null)
					{
						OnError(exCI, feedMapping, ActiveSubject, ref bContinue);
					}
					if (bContinue)
						return ContactSyncResult.FALSE;
				}
			
                // remove the item from the orphans list
				if (syncEntry != null)
				{
					syncEntries.Remove(syncEntry);
				}

			}
        
            // find orphaned sync entries
			if (syncEntries.Any())
            {
				// check if orphans can be deleted from Outlook. They could be
				// contacts for another sync relationship
				int nCount = 0;
                var contactGroup = _contactService.GetContactGroup(feedMapping.ContactGroupName);

				syncEntries.ForEach(x =>
				{
					if (OnStatus != null) OnStatus("Working ... ", null, nCount++, syncEntries.Count);

					// get the Google entry
					Person contactEntry = _contactService.GetContact(x.GOOGLE_ENTRYID, true);
					if (contactEntry == null)
					{
						// delete the sync entry and move on
						syncTable.RemoveEntry(x);
						return;
					}

					// check the setting to see if we should just remove the contact from the group
					if (feedMapping.RemoveFromPrimaryGroupOnDeleteOnly && contactGroup != null)
					{
						RemoveGoogleContactFromGroup(contactEntry, contactGroup.ResourceName);
						updateContacts.Add(contactEntry);
						deleteContacts.Remove(contactEntry);
						pendingEntries.Add(x);
						return;
					}

                    if (contactEntry != null && feedMapping.AllowDeletes)
                    {
                        // delete the Google entry
                        deleteContacts.Add(contactEntry);
                    }
                    else
                    {
                        // just delete the sync entry
                        syncTable.RemoveEntry(x);
                    }
                });

            }
			
			// sync the updates
			EventLogger.Trace("Contact Insert: " + insertContacts.Count.ToString());
			EventLogger.Trace("Contact Update: " + updateContacts.Count.ToString());
			EventLogger.Trace("Contact Delete: " + deleteContacts.Count.ToString());
			
			// process updates
			if (updateContacts.Any())
			{
				IEnumerable<PersonService.PersonResult> syncResults = _contactService.Update(updateContacts, null, 200);
				int count = 0;
				int max = updateContacts.Count();

				foreach (PersonService.PersonResult syncResult in syncResults)
				{
					count++;
					if (OnStatus != null) OnStatus("Updating Google contacts ...", _contactService.GetContactName(syncResult._person), count, max);
					
					EventLogger.Trace("ItemRefId = {0}", syncResult._person.ResourceName);
					if (syncResult._error != null)
					{
						EventLogger.Trace("ERROR: {0} {1}", syncResult._person.ResourceName, syncResult._error);
						bool notFound = syncResult._error.Contains(@"NOT_FOUND");
						if (notFound)
						{
							return ContactSyncResult.RESET_CACHE;
						}
						// a failed update is not recorded as synced, so it is retried next time
						continue;
                    }

					// update and save the sync entry
					var syncEntry = pendingEntries.FirstOrDefault(x => x.GOOGLE_ENTRYID == syncResult._person.ResourceName);

                    if (syncEntry == null)
                    {
                        frmError.Show("Failed to match sync item with sync entry.", -1);
						continue;
                    }
					else if (deleteContacts.Any(x => x.ResourceName == syncResult._person.ResourceName))
					{
						deleteContacts.RemoveAll(x => x.ResourceName == syncResult._person.ResourceName);
						syncTable.RemoveEntry(syncEntry);
					}
					else
					{
						bool newGroupEntry = syncEntry.ID == -1;

						// set the reference
						syncEntry.GOOGLE_ENTRYID = syncResult._person.ResourceName;
						syncEntry.GOOGLE_ENTRYURI = syncResult._person.ResourceName;
						syncEntry.GOOGLE_LASTUPDATE = syncResult._person.LastModified();
						syncEntry.EXTERNAL_SYNC_TAG = syncResult._person.ETag();
						syncTable.Set(syncEntry, true);

						if (feedMapping.SyncContactPhoto)
						{
							if (_outlookService.GetOutlookMajorVersion() > 10)
							{
								Ols._ContactItem contactItem = _outlookService.GetOutlookContact(olFolder, syncEntry.OUTLOOK_ENTRYID);
								bool noUpdatePhoto = (feedMapping.AllowGmailPhotoUpdates || syncResult._person.Photos == null || !syncResult._person.Photos.Any());

								if (!newGroupEntry && !_outlookService.ContactHasPicture(contactItem) && syncResult._person.Photos != null && syncResult._person.Photos.Any())
								{
									noUpdatePhoto = true;
								}

								if (contactItem != null && noUpdatePhoto)
								{
									if (!newGroupEntry || _outlookService.ContactHasPicture(contactItem))
									{
										if (OnStatus != null) OnStatus("Syncing contact photo ...", contactItem.Subject, count, max);
										// get the photo
										Person googleEntry = SyncContactPhotoToPerson(contactItem, syncResult._person);
										syncEntry.EXTERNAL_SYNC_TAG = googleEntry.ETag();
										syncEntry.GOOGLE_LASTUPDATE = googleEntry.LastModified();
										syncTable.Set(syncEntry, true);
									}
								}
							}
						}
					}
				}
			}
			
			// process inserts
			if (insertContacts.Any())
			{
				IEnumerable<PersonService.PersonResult> syncResults = _contactService.Insert(insertContacts, null, 200);
				int count = 0;
				int max = insertContacts.Count();

				foreach (PersonService.PersonResult syncResult in syncResults)
				{
					count++;
					if (OnStatus != null) OnStatus("Inserting Google contacts ...", _contactService.GetContactName(syncResult._person), count, max);

					if (syncResult._error != null)
					{
						EventLogger.Trace("Failed = {0}", syncResult._error);
						continue;
					}

					var syncEntry = pendingEntries.FirstOrDefault(x => x.GOOGLE_ENTRYID == insertContacts[syncResult._index].GetHashCode().ToString());

					if (syncEntry == null)
					{
						frmError.Show("Failed to match sync item with sync entry.", -1);
						continue;
					}

					// update and save the sync entry
					bool newEntry = syncEntry.GOOGLE_ENTRYURI == null;

					syncEntry.GOOGLE_ENTRYID = syncResult._person.ResourceName;
					syncEntry.GOOGLE_ENTRYURI = syncResult._person.ResourceName;
					syncEntry.GOOGLE_LASTUPDATE = syncResult._person.LastModified();
					syncEntry.EXTERNAL_SYNC_TAG = syncResult._person.ETag();
					syncTable.Set(syncEntry, true);
					
					if (feedMapping.SyncContactPhoto)
					{
						if (_outlookService.GetOutlookMajorVersion() > 10)
						{
							Ols._ContactItem contactItem = _outlookService.GetOutlookContact(olFolder, syncEntry.OUTLOOK_ENTRYID);
							if (contactItem != null)
							{
								if (!newEntry || _outlookService.ContactHasPicture(contactItem))
								{
									if (OnStatus != null) OnStatus("Syncing contact photo ...", contactItem.Subject, count, max);
									// get the photo
									Person googleEntry = SyncContactPhotoToPerson(contactItem, syncResult._person);
									syncEntry.EXTERNAL_SYNC_TAG = googleEntry.ETag();
									syncEntry.GOOGLE_LASTUPDATE = googleEntry.LastModified();
									syncTable.Set(syncEntry, true);
								}
							}
						}
					}
				}
			}

			// processs deletes
			if (deleteContacts.Any() || deleteGroupContacts.Any())
			{
				if (feedMapping.AllowDeletes)
				{
					frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Google, 
						frmDeleteItems.DeleteItemType.Contact, "(" + feedMapping.Username + ") " + feedMapping.ContactGroupName);
					
					deleteContacts.ForEach(x =>
					{
						frmDelItems.AddSelection(_contactService.GetContactName(x), x, false);
					});
					deleteGroupContacts.ForEach(x =>
					{
						frmDelItems.AddSelection(_contactService.GetContactName(x), x, true);
					});
					
					List<frmDeleteItems.DeleteEntry> deleteItems = frmDelItems.GetSelection();
					if (feedMapping.ConfirmDeletes && deleteItems.Count > 0)
					{
						var res = frmDelItems.ShowDialog();
						if (res == DialogResult.OK)
						{
							deleteItems = frmDelItems.GetSelection();
						}
						else
						{
							deleteItems.Clear();
						}
					}

					if (deleteItems.Any())
					{
						deleteContacts.Clear();
						deleteItems.ForEach(x =>
						{
							if (!x.Delete)
							{
								syncTable.RemoveEntryByGoogleId(feedMapping.FeedId, ((Person)x.Object).ResourceName);
							}
							else
							{
								deleteContacts.Add((Person)x.Object);
							}
						});

						IEnumerable<PersonService.PersonResult> deleteResults = _contactService.Delete(deleteContacts, null, 200);
						int count = 0;
						int max = deleteContacts.Count;

						foreach (PersonService.PersonResult syncResult in deleteResults)
						{
							if (OnStatus != null) OnStatus("Deleting Google contact ...", _contactService.GetContactName(syncResult._person), count, max);
							
							if (syncResult._status == HttpStatusCode.OK)
							{
								// update and save the sync entry
								SyncEntry _syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, syncResult._person.ResourceName);
								if (_syncEntry != null)
								{
									syncTable.RemoveEntry(_syncEntry);
								}
							}
							else
							{
								EventLogger.Trace("ERROR: {0} {1}", syncResult._person.ResourceName, syncResult._error);
								bool notFound = syncResult._error.Contains(@"NOT_FOUND");
								if (notFound)
								{
									return ContactSyncResult.RESET_CACHE;
								}
							}
						}
					}
				}
			}
			return ContactSyncResult.TRUE;
        }

        public Person SyncContactPhotoToPerson(Ols._ContactItem contactItem, Person contactEntry)
        {
			EventLogger.Trace("SyncContactPhotoToPerson()");
			if (!_outlookService.ContactHasPicture(contactItem))
			{
				// pass if neither have a pic
				if (contactEntry.Photos == null || !contactEntry.Photos.Any())
				{
					return contactEntry;
				}
			}
			
			// Outlook pict => Google photo
			// check if the Outlook entry has the picture...
            if (_outlookService.ContactHasPicture(contactItem))
            {
                string file_path = Path.GetTempFileName();
                if (_outlookService.SavePicture(contactItem, file_path))
                {
					Person _contactEntry = _contactService.SetContactPhoto(contactEntry, file_path, null);
					File.SetAttributes(file_path, FileAttributes.Normal);
					File.Delete(file_path);
					return _contactEntry;
                }
            }
            else // else delete the pic from Google
            {
                return _contactService.DeleteContactPhoto(contactEntry);
            }
			return contactEntry;
        }

        public bool UpdateOutlookContacts(SyncTable syncTable, ContactFeedMapping feedMapping)
        {
			EventLogger.Trace("UpdateOutlookTasks()");

			if (!Controller.IsRegistered())
			{
				feedMapping.AllowDeletes = false; 
			}

            _abortSync = false;

            // get the Outlook foldeer to sync with           
            Ols.MAPIFolder olFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (olFolder == null)
            {
                throw new Exception(String.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Gmail contacts"));
            }

			SyncEntryList syncEntries = syncTable.GetSyncEntries(feedMapping.FeedId);
			if (OnStatus != null) OnStatus("Reading Google contacts ...", "...", 0, 0);

            // retrieve Google entries from the specified group
            IEnumerable<Person> contactEntries = null;
            if (feedMapping.IsOtherContacts())
            {
                contactEntries = _contactService.GetOtherContacts();
            }
            else if (feedMapping.IsDomainDirectory())
            {
                contactEntries = _contactService.GetDomainDirectory();
            }
            else if (!String.IsNullOrEmpty(feedMapping.ContactGroupPath) && feedMapping.ContactGroupPath != "contactGroups/all")
            {
                contactEntries = _contactService.GetContacts(feedMapping.ContactGroupPath);
            }
            else
            {
                contactEntries = _contactService.GetContacts();
            }

			Int32 nCtr = 0;
			Int32 nThreshhold = 0;
			long contactCount = contactEntries.Count();

			EventLogger.Trace("=================================================================");
			EventLogger.Trace("Google Contact Path   = [{0}]", feedMapping.ContactGroupPath);
			EventLogger.Trace("Outlook Contact Path  = [{0}]", olFolder.FolderPath);
			EventLogger.Trace("Sync Entries          = [{0}]", syncEntries.Count);
			EventLogger.Trace("Google Contact        = [{0}]", contactCount);
			EventLogger.Trace("Outlook Contact       = [{0}]", olFolder.Items.Count);
			EventLogger.Trace("=================================================================");

			foreach (Person contactEntry in contactEntries)
			{
				if (_abortSync)
					return false;

                ActiveSubject = _contactService.GetContactName(contactEntry);
				nCtr++;
				if (Controller.NaggTime(ref nThreshhold))
				{
					break;
				}

				if (OnStatus != null) OnStatus("Syncing Google contact ...", ActiveSubject, nCtr, contactCount);

				Ols._ContactItem contactItem = null;

				SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, contactEntry.ResourceName);

				EventLogger.Trace("CONTACT: [{0}] [{1}] [{2}] [{3}] NEW: [{4}]", nCtr, contactEntry.ResourceName, contactEntry.LastModified(), ActiveSubject, syncEntry == null);

				// if the Google entry had been synchronized before, check to see if the Google
				// entry has been modified since previous sync...
				if (syncEntry != null)
				{
					if (!IsModified(syncEntry, contactEntry))
					{
						syncEntries.Remove(syncEntry);
						continue;
					}
				}

                PersonService.PreparePerson(contactEntry);

				// find the corresponding outlook entry and update it
				if (syncEntry != null)
				{
                    try
                    {
						// get the Outlook entry corresponding to this Google entry
						contactItem = _outlookService.GetOutlookContact(olFolder, syncEntry.OUTLOOK_ENTRYID);
                    }
                    catch (Exception e1)
                    {
						EventLogger.TraceError("Failure reading Outlook entry.", e1);
                        // it failed ... skip and sync later
						syncEntries.Remove(syncEntry);
						continue;
					}
				}

				// look for an existing Outlook entry when there is no sync entry
				// this will assure we don't create duplicates
				if (contactItem == null && syncEntry == null)
				{
					var contactItems = FindOutlookContact(olFolder, contactEntry, feedMapping.UseCustomSyncFieldMapping);
					contactItem = contactItems.FirstOrDefault(x =>
					{
						return syncTable.FindByOutlookID(feedMapping.FeedId, x.EntryID) == null; 
					});
					
					if (contactItem == null)
					{
						EventLogger.Trace("Existing contact entry not found");
					}
				}

				if (contactItem != null && syncEntry != null && feedMapping.Sync2Google && IsCollision(contactEntry, contactItem, syncEntry))
				{
					if (feedMapping.OverwriteOlderEntries)
					{
						if (IsGoogleEntryNewer(contactEntry, contactItem))
						{
							// fall through and do the update
						}
						else
						{
							// pass on updating Outlook
							syncEntries.Remove(syncEntry);
							continue;
						}
					}
					else
					{
						ConflictResolve cr = ConflictResolve.SkipOver;
						OnCollision(contactItem, contactEntry, ref cr);
						if (cr == ConflictResolve.KeepThis ||
							cr == ConflictResolve.SkipOver)
						{
							if (cr == ConflictResolve.KeepThis && syncEntry != null)
							{
								syncEntry.GOOGLE_LASTUPDATE = contactEntry.LastModified();
								syncTable.Set(syncEntry, true);
							}
							if (syncEntry != null)
							{
								syncEntries.Remove(syncEntry);
							}
							continue;
						}
						// fall through and overwrite Outlook entry
					}
				}

                try
                {
                    // if we did not find an Outlook entry create a new one to update
                    bool bNewEntry = contactItem == null;
                    if (contactItem == null)
                    {
                        contactItem = _outlookService.CreateOutlookContact(olFolder);
                    }

					WriteOutlookContact(contactItem, olFolder, contactEntry, feedMapping, bNewEntry);
                    _outlookService.SaveOutlookContact(contactItem);
                    
					// create the sync entry
					if (syncEntry == null)
						syncEntry = new SyncEntry();

					syncEntry.GOOGLE_ENTRYID = contactEntry.ResourceName;
					syncEntry.GOOGLE_ENTRYURI = null;
					syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
					syncEntry.GOOGLE_LASTUPDATE = contactEntry.LastModified().ToUniversalTime();
					syncEntry.EXTERNAL_SYNC_TAG = contactEntry.ETag();
					syncEntry.OUTLOOK_ENTRYID = contactItem.EntryID;
					syncEntry.OUTLOOK_LASTUPDATE = contactItem.LastModificationTime.ToUniversalTime();
					syncEntry.OUTLOOK_FOLDERID = olFolder.EntryID;
					syncEntry.FEEDID = feedMapping.FeedId;
					syncTable.Set(syncEntry, true);

					// remove the entry from the orphan list
					syncEntries.Remove(syncEntry);
					
				}
                catch (Exception exCI)
				{
					if (_abortSync)
						return false;
					bool bContinue = true;
					if (OnError != null)
					{
						OnError(exCI, feedMapping, ActiveSubject, ref bContinue);
					}
					if (bContinue)
						return false;
				}

				if (syncEntry != null)
				{
					syncEntries.Remove(syncEntry);
				}
			}

			// find orphaned sync entries
			if (feedMapping.AllowDeletes && syncEntries.Count > 0 && !_abortSync)
			{
				frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, 
					frmDeleteItems.DeleteItemType.Contact, olFolder.FullFolderPath);
				for (int i = 0; i < syncEntries.Count && syncEntries.Count > 0; i++)
				{
					SyncEntry syncEntry = syncEntries[i];
					EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", i, syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);
					
					Ols._ContactItem contactItem = null;
					try
					{
						if (OnStatus != null) OnStatus("Reading Outlook contact ...", null, i+1, syncEntries.Count);
						contactItem = _outlookService.GetOutlookContact(olFolder, syncEntry.OUTLOOK_ENTRYID);
					}
					catch (Exception e1)
					{
						EventLogger.TraceError("Failure while reading Outlook contact. ", e1);
					}

					// Add item to dialog with delete flag set
					if (contactItem != null)
					{
						frmDelItems.AddSelection(contactItem.Subject, syncEntry, false);
					}
					else
					{
						if (syncEntry != null)
						{
							syncTable.RemoveEntry(syncEntry);
						}
					}
				}
				var deleteItems = frmDelItems.GetSelection();
				if (feedMapping.ConfirmDeletes && deleteItems.Count > 0)
				{
					var res = frmDelItems.ShowDialog();
					if (res == DialogResult.OK)
					{
						deleteItems = frmDelItems.GetSelection();
					}
					else
					{
						deleteItems.Clear();
					}
				}

				if (deleteItems.Count > 0)
				{
					deleteItems.ForEach(x =>
					{
						if (!x.Delete)
						{
							syncTable.RemoveEntry((SyncEntry)x.Object);
						}
					});
					deleteItems = deleteItems.Where(x => x.Delete).ToList();
					int nCount = 0;
					foreach (var item in deleteItems)
					{
						try
						{
							if (_abortSync)
								break;
							var syncEntry = (SyncEntry)item.Object;
							Ols._ContactItem contactItem = _outlookService.GetOutlookContact(olFolder, syncEntry.OUTLOOK_ENTRYID);
							if (OnStatus != null) OnStatus("Deleting Outlook contact ...", contactItem.Subject, ++nCount, deleteItems.Count);
							
							// delete from Outlook
							_outlookService.DeleteOutlookContact(contactItem);

							syncTable.RemoveEntry(syncEntry);
						}
						catch (Exception e1)
						{
							EventLogger.TraceError("Failure while deleting contact. ", e1);
						}
					}
				}
			}
			return true;
        }

		public Boolean UpdateOutlookContactsDL(SyncTable syncTable, ContactFeedMapping feedMapping)
		{
			EventLogger.Trace("UpdateOutlookContactsDL()");

			if (!Controller.IsRegistered())
			{
				feedMapping.AllowDeletes = false;
			}

			_abortSync = false;
			
			// get the Outlook foldeer to sync with           
            Ols.MAPIFolder olFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (olFolder == null)
            {
                throw new Exception(String.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Gmail contacts"));
            }

			if (OnStatus != null) OnStatus("Reading Google contacts ...", "...", 0, 0);

			// find distribution lists (contact groups in Google)
			List<ContactGroup> groupEntries = _contactService.GetContactGroups(false);
			
			string feedId = feedMapping.FeedId + "DL";

			SyncEntryList syncEntries = syncTable.GetSyncEntries(feedId);
			
			EventLogger.Trace("=================================================================");
			EventLogger.Trace("Google Contact Path   = [{0}] [{1}]", feedMapping.ContactGroupPath, feedMapping.ContactGroupName);
			EventLogger.Trace("Outlook Contact Path  = [{0}]", olFolder.FolderPath);
			EventLogger.Trace("Sync Entries          = [{0}]", syncEntries.Count);
			EventLogger.Trace("Google Groups         = [{0}]", groupEntries.Count);
			EventLogger.Trace("=================================================================");

			Int32 nCtr = 0;
			foreach (ContactGroup groupEntry in groupEntries)
            {
                if (groupEntry.Metadata != null && groupEntry.Metadata.Deleted == true)
				{
					continue;
				}
                nCtr++;

				if (OnStatus != null) OnStatus("Syncing Distribution List (Google) ...", groupEntry.Name, 0, 0);

                string oid = groupEntry.ResourceName;
                if (oid == null)
				{
					EventLogger.Trace("** SKIPING GROUP - GROUP ENTRY UNDEFINED **");
				}
				else
				{
					SyncEntry syncEntry = syncTable.FindByGoogleID(feedId, oid, feedMapping.ContactGroupPath, olFolder.EntryID);
					EventLogger.Trace("DISTLIST: [{0}] [{1}] [{2}] NEW: [{3}]",
						nCtr, groupEntry.ResourceName, groupEntry.FormattedName, syncEntry == null);

					// if we didn't have a previous entry or we want to sync all entries do the sync
					if (syncEntry != null || IsGroupOkToSync(feedMapping, groupEntry.ResourceName))
					{
                        // get the members of this group
                        IEnumerable<Person> groupMembers = GetGoogleGroupMembers(feedMapping, groupEntry);
						DateTime? lastModified = null;
						if (!groupMembers.Any() && groupEntry.Metadata != null)
						{
							lastModified = groupEntry.Metadata.UpdateTimeDateTimeOffset?.UtcDateTime;
						}
						else
						{
							lastModified = GetGroupLastModified(groupMembers);
						}

						// if the group entry had been synchronized before, check to see if the Google
						// entry has been modified since previous sync...
						if (syncEntry != null)
						{
							if (!IsModified(syncEntry, lastModified ?? DateTime.UtcNow))
							{
								// perform a check on the group tag to detect key
								if (string.Compare(syncEntry.EXTERNAL_SYNC_TAG ?? "", groupEntry.ETag ?? "") == 0)
								{
									syncEntries.Remove(syncEntry);
									continue;
								}
							}
						}

						if (lastModified == null && syncEntry != null && groupEntry.Metadata == null)
						{
							syncEntries.Remove(syncEntry); // group with no members
							continue;
						}

						Ols._DistListItem outlookGroup = null;

						if (syncEntry != null)
						{
							// this is a modified feed entry
							outlookGroup = _outlookService.GetOutlookDistributionList(olFolder, syncEntry.OUTLOOK_ENTRYID);
						}
						else
						{
							// this is a new feed entry
							outlookGroup = _outlookService.GetOutlookDistributionListByName(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId, groupEntry.FormattedName);
						}

						// get or create the Outlook distribution list
						if (syncEntry == null || outlookGroup != null)
						{
							if (syncEntry == null && outlookGroup == null)
							{
								// create a new distribution list
								outlookGroup = _outlookService.CreateOutlookDistributionList(olFolder, groupEntry.FormattedName);
							}
                            
                            // get the existing group members
							List<Ols.Recipient> outlookMembers = _outlookService.GetOutlookDistributionListMembers((Ols._DistListItem)outlookGroup);
							foreach (Ols.Recipient outlookMember in outlookMembers)
							{
								// delete recipient if not found in the list
								string recipient_address = _outlookService.GetSMTPAddress(outlookMember.Address);
								if (!groupMembers.Any(x => { return x.EmailAddresses != null ? x.EmailAddresses.Any(y => y.Value == recipient_address) : false; }))
								{
									outlookGroup.RemoveMember(outlookMember);
								}
							}

                            // insert the new recipients
							foreach (Person member in groupMembers)
							{
								if (member.EmailAddresses != null && member.EmailAddresses.Any())
								{
									Ols.Recipient dlRecpient = null;
									foreach (var address in member.EmailAddresses)
									{
										dlRecpient = _outlookService.ResolveRecipient(address.Value, member.Names?.FirstOrDefault()?.DisplayName);
										if (dlRecpient != null)
											break;
									}
									// If the name could not be resolved create a custom address recipient
									if (dlRecpient == null)
									{
										dlRecpient = _outlookService.CreateRecipient(member.EmailAddresses[0].Value, member.Names?.FirstOrDefault()?.DisplayName ?? "");
									}
									// update the existing distribution list (add new recipient if necessary)
									if (dlRecpient == null || !outlookMembers.Any(x => dlRecpient.Address == _outlookService.GetSMTPAddress(x.Address)))
									{
										EventLogger.Trace("Adding Recipient [" + dlRecpient.Name + "] to DistList [" + ((Ols._DistListItem)outlookGroup).DLName + "]");
										outlookGroup.AddMember(dlRecpient);
									}
								}
							}

							// update the Outlook distribution list
							EventLogger.Trace("Saving DistList [" + ((Ols._DistListItem)outlookGroup).DLName + "]");
							((Ols._DistListItem)outlookGroup).Save();

							// update the entry references
							if (syncEntry == null)
								syncEntry = new SyncEntry();

							{
								if (!groupMembers.Any() && groupEntry.Metadata != null)
								{
									lastModified = groupEntry.Metadata.UpdateTimeDateTimeOffset?.UtcDateTime;
								}
								else
								{
									lastModified = GetGroupLastModified(groupMembers);
								}

								syncEntry.FEEDID = feedId;
								syncEntry.GOOGLE_ENTRYID = groupEntry.ResourceName;
								syncEntry.GOOGLE_ENTRYURI = groupEntry.ResourceName;
								syncEntry.GOOGLE_LASTUPDATE = lastModified ?? DateTime.UtcNow;
								syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
								syncEntry.GOOGLE_ENTRY_NAME = ((Ols._DistListItem)outlookGroup).DLName;
								syncEntry.EXTERNAL_SYNC_TAG = groupEntry.ETag;
								syncEntry.OUTLOOK_ENTRYID = ((Ols._DistListItem)outlookGroup).EntryID;
								syncEntry.OUTLOOK_FOLDERID = olFolder.EntryID;
								syncEntry.OUTLOOK_LASTUPDATE = ((Ols._DistListItem)outlookGroup).LastModificationTime.ToUniversalTime();
								syncTable.Set(syncEntry, true);
							}
							// remove the orphaned entry
							syncEntries.Remove(syncEntry);
						}
					}
				}
			}

			// Delete orphaned sync items from Outlook
			if (feedMapping.AllowDeletes && syncEntries.Any() && !_abortSync)
			{
				frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook,
					frmDeleteItems.DeleteItemType.DistList, olFolder.FullFolderPath);
				for (int i = 0; i < syncEntries.Count && syncEntries.Count > 0; i++)
				{
					SyncEntry syncEntry = syncEntries[i];
					EventLogger.Trace("Delete Entry: ID [{0}] [{1}] OutlookID [{2}]", i, syncEntry.ID, syncEntry.OUTLOOK_ENTRYID);
					
					Ols._DistListItem contactItem = null;
					try
					{
						if (OnStatus != null) OnStatus("Reading Outlook Outlook Distribution List ...", null, i+1, syncEntries.Count);
						contactItem = _outlookService.GetOutlookDistributionList(olFolder, syncEntry.OUTLOOK_ENTRYID);
					}
					catch (Exception e1)
					{
						EventLogger.TraceError("Failure while reading Outlook entry. ", e1);
					}

					// Add item to dialog with delete flag set
					if (contactItem != null)
					{
						frmDelItems.AddSelection(contactItem.Subject, syncEntry, false);
					}
					else
					{
						if (syncEntry != null)
						{
							syncTable.RemoveEntry(syncEntry);
						}
					}
				}
				List<frmDeleteItems.DeleteEntry> deleteItems = frmDelItems.GetSelection();
				if (feedMapping.ConfirmDeletes && deleteItems.Count > 0)
				{
					var res = frmDelItems.ShowDialog();
					if (res == DialogResult.OK)
					{
						deleteItems = frmDelItems.GetSelection();
					}
					else
					{
						deleteItems.Clear();
					}
				}
				
				if (deleteItems.Count > 0)
				{
					deleteItems.ForEach(x =>
					{
						if (!x.Delete)
						{
							syncTable.RemoveEntry((SyncEntry)x.Object);
						}
					});

					deleteItems = deleteItems.Where(x => x.Delete).ToList();
					int nCount = 0;
					foreach (var item in deleteItems)
					{
						try
						{
							var syncEntry = (SyncEntry)item.Object;
							if (_abortSync)
								break;
							
							Ols._DistListItem contactItem = _outlookService.GetOutlookDistributionList(olFolder, syncEntry.OUTLOOK_ENTRYID);
							if (OnStatus != null) OnStatus("Deleting Outlook Distribution List ...", contactItem.Subject, ++nCount, deleteItems.Count);
							
							_outlookService.DeleteOutlookDistributionList(contactItem);

							syncTable.RemoveEntry(syncEntry);
						}
						catch (Exception e1)
						{
							EventLogger.TraceError("Failure while deleting entry. ", e1);
						}
					}
				}
			}

			return true;
		}

		public Boolean UpdateGoogleContactsDL(SyncTable syncTable, ContactFeedMapping feedMapping)
		{
			EventLogger.Trace("UpdateGoogleContactsDL()");

			if (!Controller.IsRegistered())
			{
				feedMapping.AllowDeletes = false;
			}

			_abortSync = false;

            // get the Outlook foldeer to sync with           
            Ols.MAPIFolder olFolder = _outlookService.GetFolder(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            var olDistLists = _outlookService.GetOutlookDistributionLists(feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
			if (olFolder == null)
			{
                throw new Exception(String.Format("The Outlook folder for your {0} sync mapping could not be found/opened. Please edit the sync mapping and reselect the Outlook folder to sync with.", "Gmail contacts"));
            }
			string feedId = feedMapping.FeedId + "DL";
			SyncEntryList syncEntries = syncTable.GetSyncEntries(feedId);

			EventLogger.Trace("=================================================================");
			EventLogger.Trace("Google Contact Path   = [{0}] [{1}]", feedMapping.ContactGroupPath, feedMapping.ContactGroupName);
			EventLogger.Trace("Outlook Contact Path  = [{0}]", olFolder.FolderPath);
			EventLogger.Trace("Sync Entries          = [{0}]", syncEntries.Count);
			EventLogger.Trace("Outlook DistLists     = [{0}]", olDistLists.Count);
			EventLogger.Trace("=================================================================");

			Int32 nCtr = 0;
			foreach (Ols._DistListItem distItem in olDistLists)
			{
				if (_abortSync)
					return false;

				nCtr++;
				if (OnStatus != null) OnStatus("Syncing Distribution List (Outlook) ...", distItem.DLName, 0, 0);

				if (string.IsNullOrEmpty(distItem.DLName))
				{
					// skip pass dists lists with no name
				}
				else
				{
					ActiveSubject = distItem.Subject;
					SyncEntry syncEntry = syncTable.FindByOutlookID(feedId, distItem.EntryID);
					if (syncEntry != null || IsDistListOkToSync(feedMapping, distItem.EntryID))
					{
						EventLogger.Trace("DISTLIST: [{0}] [{1}] [{2}] [{3}] NEW: [{4}]", nCtr, distItem.EntryID, distItem.LastModificationTime, distItem.Subject, syncEntry == null);
						// if the Outlook entry has already been synced    
						if (syncEntry != null)
						{
							if (!IsModified(syncEntry, distItem))
							{
								syncEntries.Remove(syncEntry);
								continue;
							}
						}

						if (distItem.Sensitivity != Ols.OlSensitivity.olPrivate || feedMapping.SyncPrivateContacts)
						{
							ContactGroup groupEntry = _contactService.GetContactGroups(false).FirstOrDefault(x =>
							{
								if (x.Metadata != null && x.Metadata.Deleted == true)
								{
									return false;
								}
								if (syncEntry == null)
								{
									return String.Compare(x.FormattedName, distItem.DLName, true) == 0;
								}
								return (x.ResourceName == syncEntry.GOOGLE_ENTRYID);
							});

							if (syncEntry != null && (groupEntry == null || (groupEntry.Metadata != null && groupEntry.Metadata.Deleted == true)))
							{
								EventLogger.Trace("Gmail group deleted - skipping entry");
								continue;
							}

							// perform the sync
							if (groupEntry == null)
							{
								groupEntry = _contactService.GetOrCreateGroup(distItem.DLName);
							}
							else if (String.Compare(groupEntry.FormattedName, distItem.DLName, true) != 0)
							{
								EventLogger.Trace("Group Type [{0}] [{1}] [{2}]", groupEntry.GroupType, groupEntry.FormattedName, distItem.DLName);
								groupEntry.FormattedName = distItem.DLName;
								groupEntry = _contactService.UpdateGroup(groupEntry);
							}

							// get the members of the outlook distribution list
                            List<Ols.Recipient> outlookMembers = _outlookService.GetOutlookDistributionListMembers((Ols._DistListItem) distItem);
                            IEnumerable<Person> googleMembers = GetGoogleGroupMembers(feedMapping, groupEntry);
                            List<Person> updateMembers = new List<Person>();
                            List<Person> insertMembers = new List<Person>();

							// remove the group label from recipients that are no longer members
							foreach (Person existingMember in googleMembers)
							{
								if (!outlookMembers.Any(
									x =>
										existingMember.EmailAddresses != null
											? existingMember.EmailAddresses.Any(c => { return String.Compare(x.Address, c.Value, true) == 0; })
											: false
									)
								)
								{
									existingMember.Memberships.Remove(existingMember.Memberships.FirstOrDefault(x => { return x.ContactGroupMembership.ContactGroupResourceName == groupEntry.ResourceName; }));
									updateMembers.Add(existingMember);
								}
							}
							// add the group label to new recipients
							foreach (Ols.Recipient outlookMember in outlookMembers)
							{
								string memberAddress = _outlookService.GetSMTPAddress(outlookMember.Address);
								Person addPerson = _contactService.FindContactByEmail(new string[] { memberAddress }).FirstOrDefault();

								if (addPerson != null && addPerson.Metadata.Deleted != true)
								{
									// add group label to existing entries
									if (addPerson.Memberships == null)
									{
										addPerson.Memberships = new List<Membership>();
									}
									if (addPerson.Memberships.All(x => x.ContactGroupMembership == null || x.ContactGroupMembership.ContactGroupResourceName != groupEntry.ResourceName))
									{
										ContactGroup group = _contactService.FindGroupByResourceName(feedMapping.ContactGroupPath);

										var groupMembership = new Membership();
										groupMembership.ContactGroupMembership = new ContactGroupMembership();
										groupMembership.ContactGroupMembership.ContactGroupResourceName = groupEntry.ResourceName;
										addPerson.Memberships.Add(groupMembership);
										EventLogger.Trace("Adding Membership");
										updateMembers.Add(addPerson);
									}
									else
									{
										EventLogger.Trace("Existing Membership");
									}
								}
								else
								{
									// add new contact entry
									addPerson = new Person
									{
										Names = new List<Name>() { new Name() }
									};
									addPerson.Names[0].DisplayName = outlookMember.Name;
									addPerson.EmailAddresses = new List<EmailAddress>();
									addPerson.EmailAddresses.Add(new EmailAddress());
									addPerson.EmailAddresses[0].Value = memberAddress;
									addPerson.EmailAddresses[0].Metadata = new FieldMetadata();
									addPerson.EmailAddresses[0].Metadata.Primary = true;
									addPerson.EmailAddresses[0].Type = "home";

									var groupMembership = new Membership();
									groupMembership.ContactGroupMembership = new ContactGroupMembership();
									groupMembership.ContactGroupMembership.ContactGroupResourceName = groupEntry.ResourceName;
									addPerson.Memberships = new List<Membership>();
									addPerson.Memberships.Add(groupMembership);
									EventLogger.Trace("Adding Contact + Membership");
									insertMembers.Add(addPerson);
								}
							}

							// sync any updates
							if (updateMembers.Any())
							{
								IEnumerable<PersonService.PersonResult> syncResults = _contactService.Update(updateMembers, null, 200);
								int count = 0;
								foreach (PersonService.PersonResult syncResult in syncResults)
								{
									count++;
									if (OnStatus != null) OnStatus("Updating Google contacts ...", _contactService.GetContactName(syncResult._person), count, updateMembers.Count);
									EventLogger.Trace("Update Result: [{0}] [{1}] [{2}]", syncResult._index, syncResult._status, syncResult._error);
									if (syncResult._error == null)
									{
										SyncEntry _syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId, syncResult._person.ResourceName);
										if (_syncEntry != null)
										{
											EventLogger.Trace("Sync Entry [{0}] found.", _syncEntry.ID);
											_syncEntry.GOOGLE_ENTRYID = syncResult._person.ResourceName;
											_syncEntry.GOOGLE_ENTRYURI = syncResult._person.ResourceName;
											_syncEntry.GOOGLE_LASTUPDATE = syncResult._person.LastModified();
											syncTable.Set(_syncEntry, true);
										}
									}
								}
							}
							// sync any inserts
							if (insertMembers.Any())
							{
								IEnumerable<PersonService.PersonResult> syncResults = _contactService.Insert(insertMembers, null, 200);
								int count = 0;
								foreach (var syncResult in syncResults)
								{
									count++;
									if (OnStatus != null) OnStatus("Inserting Google contacts ...", _contactService.GetContactName(syncResult._person), nCtr, updateMembers.Count);
									EventLogger.Trace("Insert Result: [{0}] [{1}] [{2}]", syncResult._index, syncResult._status, syncResult._error);
									if (syncResult._status == HttpStatusCode.OK)
									{
										if (groupEntry.Metadata != null) groupEntry.Metadata = new ContactGroupMetadata();
									}
								}
							}

							// create the sync entry
							if (syncEntry == null)
								syncEntry = new SyncEntry();
							
                            googleMembers = GetGoogleGroupMembers(feedMapping, groupEntry);
                            DateTime? lastModified = null;
							if (!googleMembers.Any() && groupEntry.Metadata != null)
							{
								lastModified = groupEntry.Metadata.UpdateTimeDateTimeOffset?.UtcDateTime;
							}
							else
							{
								lastModified = GetGroupLastModified(googleMembers);
							}

							syncEntry.FEEDID = feedId;
							syncEntry.GOOGLE_ENTRYID = groupEntry.ResourceName;
							syncEntry.GOOGLE_ENTRYURI = groupEntry.ResourceName;
							syncEntry.GOOGLE_LASTUPDATE = lastModified ?? DateTime.UtcNow;
							syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
							syncEntry.GOOGLE_ENTRY_NAME = distItem.DLName;
							syncEntry.EXTERNAL_SYNC_TAG = groupEntry.ETag;
							syncEntry.OUTLOOK_ENTRYID = distItem.EntryID;
							syncEntry.OUTLOOK_FOLDERID = olFolder.EntryID;
							syncEntry.OUTLOOK_LASTUPDATE = distItem.LastModificationTime.ToUniversalTime();
							syncTable.Set(syncEntry, true);

							// remove the orphaned entry
							syncEntries.Remove(syncEntry);
						}
					}
				}
			}

			// Delete orphaned sync items from Google
			if (feedMapping.AllowDeletes && syncEntries.Any() && !_abortSync)
			{
				frmDeleteItems frmDelItems = new frmDeleteItems(frmDeleteItems.DeleteType.Google, 
					frmDeleteItems.DeleteItemType.DistList, "(" + feedMapping.Username + ") " + feedMapping.ContactGroupName);
 				foreach (SyncEntry syncEntry in syncEntries)
				{
					frmDelItems.AddSelection(syncEntry.GOOGLE_ENTRY_NAME, syncEntry, false);
				}
				List<frmDeleteItems.DeleteEntry> deleteItems = frmDelItems.GetSelection();
				if (feedMapping.ConfirmDeletes && deleteItems.Count > 0)
				{
					var res = frmDelItems.ShowDialog();
					if (res == DialogResult.OK)
					{
						deleteItems = frmDelItems.GetSelection();
					}
					else
					{
						deleteItems.Clear();
					}
				}
				if (deleteItems.Count > 0)
				{
					foreach (var item in deleteItems.Where(x => x.Delete))
					{
						try
						{
							var syncEntry = (SyncEntry)item.Object;
							var contactItem = _contactService.FindGroupByResourceName(syncEntry.GOOGLE_ENTRYID);
							_contactService.DeleteGroup(contactItem);
							if (syncEntry != null)
								syncTable.RemoveEntry(syncEntry);
						}
						catch (Exception e1)
						{
							EventLogger.TraceError("Failure while deleting item. ", e1);
						}
					}
				}
			}

			return true;
		}	

		private Person WriteGoogleContact(Person googleContact, Ols._ContactItem contactItem, ContactFeedMapping feedMapping)
		{
			EventLogger.Trace("Updating Contact [" + contactItem.FullName + "]");

            PersonService.PreparePerson(googleContact);

			#region Google Category => Oulook Category

			if (feedMapping.LinkCategory2Groups || feedMapping.AutoLinkCategory2Groups)
			{
				string catString = contactItem.Categories ?? "";
				string[] cats = catString.Split(ParseUtil.GetSystemSeparatorList(), StringSplitOptions.RemoveEmptyEntries);
                googleContact.Memberships.Clear();
                if (!String.IsNullOrEmpty(feedMapping.ContactGroupPath) && feedMapping.ContactGroupPath != "contactGroups/all")
                {
                    var group = _contactService.FindGroupByResourceName(feedMapping.ContactGroupPath);
                    if (group == null)
                    {
                        throw new Exception("Failed to find Google contacts group " + feedMapping.ContactGroupPath + ". Please edit your torraLia contacts sync mapping and reselect the Google contacts group you want to sync with.");
                    }
                    var groupMembership = new Membership();
                    groupMembership.ContactGroupMembership = new ContactGroupMembership();
                    groupMembership.ContactGroupMembership.ContactGroupResourceName = group.ResourceName;
                    googleContact.Memberships.Add(groupMembership);
				}

				for (int i = 0; i < cats.Length; i++)
				{
					String cat = cats[i];
					if (!String.IsNullOrEmpty(cat))
					{
						cat = cat.Trim();

                        // don't process if it is a dist list
                        if (feedMapping.AutoLinkCategory2Groups && feedMapping.SyncDistLists)
                        {
                            if (IsOutlookDistributionList(feedMapping, cat) || IsGmailDistributionList(feedMapping, cat))
                            {
                                continue;
                            }
                        }

                        ContactGroup gl = null;
						EventLogger.Trace("Assign Category [" + cat + "]");
                        if (feedMapping.AutoLinkCategory2Groups)
                        {
                            gl = _contactService.GetOrCreateGroup(cat);
                        }
                        else
                        {
                            gl = _contactService.GetContactGroup(cat);
                        }

						if (gl != null && gl != null)
						{
							if (gl.Metadata != null && gl.Metadata.Deleted == true)
							{
								continue;
							}
							bool isEntryGroup = true;
							foreach (Membership gc in googleContact.Memberships)
							{
								if (gc.ContactGroupMembership != null)
								{
									if (CompareUri(gc.ContactGroupMembership.ContactGroupResourceName, gl.ResourceName))
									{
										isEntryGroup = false;
									}
								}
							}
							if (isEntryGroup)
							{
                                var groupMembership = new Membership();
                                groupMembership.ContactGroupMembership = new ContactGroupMembership();
                                groupMembership.ContactGroupMembership.ContactGroupResourceName = gl.ResourceName;
                                groupMembership.ContactGroupMembership.ETag = null;
                                googleContact.Memberships.Add(groupMembership);
							}
						}
					}
				}
			}
			#endregion
			
			#region Apply Always Assign Settings
			if (feedMapping.AlwaysAssignGmailGroups && feedMapping.AlwaysAssignGroupList != null && feedMapping.AlwaysAssignGroupList.Count() > 0)
			{
				bool isEntryGroup = true;
				foreach (Membership gc in googleContact.Memberships)
				{
					if (CompareUri(gc.ContactGroupMembership.ContactGroupResourceName, feedMapping.AlwaysAssignGroupList[0].uri))
					{
						isEntryGroup = false;
					}
				}
				if (isEntryGroup)
				{
                    var groupMembership = new Membership();
                    groupMembership.ContactGroupMembership = new ContactGroupMembership();
                    groupMembership.ContactGroupMembership.ContactGroupResourceName = feedMapping.AlwaysAssignGroupList[0].uri;
                    googleContact.Memberships.Add(groupMembership);
				}
			}
			#endregion
			#region Assign Always to Group Setting
			if (!String.IsNullOrEmpty(feedMapping.ContactGroupPath) && feedMapping.ContactGroupPath != "contactGroups/all")
            {
				bool isEntryGroup = true;
                foreach (Membership gc in googleContact.Memberships.Where(x => x.ContactGroupMembership != null))
                {
                    if (CompareUri(gc.ContactGroupMembership.ContactGroupResourceName, feedMapping.ContactGroupPath.ToString()))
                    {
                        isEntryGroup = false;
                    }
                }
                if (isEntryGroup)
                {
                    var groupMembership = new Membership();
                    groupMembership.ContactGroupMembership = new ContactGroupMembership();
                    groupMembership.ContactGroupMembership.ContactGroupResourceName = feedMapping.ContactGroupPath;
                    googleContact.Memberships.Add(groupMembership);
                }
            }
            #endregion
            #region Sync The Name
            if (String.IsNullOrEmpty(contactItem.FullName))
            {
                googleContact.Names = null;
            }
            if (!String.IsNullOrEmpty(contactItem.FullName))
			{
                googleContact.Names = new List<Name>() { new Name() };

				if (contactItem.MiddleName != null)
				{
					googleContact.Names[0].MiddleName = contactItem.MiddleName;
				}
				if (contactItem.FirstName != null)
				{
					googleContact.Names[0].GivenName = contactItem.FirstName;
				}
				if (contactItem.LastName != null)
				{
					googleContact.Names[0].FamilyName = contactItem.LastName;
				}
				if (contactItem.Suffix != null)
				{
					googleContact.Names[0].HonorificSuffix = contactItem.Suffix;
				}
				if (contactItem.Title != null)
				{
					googleContact.Names[0].HonorificPrefix = contactItem.Title;
				}
				if (contactItem.YomiFirstName != null && contactItem.FirstName != null)
				{
					googleContact.Names[0].PhoneticGivenName = contactItem.YomiFirstName;
				}
				if (contactItem.YomiLastName != null && contactItem.LastName != null)
				{
					googleContact.Names[0].PhoneticFamilyName = contactItem.YomiLastName;
				}
			}
			#endregion
			#region Sync the Im Address
			if (!String.IsNullOrEmpty(contactItem.IMAddress) && contactItem.IMAddress.Trim().Length > 0)
			{
				ImClient ni = new ImClient();
                if (googleContact.ImClients.Count > 0)
				{
					ni = googleContact.ImClients[0];
				}
				else
				{
					ni.Username = contactItem.IMAddress;
					googleContact.ImClients.Add(ni);
				}
				if (String.IsNullOrEmpty(ni.Protocol))
				{
					ni.Protocol = "googleTalk";
				}
				ni.Username = contactItem.IMAddress;
			}
            else if (googleContact.ImClients != null)
			{
                // delete the IM Address
                googleContact.ImClients.Clear();
			}
			#endregion
			#region Sync the Company and Title
            googleContact.Organizations.Clear();
			if (!String.IsNullOrEmpty(contactItem.CompanyName) || !String.IsNullOrEmpty(contactItem.JobTitle))
			{
                googleContact.Organizations.Add(new Organization());

				if (!String.IsNullOrEmpty(contactItem.CompanyName))
				{
                    googleContact.Organizations[0].Name = contactItem.CompanyName;
				}
				if (!String.IsNullOrEmpty(contactItem.JobTitle))
				{
                    googleContact.Organizations[0].Title = contactItem.JobTitle;
				}

                googleContact.Organizations[0].Type = "work";
			}
			#endregion
			#region Sync the Web Page
			Url wp = null;
            if (googleContact.Urls.Any())
			{
                wp = googleContact.Urls.FirstOrDefault(x =>
				{
                    return String.Compare(x.Type, feedMapping.DefWebsiteType, true) == 0 || x.Metadata.Primary == true;
				});
			}

			if (String.IsNullOrWhiteSpace(contactItem.WebPage) && wp != null)
			{
                googleContact.Urls.Remove(wp);
			}
			if (!String.IsNullOrWhiteSpace(contactItem.WebPage))
			{
				if (wp == null)
				{
					wp = new Url();

					// boy what a mess ... :|
					wp.Type = feedMapping.DefWebsiteType == "home-page" ? "homePage" : feedMapping.DefWebsiteType;
                    googleContact.Urls.Add(wp);
				}
				wp.Value = contactItem.WebPage;
			}
			#endregion
			#region Sync the Primary Email

			EmailAddress[] oldEmails = new EmailAddress[googleContact.EmailAddresses.Count];
            googleContact.EmailAddresses.CopyTo(oldEmails, 0);

            // preserve this in case we delete all email entries
            string primaryEmail = GetPrimaryEmail(googleContact);

            // if we are only going to update the primary email, zero out the list
            if (googleContact.EmailAddresses.Count < 4)
            {
                googleContact.EmailAddresses.Clear();
            }
            foreach (var emailEntry in googleContact.EmailAddresses)
            {
                emailEntry.Metadata.Primary = false;
            }

            // write the email addresses
			if (!string.IsNullOrWhiteSpace(contactItem.Email1Address))
            {
                EventLogger.Trace("Email1 {0} {1} {2}", contactItem.Email1AddressType, contactItem.Email1Address, contactItem.Email1DisplayName);
				SetContactEmailRelLabel(
                    googleContact.EmailAddresses,
                    ParseUtil.StringToSafeString(contactItem.Email1Address), 
                    FindContactEmailEntry(oldEmails, contactItem.Email1Address),
                    feedMapping.Email1Type);
			}
			if (!string.IsNullOrWhiteSpace(contactItem.Email2Address))
            {
                EventLogger.Trace("Email2 {0} {1} {2}", contactItem.Email2AddressType, contactItem.Email2Address, contactItem.Email2DisplayName);
                SetContactEmailRelLabel(
                    googleContact.EmailAddresses,
                    ParseUtil.StringToSafeString(contactItem.Email2Address), 
                    FindContactEmailEntry(oldEmails, contactItem.Email2Address),
                    feedMapping.Email2Type);
			}
			if (!string.IsNullOrWhiteSpace(contactItem.Email3Address) && contactItem.Email3DisplayName != null)
			{
                EventLogger.Trace("Email3 {0} {1} {2}", contactItem.Email3AddressType, contactItem.Email3Address, contactItem.Email3DisplayName);
                SetContactEmailRelLabel(
                    googleContact.EmailAddresses,
                    ParseUtil.StringToSafeString(contactItem.Email3Address), 
                    FindContactEmailEntry(oldEmails, contactItem.Email3Address),
                    feedMapping.Email3Type);
			}

            // write the primary email
            foreach (var entry in (googleContact.EmailAddresses))
            {
                entry.Metadata.Primary = false;
            }
            foreach (var emailEntry in googleContact.EmailAddresses)
            {
                if (String.Compare(emailEntry.Value, primaryEmail, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    emailEntry.Metadata.Primary = true;
                    break;
                }
            }
            // just in case ... :/
            if (googleContact.EmailAddresses.Count > 0)
            {
                if (!HasPrimaryEmail(googleContact))
                {
                    googleContact.EmailAddresses[0].Metadata.Primary = true;
                }
            }
			#endregion
			#region Sync the Phone Numbers
			if (IsValidPhoneNumber(contactItem.CompanyMainTelephoneNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "Company", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.CompanyMainTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.CompanyMainTelephoneNumber) && ContainsPhoneNumber(googleContact, "Company") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Company", 1));
            }
            // HomeTelephoneNumber => Home1 Number
            if (String.IsNullOrEmpty(contactItem.HomeTelephoneNumber) && ContainsPhoneNumber(googleContact, "home") < 3)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "home", 1));
				googleContact.PhoneNumbers.Remove(
					GetContactEntryPhone(googleContact, "home", 1));
			}
			if (IsValidPhoneNumber(contactItem.HomeTelephoneNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "home", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.HomeTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            // Home2TelephoneNumber => Home2 Number
            if (IsValidPhoneNumber(contactItem.Home2TelephoneNumber))
			{
                PhoneNumber np = null;
                if (GetGooglePhoneNumberByLabel(googleContact, "Home2", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix) != null)
                {
                    np = GetContactEntryPhone(googleContact, "Home2", 1);
                }
                else
                {
                    np = GetContactEntryPhone(googleContact, "home", 2);
                }
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.Home2TelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.Home2TelephoneNumber) && ContainsPhoneNumber(googleContact, "Home2") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Home2", 1));
            }
            if (String.IsNullOrEmpty(contactItem.Home2TelephoneNumber) && ContainsPhoneNumber(googleContact, "Home") == 2)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Home", 2));
            }
			// BusinessTelephoneNumber => Business1 Number
			if (String.IsNullOrEmpty(contactItem.BusinessTelephoneNumber) && ContainsPhoneNumber(googleContact, "work") < 3)
			{
				googleContact.PhoneNumbers.Remove(
					GetContactEntryPhone(googleContact, "work", 1));
				googleContact.PhoneNumbers.Remove(
					GetContactEntryPhone(googleContact, "work", 1));
			}
			if (IsValidPhoneNumber(contactItem.BusinessTelephoneNumber))
            {
                PhoneNumber np = GetContactEntryPhone(googleContact, "work", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.BusinessTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.BusinessTelephoneNumber) && ContainsPhoneNumber(googleContact, "work") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "work", 1));
            }
            // Business2TelephoneNumber => Business2 Number
            if (IsValidPhoneNumber(contactItem.Business2TelephoneNumber))
			{
                PhoneNumber np = null;
                if (GetGooglePhoneNumberByLabel(googleContact, "Work2", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix) != null)
                {
                    np = GetContactEntryPhone(googleContact, "Work2", 1);
                }
                else
                {
                    np = GetContactEntryPhone(googleContact, "work", 2);
                }
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.Business2TelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.Business2TelephoneNumber) && ContainsPhoneNumber(googleContact, "Work2") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Work2", 1));
            }
            if (String.IsNullOrEmpty(contactItem.Business2TelephoneNumber) && ContainsPhoneNumber(googleContact, "Work") == 2)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Work", 2));
            }
            if (IsValidPhoneNumber(contactItem.CompanyMainTelephoneNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "Company", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.CompanyMainTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.CompanyMainTelephoneNumber) && ContainsPhoneNumber(googleContact, "Company") == 1)
            {
                googleContact.PhoneNumbers.Remove(
					GetContactEntryPhone(googleContact, "Company", 1));
            }
            if (IsValidPhoneNumber(contactItem.AssistantTelephoneNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "Assistant", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.AssistantTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.AssistantTelephoneNumber) && ContainsPhoneNumber(googleContact, "Assistant") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Assistant", 1));
            }
            if (IsValidPhoneNumber(contactItem.CallbackTelephoneNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "Callback", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.CallbackTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.CallbackTelephoneNumber) && ContainsPhoneNumber(googleContact, "Callback") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Callback", 1));
			}
			if (IsValidPhoneNumber(contactItem.PrimaryTelephoneNumber))
			{
				PhoneNumber np = GetContactEntryPhone(googleContact, "main", 1);
				np.Value = ParseUtil.FormatPhoneNumber(contactItem.PrimaryTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null); ;
			}
            if (String.IsNullOrEmpty(contactItem.PrimaryTelephoneNumber) && ContainsPhoneNumber(googleContact, "main") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "main", 1));
            }
            if (IsValidPhoneNumber(contactItem.PagerNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "pager", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.PagerNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.PagerNumber) && ContainsPhoneNumber(googleContact, "pager") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "pager", 1));
            }
            if (IsValidPhoneNumber(contactItem.RadioTelephoneNumber))
			{
                PhoneNumber np = null;
                if (feedMapping.PushToTalkRadioMap)
                {
                    np = GetContactEntryPhone(googleContact, "PTT1_Primary", 1);
                }
                else
                {
                    np = GetContactEntryPhone(googleContact, "Radio", 1);
                }
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.RadioTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (feedMapping.PushToTalkRadioMap)
            {
                if (String.IsNullOrEmpty(contactItem.RadioTelephoneNumber) && ContainsPhoneNumber(googleContact, "PTT1_Primary") == 1)
                {
                    googleContact.PhoneNumbers.Remove(
                        GetContactEntryPhone(googleContact, "PTT1_Primary", 1));
                }
            }
            else
            {
                if (String.IsNullOrEmpty(contactItem.RadioTelephoneNumber) && ContainsPhoneNumber(googleContact, "Radio") == 1)
                {
                    googleContact.PhoneNumbers.Remove(
                        GetContactEntryPhone(googleContact, "Radio", 1));
                }
            }
            if (IsValidPhoneNumber(contactItem.OtherTelephoneNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "other", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.OtherTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.OtherTelephoneNumber) && ContainsPhoneNumber(googleContact, "other") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "other", 1));
            }
			if (IsValidPhoneNumber(contactItem.MobileTelephoneNumber))
			{
				PhoneNumber np = GetContactEntryPhone(googleContact, "mobile", 1);
				np.Value = ParseUtil.FormatPhoneNumber(contactItem.MobileTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
			}
			if (String.IsNullOrEmpty(contactItem.MobileTelephoneNumber) && ContainsPhoneNumber(googleContact, "mobile") == 1)
			{
				googleContact.PhoneNumbers.Remove(
					GetContactEntryPhone(googleContact, "mobile", 1));
			}
			if (IsValidPhoneNumber(contactItem.HomeFaxNumber))
			{
				PhoneNumber np = GetContactEntryPhone(googleContact, "homeFax", 1);
				np.Value = ParseUtil.FormatPhoneNumber(contactItem.HomeFaxNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
			}
			if (String.IsNullOrEmpty(contactItem.HomeFaxNumber) && ContainsPhoneNumber(googleContact, "homeFax") == 1)
			{
				googleContact.PhoneNumbers.Remove(
					GetContactEntryPhone(googleContact, "homeFax", 1));
			}
			if (IsValidPhoneNumber(contactItem.BusinessFaxNumber))
            {
                PhoneNumber np = GetContactEntryPhone(googleContact, "workFax", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.BusinessFaxNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.BusinessFaxNumber) && ContainsPhoneNumber(googleContact, "workFax") == 1)
            {
                googleContact.PhoneNumbers.Remove(
					GetContactEntryPhone(googleContact, "workFax", 1));
            }
            if (IsValidPhoneNumber(contactItem.CarTelephoneNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "Car", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.CarTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.CarTelephoneNumber) && ContainsPhoneNumber(googleContact, "Car") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Car", 1));
            }
            if (IsValidPhoneNumber(contactItem.OtherFaxNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "otherFax", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.OtherFaxNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.OtherFaxNumber) && ContainsPhoneNumber(googleContact, "otherFax") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "otherFax", 1));
            }
            if (IsValidPhoneNumber(contactItem.ISDNNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "ISDN", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.ISDNNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.ISDNNumber) && ContainsPhoneNumber(googleContact, "ISDN") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "ISDN", 1));
            }
            if (IsValidPhoneNumber(contactItem.TTYTDDTelephoneNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "TTY", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.TTYTDDTelephoneNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.TTYTDDTelephoneNumber) && ContainsPhoneNumber(googleContact, "TTY") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "TTY", 1));
            }
            if (IsValidPhoneNumber(contactItem.TelexNumber))
			{
                PhoneNumber np = GetContactEntryPhone(googleContact, "Telex", 1);
                np.Value = ParseUtil.FormatPhoneNumber(contactItem.TelexNumber, feedMapping.RemovePhoneNumberFormatting, feedMapping.RemovePhoneNumberWhiteSpaces, feedMapping.UseExtensionPrefix ? feedMapping.ExtensionPrefix : null);
            }
            if (String.IsNullOrEmpty(contactItem.TelexNumber) && ContainsPhoneNumber(googleContact, "Telex") == 1)
            {
                googleContact.PhoneNumbers.Remove(
                    GetContactEntryPhone(googleContact, "Telex", 1));
            }
			#endregion
			#region Sync the Home Address
			if (!String.IsNullOrEmpty(contactItem.HomeAddress))
			{
				Address paHome = GetStructuredPostalAddress(googleContact, "home");
				paHome.FormattedValue = null;
				paHome.StreetAddress = null;
				if (!String.IsNullOrEmpty(contactItem.HomeAddressStreet))
				{
					paHome.StreetAddress = contactItem.HomeAddressStreet.Replace("\r", "");
				}
				if (!String.IsNullOrEmpty(contactItem.HomeAddressCity))
				{
					paHome.City = contactItem.HomeAddressCity;
				}
				if (!String.IsNullOrEmpty(contactItem.HomeAddressState))
				{
					paHome.Region = contactItem.HomeAddressState;
				}
				if (!String.IsNullOrEmpty(contactItem.HomeAddressPostalCode))
				{
					paHome.PostalCode = contactItem.HomeAddressPostalCode;
				}
				if (!String.IsNullOrEmpty(contactItem.HomeAddressPostOfficeBox))
				{
					paHome.PoBox = contactItem.HomeAddressPostOfficeBox;
				}
				if (!String.IsNullOrEmpty(contactItem.HomeAddressCountry))
				{
					paHome.Country = contactItem.HomeAddressCountry;
				}
			}
			#endregion
			#region Sync the Business Address
			if (!String.IsNullOrEmpty(contactItem.BusinessAddress))
			{
				Address paWork = GetStructuredPostalAddress(googleContact, "work");
				paWork.FormattedValue = null;
				paWork.StreetAddress = null;
				if (!String.IsNullOrEmpty(contactItem.BusinessAddressStreet))
				{
					paWork.StreetAddress = contactItem.BusinessAddressStreet.Replace("\r", "");
				}
				if (!String.IsNullOrEmpty(contactItem.BusinessAddressCity))
				{
					paWork.City = contactItem.BusinessAddressCity;
				}
				if (!String.IsNullOrEmpty(contactItem.BusinessAddressState))
				{
					paWork.Region = contactItem.BusinessAddressState;
				}
				if (!String.IsNullOrEmpty(contactItem.BusinessAddressPostalCode))
				{
					paWork.PostalCode = contactItem.BusinessAddressPostalCode;
				}
				if (!String.IsNullOrEmpty(contactItem.BusinessAddressPostOfficeBox))
				{
					paWork.PoBox = contactItem.BusinessAddressPostOfficeBox;
				}
				if (!String.IsNullOrEmpty(contactItem.BusinessAddressCountry))
				{
					paWork.Country = contactItem.BusinessAddressCountry;
				}
			}
			#endregion
			#region Sync the Other Address
			if (!String.IsNullOrEmpty(contactItem.OtherAddress))
			{
				Address paOther = GetStructuredPostalAddress(googleContact, "other");
				paOther.FormattedValue = null;
				paOther.StreetAddress = null;
				if (!String.IsNullOrEmpty(contactItem.OtherAddressStreet))
				{
					paOther.StreetAddress = contactItem.OtherAddressStreet.Replace("\r", "");
				}
				if (!String.IsNullOrEmpty(contactItem.OtherAddressCity))
				{
					paOther.City = contactItem.OtherAddressCity;
				}
				if (!String.IsNullOrEmpty(contactItem.OtherAddressState))
				{
					paOther.Region = contactItem.OtherAddressState;
				}
				if (!String.IsNullOrEmpty(contactItem.OtherAddressPostalCode))
				{
					paOther.PostalCode = contactItem.OtherAddressPostalCode;
				}
				if (!String.IsNullOrEmpty(contactItem.OtherAddressPostOfficeBox))
				{
					paOther.PoBox = contactItem.OtherAddressPostOfficeBox;
				}
				if (!String.IsNullOrEmpty(contactItem.OtherAddressCountry))
				{
					paOther.Country = contactItem.OtherAddressCountry;
				}
			}
			#endregion
			#region Delete Address if not set
			if (String.IsNullOrEmpty(contactItem.HomeAddress) && ContainsStructuredPostalAddress(googleContact, "home") == 1)
			{
				googleContact.Addresses.Remove(GetStructuredPostalAddress(googleContact, "home"));
			}
			if (String.IsNullOrEmpty(contactItem.BusinessAddress) && ContainsStructuredPostalAddress(googleContact, "work") == 1)
			{
				googleContact.Addresses.Remove(GetStructuredPostalAddress(googleContact, "work"));
			}
			if (String.IsNullOrEmpty(contactItem.OtherAddress) && ContainsStructuredPostalAddress(googleContact, "other") == 1)
			{
				googleContact.Addresses.Remove(GetStructuredPostalAddress(googleContact, "other"));
			}
			#endregion
			#region Sync the Note
			if (feedMapping.SyncNotes)
			{
                googleContact.Biographies = new List<Biography>() { new Biography() };
                googleContact.Biographies[0].Value  = ParseUtil.CleanupNotes(contactItem.Body).Replace("\r", "");
				if (feedMapping.UseMaxNoteLength && !string.IsNullOrEmpty(googleContact.Biographies[0].Value) && googleContact.Biographies[0].Value.Length > feedMapping.MaxGmailNoteLength)
				{
                    googleContact.Biographies[0].Value = googleContact.Biographies[0].Value.Substring(0, feedMapping.MaxGmailNoteLength);
				}
				// filter notes for "Notes: < mailto:...> " and remove it
                if (googleContact.Biographies[0].Value != null)
				{
                    googleContact.Biographies[0].Value = Regex.Replace(googleContact.Biographies[0].Value, @"<mailto:(.*)>", "", RegexOptions.Multiline);
				}
			}
            #endregion
            #region Sync the birthday
            if (feedMapping.SyncBirthdays)
            {
                googleContact.Birthdays = null;
                DateTime bday = contactItem.Birthday;
                if (bday.Year != 4501)
                {
                    googleContact.Birthdays = new List<Birthday>()
                    { new Birthday()
                      {
                        Date = new Google.Apis.PeopleService.v1.Data.Date()
                        {
                            Year = bday.Year, 
                            Day = bday.Day,
                            Month = bday.Month
						}
                      }
                    };
                }
            }
			#endregion
			#region Sync the Nickname
			googleContact.Nicknames = null;
			if (!String.IsNullOrEmpty(contactItem.NickName) && contactItem.NickName.Trim().Length > 0)
			{
				googleContact.Nicknames = new List<Nickname>() { new Nickname() { Value = contactItem.NickName } };
			}
			#endregion
			#region Sync the Profession
			googleContact.Occupations = null;
			if (!String.IsNullOrEmpty(contactItem.Profession) && contactItem.Profession.Trim().Length > 0)
			{
				googleContact.Occupations = new List<Occupation>() { new Occupation() { Value = contactItem.Profession } };
			}
			#endregion
			#region Sync Relations
			SetRelation(googleContact, "spouse", contactItem.Spouse);
			SetRelation(googleContact, "manager", contactItem.ManagerName);
			SetRelation(googleContact, "assistant", contactItem.AssistantName);
			SetRelations(googleContact, "child", contactItem.Children);
			#endregion
			#region Sync the Anniversary
            // if the anniversary date is set, get the current entry
            // or create it if it does not exist.   
            if (feedMapping.SyncBirthdays)
            {
                Event eventEntry = GetContactEvent(googleContact, "anniversary");
                DateTime anniv = contactItem.Anniversary;
                if (anniv.Year != 4501)
                {
                    if (eventEntry == null)
                    {
                        eventEntry = new Event();
                        eventEntry.Type = "anniversary";
                        googleContact.Events.Add(eventEntry);
					}

                    eventEntry.Date = new Google.Apis.PeopleService.v1.Data.Date()
                    {
						Year = contactItem.Anniversary.Date.Year,
						Month = contactItem.Anniversary.Date.Month,
						Day = contactItem.Anniversary.Date.Day
					};
				}
                else if (eventEntry != null)
                {
                    // if the anniversary date is not set, remove it if it exists
                    googleContact.Events.Remove(eventEntry);
                }
            }
			#endregion
			if (googleContact.ResourceName != null && feedMapping.SyncUserDefinedProps)
			{
				googleContact.UserDefined.Clear();
			}
			if (feedMapping.SyncCategoriesAsField)
			{
				SetUserDefinedField(googleContact, "Categories", contactItem.Categories);
			}
			if (feedMapping.SyncFileAsAsField)
			{
				SetUserDefinedField(googleContact, "FileAs", contactItem.FileAs);
			}
			else if (feedMapping.SyncFileAsField)
			{
				googleContact.FileAses = new List<FileAs>();
                googleContact.FileAses.Add(new FileAs() { Value = contactItem.FileAs });
			}
			SetUserDefinedField(googleContact, "Office", contactItem.OfficeLocation);
			SetUserDefinedField(googleContact, "Department", contactItem.Department);
			SetUserDefinedField(googleContact, "YomiCompanyName", contactItem.YomiCompanyName);
			SetUserDefinedField(googleContact, "Language", contactItem.Language);
			SetUserDefinedField(googleContact, "Gender", contactItem.Gender == Ols.OlGender.olMale ? "Male" : contactItem.Gender == Ols.OlGender.olFemale ? "Female" : null);
			SetUserDefinedField(googleContact, "User1", contactItem.User1);
			SetUserDefinedField(googleContact, "User2", contactItem.User2);
			SetUserDefinedField(googleContact, "User3", contactItem.User3);
			SetUserDefinedField(googleContact, "User4", contactItem.User4);
			SetUserDefinedField(googleContact, "Hobby", contactItem.Hobby);
			SetUserDefinedField(googleContact, "CustomerID", contactItem.CustomerID);
			SetUserDefinedField(googleContact, "ReferredBy", contactItem.ReferredBy);
			SetUserDefinedField(googleContact, "GovtID", contactItem.GovernmentIDNumber);
			SetUserDefinedField(googleContact, "BillingInfo", contactItem.BillingInformation);

			// Write non-standard custom fields
			if (feedMapping.SyncUserDefinedProps)
			{
				foreach (Ols.UserProperty userProp in contactItem.UserProperties)
				{
					// Write property value or create new property if not found
					if (!String.IsNullOrEmpty(userProp.Name))
					{
						// multi-valued keyword properties are joined into a single string
						if (userProp.Type == Ols.OlUserPropertyType.olKeywords && userProp.Value != null)
						{
							SetUserDefinedField(googleContact, userProp.Name, ParseUtil.Tokenize((string[])userProp.Value, ParseUtil.GetSystemSeparatorList()[0][0]));
						}
						else
						{
							SetUserDefinedField(googleContact, userProp.Name, (userProp.Value != null ? userProp.Value.ToString() : ""));
						}
					}
				}
			}
			foreach (UserDefined cf in googleContact.UserDefined)
			{
                if (String.IsNullOrEmpty(cf.Key))
                    cf.Key = "Custom";
			}

			// Set arbitrary Outlook contact fields using custom mappings
			if (feedMapping.UseCustomSyncFieldMapping)
			{
                ApplyCustomMappings(googleContact, contactItem, feedMapping.AdvancedFieldMappings, "Person");
			}
			return googleContact;
		}

        void ApplyCustomMappings(Person person, Ols._ContactItem contactItem, string mappingSettings, string target)
        {
			if (string.IsNullOrEmpty(mappingSettings))
			{
				return;
			}
            Dictionary<string, object> objectRef = new Dictionary<string, object>()
            {
                { "Person", person },
                { "ContactItem", contactItem }
            };
			StringReader tr = new StringReader(mappingSettings);
			String strLine = null;
			while ((strLine = tr.ReadLine()) != null)
			{
				string[] parts = strLine.Trim().Split('=');
				if (parts.Length == 2)
				{
					string k = parts[0].Trim();
					string v = parts[1].Trim();
					if (!k.StartsWith("#"))
					{
                        PropInfo<string> outlookProp;
                        PropInfo<PropertyInfo> gmailProp;

                        if (k.StartsWith("Person"))
                        {
                            outlookProp = GetProperty<string>(v, objectRef);
                            gmailProp = GetProperty<PropertyInfo>(k, objectRef);
                        }
                        else
                        {
                            outlookProp = GetProperty<string>(k, objectRef);
                            gmailProp = GetProperty<PropertyInfo>(v, objectRef);
                        }

                        if (target == "Person")
                        {
                            EventLogger.TraceDebug("Mapping [{0}]=[{1}] [{2}]", gmailProp.propertyPath, outlookProp.propertyPath, outlookProp.GetValue());
                            gmailProp.SetValue(outlookProp.GetValue());
                        }
                        else
                        {						
                            EventLogger.TraceDebug("Mapping [{0}]=[{1}] [{2}]", outlookProp.propertyPath, gmailProp.propertyPath, gmailProp.GetValue());
                            outlookProp.SetValue(gmailProp.GetValue());
                        }
                    }
                }
            }
        }

		private struct PropInfo<T>
		{
			public Object parent;
			public String propertyName;
			public T value;
			
			public Object GetValue()
			{
				if (parent == null)
                {
                    return value;
                }
				if (Marshal.IsComObject(parent))
				{
					return value;
				}
				return ((object)value as System.Reflection.PropertyInfo)?.GetValue(parent);
			}
			public void SetValue(Object newValue)
			{
				if (parent == null)
                {
                    return;
                }
				if (Marshal.IsComObject(parent))
				{
					parent.GetType().InvokeMember(this.propertyName, System.Reflection.BindingFlags.SetProperty, null, this.parent, new object[] { newValue });
				}
				else
				{
					((object)value as System.Reflection.PropertyInfo)?.SetValue(parent, newValue);
				}
			}
			public String propertyPath;
		}

		PropInfo<T> GetProperty<T>(String propertyPath, Dictionary<String, Object> objectRef, Object objRef = null, String fullPath = null)
		{
			if (fullPath == null)
				fullPath = propertyPath;

			string[] bits = propertyPath.Split(new char[] { '.' }, 2);

			if (bits.Length == 0)
				return default(PropInfo<T>);
			
			string curPropRef = bits[0];

			// constuct a static value?
			if (curPropRef.StartsWith("\"") && curPropRef.EndsWith("\""))
			{
				T value = (T)(curPropRef.Substring(1, curPropRef.Length - 2) as object);
				return new PropInfo<T>()
				{
					parent = objRef,
					propertyPath = fullPath,
					propertyName = curPropRef,
					value = value
				};
			}

			// is this the parent reference
			if (objectRef.ContainsKey(curPropRef))
			{
				objRef = objectRef[curPropRef];
			}
			if (objRef == null)
				return default(PropInfo<T>);

			// if this is the last property in the path return it
			if (bits.Length == 1)
			{
				Object value = null;
				if (Marshal.IsComObject(objRef))
				{
					value = objRef.GetType().InvokeMember(curPropRef, System.Reflection.BindingFlags.GetProperty, null, objRef, null);
				}
				else
				{
					value = objRef.GetType().GetProperty(curPropRef);
				}
				var propRef = new PropInfo<T>()
				{
					parent = objRef,
					propertyPath = fullPath,
					propertyName = curPropRef,
					value = (T)value
				};
				return propRef;
			}

			// split the property and any array indexes from the next property in the path
            string[] index = bits[1].Split(new char[] { '.', '[', ']' });
            if (index.Length > 1)
            {
                int nIndex = -1;
                if (int.TryParse(index[1], out nIndex))
                {
                    curPropRef = index[0];

                    var p = objRef.GetType().GetProperty(curPropRef);
                    if (p == null)
                        throw new Exception(String.Format("Property [{0}] not found.", curPropRef));
                    var list = p.GetValue(objRef) as System.Collections.IList;
                    if (list == null)
                    {
                        Type generic = p.GetMethod.ReturnType.GenericTypeArguments[0];
                        Type contactGroupType = typeof(System.Collections.Generic.List<>).MakeGenericType(generic);
                        var obj = Activator.CreateInstance(contactGroupType);
                        p.SetValue(objRef, Convert.ChangeType(obj, contactGroupType));
                        list = p.GetValue(objRef) as System.Collections.IList;
                        list.Add(Activator.CreateInstance(generic));
                    }
                    if (list.Count - 1 < nIndex)
                        return default(PropInfo<T>);

                    objRef = list[nIndex];
                    return GetProperty<T>(index[3], objectRef, objRef, propertyPath);
                }
                return default(PropInfo<T>);
            }
            return GetProperty<T>(bits[1], objectRef, objRef, propertyPath);
		}

		public void WriteOutlookContact(Ols._ContactItem contactItem, Ols.MAPIFolder olFolder, 
            Person googleContact, ContactFeedMapping feedMapping, bool firstSync)
		{
            EventLogger.Trace("Updating Contact [" + contactItem.Subject + "]");

            // Google Name => Outlook Name
            Name pName = googleContact.Names.FirstOrDefault();
			if (pName != null)
			{
				contactItem.MiddleName = pName.MiddleName ?? "";
				contactItem.FirstName = pName.GivenName ?? "";
				contactItem.LastName = pName.FamilyName ?? "";
				contactItem.Suffix = pName.HonorificSuffix ?? "";
				contactItem.Title = pName.HonorificPrefix ?? "";
				contactItem.YomiFirstName = pName.PhoneticGivenName;
				contactItem.YomiLastName = pName.PhoneticFamilyName;
			}
			else
			{
				contactItem.YomiFirstName = "";
				contactItem.YomiLastName = "";
				contactItem.MiddleName = "";
				contactItem.FirstName = "";
				contactItem.LastName = "";
				contactItem.Suffix = "";
				contactItem.Title = "";
			}
			// Google IM Address => Outlook IM Address
			if (googleContact.ImClients.Any())
			{
				contactItem.IMAddress = googleContact.ImClients[0].Username;
			}
			else
			{
				contactItem.IMAddress = "";
			}
			if (googleContact.Organizations.Any())
			{
				contactItem.CompanyName = googleContact.Organizations[0].Name;
				contactItem.JobTitle = googleContact.Organizations[0].Title;
				contactItem.Department = googleContact.Organizations[0].Department;
				contactItem.OfficeLocation = googleContact.Organizations[0].Location;
				contactItem.YomiCompanyName = googleContact.Organizations[0].PhoneticName;
			}
			else
			{
				contactItem.CompanyName = "";
				contactItem.JobTitle = "";
				contactItem.Department = "";
				contactItem.OfficeLocation = "";
				contactItem.YomiCompanyName = "";
			}

			if (feedMapping.AllowDisplayAsFieldChange)
            {
                contactItem.Email1DisplayName = null;
                contactItem.Email2DisplayName = null;
                contactItem.Email3DisplayName = null;
            }
			
			if (feedMapping.OnlySyncSelectedEmailTypes)
            {
                contactItem.Email1Address = GetContactEmailByRel(googleContact.EmailAddresses, feedMapping.Email1Type);
                contactItem.Email2Address = GetContactEmailByRel(googleContact.EmailAddresses, feedMapping.Email2Type);
                contactItem.Email3Address = GetContactEmailByRel(googleContact.EmailAddresses, feedMapping.Email3Type);
			}
			else if (googleContact.EmailAddresses.Any())
			{
                Google.Apis.PeopleService.v1.Data.EmailAddress[] emailSyncList = 
                    googleContact.EmailAddresses.OrderByDescending(x => x.Metadata.Primary.GetValueOrDefault()).ToArray();
                if (emailSyncList.Any())
				{ 
					if (_outlookService.GetSMTPAddress(contactItem.Email1Address) != emailSyncList[0].Value)
					{
						contactItem.Email1Address = emailSyncList[0].Value;
					}
				}
				else
				{
					contactItem.Email1Address = "";
				}
				if (emailSyncList.Length > 1)
				{
					if (_outlookService.GetSMTPAddress(contactItem.Email2Address) != emailSyncList[1].Value)
					{
						contactItem.Email2Address = emailSyncList[1].Value;
					}
				}
				else
				{
					contactItem.Email2Address = "";
				}
				if (emailSyncList.Length > 2)
				{
					if (_outlookService.GetSMTPAddress(contactItem.Email3Address) != emailSyncList[2].Value)
					{
						contactItem.Email3Address = emailSyncList[2].Value;
					}
				}
				else
				{
					contactItem.Email3Address = "";
				}
			}
			else
			{
				contactItem.Email1Address = "";
				contactItem.Email2Address = "";
				contactItem.Email3Address = "";
			}

			// sync the photo
			if (feedMapping.SyncContactPhoto)
			{
                if (_outlookService.GetOutlookMajorVersion() > 10)
                {
					if (feedMapping.SyncPhotos || (!feedMapping.SyncPhotos && !_outlookService.ContactHasPicture(contactItem)))
					{
						if (googleContact.Photos != null && googleContact.Photos.Any())
						{
							string filePath = null;
							try
							{
								Controller.ExecuteWithRetry(attempt =>
								{
									EventLogger.TraceError(string.Format("Updating Outlook contact. Attempt {0}", attempt));
									filePath = _contactService.GetContactPhoto(googleContact, Path.GetTempPath());
									contactItem.RemovePicture();
									contactItem.AddPicture(filePath);
								}, TimeSpan.FromSeconds(2), 3);
							}
							catch (Exception exUpdatePhoto)
							{
								EventLogger.TraceError("Failure while updating Outlook contact photo. ", exUpdatePhoto);
								if (exUpdatePhoto.Message.StartsWith(@"Attempted to read or write protected memory") ||
									exUpdatePhoto.Message.Contains("(404)") ||
									(exUpdatePhoto.InnerException != null && exUpdatePhoto.InnerException.Message.Contains("(404)")))
								{
									// pass it off on 404 errors ... we've seen these crash Windows Explorer etc, wrecked havoc 
								}
								else
								{
									throw new Exception("Failure while updating Outlook contact photo. " + exUpdatePhoto.Message, exUpdatePhoto);
								}

							}
							finally
							{
								if (filePath != null)
								{
                                    GoogleLib.Utility.ExecutionHelper.ExecuteWithRetry(() =>
                                    {
                                        File.SetAttributes(filePath, FileAttributes.Normal);
                                        File.Delete(filePath);
                                    }, TimeSpan.FromSeconds(1), 3);
								}
							}
						}
						else
						{
							// delete photo from Outlook if remove photo on Google option
							if (!firstSync && _outlookService.ContactHasPicture(contactItem))
							{
								contactItem.RemovePicture();
							}
						}
					}
				}
            }

            #region Google Category => Oulook Category
			// Google Category => Outlook Category
			// Note. alawys assign every exlcuded category fitler to the ouotlook item
			if (feedMapping.RestrictByCategory == false && feedMapping.FilterByCategory && feedMapping.AssignCategores &&
				feedMapping.Categories != null && feedMapping.Categories.Length > 0)
            {
                StringCollection noteList = ParseUtil.SplitString(contactItem.Categories);
				for (int i = 0; i < feedMapping.Categories.Length; i++)
				{
					if (!ParseUtil.Contains(noteList, feedMapping.Categories[i]))
					{
						noteList.Add(feedMapping.Categories[i]);
					}
				}
				string install = null;
				foreach (string s in noteList)
				{
					if (install != null)
					{
						install += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
					}
					install += s;
				}
				contactItem.Categories = install;
			}		
			if (feedMapping.LinkCategory2Groups || feedMapping.AutoLinkCategory2Groups)
			{
                if (_contactService.GetContactGroups(false).Any())
				{
                    string catString = contactItem.Categories ?? "";
					StringCollection cats = ParseUtil.SplitString(catString);
					foreach (ContactGroup groupEntry in _contactService.GetContactGroups(false))
					{
                        // link group if it is not a distribution list or if we are syncing custom lists as categories
                        if (!feedMapping.AutoLinkCategory2Groups || !feedMapping.SyncDistLists || (!IsOutlookDistributionList(feedMapping, groupEntry.FormattedName) && !IsGmailDistributionList(feedMapping, groupEntry.FormattedName)))
                        {
                            bool checkCat = false;
                            if (groupEntry.Metadata == null || (groupEntry.Metadata.Deleted != true && googleContact.Memberships != null))
                            {
								bool isMember = googleContact.Memberships.Any(x => x.ContactGroupMembership != null && CompareUri(x.ContactGroupMembership.ContactGroupResourceName, groupEntry.ResourceName));

								if (isMember)
                                {
                                    // both auto link and link are on, always sync the category in this case ...
                                    if (feedMapping.AutoLinkCategory2Groups) checkCat = true;
                                    // just the link cat option is on
                                    if (feedMapping.LinkCategory2Groups) checkCat = feedMapping.LinkGoogleGroups.Any(x => String.Compare(groupEntry.ResourceName, x, true) == 0);
                                }
                            }
                            // dont sync the primary category ...
                            if (checkCat && !feedMapping.PreservePrimaryGroupCategory && CompareUri(groupEntry.ResourceName, feedMapping.ContactGroupPath))
                            {
                                checkCat = false;
                            }
                            // add it ... maybe ...
                            if (checkCat && !ParseUtil.Contains(cats, groupEntry.FormattedName))
                            {
                                cats.Add(groupEntry.FormattedName);
                            }
                            // or remove it if it's already there
                            else if (!checkCat && cats.Contains(groupEntry.FormattedName))
                            {
                                cats.Remove(groupEntry.FormattedName);
							}
						}
                    }
                    string install = null;
                    foreach (string s in cats)
                    {
                        if (install != null)
                        {
                            install += CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                        }
                        install += s;
                    }
                    contactItem.Categories = install;
                }
			}			
			#endregion
			#region Sync the Web Site
			contactItem.WebPage = "";
            if (googleContact.Urls.Any() && !googleContact.Urls.Any(x => String.Compare(x.Type, feedMapping.DefWebsiteType, true) == 0 || x.Metadata.Primary == true))
			{
                contactItem.WebPage = googleContact.Urls.First().Value;
			}
            else
            {
                foreach (Url wp in googleContact.Urls)
                {
                    if (String.Compare(wp.Type, feedMapping.DefWebsiteType, true) != 0 && wp.Metadata.Primary != true)
                    {
                        continue;
                    }
                    contactItem.WebPage = wp.Value;
                    break;
                }
			}
			// format the web site
			if (!String.IsNullOrEmpty(contactItem.WebPage) &&
				!contactItem.WebPage.ToLower().StartsWith("http") &&
				!contactItem.WebPage.ToLower().Contains("://"))
			{
				contactItem.WebPage = "http://" + contactItem.WebPage;
			}
			#endregion
			#region Sync the Categories as Field
			if (feedMapping.SyncCategoriesAsField)
			{
                contactItem.Categories = GetUserDefinedField(googleContact, "Categories");
			}
			#endregion
			#region Sync the Phone Numbers
            contactItem.HomeTelephoneNumber = GetGooglePhoneNumber(googleContact, "home", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Home");
            if (GetGooglePhoneNumberByLabel(googleContact, "Home2", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix) != null)
            {
                contactItem.Home2TelephoneNumber = GetGooglePhoneNumberByLabel(googleContact, "Home2", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix);
            }
            else
            {
                contactItem.Home2TelephoneNumber = GetGooglePhoneNumber(googleContact, "home", 2, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Home");
            }
            contactItem.BusinessTelephoneNumber = GetGooglePhoneNumber(googleContact, "work", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Work");
            if (GetGooglePhoneNumberByLabel(googleContact, "Work2", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix) != null)
            {
                contactItem.Business2TelephoneNumber = GetGooglePhoneNumberByLabel(googleContact, "Work2", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix);
            }
            else
            {
                contactItem.Business2TelephoneNumber = GetGooglePhoneNumber(googleContact, "work", 2, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Work");
            }
            contactItem.MobileTelephoneNumber = GetGooglePhoneNumber(googleContact, "mobile", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Mobile");
			contactItem.AssistantTelephoneNumber = GetGooglePhoneNumber(googleContact, "assistant", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Assistant");
            contactItem.CallbackTelephoneNumber = GetGooglePhoneNumber(googleContact, "callback", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Callback");
            contactItem.PrimaryTelephoneNumber = GetGooglePhoneNumber(googleContact, "main", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Main");
			contactItem.PagerNumber = GetGooglePhoneNumber(googleContact, "pager", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Pager");
            if (GetGooglePhoneNumberByLabel(googleContact, "Company", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix) != null)
            {
                contactItem.CompanyMainTelephoneNumber = GetGooglePhoneNumberByLabel(googleContact, "Company", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix);
            }
            else
            {
                contactItem.CompanyMainTelephoneNumber = GetGooglePhoneNumber(googleContact, "company_main", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "CompanyMain");
            }
			contactItem.RadioTelephoneNumber = GetGooglePhoneNumber(googleContact, "radio", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Radio");
            // GV workaround
            if (feedMapping.GoogleVoiceOtherMap)
            {
                contactItem.OtherTelephoneNumber = GetGooglePhoneNumberByLabel(googleContact, "grandcentral", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix);
            }
            else
            {
                contactItem.OtherTelephoneNumber = GetGooglePhoneNumber(googleContact, "other", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Other");
            }
            contactItem.HomeFaxNumber = GetGooglePhoneNumber(googleContact, "home_fax", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "HomeFax");
			contactItem.BusinessFaxNumber = GetGooglePhoneNumber(googleContact, "work_fax", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "WorkFax");
			contactItem.CarTelephoneNumber = GetGooglePhoneNumber(googleContact, "car", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Car");
			contactItem.OtherFaxNumber = GetGooglePhoneNumber(googleContact, "other_fax", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "OtherFax");
			contactItem.ISDNNumber = GetGooglePhoneNumber(googleContact, "isdn", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "ISDN");
			contactItem.TTYTDDTelephoneNumber = GetGooglePhoneNumber(googleContact, "tty_tdd", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "TTY");
			contactItem.TelexNumber = GetGooglePhoneNumber(googleContact, "telex", 1, feedMapping.UseExtensionPrefix, feedMapping.ExtensionPrefix, "Telex");
			#endregion
			#region Sync the Addresses

			// clear the country if it was not set before the formatted address is written
			bool retainHomeCountry = !String.IsNullOrEmpty(contactItem.HomeAddressCountry);
			bool retainWorkCountry = !String.IsNullOrEmpty(contactItem.BusinessAddressCountry);
			bool retainOtherCountry = !String.IsNullOrEmpty(contactItem.OtherAddressCountry);

			contactItem.HomeAddress = GetGooglePostalAddress(googleContact, "home", 1);
			if (retainHomeCountry == false) contactItem.HomeAddressCountry = "";
			contactItem.BusinessAddress = GetGooglePostalAddress(googleContact, "work", 1);
			if (retainWorkCountry == false) contactItem.BusinessAddressCountry = "";
			contactItem.OtherAddress = GetGooglePostalAddress(googleContact, "other", 1);
			if (retainOtherCountry == false) contactItem.OtherAddressCountry = "";

			if (feedMapping.DefaultOutlookMailingAddressAllItems || contactItem.EntryID == null)
			{
				if (feedMapping.DefaultOutlookAddressType == "None")
					contactItem.SelectedMailingAddress = Ols.OlMailingAddress.olNone;
				else if (feedMapping.DefaultOutlookAddressType == "Business")
					contactItem.SelectedMailingAddress = Ols.OlMailingAddress.olBusiness;
				else if (feedMapping.DefaultOutlookAddressType == "Home")
					contactItem.SelectedMailingAddress = Ols.OlMailingAddress.olHome;
				else if (feedMapping.DefaultOutlookAddressType == "Other")
					contactItem.SelectedMailingAddress = Ols.OlMailingAddress.olOther;
			}

			Address entry = GetStructuredPostalAddress(googleContact, "home");
			if (entry != null)
			{
				if (IsStructuredAddress(entry))
				{
					contactItem.HomeAddressStreet = entry.StreetAddress ?? "";
					contactItem.HomeAddressCity = entry.City ?? "";
					contactItem.HomeAddressState = entry.Region ?? "";
					contactItem.HomeAddressPostalCode = entry.PostalCode ?? "";
					contactItem.HomeAddressPostOfficeBox = entry.PoBox ?? "";
					contactItem.HomeAddressCountry = entry.Country ?? "";
					if (entry.Country != null)
					{
						try
						{
							RegionInfo ri = new RegionInfo(entry.Country);
							contactItem.HomeAddressCountry = ri.EnglishName;
						}
						catch
						{
							// ignore it
						}
					}
				}
			}

			entry = GetStructuredPostalAddress(googleContact, "work");
			if (entry != null)
			{
				if (IsStructuredAddress(entry))
				{
					contactItem.BusinessAddressStreet = entry.StreetAddress ?? "";
					contactItem.BusinessAddressCity = entry.City ?? "";
					contactItem.BusinessAddressState = entry.Region ?? "";
					contactItem.BusinessAddressPostalCode = entry.PostalCode ?? "";
					contactItem.BusinessAddressPostOfficeBox = entry.PoBox ?? "";
					contactItem.BusinessAddressCountry = entry.Country ?? "";
					if (entry.Country != null)
					{
						try
						{
							RegionInfo ri = new RegionInfo(entry.Country);
							contactItem.BusinessAddressCountry = ri.EnglishName;
						}
						catch
						{
							// ignore it
						}
					}
				}
			}

			entry = GetStructuredPostalAddress(googleContact, "other");
			if (entry != null)
			{
				if (IsStructuredAddress(entry))
				{
					contactItem.OtherAddressStreet = entry.StreetAddress ?? "";
					contactItem.OtherAddressCity = entry.City ?? "";
					contactItem.OtherAddressState = entry.Region ?? "";
					contactItem.OtherAddressPostalCode = entry.PostalCode ?? "";
					contactItem.OtherAddressPostOfficeBox = entry.PoBox ?? "";
					contactItem.OtherAddressCountry = entry.Country ?? "";
					if (entry.Country != null)
					{
						try
						{
							RegionInfo ri = new RegionInfo(entry.Country);
							contactItem.OtherAddressCountry = ri.EnglishName;
						}
						catch
						{
							// ignore it
						}
					}
				}
			}
			#endregion
			#region Sync the Nickname
			contactItem.NickName = googleContact.Nicknames.Any() ? googleContact.Nicknames.First().Value : "";
			#endregion
			#region Sync the Professional Information
			contactItem.Profession = googleContact.Occupations.Any() ? googleContact.Occupations.First().Value : "";
			#endregion
            #region Sync the Relations
            contactItem.Spouse = GetRelationValue(googleContact, "spouse");
            contactItem.ManagerName = GetRelationValue(googleContact, "manager");
            contactItem.AssistantName = GetRelationValue(googleContact, "assistant");
            contactItem.Children = GetRelationValues(googleContact, "child");
            #endregion
            #region Sync the Note
            if (feedMapping.SyncNotes)
			{
                if (contactItem.EntryID == null || feedMapping.AllowOutlookNoteUpdates)
                {
                    string body = HttpUtility.HtmlDecode(googleContact.Biographies.Any() ? googleContact.Biographies.First().Value : "");
                    if (contactItem.Body != body)
                    {
                        contactItem.Body = body;
                    }
                    // Clean up Google Note if required.
                    if (!string.IsNullOrEmpty(contactItem.Body))
                    {
                        contactItem.Body = Regex.Replace(contactItem.Body, @"<mailto:(.*)>", "", RegexOptions.Multiline);
                    }
                }
			}
			#endregion
			#region Sync Gender
            string gender = googleContact.Genders.Any() ? googleContact.Genders[0].Value : null;
			if (gender == null)
			{
				gender = googleContact.UserDefined?.FirstOrDefault(x => x.Key == "Gender")?.Value;
			}
            // Don't sync the "other" google gender because Outlook's "Gender" 
            // property can only be "Male" or "Female"
            if (String.Compare(gender, "Male", true) == 0)
            {
                contactItem.Gender = Ols.OlGender.olMale;
            }
            else if (String.Compare(gender, "Female", true) == 0)
            {
                contactItem.Gender = Ols.OlGender.olFemale;
            }
            else
            {
                contactItem.Gender = Ols.OlGender.olUnspecified;
            }
			#endregion			
			#region Sync Custom Text Fields
			contactItem.Language = GetUserDefinedField(googleContact, "Language");
			contactItem.User1 = GetUserDefinedField(googleContact, "User1");
			contactItem.User2 = GetUserDefinedField(googleContact, "User2");
			contactItem.User3 = GetUserDefinedField(googleContact, "User3");
			contactItem.User4 = GetUserDefinedField(googleContact, "User4");
			contactItem.Hobby = GetUserDefinedField(googleContact, "Hobby");
			contactItem.CustomerID = GetUserDefinedField(googleContact, "CustomerID");
			contactItem.ReferredBy = GetUserDefinedField(googleContact, "ReferredBy");
			contactItem.GovernmentIDNumber = GetUserDefinedField(googleContact, "GovtID");
			contactItem.BillingInformation = GetUserDefinedField(googleContact, "BillingInfo");

			if (String.IsNullOrEmpty(contactItem.Department))
			{
				contactItem.Department = GetUserDefinedField(googleContact, "Department");
			}
			if (String.IsNullOrEmpty(contactItem.OfficeLocation))
			{
				contactItem.OfficeLocation = GetUserDefinedField(googleContact, "Office");
			}
			if (String.IsNullOrEmpty(contactItem.YomiCompanyName))
			{
				contactItem.YomiCompanyName = GetUserDefinedField(googleContact, "YomiCompanyName");
			}
			if (feedMapping.SyncFileAsAsField)
			{
				string val = GetUserDefinedField(googleContact, "FileAs");
				if (val != null)
				{
					contactItem.FileAs = val;
				}
			}
			else if (feedMapping.SyncFileAsField)
			{
                contactItem.FileAs = googleContact.FileAses.Any() ? googleContact.FileAses.First().Value : "";
			}

			// Get arbitrary Google fields and write to Outlook user defined fields
			if (feedMapping.SyncUserDefinedProps)
			{
				// Skip these custom fields
				StringCollection skipFields = new StringCollection();
				skipFields.Add("gender");
				skipFields.Add("language");
				skipFields.Add("yomicompanyname");
				skipFields.Add("account");
				skipFields.Add("office");
				skipFields.Add("department");
				skipFields.Add("user1");
				skipFields.Add("user2");
				skipFields.Add("user3");
				skipFields.Add("user4");
				skipFields.Add("hobby");
				skipFields.Add("customerid");
				skipFields.Add("referredby");
				skipFields.Add("govtid");
                skipFields.Add("billinginfo");
				skipFields.Add("categories");
				skipFields.Add("fileas");

				// delete the user defined props that are no longer associated with the entry 
				if (googleContact.UserDefined != null)
				{
					// for override entries just wack all the old ones because there is no way
					// to increment the user property collection on remote objects or via COM
					// which is really dumb.  :/
					if (firstSync == false)
					{
						// remove all the custom ptoperties
						while (contactItem.UserProperties.Count > 0)
						{
							contactItem.UserProperties.Remove(1);
						}
					}

					// Walk the field list for possible changes/additions
					if (googleContact.UserDefined.Any())
					{
						foreach (UserDefined field in googleContact.UserDefined)
						{
							// Ensure not nill or custom Schema
							if (field != null && field.Key != null)
							{
								if (!skipFields.Contains(field.Key.ToLower()))
								{
#if DEBUG
									EventLogger.TraceVerbose("UserDefined Field [" + field.Key + "]");
#endif
									// check if the entry with the same name already exists ... :/
									Ols.UserProperty udProp = ((Ols.UserProperty)contactItem.UserProperties[(object)field.Key]);

									// if the user entry was not found then create a new entry
									if (udProp == null)
									{
										try
										{
											// Create a new user field entry on the Outlook entry set the value
											Ols.UserDefinedProperty assProp = null;
											if (_outlookService.GetOutlookMajorVersion() > 11)
											{
												assProp = olFolder.UserDefinedProperties.Find(field.Key);
											}
											if (assProp != null)
											{
												udProp = contactItem.UserProperties.Add(
													assProp.Name,
													assProp.Type,
													false,
													null);
											}
											else
											{
												udProp = contactItem.UserProperties.Add(
													field.Key,
													Ols.OlUserPropertyType.olText,
													false,
													null);
											}
										}
										catch (Exception ex)
										{
											EventLogger.Trace("Error while adding Outlook contact user-defined field [" + field.Key + "]. " + ex.Message, ex);
										}
									}

									if (udProp != null)
									{
										// if the value is a multi-value keyword property use the split string method
										// to convert it to a string array and write the array into the entry
										if (udProp.Type == Ols.OlUserPropertyType.olKeywords)
										{
											StringCollection sc = ParseUtil.SplitString(field.Value);
											string[] userFieldValue = new string[sc.Count];
											sc.CopyTo(userFieldValue, 0);

											udProp.Value = userFieldValue;
										}
										else
										{
											udProp.Value = field.Value;
										}
									}
								}
							}
						}
					}
				}
			}
			#endregion
			#region Sync the Anniversary
			if (feedMapping.SyncBirthdays)
			{
				Event personEvent = GetContactEvent(googleContact, "anniversary");

				DateTime defaultTimeZero = new DateTime(4501, 1, 1);
				try
				{
					if (personEvent != null && personEvent.Date != null)
					{
						int year = personEvent.Date.Year ?? DateTime.Now.Year;
						year = (year == 1601 || year == 1604) ? DateTime.Now.Year : year;
						defaultTimeZero = new DateTime(2000, personEvent.Date.Month.Value, personEvent.Date.Day.Value).AddYears(year - 2000);
                    }
					if (contactItem.Anniversary != defaultTimeZero)
					{
						contactItem.Anniversary = defaultTimeZero;
					}
				}
				catch (Exception ex)
				{
					throw new Exception("Invalid Google contact anniversary value [" + defaultTimeZero.ToString() + "]. " + ex.Message);
				}
			}
			#endregion
			#region Sync the Visibility and Birthday
			if (contactItem.EntryID == null || feedMapping.DefaultOutlookVisibilityAllItems)
			{
				if (feedMapping.DefaultOutlookVisibilityType == "Private")
				{
					contactItem.Sensitivity = Ols.OlSensitivity.olPrivate;
				}
			}
			if (feedMapping.SyncBirthdays)
			{
				DateTime defaultTimeZero = new DateTime(4501, 1, 1);
				string saveme = "";
				try
				{
					if (googleContact.Birthdays.Any())
					{
						Google.Apis.PeopleService.v1.Data.Date dt = googleContact.Birthdays.First().Date;
                        if (dt != null && dt.Day != null && dt.Month != null)
                        {
                            // taken from a leap year, so a year-less 29 February becomes 28 February in a non-leap year
                            defaultTimeZero = new DateTime(2000, dt.Month.Value, dt.Day.Value).AddYears((dt.Year ?? DateTime.Now.Year) - 2000);
                        }
						else
						{
							saveme = googleContact.Birthdays.First().Text;
							if (!String.IsNullOrEmpty(saveme))
							{
								if (saveme.StartsWith(@"--"))
								{
									defaultTimeZero = DateTime.Parse("2000" + saveme.Substring(1)).AddYears(DateTime.Now.Year - 2000).Date;
								}
								else
								{
									bool fFoundDate = false;
									DateTime result;
									fFoundDate = DateTime.TryParseExact(saveme, @"yyyy-MM-dd", CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result);

									if (fFoundDate == false)
									{
										fFoundDate = DateTime.TryParse(saveme, CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out result);
									}

									defaultTimeZero = fFoundDate ? result : contactItem.Birthday;
								}
							}
						}
					}
					if (defaultTimeZero.Year == 1601 || defaultTimeZero.Year == 1604)
					{
						defaultTimeZero = new DateTime(4501, 1, 1);
					}
					if (contactItem.Birthday != defaultTimeZero)
					{
						contactItem.Birthday = defaultTimeZero;
					}
				}
				catch (Exception ex)
				{
					throw new Exception("Invalid Google contact birthday value [" + saveme + "]. " + ex.Message);
				}
			}
			#endregion
			#region Set Custom Mappings
			if (feedMapping.UseCustomSyncFieldMapping)
			{
                ApplyCustomMappings(googleContact, contactItem, feedMapping.AdvancedFieldMappings, "ContactItem");
            }
            #endregion
        }

		public Boolean IsOutlookEntryNewer(Person entry, Ols._ContactItem contactItem)
        {
            EventLogger.Trace("IsOutlookEntryNewer() Google [{0}] Outlook [{1}]", entry.LastModified().ToString("s"), contactItem.LastModificationTime.ToString("s"));
            return (contactItem.LastModificationTime.ToUniversalTime() > entry.LastModified().ToUniversalTime());
        }

		public Boolean IsGoogleEntryNewer(Person entry, Ols._ContactItem contactItem)
        {
            EventLogger.Trace("IsGoogleEntryNewer() Google [{0}] Outlook [{1}]", entry.LastModified().ToString("s"), contactItem.LastModificationTime.ToString("s"));
            return (contactItem.LastModificationTime.ToUniversalTime() < entry.LastModified().ToUniversalTime());
        }

		public Boolean IsCollision(Person entry, Ols._ContactItem contactItem, SyncEntry syncEntry)
        {
            EventLogger.Trace("IsCollision()");
            if (entry == null || contactItem == null)
                return false;

            // assume no collisions detected:
            Boolean bIsCollision = false;
            // if the item has never been synchronized there can't be a collision
            if (syncEntry.OUTLOOK_ENTRYID == "" || syncEntry.GOOGLE_ENTRYID == "")
            {
                return false;
            }

            // "collision" is assumed when an item has been updated on
            // each side since the last synchronization
            if (IsModified(syncEntry, contactItem) && IsModified(syncEntry, entry))
            {
                bIsCollision = true;
            }

            if (bIsCollision == true)
            {
                EventLogger.Trace("Outlook => Sync [{0}] Item [{1}]", syncEntry.OUTLOOK_LASTUPDATE.ToUniversalTime().ToString("s"), contactItem.LastModificationTime.ToUniversalTime().ToString("s"));
                EventLogger.Trace("Google  => Sync [{0}] Item [{1}]", syncEntry.GOOGLE_LASTUPDATE.ToUniversalTime().ToString("s"), entry.LastModified().ToUniversalTime().ToString("s"));
            }
            EventLogger.Trace("Results = " + bIsCollision.ToString());
            return bIsCollision;
        }

		private Boolean IsModified(SyncEntry syncEntry, Person entry)
        {
            if (syncEntry == null ||
                entry == null)
                return false;

            DateTime ent = syncEntry.GOOGLE_LASTUPDATE;
            DateTime cur = entry.LastModified().ToUniversalTime();

            EventLogger.Trace("IsModified(Google) => LastSync [{0} / {2}] CurrentSync [{1} / {3}]", ent.ToString("s"), cur.ToString("s"), syncEntry.EXTERNAL_SYNC_TAG, entry.ETag());

            if (cur.ToString("s") != ent.ToString("s") ||
				(syncEntry.EXTERNAL_SYNC_TAG != null && syncEntry.EXTERNAL_SYNC_TAG != entry.ETag()))
			{
                return true;
			}
            return false;
        }

		private Boolean IsModified(SyncEntry syncEntry, Ols._ContactItem contactItem)
        {
            if (syncEntry == null ||
                contactItem == null)
                return false;

            DateTime ent = syncEntry.OUTLOOK_LASTUPDATE;
            DateTime cur = contactItem.LastModificationTime.ToUniversalTime();

            EventLogger.Trace("IsModified(Outlook) => LastSync [{0}] CurrentSync [{1}]", ent.ToString("s"), cur.ToString("s"));

            if (cur.ToString("s") == ent.ToString("s"))
            {
                return false;
            }
            return true;
        }

		private Boolean IsModified(SyncEntry syncEntry, DateTime groupEntryUpdated)
		{
			if (syncEntry == null)
			{
				return false;
			}

			DateTime ent = syncEntry.GOOGLE_LASTUPDATE;
			DateTime cur = groupEntryUpdated.ToUniversalTime();
			
			EventLogger.Trace("IsModified(Google) => LastSync [{0}] CurrentSync [{1}]", ent.ToString("s"), cur.ToString("s"));

			if (cur.ToString("s") == ent.ToString("s"))
			{
				return false;
			}
			return true;
		}

		private Boolean IsModified(SyncEntry syncEntry, Ols._DistListItem distList)
        {
			if (syncEntry == null ||
                distList == null)
                return false;

            DateTime ent = syncEntry.OUTLOOK_LASTUPDATE;
            DateTime cur = distList.LastModificationTime.ToUniversalTime();

			EventLogger.Trace("IsModified(DistList) => LastSync [{0}] CurrentSync [{1}]", ent.ToString("s"), cur.ToString("s"));

            if (cur.ToString("s") == ent.ToString("s"))
            {
                return false;
            }
            return true;
        }

		private bool IsOutlookDistributionList(ContactFeedMapping feedMapping, String groupName)
        {
			foreach (ContactFeedMapping.DistListEntry dle in feedMapping.DistListOutlook)
			{
				if (String.Compare(dle.name, groupName, true) == 0) 
					return true;
			}
			return false;
		}

		bool IsGmailDistributionList(ContactFeedMapping feedMapping, String groupName)
        {
			return (feedMapping.DistListGmail.Any(dle => { return String.Compare(dle.name, groupName, true) == 0; }));
		}

		string GetNormalizedContactName(string fullname)
        {
            if (String.IsNullOrEmpty(fullname))
            {
                return fullname;
            }
            Match m;
            if ((m = Regex.Match(fullname, "(.*),(.*)\\((.*)\\)")).Success)
            {
                // Workaround for Google/iphone/ansync event/tasks/contacts/whatever :
                // lastname,firstname (extra)
                fullname = m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
            }
            else if ((m = Regex.Match(fullname, "(.*)\\((.*),(.*)\\)")).Success)
            {
                // Workaround for Google/iphone/ansync event/tasks/contacts/whatever :
                // extra (lastname,firstname)
                fullname = m.Groups[3].Value.Trim() + " " + m.Groups[2].Value.Trim();
            }
            else if ((m = Regex.Match(fullname, "(.*)([\\r\\n]+)(.*),(.*)")).Success)
            {
                // Workaround for Outlook entries with lastname\nfirstname
                fullname = m.Groups[4].Value.Trim() + " " + m.Groups[3].Value.Trim();
            }
            else if ((m = Regex.Match(fullname, "(.*),(.*)([\\r\\n]+)(.*)")).Success)
            {
                // Workaround for Google/iphone/ansync event/tasks/contacts/whatever :
                // lastname,firstname\nextra
                fullname = m.Groups[2].Value.Trim() + " " + m.Groups[1].Value.Trim();
            }
            // fullname contains a ","
            if (!String.IsNullOrEmpty(fullname) && fullname.Contains(","))
            {
                string[] bits = fullname.Split(',');

                // reverse last and first name
                fullname = bits[1].Trim() + " " + bits[0].Trim();
                return fullname.Trim();
            }
            if (!String.IsNullOrEmpty(fullname))
                return fullname.Trim();

            return fullname;
        }

		string GetRelationValues(Person person, string relType)
        {
            StringCollection strCol = new StringCollection();

            foreach (var relValue in person.Relations)
            {
                if (String.Compare(relValue.Type, relType, true) == 0)
                {
                    strCol.Add(relValue.Person);
                }
            }

            return ParseUtil.JoinString(strCol);
        }

		string GetRelationValue(Person person, string relType)
        {
            foreach (var relValue in person.Relations)
            {
                if (String.Compare(relValue.Type, relType, true) == 0)
                {
                    return relValue.Person;
                }
            }
            return null;
        }

		string GetUserDefinedField(Person person, string key)
        {
            foreach (UserDefined entry in person.UserDefined)
            {
                if (entry.Key != null &&
                    entry.Key.ToLower() == key.ToLower())
                {
                    return entry.Value;
                }
            }
            return null;
        }

		void SetUserDefinedField(Person person, string key, string value)
        {
            if (String.IsNullOrEmpty(key) || key.Trim().Length == 0)
                return;
            // new user field to be added of the field value has changed
            if (!String.IsNullOrEmpty(value) && value.Trim().Length > 0)
            {
                UserDefined userDefined = null;
                if (person.UserDefined != null)
                {
                    foreach (UserDefined property in person.UserDefined)
                    {
                        if (String.Compare(property.Key, key, true) == 0)
                        {
                            userDefined = property;
                            break;
                        }
                    }
                }

                if (userDefined == null)
                {
                    userDefined = new UserDefined();
                    userDefined.Key = key;
                    person.UserDefined.Add(userDefined);
                }
                userDefined.Value = ParseUtil.StripSpecialChars(value);
            }
            // delete user field if exists and not set
            else
            {
                if (person.UserDefined != null)
                {
                    foreach (UserDefined property in person.UserDefined)
                    {
                        if (String.Compare(property.Key, key, true) == 0)
                        {
                            person.UserDefined.Remove(property);
                            break;
                        }
                    }
                }
            }
        }

		public Boolean IsValidPhoneNumber(string phoneNumber)
        {
            // returns true if the phone number contains at least one digit
            if (String.IsNullOrEmpty(phoneNumber))
            {
                return false;
            }
            for (int i = 0; i < phoneNumber.Length; i++)
            {
                if (Char.IsNumber(phoneNumber[i]))
                {
                    return true;
                }
            }
            return false;
        }

		EmailAddress SetContactEmailRelLabel(IList<EmailAddress> emailList, string emailAddress, EmailAddress contactEmail, string defaultRel)
        {
			// calculate relavence value
			if (!string.IsNullOrEmpty(defaultRel))
			{
				defaultRel = defaultRel.Replace("http://schemas.google.com/g/2005#", "");
			}

            // extract smtp address if it's a complex Exchange address
            emailAddress = _outlookService.GetSMTPAddress(emailAddress);
			
			// return an existing value if it has ther same email address
			if (contactEmail != null)
			{
				foreach (var mail in emailList)
				{
					if (String.Compare(mail.Value.Trim(), emailAddress.Trim(), true) == 0)
					{
						mail.Type = contactEmail.Type;
						mail.FormattedType = contactEmail.FormattedType;
						return mail;
					}
				}
			}

			// otherwise create a new entry
			EmailAddress me = new EmailAddress();
			me.Value = emailAddress;

			// set the type
			me.Type = (contactEmail != null && String.Compare(emailAddress, contactEmail.Value, true) == 0) ? contactEmail.Type : defaultRel;
			if (me.Type == null)
			{
				me.Type = contactEmail != null ? contactEmail.Type : null;
			}

			me.Metadata = new FieldMetadata();
			me.Metadata.Primary = false;

			// add the entry
			emailList.Add(me);

			// that's it kid, run along
			return me;
		}

		string GetContactEmailByRel(IList<EmailAddress> emailList, string relation)
        {
			if (!string.IsNullOrEmpty(relation))
			{
				relation = relation.Replace("http://schemas.google.com/g/2005#", "");
			}
            foreach (var email in emailList)
            {
                if (String.Compare(email.Type, relation, true) == 0)
                {
                    return email.Value;
                }
            }
            return null;
        }

		private Boolean CompareUri(String source, String dest)
        {
			if (String.IsNullOrEmpty(source)) 
				return false;

			if (String.IsNullOrEmpty(dest)) 
				return false;

			var sourceUri = new UriBuilder(source);
			var destUri = new UriBuilder(dest);
			return String.Compare(sourceUri.Path, destUri.Path, true) == 0;
        }

		Address GetStructuredPostalAddress(Person person, string addressType)
        {
            if (addressType == null ||
                person == null)
            {
                return null;
            }

            foreach (var postalAddress in person.Addresses)
            {
                if (String.Compare(postalAddress.Type, addressType, true) == 0)
                {
                    return postalAddress;
                }
            }

            // create it
            Address postalAddressEntry = new Address();
            postalAddressEntry.Type = addressType;
            person.Addresses.Add(postalAddressEntry);
			
			return postalAddressEntry;
        }

		public void SetRelations(Person person, string relType, string value)
        {
            List<Relation> removeThese = person
                    .Relations
                    .Where(x => { return String.Compare(x.Type, relType, true) == 0; })
                    .ToList();

            foreach (var entry in removeThese)
            {
                person.Relations.Remove(entry);
            }

            if (!String.IsNullOrEmpty(value) && value.Trim().Length > 0)
            {
                foreach (var relation in ParseUtil.SplitString(value))
                {
                    Relation newRelation = new Relation();
                    newRelation.Type = relType;
                    newRelation.Person = relation;
                    person.Relations.Add(newRelation);
                }
            }
        }

		public void SetRelation(Person person, string relType, string value)
        {
            if (!String.IsNullOrEmpty(value) && value.Trim().Length > 0)
            {
                Relation relationship = null;
                foreach (var relation in person.Relations)
                {
                    if (String.Compare(relation.Type, relType, true) == 0)
                    {
                        relationship = relation;
                        break;
                    }
                }
                if (relationship == null)
                {
                    relationship = new Relation();
                    relationship.Type = relType;
                    person.Relations.Add(relationship);
                }
                relationship.Person = value;
            }
            else
            {
                foreach (var relation in person.Relations)
                {
                    if (String.Compare(relation.Type, relType, true) == 0)
                    {
                        person.Relations.Remove(relation);
                        break;
                    }
                }
            }
        }

		Event GetContactEvent(Person person, string eventName)
        {
            if (person.Events != null)
            {
                return person.Events.FirstOrDefault(
                    contactEvent => { return 
                        (contactEvent.Type != null && (string.Equals(contactEvent.Type, eventName, StringComparison.CurrentCultureIgnoreCase))); });
            }
            return null;
        }

		int ContainsStructuredPostalAddress(Person person, string rel)
        {
            return person.Addresses.Count(postalAddress => { return String.Compare(postalAddress.Type, rel, true) == 0; });
        }

		public string GetContactTitle(Person person)
        {
            var name = (person.Names != null) ? person.Names.FirstOrDefault() : null;
            if (name != null && !String.IsNullOrEmpty(name.DisplayName))
            {
                return name.DisplayName;
            }

            if (person.Organizations.Any())
            {
                return person.Organizations.FirstOrDefault().Name;
            }
            if (person.EmailAddresses.Any())
            {
                return person.EmailAddresses.First().Value;
            }
            return null;
        }

		public string GetPrimaryEmail(Person person)
        {
			return person.EmailAddresses.Where(email => email.Metadata.Primary == true).Select(email => email.Value).FirstOrDefault();
        }

		public bool HasPrimaryEmail(Person person)
        {
            return (person.EmailAddresses.Any((email) => { return email.Metadata.Primary == true; }));
        }

		public string GetContactFullname(Person person)
        {
            var name = person.Names.FirstOrDefault();
            if (name != null && !String.IsNullOrEmpty(name.DisplayName))
                return name.DisplayName;

            return "";
        }

		public EmailAddress FindContactEmailEntry(Google.Apis.PeopleService.v1.Data.EmailAddress[] emailList, String address)
        {
			return emailList.FirstOrDefault(email =>
			{
				return String.Compare(address, email.Value, StringComparison.OrdinalIgnoreCase) == 0;
			});
        }

		public string GetGooglePhoneNumberByLabel(Person person, string label, Int32 instance, Boolean useExtensionPrefix, String extensionPrefix)
        {
            foreach (var entry in person.PhoneNumbers)
            {
                if (entry.Type != null && String.Compare(entry.Type, label, true) == 0)
                {
                    // if it matches the label then return it
                    if (instance < 2)
                    {
                        string possibleResult = entry.Value;

                        // convert extension prefix if required
                        if (useExtensionPrefix)
                        {
                            possibleResult = possibleResult.Replace(extensionPrefix, "x");
                        }
                        return possibleResult;
                    }
                    instance--;
                }
            }
            return null;
        }

        public string GetGooglePhoneNumber(Person person, string relationship, Int32 instance, Boolean useExtensionPrefix, String extensionPrefix, String altLabel=null)
        {
            Int32 _instance = instance;

            foreach (var entry in person.PhoneNumbers)
            {
                if (entry.Type != null && String.Compare(entry.Type, relationship, true) == 0)
                {
                    // if it matches the relationship then return it
                    if (_instance < 2)
                    {
                        string possibleResult = entry.Value;

                        // convert extension prefix if required
                        if (useExtensionPrefix)
                        {
                            possibleResult = possibleResult.Replace(extensionPrefix, "x");
                        }
                        return possibleResult;
                    }
                    _instance--;
                }
            }
            if (!String.IsNullOrEmpty(altLabel))
            {
                return GetGooglePhoneNumberByLabel(person, altLabel, instance, useExtensionPrefix, extensionPrefix);
            }
            return null;
        }

		int ContainsPhoneNumber(Person person, string rel)
        {
            return person.PhoneNumbers.Count(phoneNumber => { return rel != null && String.Compare(phoneNumber.Type, rel, true) == 0; });
        }

		PhoneNumber GetPersonPhone(Person person, string rel, string label, int index)
		{
			PhoneNumber[] ra = person.PhoneNumbers.Where(phoneNumber => 
                { return (rel != null && String.Compare(phoneNumber.Type, rel, true) == 0) || 
                    (label != null && String.Compare(phoneNumber.Type, label, true) == 0); }).ToArray();
			if (ra.Length >= index)
            {
                PhoneNumber was = ra[index - 1];
                if (rel != null && was.Type != null)
                {
                    if (was.Type != null)
                    {
                        was.Type = null;
                    }
                    was.Type = rel;
                }
                return was;
            }

            PhoneNumber r = new PhoneNumber();
			if (rel != null)
			{
				r.Type = rel;
			}
			else
			{
				r.Type = label;
			}
			person.PhoneNumbers.Add(r);
			return r;
		}

		public Boolean IsStructuredAddress(Address structuredAddress)
        {
            if (structuredAddress == null)
                return false;

            if (structuredAddress.City == null &&
                structuredAddress.Country == null &&
                structuredAddress.Region == null &&
                structuredAddress.PoBox == null &&
                structuredAddress.PostalCode == null &&
                structuredAddress.Region == null &&
                structuredAddress.StreetAddress == null)
                return false;

            return true;
        }

		public string GetGooglePostalAddress(Person person, string relationship, Int32 instance)
        {
            foreach (var entry in person.Addresses)
            {
                if (String.Compare(entry.Type, relationship, true) == 0)
                {
                    // if it matches the relationship then return it
                    instance--;
                    if (instance == 0)
                    {
                        string possibleResult = entry.FormattedValue;
                        // condition developer to always return crlf versions of the address formatting
                        if (possibleResult != null && !possibleResult.Contains("\r"))
                        {
                            possibleResult = possibleResult.Replace("\n", "\r\n");
                        }
                        return possibleResult;
                    }
                }
            }
            return null;
        }

		public Boolean IsGroupOkToSync(ContactFeedMapping feedMapping, string resourceName)
        {
            if (feedMapping.SyncDistListsAll)
            {
                if (feedMapping.ContactGroupPath == resourceName)
                    return false;

                return true;
            }

            // look in the gmail=>outlook list
            foreach (ContactFeedMapping.DistListEntry dle in feedMapping.DistListGmail)
            {
                if (dle.id == resourceName)
                    return true;
            }
            return false;
        }

		public Boolean IsDistListOkToSync(ContactFeedMapping feedMapping, string distListId)
        {
            if (feedMapping.SyncDistListsAll)
            {
                return true;
            }

            // look in the outlook=>gmail list
            foreach (ContactFeedMapping.DistListEntry dle in feedMapping.DistListOutlook)
            {
                if (dle.id == distListId)
                    return true;
            }
            return false;
        }

        public IEnumerable<Person> GetGoogleGroupMembers(ContactFeedMapping feedMapping, ContactGroup contactGroup)
        {
            return (_contactService.GetContacts(contactGroup.ResourceName));
        }

        private DateTime? GetGroupLastModified(IEnumerable<Person> groupMembers)
        {
			if (!groupMembers.Any())
			{
				return null;
			}
            DateTime? result = groupMembers.OrderByDescending(x => x.LastModified()).First().Metadata.Sources[0].UpdateTimeDateTimeOffset?.DateTime;
            return result.Value.ToUniversalTime();
        }

		bool RemoveGoogleContactFromGroup(Person contactEntry, String resourceName)
		{
			if (contactEntry.Memberships == null)
				return false;
			
			foreach (var membership in contactEntry.Memberships.ToList())
			{
				if (membership.ContactGroupMembership?.ContactGroupResourceName == resourceName || membership.ContactGroupMembership?.ContactGroupResourceName == resourceName)
				{
					contactEntry.Memberships.Remove(membership);
					return true;
				}
			}
			return false;
		}

		List<Ols._ContactItem> FindOutlookContact(Ols.MAPIFolder olFolder, Person googleContact, Boolean useYomiName)
		{
			List<String> addresses = new List<string>();
			if (googleContact.EmailAddresses.Any())
			{
				addresses.AddRange(googleContact.EmailAddresses.Select(address => address.Value));
			}

			List<Ols._ContactItem> matchingContacts = null;
            try
            {
                Name name = (googleContact.Names != null) ? googleContact.Names.FirstOrDefault() : null;
                Organization organization = (googleContact.Organizations != null) ? googleContact.Organizations.FirstOrDefault() : null;

                OutlookService.ContactSearchCriteria sc = new OutlookService.ContactSearchCriteria()
                {
                    emailAddress = addresses.ToArray() as string[],
                    fullName = name != null ? name.DisplayName : "",
                    firstName = name != null ? name.GivenName : "",
                    lastName = name != null ? name.FamilyName : "",
                    companyName = organization != null ? organization.Name : "",
                    fileAs = googleContact.FileAses != null && googleContact.FileAses.Any() ? googleContact.FileAses.First().Value : "",
                    yomiFirstName = useYomiName ? name?.PhoneticGivenName : null,
                    yomiLastName = useYomiName ? name?.PhoneticFamilyName : null
                };
                matchingContacts = _outlookService.FindOutlookContact(olFolder, sc);
            }
            catch (Exception exContactSearch)
            {
                EventLogger.TraceError(exContactSearch.Message, exContactSearch);
                if (String.IsNullOrEmpty(ActiveSubject))
                    throw new Exception(
                        String.Format("A problem was encountered while searching for a matching Outlook contact due to a missing title (name, email or company name). The underlying error is [{1}]. Please check the Google contact entry to ensure it contains a name, email address and/or company name.", ActiveSubject, exContactSearch.Message));
                else
                    throw new Exception(
                        String.Format("A problem was encountered while searching for a matching Outlook contact: Name [{0}]. {1}", ActiveSubject, exContactSearch.Message));
            }
            return matchingContacts;
		}

		PhoneNumber GetContactEntryPhone(Person contactEntry, String phoneNumberType, Int32 index)
		{
			PhoneNumber[] phoneNumbers = contactEntry.PhoneNumbers.Where(phoneNumber => phoneNumberType != null && (String.Compare(phoneNumber.Type, phoneNumberType, true) == 0)).ToArray();
			if (phoneNumbers.Length >= index)
			{
				PhoneNumber personPhone = phoneNumbers[index - 1];
				return personPhone;
			}

			PhoneNumber newPhone = new PhoneNumber();
			newPhone.Type = phoneNumberType;
			contactEntry.PhoneNumbers.Add(newPhone);
			return newPhone;
		}
	}
}
