/*
 * Carries one stored mapping: the OUTLOOK_ identifiers and the GOOGLE_ identifiers of the same
 * item within one feed, plus each side's last-update time, as read and written by SyncTable.
 */
using System;
namespace torralia.core.configuration {
    public class SyncEntry {
        public string OUTLOOK_FOLDERID;
        public string OUTLOOK_ENTRYID;
        public DateTime OUTLOOK_LASTUPDATE;
        public DateTime OUTLOOK_ENTRYSTART;
        public string GOOGLE_ENTRYID;
        public string GOOGLE_ENTRYURI;
        public DateTime GOOGLE_LASTUPDATE;
        public string GOOGLE_SOURCE;
        public string GOOGLE_ENTRY_NAME;
        public string EXTERNAL_SYNC_TAG;
        public string FEEDID;
        public long ID;

        public SyncEntry() {
            OUTLOOK_FOLDERID=null;
            OUTLOOK_ENTRYID=null;
            GOOGLE_ENTRYURI="";
            GOOGLE_ENTRYID="";
            GOOGLE_SOURCE="";
            GOOGLE_ENTRY_NAME="";
            EXTERNAL_SYNC_TAG="";
            FEEDID=null;
            // An ID of -1 marks an entry that is not yet stored; SyncTable.Set inserts such an
            // entry and then assigns it the real key.
            ID=-1;
        }
    }
}
