/*
 * Synchronizes contacts between an Outlook contacts folder and a Google contacts feed, and records
 * each Outlook/Google pairing in a SyncTable so later runs can tell which side changed.
 * CreateContext builds the Outlook and GData context that the controller is constructed with.
 * UpdateOutlookContacts is the main pass: it loads Google contacts and handles each entry by
 * adding, updating or deleting the paired Outlook item, or by deleting or ungrouping the Google
 * contact when its Outlook partner is gone. It then offers leftover pairings for deletion from
 * Outlook. Progress, errors and collisions are reported through events, and AbortCurrentSync sets
 * a flag that the loops check between items.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using Google.GData.Client;
using Google.GData.Contacts;
using Google.GData.Extensions;
using Microsoft.Office.Interop.Outlook;
using Exception = System.Exception;
using MessageBox = System.Windows.Forms.MessageBox;
using Timer = System.Windows.Forms.Timer;
using System.Linq;

namespace torralia.core
{
    #region Delegates

    /// <summary>
    /// Raised from UpdateOutlookContacts when writing an entry to Outlook fails; a handler that
    /// sets cancel to true makes the pass return false at once, otherwise the pass moves on to the
    /// next entry.
    /// </summary>
    public delegate void OnContactErrorHandler(Exception ex, ContactFeedMapping feedMapping, string Message, ref bool cancel);

    /// <summary>
    /// In the one call shown, outlookModified is passed as true; a handler that sets the ref flag
    /// to true lets the pass go on and write the Google entry into the Outlook item, and leaving it
    /// false skips the entry.
    /// </summary>
    public delegate void OnContactCollisionHandler(_ContactItem outlookItem, ContactEntry googleContact,
                                            bool outlookModified, ref bool overwriteGoogle);

    public delegate void OnContactDuplicateHandler(_ContactItem item, ContactEntry entry, ref bool cancel);

    #endregion
    /// <summary>
    ///   Summary description for ContactController.
    /// </summary>
    public partial class ContactController : IController
    {
        #region Events

        public event OnContactErrorHandler OnError;
        public event OnStatusEventHandler OnStatus;
        public event OnDeleteItemHandler OnDelete;
        public event OnContactCollisionHandler OnCollision;
        public event OnContactDuplicateHandler OnDuplicate;

        #endregion

        #region Private Data

        private Context m_context;
        /// <summary>
        /// Set by AbortCurrentSync and cleared by the constructor; UpdateOutlookContacts checks it
        /// before each Google entry and before each Outlook deletion, and returns false once it is
        /// set.
        /// </summary>
        private bool m_bAbortSync = false;
        /// <summary>
        /// Feed URI built from the service credentials' user name; it stays null when the context
        /// was created without credentials.
        /// </summary>
        private string m_googleContactsUri;
        private Dictionary<string, GroupEntry> m_googleContactGroups;
        private bool m_EnableSSL;
        /// <summary>
        /// Working set of Google contacts for the current pass, keyed by the last path segment of
        /// each entry's id URI (Path.GetFileName of entry.Id.Uri.Content); entries are removed as
        /// contacts are ungrouped or their Outlook partners are deleted.
        /// </summary>
        private Dictionary<string, ContactEntry> _googleContacts;
        private Dictionary<string, ContactEntry> _googleContactsAll;
        private torralia.core.Services.GContactService _GContactController = null;
        /// <summary>
        /// Four string columns (fullname, company, entryid, lastname), defined in the constructor.
        /// </summary>
        private DataTable _gmailContacts = new DataTable();

        #endregion
        #region Public Methods

        /// <summary>
        /// Stores the context, resets the abort flag, derives the feed URI only when credentials
        /// are present, and builds the column layout of _gmailContacts.
        /// </summary>
        public ContactController(Context context)
        {
            m_bAbortSync = false;
            m_context = context;
            if (m_context.GoogleContacts.Credentials != null)
                m_googleContactsUri =
                        ContactsQuery.CreateContactsUri(m_context.GoogleContacts.Credentials.Username);

            _GContactController = new torralia.core.Services.GContactService(m_context);

            //Column 1
            DataColumn FULLNAME = new DataColumn();
            // System.Type.GetType("System.String") resolves to the same type as typeof(string), so
            // all four columns hold strings.
            FULLNAME.DataType = System.Type.GetType("System.String");
            FULLNAME.ColumnName = "fullname";
            _gmailContacts.Columns.Add(FULLNAME);

            //Column 2
            DataColumn COMPANY = new DataColumn();
            COMPANY.DataType = System.Type.GetType("System.String");
            COMPANY.ColumnName = "company";
            _gmailContacts.Columns.Add(COMPANY);

            //Column 3
            DataColumn ENTRYID = new DataColumn();
            ENTRYID.DataType = System.Type.GetType("System.String");
            ENTRYID.ColumnName = "entryid";
            _gmailContacts.Columns.Add(ENTRYID);

            //Column 4
            DataColumn LASTNAME = new DataColumn();
            LASTNAME.DataType = System.Type.GetType("System.String");
            LASTNAME.ColumnName = "lastname";
            _gmailContacts.Columns.Add(LASTNAME);
        }

        public bool EnableSSL
        {
            get
            {
                return m_EnableSSL;
            }
            set
            {
                m_EnableSSL = true;
            }
        }

        /// <summary>
        /// Only raises the flag, so the entry being processed finishes; the pass stops at its next
        /// check and returns false.
        /// </summary>
        public void AbortCurrentSync()
        {
            EventLogger.TraceEntry();
            m_bAbortSync = true;
        }

        /// <summary>
        /// Builds a change marker for the mapped Outlook folder by sorting its items newest first
        /// and appending the item count to the newest LastModificationTime. A folder whose newest
        /// item is unchanged but which gained or lost an item still yields a different marker, e.g.
        /// the same timestamp followed by 41 instead of 42. An empty folder gives null. Any failure
        /// is rethrown as a plain Exception whose message carries only the inner message, not the
        /// inner exception.
        /// </summary>
        public string GetLastModifiedDateTimeMarker(ContactFeedMapping feedMapping)
        {
            try
            {
                var outlookContactsFolder = Controller.GetOutlookFolder(m_context.Outlook, feedMapping.OutlookFolderId, feedMapping.OutlookStoreId);
                var outlookItems =
                    outlookContactsFolder.Items;
                // Descending sort (true), so index 1 is the most recently modified item; Outlook
                // item collections start at 1, not 0.
                outlookItems.Sort("[LastModificationTime]", true);

                if (outlookItems.Count == 0)
                    return null;
                else
                    return ((_ContactItem)outlookItems[1]).LastModificationTime + outlookContactsFolder.Items.Count.ToString();
            }
            catch (Exception ex)
            {
                throw new Exception("Unable to access Outlook contacts folder. Please check your settings. " + ex.Message);
            }
        }

        public bool HasModifiedContacts(ContactsService contactService, DateTime modifiedSince)
        {
            // DateTime.MinValue is replaced with 2000-01-01 so that the query carries a real date.
            if (modifiedSince == DateTime.MinValue)
                modifiedSince = new DateTime(2000, 1, 1, 0, 0, 0);

            // Returns true at the first entry whose Updated time is at or after modifiedSince,
            // following NextChunk pages; returns false when a page is empty or the pages run out.
            ContactsQuery query = new ContactsQuery(ContactsQuery.CreateContactsUri(contactService.Credentials.Username));
            // The time (taken as UTC unless marked local, as ToLocalTime does) is sent in UTC, marked
            // with Z, so the server does not read it in its own zone.
            query.ExtraParameters = "&updated-min=" + modifiedSince.ToLocalTime().ToUniversalTime().ToString("yyyy-MM-dd\"T\"HH:mm:ss\"Z\"");
            ContactsFeed feed = contactService.Query(query);
            while (feed != null && feed.Entries.Count > 0)
            {
                foreach (ContactEntry entry in feed.Entries)
                {
                    // Each entry is checked again on the client, so an entry the server returns
                    // with an older Updated time does not count.
                    if (entry.Updated >= modifiedSince)
                        return true;
                }
                if (feed.NextChunk != null)
                {
                    query.Uri = new Uri(feed.NextChunk);
                    feed = contactService.Query(query);
                }
                else
                    feed = null;
            }
            return false;
        }

        public static Context CreateContext(_Application outlook, UserSettings userSettings, ContactFeedMapping feedMapping)
        {
            if (outlook == null)
            {
                throw new Exception("Unable to access Outlook. Please restart Outlook.");
            }

            var context = new Context(outlook, null);

            context.GoogleContacts = new ContactsService("torraLia");
            if ((feedMapping.Username != null) && !feedMapping.Username.Contains("@")) feedMapping.Username += "@gmail.com";
            if ((feedMapping.Username != null) && (feedMapping.Password != null))
                context.GoogleContacts.setUserCredentials(feedMapping.Username, feedMapping.Password);
            else
                context.GoogleContacts.Credentials = null;
            ((GDataGAuthRequestFactory)context.GoogleContacts.RequestFactory).NumberOfRetries = userSettings.GDATA_REQUEST_RETRY_X;
            ((GDataGAuthRequestFactory)context.GoogleContacts.RequestFactory).Proxy = Controller.Proxy;
            ((GDataGAuthRequestFactory)context.GoogleContacts.RequestFactory).Timeout = userSettings.GDATA_REQUEST_TIMEOUT_X * 1000;
            ((GDataGAuthRequestFactory)context.GoogleContacts.RequestFactory).KeepAlive = true;
            ((GDataGAuthRequestFactory)context.GoogleContacts.RequestFactory).UseGZip = true;
            ((GDataGAuthRequestFactory)context.GoogleContacts.RequestFactory).AccountType = feedMapping.GoogleAccountType;
            return context;
        }

        /// <summary>
        /// Both times are converted to UTC before comparing; the comparison is strict, so equal
        /// times make this and IsGoogleEntryNewer both return false.
        /// </summary>
        public bool IsOutlookEntryNewer(ContactEntry entry, _ContactItem contactItem)
        {
            EventLogger.Trace(string.Format("Criteria = Google: {0} Outlook: {1}", entry.Updated.ToString("s"), contactItem.LastModificationTime.ToString("s")));
            return (contactItem.LastModificationTime.ToUniversalTime() > entry.Updated.ToUniversalTime());
        }

        /// <summary>
        /// Mirror of IsOutlookEntryNewer; when the times are equal it returns false, and the
        /// collision branch in UpdateOutlookContacts then keeps the Outlook item.
        /// </summary>
        public bool IsGoogleEntryNewer(ContactEntry entry, _ContactItem contactItem)
        {
            EventLogger.Trace(string.Format("Criteria = Google: {0} Outlook: {1}", entry.Updated.ToString("s"), contactItem.LastModificationTime.ToString("s")));
            return (contactItem.LastModificationTime.ToUniversalTime() < entry.Updated.ToUniversalTime());
        }

        /// <summary>
        /// Reports a collision only when the pairing has both ids recorded and the IsModified
        /// overloads find that both the Outlook item and the Google entry changed since the last
        /// sync. When it does, both sides' current and recorded times are traced for diagnosis.
        /// </summary>
        public bool IsCollision(ContactEntry entry, _ContactItem contactItem, SyncEntry syncEntry)
        {
            var result = false;

            // A pairing with either id empty has never been completed, so there is nothing to
            // collide with.
            if ((syncEntry.OUTLOOK_ENTRYID == "") || (syncEntry.GOOGLE_ENTRYID == ""))
                return false;

            if (
                    IsModified(syncEntry, contactItem) &&
                    IsModified(syncEntry, entry)
                )
            {
                result = true;
            }

            if (result)
            {
                EventLogger.Trace("=================================================================");
                EventLogger.Trace("Outlook Item Modified = " + contactItem.LastModificationTime.ToUniversalTime().ToString("s"));
                EventLogger.Trace("Outlook Item Sync     = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));

                EventLogger.Trace("Google  Item Modified = " + entry.Updated.ToUniversalTime().ToString("s"));
                EventLogger.Trace("Google  Item Sync     = " + syncEntry.GOOGLE_LASTUPDATE.ToString("s"));
                EventLogger.Trace("=================================================================");
            }
            EventLogger.Trace("Results = " + result);
            return result;
        }
        #endregion
        #region Private Methods

        /// <summary>
        /// Runs one Google-to-Outlook pass for a mapping. unsyncedEntryIds starts with every sync
        /// entry id of the feed, and each entry that is handled is removed from it. The ids left at
        /// the end are pairings whose Google side was not handled, and they become the Outlook
        /// deletion candidates. Returns false on abort or when an error handler cancels, and true
        /// otherwise, including the early return after the NaggTime check.
        /// </summary>
        public bool UpdateOutlookContacts(SyncTable syncTable, ContactFeedMapping feedMapping)
        {
            EventLogger.TraceEntry();

            // An unregistered copy has deletes turned off for this run; the mapping object itself
            // is changed, so the caller sees AllowDeletes as false afterwards.
            if (!Controller.IsRegistered())
            {
                feedMapping.AllowDeletes = false;
            }

            MAPIFolder rootFolder = null;

            rootFolder = Controller.GetOutlookFolder(m_context.Outlook,
                    feedMapping.OutlookFolderId,
                    feedMapping.OutlookStoreId
                );
            if (rootFolder == null)
            {
                throw new Exception(string.Format("The Outlook folder for your {0} sync mapping could not be opened. Please check your settings.", "Google contacts"));
            }

            IList<Int64> unsyncedEntryIds = syncTable.GetSyncEntryIds(feedMapping.FeedId);

            int n = 0, naggn = 0;
            int itemsRead = 0;
            int itemsUpdated = 0;
            int itemsDeleted = 0;
            int itemsAdded = 0;
            IList<_ContactItem> outlookContacts = new List<_ContactItem>();

            // Fills _googleContacts for this mapping before the loop reads it.
            LoadGoogleContacts(feedMapping);

            // The loop works on a copy because it can remove keys from _googleContacts, which
            // would break a foreach over the dictionary itself.
            ContactEntry[] entries = new ContactEntry[_googleContacts.Values.Count];
            _googleContacts.Values.CopyTo(entries, 0);
            foreach (ContactEntry entry in entries)
            {
                if (m_bAbortSync)
                    return false;
                // n is the 1-based position passed to OnStatus, e.g. 3 of entries.Length.
                n++;
                itemsRead++;

                //-----------------------------------------------------------------
                // Nagg screen update
                //-----------------------------------------------------------------
                if (Controller.NaggTime(ref naggn))
                    return true;

                //-----------------------------------------------------------------
                // Update Status Screen
                //-----------------------------------------------------------------
                if (OnStatus != null)
                {
                    OnStatus("Syncing Google Contact ...",
                                 this.GetContactTitle(entry), n, entries.Length
                            );
                }

                //-----------------------------------------------------------------
                // Get the sync profile entry
                //-----------------------------------------------------------------
                if ((entry.Id == null) || (entry.Id.Uri == null))
                {
                    // Entries without an id are skipped, since the sync key and the cache key are
                    // both derived from that id.
                    EventLogger.Trace("Google entry missing id/uri");
                    continue;
                }
                // The lookup uses the id's last path segment together with the group path and the
                // root folder id, so the same Google contact under another mapping or folder has
                // its own pairing.
                SyncEntry syncEntry = syncTable.FindByGoogleID(feedMapping.FeedId,
                       Path.GetFileName(entry.Id.Uri.Content), feedMapping.ContactGroupPath
                        ,rootFolder.EntryID
                    );

                #region epic
                // True when the Google entry changed since the recorded sync; an unchanged paired
                // entry is only marked as seen and skipped.
                bool outlookAddedModified = (syncEntry == null ? false : IsModified(syncEntry, entry));
                if ((syncEntry != null) && !outlookAddedModified)
                {
                    unsyncedEntryIds.Remove(syncEntry.ID);
                    continue;
                }

                _ContactItem outlookContactItem = null;

                // Resolves the paired Outlook item; a null result means the item no longer exists
                // in Outlook, which the branches below treat as deleted there.
                if (syncEntry != null)
                {
                    try
                    {
                        // Get the source item
                        outlookContactItem = GetOutlookContact(syncEntry.OUTLOOK_ENTRYID, feedMapping.OutlookFolderId,
                                                           feedMapping.OutlookStoreId);

                        if (outlookContactItem == null)
                        {
                            EventLogger.Trace("Outlook contact [" + syncEntry.OUTLOOK_ENTRYID + "] record not found for sync'd entry.");
                        }
                    }
                    catch (Exception ex)
                    {
                        EventLogger.TraceError("Failure while reading Outlook contact. ", ex);
                        // The entry is marked as seen so that the Outlook deletion step does not
                        // act on an item that merely failed to load.
                        unsyncedEntryIds.Remove(syncEntry.ID);
                        continue;
                    }
                }
                #endregion

                // Private Outlook items are left alone when private sync is off; their pairing is
                // dropped and marked as seen.
                if ((outlookContactItem != null) && !feedMapping.SyncPrivateContacts &&
                        (outlookContactItem.Sensitivity == OlSensitivity.olPrivate))
                {
                    syncTable.RemoveEntry(syncEntry);
                    unsyncedEntryIds.Remove(syncEntry.ID);
                }
                else
                {
                    // A Google deletion removes the Outlook item and its pairing only when both
                    // exist; an unpaired deleted entry is ignored.
                    if (entry != null && entry.Deleted)
                    {
                        // Google item has been deleted
                        if ((syncEntry != null) && (outlookContactItem != null))
                        {
                            EventLogger.Trace("Deleting outlook contact.");
                            syncTable.RemoveEntry(syncEntry);
                            unsyncedEntryIds.Remove(syncEntry.ID);
                            outlookContactItem.Delete();
                            itemsDeleted++;
                        }
                    }
                    else
                    {
                        // The Outlook partner still exists, so the pairing is marked as seen
                        // before the update checks.
                        if (outlookContactItem != null) unsyncedEntryIds.Remove(syncEntry.ID);

                        // Check if we need to remove this contact from a specific contact group
                        if (!string.IsNullOrEmpty(feedMapping.ContactGroupPath) && (syncEntry != null) &&
                                (outlookContactItem == null) && !string.IsNullOrEmpty(feedMapping.ContactGroupPath) && feedMapping.Sync2Google)
                        {
                            // For a group-scoped mapping whose Outlook item is gone, the contact
                            // is removed from the group on the server instead of being deleted.
                            // The cached entry is looked up by its edit URI.
                            ContactEntry cEntry = this.GetGoogleContactFromCache(((AtomEntry)entry).EditUri.ToString());

                            bool found = false;
                            foreach (GroupMembership m in cEntry.GroupMembership)
                            {
                                // Both hrefs are lowercased before CompareUri, so letter case does
                                // not matter when matching the group.
                                if (CompareUri(m.HRef.ToLower(), feedMapping.ContactGroupPath.ToLower()))
                                {
                                    OnStatus("Removing Google Contact from Group ...",
                                     this.GetContactTitle(cEntry), n, entries.Length);

                                    // The break right after Remove is needed, because changing
                                    // GroupMembership while the foreach enumerates it would throw.
                                    cEntry.GroupMembership.Remove(m);
                                    cEntry.Update();
                                    
                                    syncTable.RemoveEntry(syncEntry);
                                    found = true;
                                    break;
                                }
                            }
                            // After ungrouping, the contact leaves the working set and the
                            // deletion branch below is skipped.
                            if (found)
                            {
                                if (_googleContacts.ContainsKey(Path.GetFileName(entry.Id.Uri.Content)))
                                    _googleContacts.Remove(Path.GetFileName(entry.Id.Uri.Content));
                                continue;
                            }

                        }

                        // The Outlook item is gone and changes flow to Google, so the Google
                        // contact is deleted if the mapping allows it. The pairing stays in
                        // unsyncedEntryIds; the cleanup step later finds no Outlook item for it
                        // and drops it from the table.
                        if ((syncEntry != null) && (outlookContactItem == null) && feedMapping.Sync2Google)
                        {
                            //-----------------------------------------------------------------
                            // Assume it was deleted from outlook, delete in google if permitted
                            //-----------------------------------------------------------------

                            if (feedMapping.AllowDeletes)
                            {
                                OnStatus("Deleting Google Contact ...",
                                     this.GetContactTitle(entry), n, entries.Length);

                                this.DeleteGoogleContact(entry, feedMapping.ConfirmDeletes, feedMapping);
                            }
                        }
                        else
                        {
                            //-----------------------------------------------------------------
                            //  Check for collision
                            //-----------------------------------------------------------------
                            if ((syncEntry != null) && (outlookContactItem != null) &&
                                IsCollision(entry, outlookContactItem, syncEntry))
                            {
                                // With OverwriteOlderEntries the newer side wins by timestamp;
                                // when Google is not strictly newer, the Outlook item is kept and
                                // the entry is skipped.
                                if (feedMapping.OverwriteOlderEntries)
                                {
                                    bool overwrite = IsGoogleEntryNewer(entry, outlookContactItem);
                                    if (!overwrite)
                                    {
                                        if (syncEntry != null)
                                        {
                                            unsyncedEntryIds.Remove(syncEntry.ID);
                                        }
                                        continue;
                                    }
                                }
                                // Otherwise the OnCollision handler decides; leaving overwrite
                                // false keeps the Outlook item and skips the entry.
                                if (!feedMapping.OverwriteOlderEntries)
                                {
                                    bool overwrite = false;
                                    OnCollision(outlookContactItem, entry, true, ref overwrite);
                                    if (!overwrite)
                                    {
                                        if (syncEntry != null)
                                        {
                                            unsyncedEntryIds.Remove(syncEntry.ID);
                                        }
                                        continue;
                                    }
                                }
                            }

                            // An unpaired Google entry gets a fresh SyncEntry, which is filled in
                            // and stored after the Outlook write succeeds.
                            if (syncEntry == null)
                            {
                                syncEntry = new SyncEntry();
                            }

                            // Writes to Outlook when there is no Outlook partner yet or when the
                            // Google side changed since the recorded sync.
                            if ((outlookContactItem == null) || IsModified(syncEntry, entry))
                            {
                                EventLogger.Trace("=================================================================");
                                if (outlookContactItem != null)
                                    EventLogger.Trace("Outlook Contact Modified = " + outlookContactItem.LastModificationTime.ToString("s"));
                                EventLogger.Trace("Outlook Contact Sync     = " + syncEntry.OUTLOOK_LASTUPDATE.ToString("s"));

                                EventLogger.Trace("Google Entry Modified    = " + entry.Updated.ToString("s"));
                                EventLogger.Trace("Google Entry Sync        = " + syncEntry.GOOGLE_LASTUPDATE.ToString("s"));
                                EventLogger.Trace("=================================================================");

                                try
                                {
                                    //--------------------------------------------------
                                    //  Update Outlook
                                    //--------------------------------------------------
                                    if (OnStatus != null)
                                    {
                                        OnStatus("Reading Outlook Contact ...",
                                             this.GetContactTitle(entry), n, _googleContacts.Values.Count);
                                    }
                                    // Before a new item is created, FindOutlookContact searches
                                    // the folder for an existing match and the first result is
                                    // used, so an existing Outlook contact is adopted instead of
                                    // duplicated.
                                    if (outlookContactItem == null)
                                    {
                                        var results =
                                            FindOutlookContact(rootFolder, entry, feedMapping, syncTable);
                                        if (results.Count > 0)
                                            outlookContactItem = results[0];
                                    }

                                    // Checked again because an adopted Outlook item may be private
                                    // even though the earlier check saw no item.
                                    if ((outlookContactItem != null) && !feedMapping.SyncPrivateContacts &&
                                            (outlookContactItem.Sensitivity == OlSensitivity.olPrivate))
                                    {
                                        if (syncEntry != null)
                                        {
                                            syncTable.RemoveEntry(syncEntry);
                                            unsyncedEntryIds.Remove(syncEntry.ID);
                                        }
                                        continue;
                                    }
                                    // Nothing matched, so a new contact item is created in the
                                    // mapped root folder and counted as added.
                                    if (outlookContactItem == null)
                                    {
                                        outlookContactItem = (_ContactItem)rootFolder.Items.Add(OlItemType.olContactItem);
                                        itemsAdded++;
                                    }
                                    else
                                    {
                                        itemsUpdated++;
                                    }

                                    if (OnStatus != null)
                                    {
                                        OnStatus("Saving Outlook Contact ...",
                                                this.GetContactTitle(entry),
                                                n, _googleContacts.Values.Count
                                        );
                                    }
                                    // Copies the Google entry into the item; it is passed by ref,
                                    // so the item that gets saved may be a different object.
                                    UpdateOutlookContact(ref outlookContactItem, rootFolder, entry,
                                                         feedMapping, syncEntry.GOOGLE_ENTRYID == "");

                                    outlookContactItem.Save();
                                }
                                catch (Exception ex)
                                {
                                    // A failed entry is marked as seen, so its Outlook item is not
                                    // offered for deletion.
                                    if (syncEntry != null)
                                    {
                                        unsyncedEntryIds.Remove(syncEntry.ID);
                                    }

                                    // An invalid-credentials failure is rethrown unless
                                    // ContinueOnError2 is set, since further requests would fail
                                    // the same way.
                                    if (!feedMapping.ContinueOnError2 && ex is InvalidCredentialsException) throw ex;

                                    bool cancel = false;
                                    if (OnError != null)
                                    {
                                        OnError(ex, feedMapping, this.GetContactTitle(entry), ref cancel);
                                    }
                                    if (cancel)
                                    {
                                        return false;
                                    }
                                    continue;
                                }

                                //--------------------------------------------------
                                //  Save as sync entry
                                //--------------------------------------------------
                                var updated_item = m_context.Outlook.Session.GetItemFromID(outlookContactItem.EntryID, feedMapping.OutlookStoreId) as _ContactItem;
                                // The item is fetched again by EntryID after Save, so the id and
                                // LastModificationTime recorded below come from the saved item.
                                outlookContactItem = updated_item;

                                // Both sides are recorded with UTC times; these are the values
                                // later compared with current times to tell what changed since
                                // this sync.
                                syncEntry.GOOGLE_ENTRYID = Path.GetFileName(entry.Id.Uri.Content);
                                syncEntry.GOOGLE_ENTRYURI = entry.Id.Uri.ToString();
                                syncEntry.GOOGLE_LASTUPDATE = entry.Updated.ToUniversalTime();
                                syncEntry.GOOGLE_SOURCE = feedMapping.ContactGroupPath;
                                syncEntry.OUTLOOK_ENTRYID = outlookContactItem.EntryID;
                                syncEntry.OUTLOOK_FOLDERID = rootFolder.EntryID;
                                syncEntry.OUTLOOK_LASTUPDATE = outlookContactItem.LastModificationTime.ToUniversalTime();
                                syncEntry.FEEDID = feedMapping.FeedId;
                                syncTable.Set(syncEntry, true);
                            }

                            if (syncEntry != null)
                            {
                                // The entry has been handled, so it is not a deletion candidate.
                                unsyncedEntryIds.Remove(syncEntry.ID);
                            }

                            outlookContactItem = null;
                        }
                    }
                }
            }

            #region Remove Outlook Entries
            // Offers Outlook items whose pairing was not handled in the loop for deletion; this
            // runs only when deletes are allowed, which is never the case for an unregistered
            // copy.
            if (feedMapping.AllowDeletes)
            {
                if (unsyncedEntryIds.Count > 0 || outlookContacts.Count > 0)
                {
                    EventLogger.Trace("=================================================================");
                    EventLogger.Trace("Deleting [" + unsyncedEntryIds.Count + "] Outlook Contact(s)");
                    EventLogger.Trace("=================================================================");
                    // The dialog collects the candidates even when it is not shown; with
                    // ConfirmDeletes off, its selection is used directly.
                    frmDeleteItems delDlg = new frmDeleteItems(frmDeleteItems.DeleteType.Outlook, frmDeleteItems.DeleteItemType.Contact, rootFolder.FullFolderPath);

                    _ContactItem contactItem = null;
                    // Each leftover id is resolved to its Outlook item; failures to load are
                    // treated the same as a missing item.
                    for (int i = 0; i < unsyncedEntryIds.Count && unsyncedEntryIds.Count > 0; i++)
                    {
                        contactItem = null;
                        SyncEntry unsyncedEntry = syncTable.GetEntry(unsyncedEntryIds[i], feedMapping.FeedId);
                        if (OnStatus != null)
                        {
                            OnStatus("Reading Outlook contact ...",
                                     null, i + 1, unsyncedEntryIds.Count);
                        }
                        if (unsyncedEntry != null)
                        {
                            try
                            {
                                contactItem = GetOutlookContact(unsyncedEntry.OUTLOOK_ENTRYID, feedMapping.OutlookFolderId,
                                                                feedMapping.OutlookStoreId);
                            }
                            catch
                            {
                                contactItem = null;
                            }
                        }
                        // Items that still exist become candidates, flagged when
                        // Controller.IsDuplicate reports the pairing as a duplicate; pairings
                        // whose item is gone are just removed from the table.
                        if (contactItem != null)
                        {
                            delDlg.AddSelection(GetContactName(contactItem), contactItem, Controller.IsDuplicate(syncTable, unsyncedEntry));
                        }
                        else if (unsyncedEntry != null)
                        {
                            syncTable.RemoveEntry(unsyncedEntry);
                        }
                    }
                    List<frmDeleteItems.DeleteEntry> removeItems = delDlg.GetSelection();
                    // With ConfirmDeletes on, the user's choice decides; any result other than OK
                    // clears the selection, so nothing is deleted.
                    if (feedMapping.ConfirmDeletes && removeItems.Count > 0)
                    {
                        DialogResult dr = delDlg.ShowDialog();
                        if (dr == DialogResult.OK)
                        {
                            removeItems = delDlg.GetSelection();
                        }
                        else
                        {
                            removeItems.Clear();
                        }
                    }
                    if (removeItems.Count > 0)
                    {
                        // total is the number of candidates shown in progress, so the count can
                        // stay below total when some are not marked for deletion.
                        int total = delDlg.GetItemCount();
                        int deleted = 0;
                        foreach (frmDeleteItems.DeleteEntry item in removeItems)
                        {
                            try
                            {
                                contactItem = item.Object as _ContactItem;
                                if (m_bAbortSync)
                                    return false;
                                // The pairing is found again by the item's EntryID so that it can
                                // be removed whatever happens to the item.
                                SyncEntry se = syncTable.FindByOutlookGoogleID(contactItem.EntryID, feedMapping.ContactGroupPath,
                                                                              rootFolder.EntryID, feedMapping.FeedId);
                                // An entry not marked for deletion keeps its Outlook item but
                                // loses its pairing.
                                if (!item.Delete)
                                {
                                    if (se != null)
                                    {
                                        syncTable.RemoveEntry(se);
                                    }
                                    continue;
                                }
                                if (OnStatus != null)
                                {
                                    OnStatus("Deleting Outlook contact ...",
                                             contactItem.FullName, ++deleted, total);
                                }
                                // On a successful delete, the pairing and the matching Google
                                // cache entry are removed as well.
                                if (DeleteOutlookContact(contactItem, false))
                                {
                                    itemsDeleted++;
                                    if (se != null)
                                    {
                                        syncTable.RemoveEntry(se);
                                        if (_googleContacts.ContainsKey(se.GOOGLE_ENTRYID))
                                            _googleContacts.Remove(se.GOOGLE_ENTRYID);
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed delete is only logged, and the remaining selections are
                                // still processed.
                                EventLogger.TraceError("Failure while deleting item. ", ex);
                            }
                        }
                    }
                }
            }
            #endregion
            // Per-run totals, traced whenever the pass completes without aborting.
            EventLogger.Trace("=================================================================");
            EventLogger.Trace("Items Read    = " + itemsRead);
            EventLogger.Trace("Items Deleted = " + itemsDeleted);
            EventLogger.Trace("Items Added   = " + itemsAdded);
            EventLogger.Trace("Items Updated = " + itemsUpdated);
            EventLogger.Trace("=================================================================");
            return true;
        }
        #endregion


    }
}
