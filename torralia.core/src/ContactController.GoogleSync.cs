/*
 * Pushes the contacts of one Outlook folder into Google Contacts for a single feed mapping, and
 * records each Outlook–Google pair in a SyncTable. UpdateGoogleContacts first calls
 * LoadGoogleContacts, which pages through the Google feed and fills the _googleContacts and
 * _googleContactsAll caches and the _gmailContacts rows. It then walks the Outlook items,
 * inserting or updating Google entries and keeping those caches current. Links left unmatched
 * after the walk are offered for deletion. The cache lookups key every Google entry by the last
 * path segment of its id URI, with '@' encoded as %40.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;

using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;

using Microsoft.Office.Interop.Outlook;
using DataColumn = System.Data.DataColumn;
using Exception = System.Exception;
using torralia.core.Services;

namespace torralia.core
{
    public partial class ContactController : IController
    {
        /// <summary>
        /// Runs one Outlook-to-Google pass for feedMapping against syncTable. It returns false when
        /// m_bAbortSync is seen or an error handler sets bResume. It returns true when the pass
        /// completes or when Controller.NaggTime asks it to stop early. Missing Outlook state and a
        /// folder that cannot be opened are thrown as exceptions before any Google call.
        /// </summary>
        public bool UpdateGoogleContacts(SyncTable syncTable, ContactFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            // When Controller.IsRegistered reports false, AllowDeletes is switched off on the
            // mapping object itself. That disables both the deletes driven by category filters and
            // the final delete phase, and the change stays on feedMapping after this call.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            if (feedMapping == null)
            {
                throw new Exception("Missing feed mapping.");
            }

            // Checking the instance and then its session before opening the folder gives each
            // missing piece its own error message.
            if (m_context.Outlook == null)
            {
                throw new Exception("Outlook instance undefined.");
            }

            if (m_context.Outlook.Session == null)
            {
                throw new Exception("Outlook session unavailable.");
            }

            MAPIFolder outlookFolder = null;
            Items items = null;
            try
            {
                // Opening the folder, reading Items and sorting share one try block, so any
                // failure among them surfaces as the same wrapped exception. Only the original
                // message text is carried into it.
                outlookFolder = Controller.GetOutlookFolder(m_context.Outlook, feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);    
                items = outlookFolder.Items;
                // Outlook's Items.Sort takes a descending flag as its second argument, so the walk
                // below visits contacts in descending FullName order. The sorted collection is
                // what the foreach enumerates.
                items.Sort("[FullName]", true);
            }
            catch (Exception e)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be opened. Please check your settings. {1}", "Google contacts", e.Message));
            }

            if (outlookFolder == null)
            {
                throw new Exception("Invalid Outlook Contacts folder.");
            }

            // Starts as every sync-entry ID recorded for this feed. Each Outlook item that is
            // handled removes its own ID, and whatever is left at the end is treated as a Google
            // contact whose Outlook side is gone. Example: the table holds IDs 1, 2 and 3, and the
            // folder still has the items for 1 and 3, so only 2 reaches the delete phase.
            IList<long> nonsyncedGoogleEntries = syncTable.GetSyncEntryIds(feedMapping.FeedId);
            bool bOverwriteAll = false;
            int syncCount = 0;
            // naggCount is passed by reference to Controller.NaggTime on every contact, which
            // keeps its own count across the loop.
            int naggCount = 0;
            int readCount = 0;
            int addCount = 0;
            int upadteCount = 0;
            int deleteCount = 0;
            // This must run before any GetGoogleContactFromCache call, because it creates
            // _googleContactsAll. If the caches are already filled, it returns without reading
            // Google again.
            LoadGoogleContacts(feedMapping);


            foreach (object item in items)
            {
                // An abort returns immediately, so the delete phase and the summary trace are
                // skipped for this pass.
                if (m_bAbortSync)
                {
                    return false;
                }

                // Items in the folder that do not cast to _ContactItem are passed over without
                // being counted.
                _ContactItem outlookContactEntry = item as _ContactItem;

                if (outlookContactEntry != null)
                {
                    ++readCount;
                    ++syncCount;

                    // A true result ends the pass with true. Remaining contacts and the delete
                    // phase are not processed.
                    if (Controller.NaggTime(ref naggCount))
                    {
                        return true;
                    }

                    if (OnStatusEvent != null)
                    {
                        // Items.Count of the folder is used as the progress total, while syncCount
                        // is the running position.
                        OnStatusEvent("Reading Outlook Contact ...", outlookContactEntry.FullName, syncCount, outlookFolder.Items.Count);
                    }

                    // Finds the existing link for this Outlook item within this group path, folder
                    // and feed. A null result means the item has never been synced under this
                    // mapping.
                    SyncEntry syncedOutlookEntry = syncTable.FindByOutlookGoogleID(
                        outlookContactEntry.EntryID,
                        feedMapping.ContactGroupPath,
                        outlookFolder.EntryID,
                        feedMapping.FeedId);

                    // A linked item that IsModified reports as unchanged keeps its link and is
                    // skipped. Its ID is removed so the delete phase leaves its Google contact
                    // alone.
                    if (syncedOutlookEntry != null && !IsModified(syncedOutlookEntry, outlookContactEntry))
                    {
                        nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                        continue;
                    }

                    // Private contacts are excluded unless the mapping allows them. An existing
                    // link is dropped, but its Google copy is not deleted, because the ID is also
                    // taken off the pending-delete list.
                    if (!feedMapping.SyncPrivateContacts &&
                        outlookContactEntry.Sensitivity == OlSensitivity.olPrivate)
                    {
                        if (syncedOutlookEntry != null)
                        {
                            syncTable.RemoveEntry(syncedOutlookEntry);
                            nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                        }
                        continue;
                    }

                    // Skip this entry if we are supposed to only sync the uncategorized items (entries without categories)
                    if (feedMapping.OnlySyncUncategorizedItems && !string.IsNullOrEmpty(outlookContactEntry.Categories))
                    {
                        // Unlike the private case, an existing link is left in place and its ID
                        // stays in nonsyncedGoogleEntries. With AllowDeletes on, that Google
                        // contact therefore reaches the delete phase.
                        continue;
                    }

                    ContactEntry googleContactEntry = null;

                    // Apply filter and restriction.
                    if (feedMapping.FilterByCategory || feedMapping.RestrictByCategory)
                    {
                        // RestrictByCategory excludes items that carry a filtered category, and
                        // FilterByCategory excludes items that lack one. Example: with
                        // FilterByCategory on and a filtered category of Work, a contact
                        // categorised only as Home is excluded.
                        bool hasFilteredCategory = ContainsFilteredCategory(outlookContactEntry, feedMapping);
                        if ((feedMapping.RestrictByCategory && hasFilteredCategory == true) ||
                            (feedMapping.FilterByCategory && hasFilteredCategory == false))
                        {
                            // An excluded item with no link has nothing in Google to undo, so it
                            // is simply skipped.
                            if (syncedOutlookEntry == null)
                            {
                                continue;
                            }

                            if (feedMapping.AllowDeletes)
                            {
                                // Remove google item for this outlook item.
                                if (syncedOutlookEntry != null && syncedOutlookEntry.GOOGLE_ENTRYID.Length > 0)
                                {
                                    if (OnStatusEvent != null)
                                    {
                                        OnStatusEvent("Reading Google Contact ...", null, syncCount, outlookFolder.Items.Count);
                                    }
                                    // The Google copy is looked up only in the cache. A linked
                                    // contact missing from _googleContactsAll is therefore not
                                    // deleted, though its link is still removed below.
                                    googleContactEntry = GetGoogleContactFromCache(syncedOutlookEntry.GOOGLE_ENTRYURI);
                                }

                                if (googleContactEntry != null)
                                {
                                    if (OnStatusEvent != null)
                                    {
                                        OnStatusEvent("Deleting Google Contact ...", GetContactTitle(googleContactEntry), syncCount, outlookFolder.Items.Count);
                                    }
                                    DeleteGoogleContact(googleContactEntry, true, feedMapping);
                                    // deleteCount feeds the summary trace, and counts
                                    // filter-driven deletes as well as those from the delete
                                    // phase.
                                    ++deleteCount;
                                }
                            }

                            // The link is removed whether or not the Google copy was deleted. If
                            // the item later matches the filter again, it is handled as never
                            // synced.
                            syncTable.RemoveEntry(syncedOutlookEntry);
                            nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                            continue;
                        }
                    }

                    if (syncedOutlookEntry != null)
                    {
                        // The result is null when the linked Google entry is not among the
                        // non-deleted, non-suggested entries loaded into _googleContactsAll.
                        googleContactEntry = GetGoogleContactFromCache(syncedOutlookEntry.GOOGLE_ENTRYURI);
                    }

                    if (syncedOutlookEntry != null)
                    {
                        // When the linked Google copy is missing or marked deleted and
                        // Sync2Outlook is on, the item is not recreated in Google and its link
                        // stays in the table. With Sync2Outlook off, the item falls through with
                        // no Google entry and is pushed as new.
                        if (googleContactEntry == null || googleContactEntry.Deleted)
                        {
                            if (feedMapping.Sync2Outlook)
                            {
                                nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                                continue;
                            }
                        }
                    }

                    if (syncedOutlookEntry != null && googleContactEntry != null)
                    {
                        nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                    }

                    // A collision is only considered for linked items whose Google copy was found.
                    // With OverwriteOlderEntries on, IsOutlookEntryNewer decides alone: an older
                    // Outlook copy is skipped, and a newer one is pushed. Otherwise
                    // OnContactCollisionEvent sets syncItem through its ref argument.
                    if (syncedOutlookEntry != null && googleContactEntry != null && IsCollision(googleContactEntry, outlookContactEntry, syncedOutlookEntry))
                    {
                        bool syncItem = false;
                        if (feedMapping.OverwriteOlderEntries)
                        {
                            bool outlookIsNewer = IsOutlookEntryNewer(googleContactEntry, outlookContactEntry);
                            if (!outlookIsNewer)
                            {
                                nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                                continue;
                            }
                            else
                            {
                                syncItem = true;
                            }
                        }

                        if (!bOverwriteAll && !feedMapping.OverwriteOlderEntries)
                        {
                            OnContactCollisionEvent(outlookContactEntry, googleContactEntry, false, ref syncItem);
                        }

                        // A collision that is declined keeps the link and the Google copy as they
                        // are.
                        if (!syncItem)
                        {
                            nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                            continue;
                        }
                    }


                    // A fresh SyncEntry stands in for an unlinked item. It is written to syncTable
                    // only after a successful push, so a failed push leaves no record.
                    if (syncedOutlookEntry == null)
                    {
                        syncedOutlookEntry = new SyncEntry();
                    }

                    // The push happens when there is no Google copy to compare against, or when
                    // IsModified reports the Outlook item changed since its recorded sync.
                    if (googleContactEntry == null || IsModified(syncedOutlookEntry, outlookContactEntry))
                    {
                        // The four timestamps written to the trace here are the values that decide
                        // modification and collision, which helps explain an unexpected push.
                        EventLogger.Trace("=================================================================");
                        EventLogger.Trace("Outlook Contact Modified = " + outlookContactEntry.LastModificationTime.ToString("s"));
                        EventLogger.Trace("Outlook Contact Sync     = " + syncedOutlookEntry.OUTLOOK_LASTUPDATE.ToString("s"));
                        if (googleContactEntry != null)
                        {
                            EventLogger.Trace("Google Entry Modified    = " + googleContactEntry.Updated.ToString("s"));
                        }
                        EventLogger.Trace("Google Entry Sync        = " + syncedOutlookEntry.GOOGLE_LASTUPDATE.ToString("s"));
                        EventLogger.Trace("=================================================================");
                        
                        if (OnStatusEvent != null)
                        {
                            OnStatusEvent("Updating Google Contact ...", outlookContactEntry.FullName, syncCount, outlookFolder.Items.Count);
                        }

                        bool bPushed = false;
                        try
                        {
                            // Try avoiding duplication [with the same name] by checking if the entry already exist but
                            // is not synced up to this outlook entry.
                            if (googleContactEntry == null)
                            {
                                // Before creating a new Google contact, FindGoogleContact is asked
                                // for one that already matches this Outlook item. The first match
                                // is adopted, so the item links to an existing entry instead of
                                // duplicating it.
                                IList<ContactEntry> contactEntries = FindGoogleContact(outlookContactEntry, feedMapping, syncTable, outlookFolder.EntryID);
                                if (contactEntries.Count > 0)
                                {
                                    googleContactEntry = contactEntries[0];
                                }
                            }

                            if (googleContactEntry == null)
                            {
                                googleContactEntry = new ContactEntry();
                            }

                            // UpdateGoogleContact fills the entry from the Outlook contact through
                            // a ref parameter. The last argument is true when the link holds no
                            // Google entry id yet, which covers adopted and brand-new entries
                            // alike.
                            UpdateGoogleContact(ref googleContactEntry, outlookContactEntry, feedMapping, syncedOutlookEntry.GOOGLE_ENTRYID == "");

                            // An entry without an Id has never been stored in Google, so it is
                            // inserted. Any entry that has an Id, including one adopted by
                            // FindGoogleContact, is updated instead.
                            if (googleContactEntry.Id == null || googleContactEntry.Id.Uri == null)
                            {
                                ++addCount;
                                EventLogger.Trace("Inserting Contact ...");
                                ExecHelper.ExecuteWithRetry(delegate
                                   {
                                       // Insert returns the server's copy, which carries the
                                       // assigned Id, and this replaces the local object. The code
                                       // that follows relies on that Id for the cache key and the
                                       // sync record.
                                       googleContactEntry = m_context.GoogleContacts.Insert(new Uri(m_googleContactsUri), googleContactEntry);
                                }, 3000, 10);

                                // Add this entry to our cache
                                _googleContacts.Add(Path.GetFileName(googleContactEntry.Id.Uri.Content), googleContactEntry);

                                // These values mirror the row LoadGoogleContacts adds for each
                                // loaded entry, so the new contact appears in _gmailContacts
                                // alongside them. A missing title, family name or organisation
                                // becomes an empty string.
                                string fullname = googleContactEntry.Title != null && GetContactFullname(googleContactEntry) != null ? GetContactFullname(googleContactEntry).Trim() : "";
                                string lastname = googleContactEntry.Name != null && googleContactEntry.Name.FamilyName != null ? googleContactEntry.Name.FamilyName : "";
                                string company = googleContactEntry.Organizations != null &&
                                    googleContactEntry.Organizations.Count > 0 &&
                                    googleContactEntry.Organizations[0].Name != null ? googleContactEntry.Organizations[0].Name.Trim() : "";
                                DataRow row = _gmailContacts.NewRow();
                                row["fullname"] = fullname;
                                row["lastname"] = lastname;
                                row["company"] = company;
                                row["entryid"] = Path.GetFileName(googleContactEntry.Id.Uri.Content);
                                _gmailContacts.Rows.Add(row);
                            }
                            else
                            {
                                ++upadteCount;
                                EventLogger.Trace("Updating Contact ...");
                                // In GData an ETag of "*" makes the update unconditional. Whatever
                                // changes Google holds on this contact since it was read are
                                // overwritten by the Outlook data.
                                googleContactEntry.Etag = "*";
                                ExecHelper.ExecuteWithRetry(delegate
                                {
                                    googleContactEntry = googleContactEntry.Update();
                                }, 3000, 10);
                                // The indexer replaces the cached entry with the server's returned
                                // copy, keyed by the last segment of its Id.
                                _googleContacts[Path.GetFileName(googleContactEntry.Id.Uri.Content)] = googleContactEntry;
                            }

                            // Photos are synced only when the mapping asks for it and
                            // Controller.GetOutlookMajorVersion reports a major version above 10.
                            if (feedMapping.SyncContactPhoto && Controller.GetOutlookMajorVersion(m_context.Outlook) > 10)
                            {
                                // This reduces to: OverwriteExistingContactPhotos is on, or the
                                // Google entry has no photo yet (PhotoEtag is null).
                                if (feedMapping.OverwriteExistingContactPhotos ||
                                    (!feedMapping.OverwriteExistingContactPhotos && googleContactEntry.PhotoEtag == null))
                                {
                                    EventLogger.Trace("Syncing contact photo ...");
                                    bool updated = false;
                                    try
                                    {
                                        if (ContactHasPicture(outlookContactEntry))
                                        {
                                            if (googleContactEntry.PhotoUri != null)
                                            {
                                                if (OnStatusEvent != null)
                                                {
                                                    OnStatusEvent("Updating Google Contact Photo ...", outlookContactEntry.FullName, syncCount, outlookFolder.Items.Count);
                                                }

                                                // The Outlook picture is written to a new temporary
                                                // file, and InsertContactPhoto reads it from there.
                                                // The file is deleted after the upload.
                                                string tmpFilename = Path.GetTempFileName();

                                                if (SavePicture(outlookContactEntry, tmpFilename))
                                                {
                                                    EventLogger.Trace("Adding contact photo to contact entry ...");
                                                    // Update Picture
                                                    InsertContactPhoto(googleContactEntry, m_context.GoogleContacts, tmpFilename);
                                                    updated = true;

                                                    File.Delete(tmpFilename);
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // The Google photo is removed only for a contact that
                                            // was linked before this push and that has a photo in
                                            // Google. Combined with the outer condition, which
                                            // otherwise requires PhotoEtag to be null, this
                                            // happens only when OverwriteExistingContactPhotos is
                                            // on.
                                            if (syncedOutlookEntry.GOOGLE_ENTRYID != "" &&
                                                googleContactEntry.PhotoUri != null &&
                                                googleContactEntry.PhotoEtag != null)
                                            {
                                                EventLogger.Trace("Deleting contact photo ...");
                                                // Remove Picture --> Only if there was one.
                                                DeleteContactPhoto(googleContactEntry);
                                                updated = true;
                                            }
                                        }
                                    }
                                    catch (GDataRequestException reqEx)
                                    {
                                        // Photo failures are logged and swallowed. The contact
                                        // push itself still counts as successful and gets its sync
                                        // record.
                                        EventLogger.TraceError("Failure while updating Google contact photo. " + reqEx.ResponseString, reqEx);
                                    }
                                    catch (Exception ex)
                                    {
                                        EventLogger.TraceError("Failure while updating Google contact photo. ", ex);
                                    }

                                    // Our entry needs to be reloaded.
                                    if (updated == true)
                                    {
                                        EventLogger.Trace("Reloading contact entry ...");

                                        ContactEntry updatedContactEntry = null;
                                        // Polls the server copy without the cache until its
                                        // Updated time passes the local one, for at most eight
                                        // reads (intent 2 to 9). The waits grow as 5000 × intent²
                                        // ms: 20 s, 45 s, 80 s, and so on up to 405 s. If the time
                                        // never advances, the last copy read is used anyway.
                                        for (int intent = 2; intent < 10; ++intent)
                                        {
                                            updatedContactEntry = GetGoogleContact(googleContactEntry.EditUri.Content, false);
                                            if (updatedContactEntry.Updated > googleContactEntry.Updated)
                                            {
                                                break;
                                            }
                                            System.Threading.Thread.Sleep(5000 * (intent * intent));
                                        }
                                        googleContactEntry = updatedContactEntry;
                                    }
                                }
                            }

                            // _googleContacts gets the final entry whether it is new or not.
                            // _googleContactsAll is only refreshed when it already holds the key,
                            // so an entry inserted in this pass is not returned by
                            // GetGoogleContactFromCache.
                            if (!_googleContacts.ContainsKey(Path.GetFileName(googleContactEntry.Id.Uri.Content)))
                            {
                                _googleContacts.Add(Path.GetFileName(googleContactEntry.Id.Uri.Content), googleContactEntry);
                            }
                            else
                            {
                                _googleContacts[Path.GetFileName(googleContactEntry.Id.Uri.Content)] = googleContactEntry;
                            }

                            if (_googleContactsAll.ContainsKey(Path.GetFileName(googleContactEntry.Id.Uri.Content)))
                            {
                                _googleContactsAll[Path.GetFileName(googleContactEntry.Id.Uri.Content)] = googleContactEntry;
                            }
                            // bPushed becomes true only when the insert or update and the cache
                            // refresh all finished without throwing.
                            bPushed = true;
                        }
                        catch (Exception ex)
                        {
                            // Removing the ID on failure keeps a contact that failed to push from
                            // also being deleted in the delete phase.
                            if (syncedOutlookEntry != null)
                            {
                                nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                            }

                            // Credential failures end the whole pass unless ContinueOnError2 is
                            // set. Every other error goes to the duplicate or error handlers
                            // below.
                            if (feedMapping.ContinueOnError2 == false && ex is InvalidCredentialsException)
                            {
                                // User's google authentication failed for some reason.  This can occur when Google is
                                // performing maintance.
                                throw ex;
                            }

                            // Handle Fail To Save (409) Conflicts
                            bool bResume = false;
                            // A conflict is recognised by "(409)" appearing in the inner exception
                            // text. The response body is then parsed as Google's XML so that the
                            // first gd:email address can be passed to OnContactDuplicateEvent.
                            // Setting XmlResolver to null keeps the parser from fetching external
                            // resources.
                            if (ex.InnerException != null && ex.InnerException.ToString().Contains("(409)"))
                            {
                                XmlDocument xmlDoc = new XmlDocument();
                                xmlDoc.XmlResolver = null;
                                xmlDoc.LoadXml(((GDataRequestException)ex).ResponseString);

                                XmlNamespaceManager nsmgr = new XmlNamespaceManager(xmlDoc.NameTable);
                                nsmgr.AddNamespace("gd", "http://schemas.google.com/g/2005");
                                XmlNode xmlNode = xmlDoc.SelectSingleNode("//gd:email/@address", nsmgr);

                                if (OnContactDuplicateEvent != null)
                                {
                                    OnContactDuplicateEvent(ex, feedMapping, outlookContactEntry as Microsoft.Office.Interop.Outlook.ContactItem, xmlNode.Value, ref bResume);
                                }
                            }
                            else if (OnContactErrorEvent != null)
                            {
                                OnContactErrorEvent(ex, feedMapping, outlookContactEntry.FullName, ref bResume);
                            }

                            // Either handler can set bResume. Despite the name, true ends this
                            // pass with false, while false moves on to the next contact.
                            if (bResume)
                            {
                                return false;
                            }
                        }


                        // A sync record is written only once the push succeeded and Google has
                        // assigned an Id. Both timestamps are stored in UTC so the next run's
                        // IsModified check compares like with like.
                        if (bPushed && googleContactEntry.Id.Uri != null)
                        {
                            // GOOGLE_ENTRYID holds the same last-path-segment key used by the
                            // caches, and GOOGLE_ENTRYURI holds the full id URI that
                            // GetGoogleContactFromCache is later given.
                            syncedOutlookEntry.GOOGLE_ENTRYID = Path.GetFileName(googleContactEntry.Id.Uri.Content);
                            syncedOutlookEntry.GOOGLE_ENTRYURI = googleContactEntry.Id.Uri.ToString();
                            syncedOutlookEntry.GOOGLE_LASTUPDATE = googleContactEntry.Updated.ToUniversalTime();
                            syncedOutlookEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
                            syncedOutlookEntry.OUTLOOK_ENTRYID = outlookContactEntry.EntryID;
                            syncedOutlookEntry.OUTLOOK_FOLDERID = outlookFolder.EntryID;
                            syncedOutlookEntry.OUTLOOK_LASTUPDATE = outlookContactEntry.LastModificationTime.ToUniversalTime();
                            syncedOutlookEntry.FEEDID = feedMapping.FeedId;
                            syncTable.Set(syncedOutlookEntry, true);
                        }
                    }

                    // Every linked item that reaches this point keeps its Google contact out of
                    // the delete phase, including items whose push failed or was not needed.
                    if (syncedOutlookEntry != null)
                    {
                        nonsyncedGoogleEntries.Remove(syncedOutlookEntry.ID);
                    }
                }
            }


            // Deleting items from Google contacts that no longer exist in our synced list or
            // items that happen to belong to this group and never synced.
            if (feedMapping.AllowDeletes && nonsyncedGoogleEntries.Count > 0)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace(string.Format("Deleting [{0}] Google Contact(s)", nonsyncedGoogleEntries.Count));
                EventLogger.Trace("=================================================================");

                // Show user a confirmation dialog for the deleted items.
                frmDeleteItems frmDeleteItems = new frmDeleteItems(frmDeleteItems.DeleteType.Google, frmDeleteItems.DeleteItemType.Contact, "("+feedMapping.Username+") "+feedMapping.ContactGroupName); 
                // Holds the Google entry for the current leftover ID. It is reset on each pass so
                // a failed lookup cannot reuse the previous contact.
                ContactEntry contactEntry = null;
                // Each leftover ID is resolved to its sync entry and cached Google contact. Found
                // contacts are added to the form's selection together with the
                // Controller.IsDuplicate flag. A link whose Google contact is no longer cached is
                // simply dropped, and an ID with no table entry is ignored.
                for (int i = 0; i < nonsyncedGoogleEntries.Count && nonsyncedGoogleEntries.Count > 0; i++)
                {
                    contactEntry = null;

                    SyncEntry entry = syncTable.GetEntry(nonsyncedGoogleEntries[i], feedMapping.FeedId);
                    if (OnStatusEvent != null)
                    {
                        OnStatusEvent("Reading Google contact ...", null, i + 1, nonsyncedGoogleEntries.Count);
                    }

                    if (entry != null)
                    {
                        contactEntry = GetGoogleContactFromCache(entry.GOOGLE_ENTRYURI);
                    }

                    if (contactEntry != null)
                    {
                        frmDeleteItems.AddSelection(GetContactTitle(contactEntry), contactEntry, Controller.IsDuplicate(syncTable, entry));
                    }
                    else if (entry != null)
                    {
                        // This outlook item was removed from the outlook folder.
                        syncTable.RemoveEntry(entry);
                    }
                }

                // The selection taken before any dialog is used as it is when ConfirmDeletes is
                // off. The dialog is shown only when confirmation is wanted and there is something
                // to confirm.
                List<frmDeleteItems.DeleteEntry> selectedItems = frmDeleteItems.GetSelection();
                if (feedMapping.ConfirmDeletes && selectedItems.Count > 0)
                {
                    // Any result other than OK clears the list, so nothing is deleted and the
                    // remaining links stay in the table.
                    DialogResult dr = frmDeleteItems.ShowDialog();
                    if (dr == DialogResult.OK)
                    {
                        // Fetch the user's tick marks to delete.
                        selectedItems = frmDeleteItems.GetSelection();
                    }
                    else
                    {
                        selectedItems.Clear();
                    }
                }

                if (selectedItems.Count > 0)
                {
                    // The form's item count is the progress total, and deletedCount only advances
                    // for entries actually marked for deletion.
                    int iDeleteCount = frmDeleteItems.GetItemCount();
                    int deletedCount = 0;
                    foreach (frmDeleteItems.DeleteEntry deleteEntry in selectedItems)
                    {
                        try
                        {
                            contactEntry = deleteEntry.Object as ContactEntry;
                            // Aborting here returns false, and contacts already deleted in this
                            // loop stay deleted.
                            if (m_bAbortSync)
                            {
                                return false;
                            }

                            // The link is found again by Google id, group path and folder, so the
                            // code does not depend on the earlier lookup by table ID.
                            SyncEntry entry = syncTable.FindByGoogleID(feedMapping.FeedId, Path.GetFileName(contactEntry.Id.Uri.Content), feedMapping.ContactGroupPath, outlookFolder.EntryID);

                            // An entry left unticked keeps its Google contact but loses its link.
                            // On a later pass that contact is no longer tied to any Outlook item.
                            if (!deleteEntry.Delete)
                            {
                                if (entry != null)
                                {
                                    // User wants the entry left untouched.
                                    syncTable.RemoveEntry(entry);
                                }
                                continue;
                            }

                            if (OnStatusEvent != null)
                            {
                                OnStatusEvent("Deleting Google contact ...", GetContactTitle(contactEntry), ++deletedCount, iDeleteCount);
                            }
                            // Only a true result from DeleteGoogleContact counts the delete and
                            // removes the link and the _googleContacts entry. _googleContactsAll
                            // keeps the entry.
                            if (DeleteGoogleContact(contactEntry, false, feedMapping))
                            {
                                ++deleteCount;
                                if (entry != null)
                                {
                                    syncTable.RemoveEntry(entry);
                                }
                                _googleContacts.Remove(Path.GetFileName(contactEntry.Id.Uri.Content));
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are logged per item, and the loop moves on to the next
                            // selected contact.
                            EventLogger.TraceError("Failure while deleting item. ", ex);
                        }
                    }
                }
            }

            // Summary counts for the pass. These lines are reached only when the pass is not
            // aborted or stopped early.
            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Items Read    = " + readCount);
            EventLogger.Trace("Items Deleted = " + deleteCount);
            EventLogger.Trace("Items Added   = " + addCount);
            EventLogger.Trace("Items Updated = " + upadteCount);
            EventLogger.Trace("=================================================================");

            return true;
        }

        /// <summary>
        /// Returns the current culture's list separator, or both a comma and a semicolon when that
        /// separator is set to an empty string.
        /// </summary>
        private string[] GetSystemSeparatorList()
        {
            List<string> separators = new List<string>();

            if (System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator != string.Empty)
            {
                separators.Add(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ListSeparator);
            }
            else
            {
                // If the user left the list separator blank in their 
                // locale settings, use a comma and semicolon by default.
                separators.Add(",");
                separators.Add(";");
            }

            return separators.ToArray();
        }


        /// <summary>
        /// Returns true only when the primary email exists, is flagged Other and neither Home nor
        /// Work, has no label, and the contact has no photo, phone numbers, organisations, postal
        /// addresses or group memberships. A missing primary email gives false. LoadGoogleContacts
        /// leaves out every entry that matches.
        /// </summary>
        private bool IsSuggestedContct(Google.GData.Contacts.ContactEntry contactEntry)
        {
            Google.GData.Extensions.EMail email = contactEntry.PrimaryEmail;

            if (email != null)
            {
                if (email.Home == false)
                {
                    if (email.Work == false)
                    {
                        if (email.Other == true)
                        {
                            if (email.Label == null)
                            {
                                if (contactEntry.PhotoEtag == null)
                                {
                                    if (contactEntry.Phonenumbers.Count == 0)
                                    {
                                        if (contactEntry.Organizations.Count == 0)
                                        {
                                            if (contactEntry.PostalAddresses.Count == 0)
                                            {
                                                if (contactEntry.GroupMembership.Count == 0)
                                                {
                                                    EventLogger.Trace("Result = [" + email.Address + "]");
                                                    return true;

                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Fills the Google caches for feedMapping and loads contact groups when category linking
        /// is on. A non-empty _googleContacts makes the call return at once, so a later call keeps
        /// the earlier mapping's filtering. An abort during paging leaves partly filled caches, and
        /// later calls then reuse them.
        /// </summary>
        public void LoadGoogleContacts(ContactFeedMapping feedMapping)
        {
            //  Reuse contacts in memory.
            if (_googleContacts != null && _googleContacts.Count > 0)
            {
                return;
            }

            // The group dictionary is reset on every full load. When neither category-linking
            // option is set it stays empty.
            m_googleContactGroups = new Dictionary<string, GroupEntry>();

            if (feedMapping.LinkCategory2Groups || feedMapping.AutoLinkCategory2Groups)
            {
                if (OnStatusEvent != null)
                {
                    OnStatusEvent("Reading Google Contact Groups ...", "...", 0, 0);
                }

                // 
                // Prefixed groups are system groups!  User groups are not.
                // 
                // E.g: if group is definded as "System Group: Group Name" then we need to strip the "System Group." leaving "Group Name" for
                // Category prospective...
                // 
                // AutoLinkCategory2Groups requires the ability to look at system groups so that
                // we can match the users outlook category to their google contact group.
                // 
                m_googleContactGroups = _GContactController.GetContactGroupsPrefixMod((feedMapping.IgnoreGroupSystemPrefix || feedMapping.AutoLinkCategory2Groups));

                // Log all of the groups this user is in.
                foreach (GroupEntry group in m_googleContactGroups.Values)
                {
                    // Every group returned is traced with its deleted flag, title and self URI,
                    // before any narrowing by LinkGoogleGroups.
                    EventLogger.Trace(string.Format("[{0}] [{1}] [{2}]", group.Deleted, group.Title != null ? group.Title.Text : "", group.SelfUri));
                }


                // Narrows m_googleContactGroups to the groups named in LinkGoogleGroups, looked up
                // by lowercased name. Names with no matching group are dropped, and repeated names
                // are kept once. Example: "System Group: Friends" and "friends" both become the
                // key friends once the prefix is stripped.
                if (feedMapping.LinkCategory2Groups)
                {
                    Dictionary<string, GroupEntry> tmpGroups = new Dictionary<string, GroupEntry>();

                    if (feedMapping.IgnoreGroupSystemPrefix || feedMapping.AutoLinkCategory2Groups)
                    {
                        // 
                        // Strip the prefix (System Group: Some Name) to "Some Name" to match m_googleContactGroups hash key witch does not contain the 
                        // prefix meta tag.
                        //
                        for (int intSys = 0; intSys < feedMapping.LinkGoogleGroups.Length; intSys++)
                        {
                            // The stripped names are written back into
                            // feedMapping.LinkGoogleGroups, so the mapping object keeps them after
                            // this call.
                            feedMapping.LinkGoogleGroups[intSys] = feedMapping.LinkGoogleGroups[intSys].Replace("System Group: ", "");
                        }
                    }

                    // 
                    // Filter prospective groups the user selected within this feedmapping (e.g "Friends", "coworkes"..) by the ones
                    // the user wants synchronized (e.g "friends").
                    //
                    foreach (string linkGoogleGroup in feedMapping.LinkGoogleGroups)
                    {
                        if (m_googleContactGroups.ContainsKey(linkGoogleGroup.ToLower()) && !tmpGroups.ContainsKey(linkGoogleGroup.ToLower()))
                        {
                            tmpGroups.Add(linkGoogleGroup.ToLower(), m_googleContactGroups[linkGoogleGroup.ToLower()]);
                        }
                    }


                    //
                    // Reconstruct link group list to intersection of the filters.
                    //
                    m_googleContactGroups = tmpGroups;
                }
            }

            if (OnStatusEvent != null)
            {
                OnStatusEvent("Reading Google Contacts ...", "...", 0, 0);
            }

            // Google is asked for 500 contacts per request, and further pages are followed through
            // NextChunk below.
            ContactsQuery query = new ContactsQuery(m_googleContactsUri);
            query.NumberToRetrieve = 500;
            ContactsFeed feed = null;
            ExecHelper.ExecuteWithRetry(delegate {
                feed = m_context.GoogleContacts.Query(query);
            }, 3000, 10);

            // Both caches are rebuilt from scratch here. Rows are appended to _gmailContacts,
            // which this method does not clear.
            _googleContacts = new Dictionary<string, ContactEntry>();
            _googleContactsAll = new Dictionary<string, ContactEntry>();
            int readContact = 0;

            // Paging ends when a page comes back empty or has no NextChunk link.
            while (feed != null && feed.Entries.Count > 0)
            {
                foreach (ContactEntry entry in feed.Entries)
                {
                    if (m_bAbortSync)
                    {
                        return;
                    }

                    ++readContact;
                    bool allowSync = false;

                    if (OnStatusEvent != null)
                    {
                        // The total number of contacts is unknown while paging, so the running
                        // count is passed as both position and total.
                        OnStatusEvent("Reading Google Contact ...", GetContactTitle(entry), readContact, readContact);
                    }

                    // Entries that match IsSuggestedContct or are marked deleted go into neither
                    // cache nor _gmailContacts.
                    if (!IsSuggestedContct(entry))
                    {
                        if (!entry.Deleted)
                        {
                            // With no group path, the name "(Other Contacts)", compared
                            // case-insensitively, admits only entries without group memberships,
                            // and any other name admits every entry. With a path, an entry is
                            // admitted when one of its memberships matches it under CompareUri,
                            // with both sides lowercased.
                            if (string.IsNullOrEmpty(feedMapping.ContactGroupPath))
                            {
                                if (String.Compare(feedMapping.ContactGroupName, "(Other Contacts)", true) == 0)
                                {
                                    // User does not want any groups, allow items found with no groups
                                    if (entry.GroupMembership.Count == 0)
                                    {
                                        allowSync = true;
                                    }
                                }
                                else
                                {
                                    // User wants all groups, allow all items regardless.
                                    allowSync = true;
                                }
                            }
                            else
                            {
                                // Only allow items in the selected group.
                                foreach (GroupMembership g in entry.GroupMembership)
                                {
                                    if (CompareUri(g.HRef.ToLower(), feedMapping.ContactGroupPath.ToLower()))
                                    {
                                        allowSync = true;
                                        break;
                                    }
                                }
                            }

                            // _googleContacts holds only entries admitted for this mapping, while
                            // _googleContactsAll holds every surviving entry. In both, the first
                            // entry seen with a key wins.
                            if (allowSync && !_googleContacts.ContainsKey(Path.GetFileName(entry.Id.Uri.Content)))
                            {
                                _googleContacts.Add(Path.GetFileName(entry.Id.Uri.Content), entry);
                            }

                            if (!_googleContactsAll.ContainsKey(Path.GetFileName(entry.Id.Uri.Content)))
                            {
                                _googleContactsAll.Add(Path.GetFileName(entry.Id.Uri.Content), entry);
                            }

                            // The row is added for every surviving entry, admitted by the group
                            // filter or not.
                            string fullname = entry.Title != null && GetContactFullname(entry) != null ? GetContactFullname(entry).Trim() : "";
                            string lastname = entry.Name != null && entry.Name.FamilyName != null ? entry.Name.FamilyName : "";
                            string company = entry.Organizations != null &&
                                entry.Organizations.Count > 0 &&
                                entry.Organizations[0].Name != null ? entry.Organizations[0].Name.Trim() : "";
                            DataRow row = _gmailContacts.NewRow();
                            row["fullname"] = fullname;
                            row["lastname"] = lastname;
                            row["company"] = company;
                            row["entryid"] = Path.GetFileName(entry.Id.Uri.Content);
                            _gmailContacts.Rows.Add(row);
                        }
                    }
                }

                //
                // Get contacts as a series of chuncks ...
                //
                if (feed.NextChunk != null)
                {
                    // The next page's URI replaces the query's own URI, and the query is retried
                    // the same way as the first request.
                    query.Uri = new Uri(feed.NextChunk);
                    ExecHelper.ExecuteWithRetry(delegate
                    {
                        feed = m_context.GoogleContacts.Query(query);
                    }, 3000, 10);
                }
                else
                {
                    // Done while loop
                    feed = null;
                }
            }
        }

        /// <summary>
        /// Resolves an Outlook contact by entry id within the given store. A not-found error is
        /// recognised only by its message text and gives null, and any other error is rethrown. An
        /// item found outside the folder identified by folderId is also reported as null.
        /// </summary>
        private _ContactItem GetOutlookContact(string entryId, string folderId, string storageId)
        {
            EventLogger.Trace("Criteria: EntryID = [" + entryId + "]");
            _ContactItem entry = null;
            try
            {
                entry = m_context.Outlook.Session.GetItemFromID(entryId, storageId) as _ContactItem;
            }
            catch (Exception ex)
            {
                if (ex.Message != null && ex.Message.Contains("The message you specified cannot be found"))
                {
                    return null;
                }
                else
                {
                    throw ex;
                }
            }

            if (entry != null)
            {
                MAPIFolder folder = entry.Parent as MAPIFolder;
                if (folder != null && folder.EntryID == folderId)
                {
                    EventLogger.Trace("Results = Outlook Contact [" + entryId + "] Found");
                    return entry;
                }
                EventLogger.Trace("Results = Outlook Contact [" + entryId + "] Not Found (Not in expected folder)");
            }
            else
            {
                EventLogger.Trace("Results = Outlook Contact [" + entryId + "] Not Found (Outlook unable to locate contact entry)");
            }

            return null;
        }

        /// <summary>
        /// Looks up only _googleContactsAll, keyed by the last path segment after '@' is encoded as
        /// %40. Example: a URI ending in /base/7f3 gives the key 7f3. No request is made, so
        /// entries outside the cache give null.
        /// </summary>
        private ContactEntry GetGoogleContactFromCache(string uri)
        {
            string cleanUri = uri.Replace("@", "%40");
            cleanUri = Path.GetFileName(cleanUri);

            if (_googleContactsAll.ContainsKey(cleanUri))
            {
                return _googleContactsAll[cleanUri] as ContactEntry;
            }

            return null;
        }

        /// <summary>
        /// Same as the two-argument form with the cache allowed.
        /// </summary>
        private ContactEntry GetGoogleContact(string uri)
        {
            return GetGoogleContact(uri, true);
        }

        /// <summary>
        /// With useCache true, a cached entry is returned without a request. Otherwise a /base/
        /// path segment is switched to /full/ and the contact is fetched from Google. A 404 is
        /// logged and returns null, and any other request failure is logged and rethrown.
        /// </summary>
        private ContactEntry GetGoogleContact(string uri, bool useCache)
        {
            string cleanUri = uri.Replace("@", "%40");
            EventLogger.Trace("GetGoogleContact() => " + cleanUri);
            cleanUri = Path.GetFileName(cleanUri);

            if (_googleContactsAll.ContainsKey(cleanUri))
            {
                if (useCache)
                {
                    return _googleContactsAll[cleanUri] as ContactEntry;
                }
            }

            uri = uri.Replace("/base/", "/full/");
            try
            {
                return m_context.GoogleContacts.Get(uri) as ContactEntry;
            }
            catch (GDataRequestException ex)
            {
                if (ex.InnerException != null)
                {
                    EventLogger.TraceError("Failure while reading Google contact. " + ex.InnerException.Message, ex);
                }
                else
                {
                    EventLogger.TraceError("Failure while reading Google contact. ", ex);
                }

                System.Net.HttpWebResponse response = ex.Response as System.Net.HttpWebResponse;
                if (response != null &&
                    response.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    return null;
                }

                throw ex;
            }
        }
    }
}
