/*
 * Synchronises Outlook distribution lists with Google contact groups for one contact feed mapping,
 * in both directions. UpdateOutlookContactsDL carries Google groups and their members into Outlook
 * lists, and UpdateGoogleContactsDL carries Outlook lists and their recipients into Google groups.
 * Both keep group pairings in the sync table under the mapping's feed ID plus "DL". They find
 * member contacts through the contact pairings stored under the plain feed ID. Each method loads
 * every pairing ID for the DL feed and strikes out those it handles, and the IDs left over go to a
 * deletion stage that may ask the user through frmDeleteItems. Both share the Outlook session in
 * m_context, the Google contact cache that LoadGoogleContacts fills, and the m_bAbortSync flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Microsoft.Office.Interop.Outlook;
using Google.GData.Client;
using Google.GData.Calendar;
using Google.GData.Contacts;
using Google.GData.Extensions;
using torralia.core.Services;


namespace torralia.core 
{
    public partial class ContactController : IController
    {
        /// <summary>
        /// Update Outlook Distribution Lists
        /// </summary>
        /// <param name="syncTable"></param>
        /// <param name="feedMapping"></param>
        /// <returns></returns>
        public bool UpdateOutlookContactsDL(SyncTable syncTable, ContactFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            // An unregistered install never reaches the deletion stage further down, because
            // AllowDeletes is cleared on the mapping object the caller passed in, not on a copy.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (feedMapping == null) 
            {
                throw new System.Exception("Missing feed mapping.");
            }

            // The Outlook application and its session are both needed: the folder lookup below
            // uses them, and ResolveRecipient creates recipients through the session.
            if (m_context.Outlook == null)
            {
                throw new System.Exception("Outlook instance undefined.");
            }
            if (m_context.Outlook.Session == null)
            {
                throw new System.Exception("Outlook session unavailable.");
            }

            MAPIFolder olkFolder = null;

            // The folder is located by the mapping's folder and store IDs, and its EntryID is the
            // folder key for every sync table lookup in this method.
            olkFolder = Controller.GetOutlookFolder(m_context.Outlook, feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);

            if (olkFolder == null)
            {
                throw new System.Exception(string.Format("The Outlook folder for your {0} sync mapping could not be opened. Please check your settings.", "Google contacts"));
            }
            
            int count = 0;
            // The "DL" suffix keeps group pairings apart from the contact pairings of the same
            // mapping; for example, feed "abc" stores its groups under "abcDL", while member
            // lookups below still use "abc". syncEntryIds then holds every group pairing ID, each
            // handled pairing is removed, and whatever is left becomes a deletion candidate.
            string feedId = feedMapping.FeedId + "DL"; 

            // Get entries for this feed

            IList<long> syncEntryIds = syncTable.GetSyncEntryIds(feedId);

            //--------------------------------------------
            // Sync Groups from Gmail
            //--------------------------------------------

            Dictionary<string, GroupEntry> gmailGroups = _GContactController.GetContactGroupsPrefixMod(true);

            // The array has one slot more than there are groups, so its last slot stays null; the
            // null check at the top of the loop skips it.
            Google.GData.Contacts.GroupEntry[] gmailGroupsList = new Google.GData.Contacts.GroupEntry[gmailGroups.Count+1];
            gmailGroups.Values.CopyTo(gmailGroupsList, 0);

            // Cache All Contacts (avoid multiple calls to get Google contacts)
            LoadGoogleContacts(feedMapping);

            // Loop thru Google Groups
            foreach (Google.GData.Contacts.GroupEntry groupEntry in gmailGroupsList)
            {
                // Deleted groups are skipped before counting, so the progress count only includes
                // live groups.
                if (groupEntry == null) continue;
                if (groupEntry.Deleted) continue;
 
                count += 1;

                if (ek != null)
                {
                    ek("Reading Gmail Group ...", groupEntry.Title.Text, count, count);
                }

                // Find existing SyncEntry
                SyncEntry syncEntry = syncTable.FindByGoogleID(feedId,
                    Path.GetFileName(groupEntry.Id.Uri.Content), feedMapping.ContactGroupPath, olkFolder.EntryID);

                // continue if not included in feed mapping group and not in existing syncEntry
                if ((syncEntry == null) && (!IsGroupOkToSync(feedMapping, groupEntry.Id.Uri.Content)))
                {
                    // A group with no pairing yet is only synced when it was picked in the
                    // mapping's Gmail list; a group that is already paired is always processed.
                    continue;
                }

                // check if dist list exists
                _DistListItem distListItem = GetOutlookDistributionListByName(feedMapping, 
                    syncEntry != null && !string.IsNullOrEmpty(syncEntry.GOOGLE_ENTRY_NAME) ? 
                    syncEntry.GOOGLE_ENTRY_NAME : groupEntry.Title.Text);
                // The list is looked up by the name stored at the last sync, falling back to the
                // current Google title, so a rename in Google still finds the old list. A pairing
                // with no list means the list was deleted in Outlook; its ID stays in
                // syncEntryIds, and the deletion stage then drops the pairing because the list can
                // no longer be found.
                if ((distListItem == null) && (!(syncEntry == null)))
                {
                    // deleted in Outlook
                    continue; 
                }

                // create dist list if needed
                if (distListItem == null)
                {
                    // Only groups that have no pairing reach this point, so a fresh list is
                    // created in the mapped folder and named after the Google title.
                    distListItem = CreateOutlookDistributionList(olkFolder, groupEntry.Title.Text);
                }

                // Check if modified since last sync
                List<Recipient> outlookRecipients = GetOutlookDistributionListMembers(distListItem);

                List<ContactEntry> googleGroupMembers = GetGoogleGroupMembers(feedMapping, groupEntry);
                // The Google-side change time is the latest of the group's own update time and its
                // members' update times; see GetGroupLastModified.
                DateTime fLastMod = GetGroupLastModified(groupEntry, googleGroupMembers);
                if (syncEntry != null)
                {
                    // Times are compared in UTC because they were stored in UTC at the end of the
                    // last sync.
                    bool bOlLastUpdate = (distListItem.LastModificationTime.ToUniversalTime() == syncEntry.OUTLOOK_LASTUPDATE);
                    bool bGoUpdateTst = (fLastMod.ToUniversalTime() == syncEntry.GOOGLE_LASTUPDATE);
                    if (bGoUpdateTst)
                    {
                        // The group is skipped when Google is unchanged and either Outlook changed
                        // or the member counts agree. For example, with Google unchanged, Outlook
                        // unchanged and 5 list members against 6 Google members, the sync runs
                        // again. With Google unchanged and the Outlook list edited, it is skipped
                        // here, and only the Outlook-to-Google direction acts on it.
                        if (!bOlLastUpdate || distListItem.MemberCount == googleGroupMembers.Count)
                        {
                            syncEntryIds.Remove(syncEntry.ID);
                            continue;
                        }
                    }
                }

                // --------------------------------------
                // Sync From Google to Outlook

                {
                    // Synchronize group info
                    if (ek != null)
                    {
                        ek("Syncing Outlook Distribution List ...", groupEntry.Title.Text, count, count);
                    }

                    // The name is written for every new pairing, but for an existing one only when
                    // it differs other than by letter case.
                    if ((string.Compare(distListItem.DLName, groupEntry.Title.Text, StringComparison.OrdinalIgnoreCase) != 0) || (syncEntry == null))
                    {
                        distListItem.DLName = groupEntry.Title.Text;
                    }

                    // build ol entry map from syncTable
                    Dictionary<string, Recipient> olMapEntries = new Dictionary<string, Recipient>(); //10/18/11
                    // Every current list member is keyed by EntryID, and a duplicate EntryID keeps
                    // its first recipient. Members that are matched below are taken out of this
                    // map, so whatever remains afterwards is removed from the list as no longer
                    // being in the Google group.
                    foreach (Recipient olRecipient in outlookRecipients)
                    {
                        if (!olMapEntries.ContainsKey(olRecipient.EntryID)) olMapEntries.Add(olRecipient.EntryID, olRecipient);
                    }

                    // Loop Thru Google Contact Group Members
                    foreach (ContactEntry contactEntry in googleGroupMembers)
                    {
                        // Member contacts are found through their contact pairings under the plain
                        // feed ID. Google members that were never paired with an Outlook contact
                        // are left out of the list.
                        SyncEntry mapEntry = syncTable.FindByGoogleID(feedMapping.FeedId,
                            Path.GetFileName(contactEntry.Id.Uri.Content), feedMapping.ContactGroupPath, olkFolder.EntryID);
                        if (mapEntry != null)
                        {
                            Recipient olRecipient = null;

                            // 1. Find recipient entry by contact entry
                            _ContactItem contactItem = GetOutlookContact(mapEntry.OUTLOOK_ENTRYID, feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
                            if (contactItem != null)
                            {
                                // Exact string comparison against the three email addresses of the
                                // contact; there is no break, so when several members match, the
                                // last one wins.
                                foreach (Recipient olTestRecip in outlookRecipients)
                                {
                                    if (olTestRecip.AddressEntry.Address == contactItem.Email1Address ||
                                        olTestRecip.AddressEntry.Address == contactItem.Email2Address ||
                                        olTestRecip.AddressEntry.Address == contactItem.Email3Address)
                                    {
                                        olRecipient = olTestRecip;
                                    }
                                }

                                // When no current member matches, a new recipient is resolved,
                                // trying in order the first display name, then Email1, Email2 and
                                // Email3; each later try runs only if the earlier one resolved
                                // nothing.
                                if (olRecipient == null)
                                {
                                    if (!string.IsNullOrEmpty(contactItem.Email1DisplayName)) olRecipient = ResolveRecipient(contactItem.Email1DisplayName);
                                }
                                if (olRecipient == null)
                                {
                                    if (!string.IsNullOrEmpty(contactItem.Email1Address)) olRecipient = ResolveRecipient(contactItem.Email1Address);
                                }
                                if (olRecipient == null)
                                {
                                    if (!string.IsNullOrEmpty(contactItem.Email2Address)) olRecipient = ResolveRecipient(contactItem.Email2Address);
                                }
                                if (olRecipient == null)
                                {
                                    if (!string.IsNullOrEmpty(contactItem.Email3Address)) olRecipient = ResolveRecipient(contactItem.Email3Address);
                                }

                                // 2. Add to distribution list
                                if (olRecipient != null)
                                {
                                    // Removing the EntryID marks this member as wanted, so the
                                    // removal pass below keeps it.
                                    olMapEntries.Remove(olRecipient.EntryID);

                                    EventLogger.Trace(
                                        "Adding Recipient [" + olRecipient.Name + "] to DistList [" + distListItem.DLName + "]");

                                    // The list is saved after each addition rather than once at
                                    // the end, so additions made before a later failure are kept.
                                    distListItem.AddMember(olRecipient);

                                    // save as we go..
                                    distListItem.Save();
                                }
                            }
                        }

                    }

                    // Delete missing recipients
                    foreach (Recipient olMap in olMapEntries.Values)
                    {
                        // Whatever is left in the map had no matching Google member, so it is
                        // removed from the list.
                        distListItem.RemoveMember(olMap);
                        distListItem.Save();
                    }

                    EventLogger.Trace("Saving DistList [" + distListItem.DLName + "]");

                    distListItem.Save();

                    // Finalize Sync Updates

                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    // Google Props
                    syncEntry.FEEDID = feedId;
                    syncEntry.GOOGLE_ENTRYURI = groupEntry.SelfUri.Content;
                    syncEntry.GOOGLE_ENTRYID = Path.GetFileName(groupEntry.Id.Uri.Content);
                    // This gives the same value as fLastMod computed earlier, because the Google
                    // group and its members have not been changed in this direction.
                    syncEntry.GOOGLE_LASTUPDATE = GetGroupLastModified(groupEntry, googleGroupMembers).ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
                    // The stored name is the list's current name, which is what the next run uses
                    // to find the list again.
                    syncEntry.GOOGLE_ENTRY_NAME = distListItem.DLName;

                    // Outlook Props
                    syncEntry.OUTLOOK_ENTRYID = distListItem.EntryID;
                    syncEntry.OUTLOOK_FOLDERID = olkFolder.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = distListItem.LastModificationTime.ToUniversalTime();

                    // Set Sync Entry
                    syncTable.Set(syncEntry, true);

                    // Update Updated Entries
                    if (syncEntry != null)
                    {
                        syncEntryIds.Remove(syncEntry.ID);
                    }
                }
            }

            // --------------------------------------------------------------------
            //   Remove Any Syncitems no longer in use by google
            // --------------------------------------------------------------------
            if ((feedMapping.AllowDeletes) && (syncEntryIds.Count > 0))
            {
                // delete rather than save as we are out of sync..
                EventLogger.Trace("=================================================================");
                // The remaining IDs are pairings whose Google group was not handled in this run:
                // it was missing, deleted, or its list was gone in Outlook.
                EventLogger.Trace("Deleting [" + syncEntryIds.Count + "] Outlook Distribution List(s)");
                EventLogger.Trace("=================================================================");

                _GContactController.GetContactGroupsPrefixMod(false);

                // Confirm Delete from Outlook.
                frmDeleteItems formDel = new frmDeleteItems(
                    frmDeleteItems.DeleteType.Outlook,
                    frmDeleteItems.DeleteItemType.DistList, olkFolder.FullFolderPath);

                // loop thru sync entries to delete and add to selection
                foreach (long syncEntryId in syncEntryIds)
                {
                    // find entry again..
                    SyncEntry syncEntry = syncTable.GetEntry(syncEntryId, feedId);
                    // A pairing whose list no longer exists in Outlook is dropped at once without
                    // asking; only lists that still exist are offered in the form.
                    if (syncEntry != null)
                    {
                        _DistListItem distListItem = GetOutlookDistributionList(syncEntry.OUTLOOK_ENTRYID, 
                            feedMapping.OutlookStoreId);
                        if (distListItem != null)
                        {
                            formDel.AddSelection(distListItem.DLName, distListItem, Controller.IsDuplicate(syncTable, syncEntry));
                        }
                        else
                        {
                            // not found in outlook.. remove sync now. 
                            syncTable.RemoveEntry(syncEntry);
                        }
                    }

                }

                // Determine what was selected by the user interface
                List<frmDeleteItems.DeleteEntry> selectedList = formDel.GetSelection();
                // The form is shown only when confirmation is on and something is offered.
                // Cancelling empties the selection, so nothing is deleted and no pairing is
                // dropped. With confirmation off, the form's initial selection is used as it
                // stands.
                if (feedMapping.ConfirmDeletes) 
                {
                    if (selectedList.Count > 0)
                    {
                        DialogResult res = formDel.ShowDialog();
                        if (res == DialogResult.OK)
                        {
                            selectedList = formDel.GetSelection();
                        }
                        else
                        {
                            selectedList.Clear();
                        }
                    }
                }

                if (selectedList.Count > 0)
                {
                    // The progress total comes from the form's item count, and the current index
                    // is incremented before each report, so it runs from 1.
                    int iTtlDeletes = formDel.GetItemCount();
                    int iCurDelete = 0;
                    foreach (frmDeleteItems.DeleteEntry selectedItem in selectedList)
                    {
                        try
                        {
                            _DistListItem distListItem = selectedItem.Object as _DistListItem;

                            // The abort flag is checked before each deletion; items already
                            // deleted stay deleted, and the method returns false.
                            if (m_bAbortSync) return false;
                            if (ek != null)
                            {
                                ek("Deleting Outlook Distribution List ...", distListItem.DLName, ++iCurDelete, iTtlDeletes);
                            }

                            // find by outlook entry id...
                            SyncEntry syncEntry = syncTable.FindByOutlookGoogleID(
                                distListItem.EntryID, feedMapping.ContactGroupPath, olkFolder.EntryID, feedId);
                            // Delete or Not...
                            if (selectedItem.Delete)
                            {
                                distListItem.Delete();

                                // Delete Against SyncITEM
                                syncTable.RemoveEntry(syncEntry);
                            }
                            else
                            {
                                if (syncEntry != null)
                                {
                                    syncTable.RemoveEntry(syncEntry);
                                }
                            }
                        }
                        catch (System.Exception ex)
                        {
                            // A failure on one item is logged and the loop moves on to the next
                            // selected item.
                            EventLogger.TraceError("Failure while deleting item. ", ex);
                        }
                    }
                }

            }


            return true;
        }


        /// <summary>
        /// Inspect dates of group and group members to see if we need to sync.
        /// </summary>
        /// <param name="groupEntry2"></param>
        /// <param name="groupMembers"></param>
        /// <returns></returns>
        private DateTime GetGroupLastModified(GroupEntry groupEntry2, List<ContactEntry> groupMembers)
        {
            // The maximum of the group's update time and its members' update times. For example, a
            // group updated at 10:00 with members updated at 09:00 and 11:30 yields 11:30, so a
            // change to any member counts as a change to the group. With no members, the group's
            // own time is returned.
            DateTime latestDate = groupEntry2.Updated;
            foreach (ContactEntry contactEntry in groupMembers)
            {
                if (contactEntry.Updated > latestDate)
                {
                    latestDate = contactEntry.Updated;
                }
            }
            return latestDate;
        }

        /// <summary>
        /// resolve recipient.
        /// </summary>
        /// <param name="address"></param>
        /// <returns></returns>
        public Recipient ResolveRecipient(string address)
        {
            // The string is resolved against the session's address books; an unresolved recipient
            // is discarded and null is returned, so callers can try the next candidate.
            Recipient recipient = m_context.Outlook.Session.CreateRecipient(address);
            if (recipient != null)
            {
                if (recipient.Resolve())
                {
                    return recipient;
                }
            }
            return null;
        }

        /// <summary>
        /// Check to see if in our sync data source
        /// </summary>
        /// <param name="feedMapping"></param>
        /// <param name="groupId"></param>
        /// <returns></returns>
        public bool IsGroupOkToSync(ContactFeedMapping feedMapping, string groupId)
        {
            // The comparison is against the full group ID URI, which is what the caller passes,
            // not the last path segment used for sync table keys.
            foreach (ContactFeedMapping.DistListEntry distListEntry in feedMapping.DistListGmail)
            {
                if (distListEntry.id == groupId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Check to see if in our sync data source
        /// </summary>
        /// <param name="feedMapping"></param>
        /// <param name="distListId"></param>
        /// <returns></returns>
        public bool IsDistListOkToSync(ContactFeedMapping feedMapping, string distListId)
        {
            // The comparison is against the Outlook EntryID of the list, matched exactly against
            // the IDs picked in the mapping's Outlook list.
            foreach (ContactFeedMapping.DistListEntry distListEntry in feedMapping.DistListOutlook)
            {
                if (distListEntry.id == distListId)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Update Google Contacts Groups...
        /// </summary>
        /// <param name="syncTable"></param>
        /// <param name="feedMapping"></param>
        /// <returns></returns>
        public bool UpdateGoogleContactsDL(SyncTable syncTable, ContactFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (feedMapping == null)
                throw new System.Exception("Missing feed mapping.");

            if (m_context.Outlook == null)
            {
                throw new System.Exception("Outlook instance undefined.");
            }
            if (m_context.Outlook.Session == null)
            {
                throw new System.Exception("Outlook session unavailable.");
            }

            MAPIFolder olkFolder = null;

            olkFolder = Controller.GetOutlookFolder(m_context.Outlook, feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
            if (olkFolder == null)
            {
                throw new System.Exception(string.Format("The Outlook folder for your {0} sync mapping could not be opened. Please check your settings.", "Google contacts"));
            }
            
            int count = 0;
            // The same "DL" feed ID and leftover-ID scheme as in UpdateOutlookContactsDL, so both
            // directions share one set of group pairings.
            string feedId = feedMapping.FeedId + "DL";
            // Get entries for this feed

            IList<long> syncEntryIds = syncTable.GetSyncEntryIds(feedId);

            //--------------------------------------------
            // Sync Distribution Lists from Outlook
            //--------------------------------------------
            List<_DistListItem> olDistributionLists = GetOutlookDistributionLists(feedMapping);

            LoadGoogleContacts(feedMapping);

            foreach (_DistListItem distListItem in olDistributionLists)
            {
                count += 1;

                if (ek != null)
                {
                    ek("Reading Outlook Distribtion List ...", 
                        distListItem.DLName, count, olDistributionLists.Count);
                }

                // Find existing SyncEntry
                SyncEntry syncEntry = syncTable.FindByOutlookGoogleID(
                    distListItem.EntryID, feedMapping.ContactGroupPath, olkFolder.EntryID, feedId);

                // if no change... continue..
                if (syncEntry != null && !IsModified(syncEntry, distListItem))
                {
                    syncEntryIds.Remove(syncEntry.ID);
                    continue;
                }
                // Previously not synced - privacy?
                if (distListItem.Sensitivity == OlSensitivity.olPrivate)
                {
                    // Check to see if we want to sync
                    if (!feedMapping.SyncPrivateContacts) 
                    {
                        continue;
                    }
                }

                // continue if not included in feed mapping group and not in existing syncEntry
                if ((syncEntry == null) && (!IsDistListOkToSync(feedMapping, distListItem.EntryID)))
                {
                    // Lists with no pairing are synced only when they were picked in the mapping's
                    // Outlook list.
                    continue;
                }
                  
                // Check if dist list exists
                GroupEntry gmailGroup = _GContactController.GetGoogleGroupByName( 
                    (syncEntry != null && (!string.IsNullOrEmpty(syncEntry.GOOGLE_ENTRY_NAME))) ?
                    syncEntry.GOOGLE_ENTRY_NAME : distListItem.DLName);
                // An existing pairing whose Google group is gone or deleted is skipped without
                // striking its ID, so the deletion stage later handles it as an orphan.
                if (syncEntry != null)
                {
                    if (gmailGroup == null || (gmailGroup.Deleted))
                    {
                        EventLogger.Trace("Gmail group deleted - skipping entry");
                        continue;
                    }
                }

                // Only unpaired lists reach this point with no group, so a new Google group is
                // created under the list's name.
                if (gmailGroup == null)
                {
                    // create group..
                    gmailGroup = _GContactController.CreateGoogleContactGroup(distListItem.DLName);
                }

                List<Recipient> outlookRecipients = GetOutlookDistributionListMembers(distListItem);

                // googleGroupMembers serves as a worklist: each member matched to an Outlook
                // recipient is removed from it below, and members left over lose their membership
                // in this group.
                List<ContactEntry> googleGroupMembers = GetGoogleGroupMembers(feedMapping, gmailGroup);

                // --------------------------------------
                //  Sync From Outlook To Google
                // --------------------------------------

                {
                    // Synchronize group info
                    if (ek != null)
                    {
                        ek("Updating Gmail Group/Distribtion List ...", distListItem.DLName, count, olDistributionLists.Count);
                    }

                    // Loop Thru Recipient Entries
                    foreach (Recipient olRecipient in outlookRecipients)
                    {
                        // 1. Find outlook contact by address?
                        string address = (string.IsNullOrEmpty(olRecipient.Address) ? "" : olRecipient.Address);
                        EventLogger.Trace("Recipient [" + address + "]");

                        // First - By Email Address (indexed)
                        string filterAddress = address.Replace("\"", "\"\""); // escape address
                        // Double quotes are doubled before being placed inside the quoted filter
                        // values; for example, the name Ann "Al" Lee becomes Ann ""Al"" Lee. The
                        // name clause is added only when the recipient has a name, so a recipient
                        // without one is matched on address alone.
                        string filter_2 = "([Email1Address] = \"" + filterAddress + "\" or [Email2Address] = \"" + filterAddress + "\" or [Email3Address] = \"" + filterAddress + "\")";
                        if (! string.IsNullOrEmpty(olRecipient.Name))
                        {
                            string dlgName = olRecipient.Name.Replace("\"", "\"\""); // escape user name
                            filter_2 += " and ([Subject] = \"" + dlgName +
                                "\" or [Email1DisplayName] = \"" + dlgName + "\" or [Email2DisplayName] = \"" + dlgName + "\"" +
                                " or [Email3DisplayName] = \"" + dlgName + "\")";
                        }

                        EventLogger.Trace("Filter [" + filter_2 + "]");
                        // Find searches only the mapping's contact folder and returns the first
                        // match or null, so recipients from other folders or address books are not
                        // carried over.
                        _ContactItem olContact = olkFolder.Items.Find(filter_2) as _ContactItem;

                        if (olContact != null)
                        {
                            // 2. Find Google Contact 
                            SyncEntry mapEntry = syncTable.FindByOutlookGoogleID(
                                olContact.EntryID, feedMapping.ContactGroupPath, feedMapping.OutlookFolderId, feedMapping.FeedId);
                            if (mapEntry != null)
                            {
                                // Local Version (Filter)
                                ContactEntry foundContactEntry = GetContactGroupEntry(googleGroupMembers, mapEntry.GOOGLE_ENTRYURI);
                                if (foundContactEntry == null)
                                {
                                    // Try to get outside the filter
                                    foundContactEntry = GetGoogleContactFromCache(mapEntry.GOOGLE_ENTRYURI);
                                }

                                if (foundContactEntry != null && !foundContactEntry.Deleted)
                                {
                                    // Might-have-been/should-be updated..
                                    if (googleGroupMembers.Contains(foundContactEntry))
                                    {
                                        googleGroupMembers.Remove(foundContactEntry);
                                    }

                                    // The membership refers to the group by the string form of its
                                    // ID URI, the same form the removal pass compares against.
                                    GroupMembership groupMembership = new GroupMembership();
                                    groupMembership.HRef = gmailGroup.Id.Uri.ToString();
                                    foundContactEntry.GroupMembership.Add(groupMembership);

                                    // An ETag of "*" makes the update unconditional, so an entry
                                    // cached before this run is not rejected as a conflicting
                                    // version.
                                    foundContactEntry.Etag = "*";

                                    ExecHelper.ExecuteWithRetry(
                                        delegate ()
                                    {
                                        foundContactEntry = ((ContactEntry)foundContactEntry.Update());
                                    }, 3 * 1000, 10);

                                    // update cache
                                    if (_googleContactsAll.ContainsKey(
                                        Path.GetFileName(foundContactEntry.Id.Uri.Content)))
                                    {
                                        _googleContactsAll[Path.GetFileName(foundContactEntry.Id.Uri.Content)] = foundContactEntry;
                                    }
                                    else
                                    {
                                        _googleContactsAll.Add(Path.GetFileName(foundContactEntry.Id.Uri.Content), foundContactEntry);
                                    }

                                    // The contact's own pairing gets the update time of the entry
                                    // just written, so its stored Google time matches the contact
                                    // as it now stands.
                                    mapEntry.GOOGLE_LASTUPDATE = foundContactEntry.Updated.ToUniversalTime();
                                    syncTable.Set(mapEntry, true);
                                }
                            }
                        }
                    }

                    // Loop thru remaining grMapEntries and remove from group.
                    foreach (ContactEntry grMap in googleGroupMembers)
                    {
                        // Only live members with a membership list are examined; members with none
                        // are skipped.
                        if (grMap == null) continue;
                        if (grMap.Deleted) continue;
                        if (grMap.GroupMembership == null) continue;

                        foreach (GroupMembership membership in grMap.GroupMembership)
                        {
                            // A case-insensitive comparison of the membership link with this
                            // group's ID URI; only the first matching membership is removed, and
                            // the loop breaks right after the collection is changed.
                            if (string.Compare(membership.HRef, gmailGroup.Id.Uri.ToString(), true) == 0)
                            {
                                EventLogger.Trace(
                                    "Removing [" + GetContactTitle(grMap) + "] from Group [" + distListItem.DLName + "]");

                                grMap.GroupMembership.Remove(membership);
                                // An unconditional update, as above, and the cache is refreshed
                                // only for contacts it already holds.
                                grMap.Etag = "*";

                                ContactEntry foundContactEntry = null;
                                ExecHelper.ExecuteWithRetry(
                                    delegate()
                                    {
                                        foundContactEntry = ((ContactEntry)grMap.Update());
                                    }, 3 * 1000, 10);

                                // Update Cache
                                if (_googleContactsAll.ContainsKey(
                                    Path.GetFileName(foundContactEntry.Id.Uri.Content)))
                                {
                                    _googleContactsAll[Path.GetFileName(foundContactEntry.Id.Uri.Content)] = foundContactEntry;
                                }

                                // The contact's pairing under the plain feed ID gets the new
                                // update time, as in the adding branch.
                                SyncEntry syncEntrySub = syncTable.FindByGoogleID(
                                    feedMapping.FeedId, Path.GetFileName(grMap.Id.Uri.Content), 
                                    feedMapping.ContactGroupPath, olkFolder.EntryID);
                                if (syncEntrySub != null)
                                {
                                    syncEntrySub.GOOGLE_LASTUPDATE = foundContactEntry.Updated.ToUniversalTime();
                                    syncTable.Set(syncEntrySub, true);
                                }

                                break; // done
                            }
                        }
                    }

                    // Update Group Data Changes
                    if (string.IsNullOrEmpty(gmailGroup.SystemGroup) && syncEntry != null)
                    {
                        if (gmailGroup.Title == null || 
                            string.Compare(gmailGroup.Title.Text, distListItem.DLName, true) != 0)
                        {
                            EventLogger.Trace(
                                "Updating Gmail Group Name [" + gmailGroup.Title.Text + "] to [" + distListItem.DLName + "]");
                            // The title is replaced with a new construct rather than edited in
                            // place, because Title can be null here.
                            gmailGroup.Title = new AtomTextConstruct(Google.GData.Client.AtomTextConstructElementType.Title);
                            gmailGroup.Title.Text = distListItem.DLName;
                            gmailGroup = _GContactController.UpdateGoogleContactGroup(gmailGroup);
                        }
                    }


                    // Update Last
                    if (syncEntry == null)
                    {
                        syncEntry = new SyncEntry();
                    }

                    syncEntry.FEEDID = feedId;
                    // User groups store their edit link and system groups their self link as the
                    // entry URI.
                    syncEntry.GOOGLE_ENTRYURI = 
                        string.IsNullOrEmpty(gmailGroup.SystemGroup) ? gmailGroup.EditUri.Content : gmailGroup.SelfUri.Content;
                    syncEntry.GOOGLE_ENTRYID = Path.GetFileName(gmailGroup.Id.Uri.Content);
                    // The members are fetched again, so the stored Google time includes the
                    // membership updates made above.
                    syncEntry.GOOGLE_LASTUPDATE = GetGroupLastModified(gmailGroup, GetGoogleGroupMembers(feedMapping, gmailGroup)).ToUniversalTime();
                    syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
                    syncEntry.GOOGLE_ENTRY_NAME = distListItem.DLName;

                    // Outlook Props
                    syncEntry.OUTLOOK_ENTRYID = distListItem.EntryID;
                    syncEntry.OUTLOOK_FOLDERID = olkFolder.EntryID;
                    syncEntry.OUTLOOK_LASTUPDATE = distListItem.LastModificationTime.ToUniversalTime();

                    // Set Sync Entry
                    syncTable.Set(syncEntry, true);

                    // Update Updated Entries
                    syncEntryIds.Remove(syncEntry.ID);
                }
            }

            // --------------------------------------------------------------------
            //   Remove Any Syncitems no longer in use by outlook
            // --------------------------------------------------------------------
            if ((feedMapping.AllowDeletes) && (syncEntryIds.Count > 0))
            {
                // delete rather than save as we are out of sync..
                EventLogger.Trace("=================================================================");
                // The remaining IDs belong to lists that were not seen this run or whose Google
                // group was found deleted.
                EventLogger.Trace("Deleting [" + syncEntryIds.Count + "] Google Groups(s)");
                EventLogger.Trace("=================================================================");

                Dictionary<string, GroupEntry> gmailGroups = _GContactController.GetContactGroupsPrefixMod(false);

                // Confirm Delete from Google.
                frmDeleteItems formDel = new frmDeleteItems(
                    frmDeleteItems.DeleteType.Google,
                    frmDeleteItems.DeleteItemType.DistList, 
                    "(" + feedMapping.Username + ") " + feedMapping.ContactGroupName);

                // loop thru sync entries to delete and add to selection
                foreach (long syncEntryId in syncEntryIds)
                {
  
                    // find entry again..
                    SyncEntry syncEntry = syncTable.GetEntry(syncEntryId, feedId);
                    if (syncEntry != null)
                    {

                        // Groups are matched by the last path segment of their ID; a pairing with
                        // no matching group is offered nothing.
                        foreach (GroupEntry groupEntry in gmailGroups.Values)
                        {
                            if (Path.GetFileName(groupEntry.Id.Uri.Content) == syncEntry.GOOGLE_ENTRYID)
                            {
                                formDel.AddSelection(groupEntry.Title.Text, groupEntry, Controller.IsDuplicate(syncTable, syncEntry));
                                break;
                            }
                        }
                    }

                    // remove
                    syncTable.RemoveEntry(syncEntry);
                }

                // Determine what was selected by the user interface
                List<frmDeleteItems.DeleteEntry> selectedList = formDel.GetSelection();
                // The same confirmation rules as in the Outlook direction: the dialog is shown
                // only when something is offered, and cancelling empties the selection.
                if (feedMapping.ConfirmDeletes)
                {
                    if (selectedList.Count > 0)
                    {
                        DialogResult res = formDel.ShowDialog();
                        if (res == DialogResult.OK)
                        {
                            selectedList = formDel.GetSelection();
                        }
                        else
                        {
                            selectedList.Clear();
                        }
                    }
                }
              

                if (selectedList.Count > 0)
                {
                    int iTtlDeletes = formDel.GetItemCount();
                    int iCurDelete = 0;
                    foreach (frmDeleteItems.DeleteEntry selectedItem in selectedList)
                    {
                        try
                        {
                            Google.GData.Contacts.GroupEntry contactGroup = selectedItem.Object as Google.GData.Contacts.GroupEntry;

                            // An abort stops before the next deletion and returns false, and
                            // groups already deleted stay deleted.
                            if (m_bAbortSync) return false;
                            if (ek != null)
                            {
                                ek("Deleting Google Group ...", contactGroup.Title.Text, ++iCurDelete, iTtlDeletes);
                            }

                            // find by GOOGLE_ENTRYID
                            SyncEntry syncEntry = syncTable.FindByGoogleID(feedId,
                                Path.GetFileName(contactGroup.Id.Uri.Content), 
                                feedMapping.ContactGroupPath, olkFolder.EntryID);

                            // A checked item deletes the Google group and its pairing; an
                            // unchecked one keeps the group.
                            if (selectedItem.Delete)
                            {
                                _GContactController.DeleteGoogleContactGroup(contactGroup);

                                // Delete Against SyncITEM
                                syncTable.RemoveEntry(syncEntry);
                            }
                            else
                            {
                                if (syncEntry != null)
                                {
                                    syncTable.RemoveEntry(syncEntry);
                                }
                            }

                        }
                        catch (System.Exception ex)
                        {
                            // A failure on one item is logged and the remaining items are still
                            // processed.
                            EventLogger.TraceError("Failure while deleting item. ", ex);
                        }

                    }
                }
            }


            return true;
        }


        /// <summary>
        ///  Get group membership... via filter.
        /// </summary>
        /// <param name="groupMembers"></param>
        /// <param name="entryId"></param>
        /// <returns></returns>
        public ContactEntry GetContactGroupEntry(List<ContactEntry> groupMembers, string entryId)
        {
            foreach (ContactEntry mbrEntry in groupMembers)
            {
                // Only the last path segments are compared, case-insensitively, so an ID URI and
                // an entry URI that end in the same segment match; for example, ".../base/7a" and
                // ".../full/7A" match. Returns the first match, or null when there is none.
                if (string.Compare(Path.GetFileName(entryId),
                    Path.GetFileName(mbrEntry.Id.Uri.ToString()), true) == 0)
                {
                    return mbrEntry;
                }
            }
            return null;
        }
    }
}
