/*
 * Wraps the Google Contacts group feed for one Context and keeps every fetched group in a list
 * that is filled on first use. GetContactGroups pages through the feed once and stores the result.
 * The create, delete and update methods first make sure that list exists, then run the remote call
 * through ExecHelper.ExecuteWithRetry, then copy the change into the list so later lookups skip
 * the server. Name lookups build a dictionary keyed by lowercased title from the same cached
 * entries.
 */
using System;
using System.Collections.Generic;
using Google.GData.Contacts;
using GoogleAccount = torralia.core.Settings.Types.GoogleAccount;
using System.Text.RegularExpressions;
using EventLoggerNS;

namespace torralia.core.Services
{
    public class GContactService
    {
        /// <summary>
        /// Stays null until GetContactGroups first runs; after that it is returned as is, so only
        /// the methods here change it.
        /// </summary>
        private List<GroupEntry> _groupCache;
        private Context m_context = null;

        public GContactService(Context context)
        {
            m_context = context;
        }

        public GroupEntry CreateGoogleContactGroup(String groupName)
        {
            // The cache must be loaded before the insert, because the created entry is appended to
            // it afterwards.
            if (_groupCache == null)
                GetContactGroups();
            EventLogger.Trace("Group = [" + groupName + "]");
            GroupEntry newEntry = new GroupEntry();
            newEntry.Title.Text = groupName;
            Uri feedUri = new Uri(GroupsQuery.CreateGroupsUri(m_context.GoogleContacts.Credentials.Username));
            GroupEntry createdEntry = null;
            ExecHelper.ExecuteWithRetry(delegate()
            {
                createdEntry = m_context.GoogleContacts.Insert(feedUri, newEntry);
            }, 3000, 10);
            _groupCache.Add(createdEntry);
            return createdEntry;
        }

        public void DeleteGoogleContactGroup(GroupEntry groupEntry)
        {
            if (_groupCache == null)
                GetContactGroups();
            EventLogger.Trace("Group = [" + groupEntry.Title.Text + "]");

            ExecHelper.ExecuteWithRetry(delegate()
            {
                groupEntry.Delete();
            }, 3000, 10);
            _groupCache.Remove(groupEntry);
        }

        public GroupEntry UpdateGoogleContactGroup(GroupEntry groupEntry)
        {
            if (_groupCache == null)
                GetContactGroups();
            EventLogger.Trace("Group = [" + groupEntry.Title.Text + "]");
            // The old entry is removed before the call because Update returns a new object, and
            // that new object is what gets added back.
            _groupCache.Remove(groupEntry);
            ExecHelper.ExecuteWithRetry(delegate()
            {
                groupEntry = groupEntry.Update();
            }, 3000, 10);
            _groupCache.Add(groupEntry);
            return groupEntry;
        }

        public Dictionary<String, GroupEntry> GetContactGroupsPrefixMod(Boolean ignoreGroupPrefix)
        {
            List<GroupEntry> googleGroups = GetContactGroups();
            Dictionary<String, GroupEntry> groupCache = new Dictionary<string, GroupEntry>();
            foreach (GroupEntry curEntry in googleGroups)
            {
                if (ignoreGroupPrefix)
                {
                    // This edits the titles of the cached entries in place, so the stripped names
                    // stay in _groupCache for later callers.
                    curEntry.Title.Text = curEntry.Title.Text.Replace("System Group: ", "");
                }
                // A group with no SystemGroup value replaces any earlier entry with the same
                // lowercased title, while a system group is added only when the key is free.
                // Example: a system group "Friends" followed by a user group "friends" leaves the
                // user group under "friends".
                if (String.IsNullOrEmpty(curEntry.SystemGroup))
                {
                    if (groupCache.ContainsKey(curEntry.Title.Text.ToLower()))
                    {
                        groupCache.Remove(curEntry.Title.Text.ToLower());
                    }
                }
                if (!groupCache.ContainsKey(curEntry.Title.Text.ToLower()))
                {
                    groupCache.Add(curEntry.Title.Text.ToLower(), curEntry);
                }
            }
            return groupCache;
        }

        public List<GroupEntry> GetContactGroups()
        {
            if (_groupCache != null)
                return _groupCache;
            Google.GData.Contacts.GroupsQuery groupQuery = new GroupsQuery(Google.GData.Contacts.GroupsQuery.CreateGroupsUri(m_context.GoogleContacts.Credentials.Username));
            groupQuery.ShowDeleted = false;
            groupQuery.NumberToRetrieve = 100;
            // Appends the current tick count so that each request URL differs.
            groupQuery.ExtraParameters = "&" + DateTime.Now.Ticks;
            GroupsFeed groupFeed = m_context.GoogleContacts.Query(groupQuery);
            List<GroupEntry> entry = new List<GroupEntry>();

            // Stops at an empty page or when the feed gives no NextChunk link; each page holds up
            // to 100 groups.
            while (groupFeed != null && groupFeed.Entries.Count > 0)
            {
                foreach (GroupEntry gEntry in groupFeed.Entries)
                {
                    entry.Add(gEntry);
                }
                if (groupFeed.NextChunk != null)
                {
                    groupQuery.Uri = new Uri(groupFeed.NextChunk);
                    groupFeed = m_context.GoogleContacts.Query(groupQuery);
                }
                else
                {
                    groupFeed = null;
                }
            }
            _groupCache = entry;
            return _groupCache;
        }

        public GroupEntry GetGoogleGroupByName(String groupName)
        {
            // Prefixes are stripped so that "System Group: Family" matches "family", and the
            // comparison ignores case.
            Dictionary<String, GroupEntry> groups = GetContactGroupsPrefixMod(true);
            foreach (GroupEntry curEntry in groups.Values)
            {
                if (String.Compare(curEntry.Title.Text, groupName, true) == 0)
                    return curEntry;
            }
            return null;
        }
    }
}
