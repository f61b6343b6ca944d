/*
 * Stores SyncEntry rows in one SQLite table inside the file named by m_controlFile. Every
 * operation opens and disposes its own connection through GetConnection, which first creates the
 * file and table when the file is missing. Set routes an entry to Update when it carries a stored
 * ID and to Insert otherwise. Insert can first delete rows that share its GOOGLE_ENTRYID and feed,
 * and then reads back the new ID. DateTime fields are written as tick counts and rebuilt by
 * ToSyncEntry. Query deletes the file on a missing-table or malformed-image error, so the next
 * call starts from an empty table.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Data.SQLite;
using System.Data;
using System.Diagnostics;
using System.Net.NetworkInformation;
using torralia.core.utility;
using System.Linq;
namespace torralia.core.configuration {
    /// <summary>
    /// Raised by Query, wrapping the SQLite error together with the path of the database file that
    /// failed.
    /// </summary>
    public class SyncTableException:Exception {
        public SyncTableException(string error,Exception ex):base(error,ex) {

        }
    }
    public class SyncTable {
        /// <summary>
        /// Path of the SQLite file; every connection is opened on it, and Query deletes it on
        /// corruption errors.
        /// </summary>
        private string m_controlFile;
        public SyncTable(string controlFile) {
            m_controlFile=controlFile;
            // Adds columns that the CREATE TABLE script already includes, for files made with
            // fewer columns. On a file that already has them the ALTER fails, and ExecCMD logs
            // this and returns false, so construction does not throw. The first call also creates
            // the file through GetConnection when it is missing.
            ExecCMD("ALTER TABLE SyncEntry ADD OUTLOOK_ENTRYSTART text");
            ExecCMD("ALTER TABLE SyncEntry ADD GOOGLE_ENTRY_NAME text");
            ExecCMD("ALTER TABLE SyncEntry ADD EXTERNAL_SYNC_TAG text");
        }
        #region private methods
        #region sqlite
        /// <summary>
        /// Creates the file and the SyncEntry table with every column that Insert and Update write.
        /// On any failure it logs and returns false instead of throwing; GetConnection does not
        /// check the result, so a failure shows up on the next command instead.
        /// </summary>
        public bool CreateDatabase(string dbFilepath) {
            EventLogger.TraceEntry();
            try {
                SQLiteConnectionStringBuilder connectionStringBuilder = new SQLiteConnectionStringBuilder();
                connectionStringBuilder.DataSource=dbFilepath;
                // Write-ahead logging and normal sync are set on this first connection; SQLite
                // keeps WAL mode in the file, so later connections use it too.
                connectionStringBuilder.JournalMode=SQLiteJournalModeEnum.Wal;
                connectionStringBuilder.SyncMode=SynchronizationModes.Normal;
                using(IDbConnection conn=new SQLiteConnection(connectionStringBuilder.ToString())) {
                    string sqlScript="CREATE TABLE SyncEntry (ID integer PRIMARY KEY, OUTLOOK_FOLDERID text, OUTLOOK_ENTRYID text, OUTLOOK_LASTUPDATE text, GOOGLE_ENTRYID text, GOOGLE_LASTUPDATE text, GOOGLE_SOURCE text, FEEDID text, GOOGLE_ENTRYURI text, OUTLOOK_ENTRYSTART text, GOOGLE_ENTRY_NAME text, EXTERNAL_SYNC_TAG text)";
                    using(IDbCommand sqlCmd=conn.CreateCommand()) {
                        sqlCmd.CommandText=sqlScript;
                        // The connection is created closed, so it is opened here through the
                        // command before the script runs.
                        sqlCmd.Connection.Open();
                        sqlCmd.ExecuteNonQuery();
                    }
                    return true;
                }
            }
            catch(Exception ex) {
                EventLogger.Trace("Error creating database ["+dbFilepath+"]. "+ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Execute the requested command on this SyncTable's backing database.
        /// </summary>
        /// <param name="cmd">SQL command</param>
        /// <returns>True if executed without error</returns>
        public bool ExecCMD(string cmd) {
            // Runs a statement that returns no result set on its own connection. Any exception,
            // such as a duplicate column from the constructor's ALTER TABLE, is logged and turned
            // into false.
            try {
                using(IDbConnection conn=GetConnection()) {
                    using(IDbCommand sqlCmd=conn.CreateCommand()) {
                        sqlCmd.CommandText=cmd;
                        sqlCmd.ExecuteNonQuery();
                    }
                }
                return true;
            }
            catch(Exception ex) {
                EventLogger.Trace(ex.Message);
                return false;
            }
        }
        /// <summary>
        /// Deletes every row of every feed in one statement; errors here are not wrapped as in
        /// Query and go straight to the caller.
        /// </summary>
        public void RemoveAllEntries() {
            EventLogger.TraceEntry();
            using(IDbConnection conn=GetConnection()) {
                string queryString=string.Format("DELETE FROM SYNCENTRY");
                using(SQLiteCommand command=new SQLiteCommand(queryString,(SQLiteConnection)conn)) {
                    int rows=command.ExecuteNonQuery();
                    EventLogger.Trace("Results = (" +rows+") rows removed");
                }
            }
        }
        /// <summary>
        /// A null entry is ignored; otherwise the row is removed by ID alone, whatever its FEEDID.
        /// An entry that was never stored has ID -1, which matches no row, so nothing is deleted.
        /// </summary>
        public void RemoveEntry(SyncEntry syncEntry) {
            if(syncEntry==null) {
                return;
            }
            RemoveEntry(syncEntry.ID);
        }
        /// <summary>
        /// Deletes the row with this primary key; deleting an absent ID removes zero rows and is
        /// only logged.
        /// </summary>
        private void RemoveEntry(long entryId) {
            using(IDbConnection conn=GetConnection()) {
                string queryString="DELETE FROM SYNCENTRY WHERE ID = @ID";
                using(SQLiteCommand command=new SQLiteCommand(queryString,(SQLiteConnection)conn)) {
                    command.Parameters.AddWithValue("@ID",entryId);
                    int rows=command.ExecuteNonQuery();
                    EventLogger.Trace("Results = (" +rows+") rows removed for id ("+entryId+")");
                }
            }
        }
        /// <summary>
        /// Removes every mapping row of one feed and leaves other feeds untouched.
        /// </summary>
        public void RemoveByFeedId(string feedId) {
            using(IDbConnection conn=GetConnection()) {
                string queryString="DELETE FROM SYNCENTRY WHERE FEEDID = @FEEDID";
                using(SQLiteCommand command=new SQLiteCommand(queryString,(SQLiteConnection)conn)) {
                    command.Parameters.AddWithValue("@FEEDID",feedId);
                    int rows=command.ExecuteNonQuery();
                    EventLogger.Trace("Results = (" +rows+") rows removed for feed id ("+feedId+")");
                }
            }
        }
        /// <summary>
        /// Overwrites every column of the stored row except ID. It is reached only through Set when
        /// ID &gt; -1.
        /// </summary>
        private void Update(SyncEntry syncEntry) {
            // Stores the unescaped form of the GOOGLE identifier, the same form that Insert stores
            // and FindByGoogleID searches for; for example "a%40b" is stored as "a@b". The
            // caller's entry is changed in place.
            syncEntry.GOOGLE_ENTRYID=Uri.UnescapeDataString(syncEntry.GOOGLE_ENTRYID);
            using(IDbConnection conn=GetConnection()) {
                // The row must match both ID and FEEDID. Because FEEDID is also one of the values
                // being set, giving a stored entry a different FEEDID matches no row, and the
                // update changes nothing.
                string queryString="UPDATE SYNCENTRY SET OUTLOOK_ENTRYID = @OUTLOOK_ENTRYID, OUTLOOK_LASTUPDATE = @OUTLOOK_LASTUPDATE, GOOGLE_ENTRYID = @GOOGLE_ENTRYID, GOOGLE_LASTUPDATE = @GOOGLE_LASTUPDATE, GOOGLE_SOURCE = @GOOGLE_SOURCE, OUTLOOK_FOLDERID = @OUTLOOK_FOLDERID, FEEDID = @FEEDID, GOOGLE_ENTRYURI = @GOOGLE_ENTRYURI, OUTLOOK_ENTRYSTART = @OUTLOOK_ENTRYSTART, GOOGLE_ENTRY_NAME = @GOOGLE_ENTRY_NAME, EXTERNAL_SYNC_TAG = @EXTERNAL_SYNC_TAG WHERE ID = @ID and FEEDID = @FEEDID";
                using (SQLiteCommand command=new SQLiteCommand(queryString,(SQLiteConnection)conn)) {
                    command.Parameters.AddWithValue("@OUTLOOK_ENTRYID",syncEntry.OUTLOOK_ENTRYID);
                    // Dates are stored as DateTime.Ticks, so DateTime.MinValue is stored as 0 and
                    // one second later as 10000000. ToSyncEntry rebuilds them with new
                    // DateTime(ticks), so the DateTimeKind is not kept.
                    command.Parameters.AddWithValue("@OUTLOOK_LASTUPDATE",syncEntry.OUTLOOK_LASTUPDATE.Ticks);
                    command.Parameters.AddWithValue("@GOOGLE_ENTRYID",syncEntry.GOOGLE_ENTRYID);
                    command.Parameters.AddWithValue("@GOOGLE_LASTUPDATE",syncEntry.GOOGLE_LASTUPDATE.Ticks);
                    command.Parameters.AddWithValue("@GOOGLE_SOURCE",syncEntry.GOOGLE_SOURCE);
                    command.Parameters.AddWithValue("@OUTLOOK_FOLDERID",syncEntry.OUTLOOK_FOLDERID);
                    command.Parameters.AddWithValue("@FEEDID",syncEntry.FEEDID);
                    command.Parameters.AddWithValue("@ID",syncEntry.ID);
                    command.Parameters.AddWithValue("@GOOGLE_ENTRYURI",syncEntry.GOOGLE_ENTRYURI);
                    command.Parameters.AddWithValue("@OUTLOOK_ENTRYSTART",syncEntry.OUTLOOK_ENTRYSTART.Ticks);
                    command.Parameters.AddWithValue("@GOOGLE_ENTRY_NAME",syncEntry.GOOGLE_ENTRY_NAME);
                    command.Parameters.AddWithValue("@EXTERNAL_SYNC_TAG",syncEntry.EXTERNAL_SYNC_TAG);
                    int rows=command.ExecuteNonQuery();
                }
            }
        }
        //for use when we have used an update to mark our lastUpdated values.
        public void UpdateAll(SyncEntry syncEntry) {
            // Writes both last-update times to every row with this OUTLOOK_ENTRYID in all feeds,
            // not only to the entry's own row; ID and FEEDID are not consulted.
            using(IDbConnection conn=GetConnection()) {
                string queryString="UPDATE SYNCENTRY SET OUTLOOK_LASTUPDATE = @OUTLOOK_LASTUPDATE, GOOGLE_LASTUPDATE = @GOOGLE_LASTUPDATE WHERE OUTLOOK_ENTRYID = @OUTLOOK_ENTRYID";
                using(SQLiteCommand command=new SQLiteCommand(queryString,(SQLiteConnection)conn)) {
                    command.Parameters.AddWithValue("@OUTLOOK_LASTUPDATE",syncEntry.OUTLOOK_LASTUPDATE.Ticks);
                    command.Parameters.AddWithValue("@GOOGLE_LASTUPDATE",syncEntry.GOOGLE_LASTUPDATE.Ticks);
                    command.Parameters.AddWithValue("@OUTLOOK_ENTRYID",syncEntry.OUTLOOK_ENTRYID);
                    int rows=command.ExecuteNonQuery();
                }
            }
        }
        /// <summary>
        /// Adds a new row for an entry that has no stored ID, then sets syncEntry.ID to the new
        /// key. With autoReplace true, rows in the same feed with the same unescaped GOOGLE_ENTRYID
        /// are deleted first, so the feed keeps one row per GOOGLE identifier.
        /// </summary>
        private void Insert(SyncEntry syncEntry,bool autoReplace=true) {
            syncEntry.GOOGLE_ENTRYID=Uri.UnescapeDataString(syncEntry.GOOGLE_ENTRYID);
            //may allow for duplicates here, so we remove the entries which match
            if(autoReplace) {
                // An entry that still holds the default empty GOOGLE_ENTRYID matches every other
                // row in its feed with an empty GOOGLE_ENTRYID, so all of those rows are deleted
                // before this insert.
                IList<long> entries=FindByGoogleEntryID(syncEntry.GOOGLE_ENTRYID,syncEntry.FEEDID);
                foreach(long id in entries) {
                    RemoveEntry(id);
                }
            }
            using(IDbConnection conn=GetConnection()) {
                string queryString="INSERT INTO SYNCENTRY (OUTLOOK_ENTRYID, OUTLOOK_LASTUPDATE, GOOGLE_ENTRYID, GOOGLE_LASTUPDATE, GOOGLE_SOURCE, OUTLOOK_FOLDERID, FEEDID, GOOGLE_ENTRYURI, OUTLOOK_ENTRYSTART, GOOGLE_ENTRY_NAME, EXTERNAL_SYNC_TAG) VALUES (@OUTLOOK_ENTRYID,@OUTLOOK_LASTUPDATE,@GOOGLE_ENTRYID,@GOOGLE_LASTUPDATE,@GOOGLE_SOURCE,@OUTLOOK_FOLDERID,@FEEDID,@GOOGLE_ENTRYURI, @OUTLOOK_ENTRYSTART, @GOOGLE_ENTRY_NAME, @EXTERNAL_SYNC_TAG)";
                using(SQLiteCommand command=new SQLiteCommand(queryString,(SQLiteConnection)conn)) {
                    command.Parameters.AddWithValue("@OUTLOOK_ENTRYID",syncEntry.OUTLOOK_ENTRYID);
                    command.Parameters.AddWithValue("@OUTLOOK_LASTUPDATE",syncEntry.OUTLOOK_LASTUPDATE.Ticks);
                    command.Parameters.AddWithValue("@GOOGLE_ENTRYID",syncEntry.GOOGLE_ENTRYID);
                    command.Parameters.AddWithValue("@GOOGLE_LASTUPDATE",syncEntry.GOOGLE_LASTUPDATE.Ticks);
                    command.Parameters.AddWithValue("@GOOGLE_SOURCE",syncEntry.GOOGLE_SOURCE);
                    command.Parameters.AddWithValue("@OUTLOOK_FOLDERID",syncEntry.OUTLOOK_FOLDERID);
                    command.Parameters.AddWithValue("@FEEDID",syncEntry.FEEDID);
                    command.Parameters.AddWithValue("@GOOGLE_ENTRYURI",syncEntry.GOOGLE_ENTRYURI);
                    command.Parameters.AddWithValue("@OUTLOOK_ENTRYSTART",syncEntry.OUTLOOK_ENTRYSTART.Ticks);
                    command.Parameters.AddWithValue("@GOOGLE_ENTRY_NAME",syncEntry.GOOGLE_ENTRY_NAME);
                    command.Parameters.AddWithValue("@EXTERNAL_SYNC_TAG",syncEntry.EXTERNAL_SYNC_TAG);
                    int rows=command.ExecuteNonQuery();
                }
            }
            // The ID is read back as the largest ID in the table. SQLite gives a new INTEGER
            // PRIMARY KEY row a key above the current maximum, so this is the row just inserted.
            syncEntry.ID=GetLastSequenceId();
        }
        /// <summary>
        /// Single entry point for saving: FEEDID is required, and ID decides between updating the
        /// stored row and inserting a new one. After an insert the entry carries its new ID, so
        /// saving it again updates it instead of inserting it.
        /// </summary>
        public void Set(SyncEntry syncEntry,bool autoReplace=true) {
            // Update's WHERE clause and the feed-scoped lookups compare FEEDID with =, which never
            // matches a null, so such a row could not be found again by feed.
            if(syncEntry.FEEDID == null) {
                throw new Exception("Sync entry missing feed id");
            }
            // The SyncEntry constructor sets ID to -1; rows loaded by ToSyncEntry carry their
            // stored key.
            if(syncEntry.ID > -1) {
                Update(syncEntry);
            }
            else {
                Insert(syncEntry,autoReplace);
            }
        }
        /// <summary>
        /// warning this is creating new time objects from the stored Ticks in the SyncEntity.
        /// </summary>
        public SyncEntry ToSyncEntry(DataRow dataRow) {
            // Builds an entry from one row returned by Query. Null string columns come back as
            // DBNull, whose ToString gives an empty string. Loaded entries therefore hold "" where
            // a fresh SyncEntry holds null, for example in OUTLOOK_FOLDERID and FEEDID.
            SyncEntry syncEntry= new SyncEntry();
            syncEntry.OUTLOOK_ENTRYID=dataRow["OUTLOOK_ENTRYID"].ToString();//we want this to remain a string so we can remove/add and do equality compares
            syncEntry.OUTLOOK_LASTUPDATE=new DateTime(Convert.ToInt64(dataRow["OUTLOOK_LASTUPDATE"].ToString()));
            // Only this date is checked for an empty value, because rows in files that received
            // the column through the constructor's ALTER TABLE hold null in it; such entries keep
            // DateTime.MinValue.
            if(!string.IsNullOrEmpty(dataRow["OUTLOOK_ENTRYSTART"].ToString()))
                syncEntry.OUTLOOK_ENTRYSTART=new DateTime(Convert.ToInt64(dataRow["OUTLOOK_ENTRYSTART"].ToString()));
            syncEntry.GOOGLE_ENTRYURI=dataRow["GOOGLE_ENTRYURI"].ToString();//we want this to remain a string so we can remove/add and do equality compares
            syncEntry.GOOGLE_ENTRYID=dataRow["GOOGLE_ENTRYID"].ToString(); //we want this to remain a string so we can remove/add and do equality compares
            syncEntry.GOOGLE_LASTUPDATE=new DateTime(Convert.ToInt64(dataRow["GOOGLE_LASTUPDATE"].ToString()));
            syncEntry.GOOGLE_SOURCE=dataRow["GOOGLE_SOURCE"].ToString();  //we want this to remain a string so we can remove/add and do equality compares
            syncEntry.GOOGLE_ENTRY_NAME=dataRow["GOOGLE_ENTRY_NAME"].ToString();
            syncEntry.OUTLOOK_FOLDERID=dataRow["OUTLOOK_FOLDERID"].ToString();
            syncEntry.EXTERNAL_SYNC_TAG=dataRow["EXTERNAL_SYNC_TAG"].ToString();
            syncEntry.FEEDID=dataRow["FEEDID"].ToString();
            // System.Data.SQLite returns an INTEGER column as Int64, so the unboxing cast to long
            // matches.
            syncEntry.ID=(long)dataRow["ID"];
            return syncEntry;
        }
        /// <summary>
        /// Looks up one row by primary key, but only within the given feed. It returns null when
        /// the ID belongs to another feed or does not exist.
        /// </summary>
        public SyncEntry GetEntry(long entryId,string feedId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@ID",entryId);
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE ID = @ID and FEEDID = @FEEDID",parms);
            if(rows == null || rows.Length == 0) {
                return null;
            }
            return ToSyncEntry(rows[0]);
        }
        /// <summary>
        /// Unescapes googleId the same way Insert and Update do before comparing, so the escaped
        /// and the unescaped form find the same row. When several rows match, only the first one
        /// returned is used; null means none matched.
        /// </summary>
        public SyncEntry FindByGoogleID(string feedId,string googleId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@GOOGLE_ENTRYID",Uri.UnescapeDataString(googleId));
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE GOOGLE_ENTRYID = @GOOGLE_ENTRYID AND FEEDID = @FEEDID",parms);
            if(rows == null || rows.Length == 0) {
                return null;
            }
            if(rows == null || rows.Length == 0) {
                return null;
            }
            return ToSyncEntry(rows[0]);
        }
        /// <summary>
        /// Exact match on OUTLOOK_ENTRYID within one feed; it returns the first matching row, or
        /// null.
        /// </summary>
        public SyncEntry FindByOutlookID(string feedId,string outlookId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@OUTLOOK_ENTRYID",outlookId);
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE OUTLOOK_ENTRYID = @OUTLOOK_ENTRYID AND FEEDID = @FEEDID",parms);
            if(rows == null || rows.Length == 0) {
                return null;
            }
            if(rows == null || rows.Length == 0) {
                return null;
            }
            return ToSyncEntry(rows[0]);
        }
        /// <summary>
        /// Narrower form of FindByGoogleID that must also match GOOGLE_SOURCE and OUTLOOK_FOLDERID.
        /// A null argument for either matches no row, since = never matches NULL.
        /// </summary>
        public SyncEntry FindByGoogleID(string feedId,string googleId,string googleSource,string folderId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@GOOGLE_ENTRYID",Uri.UnescapeDataString(googleId));
            parms.Add("@GOOGLE_SOURCE",googleSource);
            parms.Add("@OUTLOOK_FOLDERID",folderId);
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE GOOGLE_ENTRYID = @GOOGLE_ENTRYID AND GOOGLE_SOURCE = @GOOGLE_SOURCE AND OUTLOOK_FOLDERID = @OUTLOOK_FOLDERID AND FEEDID = @FEEDID",parms);
            if(rows == null || rows.Length == 0) {
                return null;
            }
            if(rows == null || rows.Length == 0) {
                return null;
            }
            return ToSyncEntry(rows[0]);
        }
        /// <summary>
        /// Returns the IDs, possibly none, of rows in one feed, source and folder whose
        /// OUTLOOK_ENTRYID contains entryId anywhere. For example, entryId "AB" matches both a
        /// stored "xxAByy" and a stored "AB". A % or _ inside entryId also acts as a LIKE wildcard,
        /// and SQLite's LIKE ignores ASCII case.
        /// </summary>
        public IList<long> FindByRelatedOutlookIDs(string entryId,string googleSource,string folderId,string feedId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@OUTLOOK_ENTRYID","%"+entryId+"%");
            parms.Add("@GOOGLE_SOURCE",googleSource);
            parms.Add("@OUTLOOK_FOLDERID",folderId);
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE OUTLOOK_ENTRYID LIKE @OUTLOOK_ENTRYID AND GOOGLE_SOURCE = @GOOGLE_SOURCE AND OUTLOOK_FOLDERID = @OUTLOOK_FOLDERID AND FEEDID = @FEEDID",parms);
            IList<long> entriesFound=new List<long>();
            foreach(DataRow dataRow in rows) {
                entriesFound.Add((long)dataRow["ID"]);
            }
            return entriesFound;
        }
        /// <summary>
        /// Uses the same filters as FindByRelatedOutlookIDs but requires exact equality on
        /// OUTLOOK_ENTRYID. It returns the first matching entry, or null.
        /// </summary>
        public SyncEntry FindByOutlookGoogleID(string entryId,string googleSource,string folderId,string feedId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@OUTLOOK_ENTRYID",entryId);
            parms.Add("@GOOGLE_SOURCE",googleSource);
            parms.Add("@OUTLOOK_FOLDERID",folderId);
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE OUTLOOK_ENTRYID = @OUTLOOK_ENTRYID AND GOOGLE_SOURCE = @GOOGLE_SOURCE AND OUTLOOK_FOLDERID = @OUTLOOK_FOLDERID AND FEEDID = @FEEDID",parms);
            if(rows == null || rows.Length == 0) {
                return null;
            }
            if(rows == null || rows.Length == 0) {
                return null;
            }
            return ToSyncEntry(rows[0]);
        }
        /// <summary>
        /// Collects the IDs of rows with this OUTLOOK_ENTRYID in every feed; it returns an empty
        /// list, never null, when none match.
        /// </summary>
        public IList<long> FindByEntryID(string entryId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@OUTLOOK_ENTRYID",entryId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE OUTLOOK_ENTRYID = @OUTLOOK_ENTRYID",parms);
            IList<long> entriesFound=new List<long>();
            foreach(DataRow dataRow in rows) {
                entriesFound.Add((long)dataRow["ID"]);
            }
            return entriesFound;
        }
        /// <summary>
        /// Feed-scoped form of the one-argument FindByEntryID.
        /// </summary>
        public IList<long> FindByEntryID(string entryId,string feedId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@OUTLOOK_ENTRYID",entryId);
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE OUTLOOK_ENTRYID = @OUTLOOK_ENTRYID AND FEEDID = @FEEDID",parms);
            IList<long> entriesFound=new List<long>();
            foreach(DataRow dataRow in rows) {
                entriesFound.Add((long)dataRow["ID"]);
            }
            return entriesFound;
        }
        /// <summary>
        /// Compares googleEntryId exactly as given, without the unescaping that FindByGoogleID
        /// applies; Insert passes a value it has already unescaped. Returns every matching ID in
        /// the feed, so Insert can remove all duplicates.
        /// </summary>
        public IList<long> FindByGoogleEntryID(string googleEntryId,string feedId) {
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@GOOGLE_ENTRYID",googleEntryId);
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SYNCENTRY WHERE GOOGLE_ENTRYID = @GOOGLE_ENTRYID AND FEEDID = @FEEDID",parms);
            IList<long> entriesFound=new List<long>();
            foreach(DataRow dataRow in rows) {
                entriesFound.Add((long)dataRow["ID"]);
            }
            return entriesFound;
        }
        /// <summary>
        /// Shared reader for the lookups. It binds each dictionary key as a named parameter, fills
        /// a disconnected DataTable and returns its rows, which stay usable after the connection is
        /// disposed. Every failure is rethrown as SyncTableException.
        /// </summary>
        private DataRow[] Query(string query,Dictionary<string,object> parameters) {
            try {
                using(IDbConnection conn=GetConnection()) {
                    using(SQLiteCommand sqlCmd=new SQLiteCommand(query,(SQLiteConnection)conn)) {
                        foreach(KeyValuePair<string,object> pair in parameters) {
                            sqlCmd.Parameters.AddWithValue(pair.Key,pair.Value);
                        }
                        using(SQLiteDataAdapter sqlAdapter=new SQLiteDataAdapter(sqlCmd)) {
                            DataTable dataTable=new DataTable();
                            sqlAdapter.Fill(dataTable);
                            DataRow[] rows=new DataRow[dataTable.Rows.Count];//nasty kludge required
                            // DataRowCollection can copy itself into an array, which gives the
                            // callers the DataRow[] they iterate.
                            dataTable.Rows.CopyTo(rows,0);
                            return rows;
                        }
                    }
                }
            }
            catch(Exception ex) {
                //need to handle the corrupted file issue and restart
                if(ex.Message.Contains("no such table")||ex.Message.Contains("database disk image is malformed")) {
                    // The using block has already disposed the connection when this runs, so the
                    // file is not held open here. After deletion, the next GetConnection creates a
                    // fresh, empty database, and every stored mapping is gone.
                    File.Delete(m_controlFile);
                }
                // The exception is raised in every case, including after deletion, so the current
                // call still fails.
                throw new SyncTableException("Failure accessing ["+m_controlFile+"].",ex);
            }
        }
        /// <summary>
        /// Loads every entry of one feed into a SyncEntryList, whose Add also indexes by ID. IDs
        /// are primary keys, so the index never sees a duplicate key.
        /// </summary>
        public SyncEntryList GetSyncEntries(string feedId) {
            SyncEntryList syncEntries=new SyncEntryList();
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SyncEntry where FEEDID = @FEEDID",parms);
            foreach(DataRow row in rows) {
                syncEntries.Add(ToSyncEntry(row));
            }
            return syncEntries;
        }
        /// <summary>
        /// Runs the same query as GetSyncEntries but keeps only the IDs.
        /// </summary>
        public List<long> GetSyncEntryIds(string feedId) {
            List<long> entryIds=new List<long>();
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@FEEDID",feedId);
            DataRow[] rows=Query("SELECT * FROM SyncEntry where FEEDID = @FEEDID",parms);
            foreach(DataRow row in rows) {
                entryIds.Add((long)row["ID"]);
            }
            return entryIds;
        }
        /// <summary>
        /// Returns full entries for this OUTLOOK_ENTRYID across all feeds, or an empty list when
        /// none match.
        /// </summary>
        public IList<SyncEntry> GetSyncEntrysByOutlookId(string entryId) {
            IList<SyncEntry> syncEntries=new List<SyncEntry>();
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@OUTLOOK_ENTRYID",entryId);
            DataRow[] rows=Query("SELECT * FROM SyncEntry where OUTLOOK_ENTRYID = @OUTLOOK_ENTRYID",parms);
            foreach(DataRow row in rows) {
                syncEntries.Add(ToSyncEntry(row));
            }
            return syncEntries;
        }
        /// <summary>
        /// Works like GetSyncEntrysByOutlookId but on GOOGLE_ENTRYID, which is compared as given,
        /// without unescaping.
        /// </summary>
        public IList<SyncEntry> GetSyncEntrysByGoogleId(string googleId) {
            IList<SyncEntry> syncEntries=new List<SyncEntry>();
            Dictionary<string,object> parms=new Dictionary<string,object>();
            parms.Add("@GOOGLE_ENTRYID",googleId);
            DataRow[] rows=Query("SELECT * FROM SyncEntry where GOOGLE_ENTRYID = @GOOGLE_ENTRYID",parms);
            foreach(DataRow row in rows) {
                syncEntries.Add(ToSyncEntry(row));
            }
            return syncEntries;
        }
        /// <summary>
        /// Returns an opened connection that the caller must dispose; each operation opens its own.
        /// A missing file is first created with the table, so any call, including the
        /// constructor's, can run on a new path.
        /// </summary>
        private IDbConnection GetConnection() {
            if(!File.Exists(m_controlFile)) {
                CreateDatabase(m_controlFile);
            }
            IDbConnection conn=null;
            SQLiteConnectionStringBuilder connectionStringBuilder=new SQLiteConnectionStringBuilder("Data Source=\""+m_controlFile+"\";Version=3;New=True;");
            conn=new SQLiteConnection(connectionStringBuilder.ConnectionString,true);
            conn.Open();
            return conn;
        }
        /// <summary>
        /// Reads MAX(ID) on a separate connection right after Insert. The value is read with
        /// GetInt32, so returned IDs are limited to the Int32 range.
        /// </summary>
        private int GetLastSequenceId() {
            using(IDbConnection conn=GetConnection()) {
                using(SQLiteCommand lastIDcmd=new SQLiteCommand("SELECT MAX(ID) FROM SyncEntry",(SQLiteConnection)conn)) {
                    DataSet ds=new DataSet();
                    using(SQLiteDataReader reader=lastIDcmd.ExecuteReader()) {
                        if(reader.HasRows&&reader.Read()) {
                            return reader.GetInt32(0);
                        }
                    }
                    return -1;
                }
            }
        }
        /// <summary>
        /// Returns the latest stored GOOGLE_LASTUPDATE for one feed as a DateTime built from ticks.
        /// For a feed with no rows, MAX yields NULL, which IsDBNull catches, and the
        /// DateTime(1970,1,1) fallback is returned.
        /// </summary>
        public DateTime GetLastModifiedGoogleEntry(string feedId) {
            using(IDbConnection conn=GetConnection()) {
                using(SQLiteCommand lastIDcmd=new SQLiteCommand("SELECT MAX(GOOGLE_LASTUPDATE) FROM SyncEntry WHERE FEEDID = @FEEDID",(SQLiteConnection)conn)) {
                    lastIDcmd.Parameters.AddWithValue("@FEEDID",feedId);
                    DataSet ds=new DataSet();
                    using(SQLiteDataReader reader=lastIDcmd.ExecuteReader()) {
                        if(reader.HasRows&&reader.Read()&&!reader.IsDBNull(0)) {
                            return new DateTime(reader.GetInt64(0));
                        }
                    }
                    return new DateTime(1970,01,01);
                }
            }
        }
        /// <summary>
        /// Counterpart of GetLastModifiedGoogleEntry for OUTLOOK_LASTUPDATE, with the same
        /// DateTime(1970,1,1) result for an empty feed.
        /// </summary>
        public DateTime GetLastModifiedOutlookEntry(string feedId) {
            using(IDbConnection conn=GetConnection()) {
                using(SQLiteCommand lastIDcmd=new SQLiteCommand("SELECT MAX(OUTLOOK_LASTUPDATE) FROM SyncEntry WHERE FEEDID = @FEEDID",(SQLiteConnection)conn)) {
                    lastIDcmd.Parameters.AddWithValue("@FEEDID",feedId);
                    DataSet ds=new DataSet();
                    using(SQLiteDataReader reader=lastIDcmd.ExecuteReader()) {
                        if(reader.HasRows&&reader.Read()&&!reader.IsDBNull(0)) {
                            return new DateTime(reader.GetInt64(0));
                        }
                    }
                    return new DateTime(1970,01,01);
                }
            }
        }
    #endregion //sqlite
        /// <summary>
        /// Removes only the first matching row, even when several rows share the identifier, and
        /// compares the id as given, without unescaping. It returns false when nothing matched and
        /// true after deleting one row.
        /// </summary>
        public bool RemoveEntryByGoogleId(string feedId,string googleId) {
            IList<long> foundIds=FindByGoogleEntryID(googleId,feedId);
            if(foundIds == null || !foundIds.Any()) {
                return false;
            }
            RemoveEntry(foundIds.First());
            return true;
        }
        #endregion
    }
}
