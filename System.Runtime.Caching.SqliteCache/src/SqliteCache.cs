namespace System.Runtime.Caching
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Runtime.Serialization;
    using System.Runtime.Serialization.Formatters.Binary;
    using System.Data.SQLite;

    /// <summary>
    /// An ObjectCache that uses System.Data.SQLite for its backing.
    /// </summary>
    public class SqliteCache : ObjectCache, IDisposable
    {
        private SerializationBinder _binder;
        private SQLiteConnection _connection;
        private string _name = "";
        private static int _nameCounter = 1;

        private class LocalCacheBinder : System.Runtime.Serialization.SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                // Same rule as SqliteCacheBinder: the recorded assembly is replaced with this
                // library's assembly before lookup.
                assemblyName = System.Reflection.Assembly.GetAssembly(typeof(SqliteCache.LocalCacheBinder)).FullName;
                return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
            }
        }


        /// <summary>
        /// The default cache partition name
        /// </summary>
        public string DefaultRegion { get; set; }

        /// <summary>
        /// The default policy to use when adding new items
        /// </summary>
        public CacheItemPolicy DefaultPolicy { get; set; }

        /// <summary>
        /// The maximum amount of time to wait when attempting to access a cache item
        /// </summary>
        public TimeSpan AccessTimeout { get; set; }

        /// <summary>
        /// Location of the cache file. 
        /// DO not change this after SqliteCache has been initiated.
        /// </summary>
        /// <remarks>Don't worry about this being non-threadsafe</remarks>
        public string CacheFile { get; set; }

        public string CacheDir => Path.GetDirectoryName(CacheFile);

        /// <summary>
        /// If the cache gets into a bad state its easiest to simply reset the cache
        /// </summary>
        public void ResetCache()
        {
            // Does nothing when the file is absent; any open connection is kept.
            if (File.Exists(CacheFile))
            {
                //close any challenging conenctions
                _connection?.Close();
                // Nulling the field makes the next command open a fresh connection once the file
                // has been deleted and no handle remains on it.
                _connection = null;

                //remove the file
                File.Delete(CacheFile);

                //then re-set the db
                CreateCache();
            }
        }

        /// <summary>
        /// Checks if the cache file exists
        /// </summary>
        /// <returns>returns true if the cache file already exists</returns>
        private bool CacheExists()
        {
            return File.Exists(CacheFile);
        }

        /// <summary>
        /// Creates the cache
        /// </summary>
        private void CreateCache()
        {
            // Times and spans go into the long columns as tick counts, and a null region is stored
            // as "".
            ExecCMD(@"CREATE TABLE CACHE (ID integer PRIMARY KEY, [CacheKey] text, CacheValue text, CacheRegion text, ItemAdded long, SlidingExpiration long, AbsoluteExpiration long)");
        }

        /// <summary>
        /// If a clean up is required open connection to Sqlite DB here and return the connection to perform the operation.
        /// </summary>
        /// <returns>Sqlite Connection</returns>
        private SQLiteConnection CreateSqliteContext()
        {
            // One connection is opened lazily and shared by every command until ResetCache or
            // Dispose sets the field back to null.
            if (_connection != null)
                return _connection;

            // True when the file was absent before opening. Together with the rebuild below, it
            // decides whether CreateCache runs.
            var createTable = !CacheExists();

            // Creates any missing folders on the path and does nothing when they already exist.
            if (!string.IsNullOrEmpty(CacheDir))
                Directory.CreateDirectory(CacheDir);
            // WAL journal with synchronous off means SQLite does not wait for writes to reach
            // disk, so the latest commits can be lost on power failure. A file that fails the
            // quick_check below is deleted and rebuilt.
            var connectionString = new SQLiteConnectionStringBuilder
            {
                DataSource = CacheFile,
                JournalMode = SQLiteJournalModeEnum.Wal,
                SyncMode = SynchronizationModes.Off
            };

            // The field must be assigned before any ExecCMD call below, because ExecCMD calls back
            // into this method and relies on the early return to reuse this connection instead of
            // recursing.
            _connection = new SQLiteConnection(connectionString.ToString(), true);
            _connection.Open();


            if (!ExecCMD(@"PRAGMA quick_check"))
            {
                _connection.Close();
                File.Delete(CacheFile);
                // Reopening the same object reuses its connection string, so SQLite creates a new
                // empty file at CacheFile. The flag is set so the table gets created in it.
                _connection.Open();
                createTable = true;
            }

            //create the index
            ExecCMD("CREATE INDEX idx1 ON CACHE(CacheKey, CacheRegion)");

            if (createTable)
            {
                CreateCache();
            }

            return _connection;

        }


        /// <summary>
        /// Remove a single object indexed by the given key from a given cache region
        /// </summary>
        /// <param name="key">Key to object</param>
        /// <param name="regionName">Cache region name where object resides</param>
        /// <returns></returns>
        private object RemoveDb(string key, string regionName = null)
        {
            // The lookup makes deleting a missing entry a no-op. The method always returns null.
            if (GetDb(key, regionName) != null)
            {
                using (var command = CreateSqliteContext().CreateCommand())
                {
                    command.CommandText = "DELETE FROM  CACHE WHERE CacheKey = @CacheKey AND CacheRegion = @CacheRegion";
                    command.Parameters.AddWithValue("@CacheKey", key ?? "");
                    command.Parameters.AddWithValue("@CacheRegion", regionName ?? "");
                    command.ExecuteNonQuery();
                }
            }

            return null;
        }

        /// <summary>
        /// Removes all items from a given cache region
        /// </summary>
        /// <param name="minDate">Minimum date of removal</param>
        /// <param name="regionName">Name of the cache region to clear</param>
        /// <returns>null</returns>
        private object FlushDb(DateTime minDate, string regionName = null)
        {
            using (var command = CreateSqliteContext().CreateCommand())
            {
                // Deletes only within the one region, with null meaning the "" region, and only
                // rows whose last write (local ticks) is strictly earlier than minDate.
                command.CommandText = "DELETE FROM CACHE WHERE ItemAdded < @MinDate AND CacheRegion = @CacheRegion";
                command.Parameters.AddWithValue("@MinDate", minDate.Ticks);
                command.Parameters.AddWithValue("@CacheRegion", regionName ?? "");
                command.ExecuteNonQuery();
            }
            return null;
        }

        /// <summary>
        /// A place to handle performing functions on the Sqlite DB.
        /// Return True or False on success or failure.
        /// </summary>
        /// <param name="cmd">Insert query wrapped in a try-catch for debugging.</param>
        public bool ExecCMD(string cmd)
        {
            try
            {
                using (var command = CreateSqliteContext().CreateCommand())
                {
                    command.CommandText = cmd;
                    command.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception ex)
            {
                // Every failure is swallowed and only traced, so callers must check the return
                // value.
                Trace.TraceWarning(ex.Message);
                return false;
            }

        }


        /// <summary>
        /// Fetch a cached item
        /// </summary>
        /// <param name="key">KEy</param>
        /// <param name="regionName">Cache Region Name</param>
        /// <returns>Reference to the object or null</returns>
        private SqliteCachePayload GetDb(string key, string regionName = null)
        {
            var connection = CreateSqliteContext();
            //https://code.google.com/p/system-data-sqlite/wiki/FAQ#How_do_I_use_a_DataAdapter_with_SQLiteParameters?
            // +CacheValue has no declared type, so a value SetDb stored as a blob comes back as
            // its bytes, not as text.
            using (var adapter = new SQLiteDataAdapter("SELECT *, +CacheValue AS StoredValue FROM CACHE WHERE CacheKey = @CacheKey AND CacheRegion = @CacheRegion", connection))
            {
                // A null region is queried as an empty string, matching SetDb, which stores a null
                // region as "".
                adapter.SelectCommand.Parameters.AddWithValue("@CacheKey", key ?? "");
                adapter.SelectCommand.Parameters.AddWithValue("@CacheRegion", regionName ?? "");

                var dataTable = new DataTable();
                adapter.Fill(dataTable);

                if (dataTable.Rows.Count == 0)
                {
                    return null;
                }

                // Only the first matching row is read. SetDb updates rather than inserts when the
                // key already exists. Bytes are an object SetDb serialized.
                var value = dataTable.Rows[0]["StoredValue"];
                if (value is byte[] bytes)
                    value = new BinaryFormatter { Binder = _binder }.Deserialize(new MemoryStream(bytes));
                var payload = new SqliteCachePayload(value);

                var policy = new CacheItemPolicy();

                // Initializer order matters here. SlidingExpiration is set first, because its
                // setter replaces AbsoluteExpiration with now plus the span whenever that span
                // is positive; the stored AbsoluteExpiration is assigned after it.
                payload.Policy = new SerializableCacheItemPolicy(policy)
                {
                    SlidingExpiration = new TimeSpan((long)dataTable.Rows[0]["SlidingExpiration"]),
                    AbsoluteExpiration = new DateTimeOffset((long)dataTable.Rows[0]["AbsoluteExpiration"], new TimeSpan(0))
                };

                return payload;
            }


        }

        /// <summary>
        /// Gets all keys in a certain cache region
        /// </summary>
        /// <param name="regionName">NTame of the cache region to get keys to</param>
        /// <returns>List of keys</returns>
        private List<string> GetDbKeys(string regionName = null)
        {
            var conn = CreateSqliteContext();
            //https://code.google.com/p/system-data-sqlite/wiki/FAQ#How_do_I_use_a_DataAdapter_with_SQLiteParameters?
            using (var dot = new SQLiteDataAdapter("SELECT [CacheKey] FROM CACHE WHERE CacheRegion = @CacheRegion", conn))
            {
                dot.SelectCommand.Parameters.AddWithValue("@CacheRegion", regionName ?? "");

                var dt = new DataTable();
                dot.Fill(dt);


                var keys = new List<string>();
                // An empty region gives an empty list, never null.
                if (dt.Rows.Count == 0)
                {
                    return keys;
                }

                foreach (DataRow row in dt.Rows)
                    keys.Add(row[0] as string);

                return keys;
            }

        }


        /// <summary>
        /// Sets a cache item in the database
        /// </summary>
        /// <param name="key">Key</param>
        /// <param name="payload">Value + meta wrapped in a payload object</param>
        /// <param name="regionName">Name of the cache region name</param>
        private void SetDb(string key, SqliteCachePayload payload, string regionName = null)
        {
            var conn = CreateSqliteContext();
            var cmdText = (string)null;
            // Decides between UPDATE and INSERT, which keeps one row per key and region. This
            // lookup runs before the transaction begins.
            if (Contains(key, regionName))
            {
                //https://code.google.com/p/system-data-sqlite/wiki/FAQ#How_do_I_use_a_DataAdapter_with_SQLiteParameters?
                cmdText = string.Format(@"UPDATE Cache SET CacheValue = :{0}, ItemAdded = :{1}, SlidingExpiration = :{2}, AbsoluteExpiration = :{3} WHERE CacheKey = :{4} AND CacheRegion = :{5}"
                    , "CacheValue", "ItemAdded", "SlidingExpiration", "AbsoluteExpiration", "CacheKey", "CacheRegion");
            }
            else
            {
                //https://code.google.com/p/system-data-sqlite/wiki/FAQ#How_do_I_use_a_DataAdapter_with_SQLiteParameters?
                cmdText = string.Format(@"INSERT INTO Cache (CacheKey, CacheValue, CacheRegion, ItemAdded, SlidingExpiration, AbsoluteExpiration) VALUES (?, ?, ?, ?, ?, ?)"
                    , "CacheKey", "CacheValue", "CacheRegion", "ItemAdded", "SlidingExpiration", "AbsoluteExpiration");
            }

            // A string is stored as text and any other object as its serialized bytes, which
            // GetDb turns back into the object.
            var value = payload.Payload;
            if (value != null && !(value is string))
            {
                var stream = new MemoryStream();
                new BinaryFormatter().Serialize(stream, value);
                value = stream.ToArray();
            }

            using (var transaction = conn.BeginTransaction())
            {
                using (SQLiteCommand command = new SQLiteCommand(cmdText, conn, transaction))
                {
                    // UPDATE binds its :Name parameters by name, but INSERT binds its ? markers by
                    // position. These Adds must therefore stay in the INSERT column order: key,
                    // value, region, added, sliding, absolute.
                    SQLiteParameter paramKey = new SQLiteParameter("CacheKey", DbType.String) { Value = key };
                    SQLiteParameter paramValue = new SQLiteParameter("CacheValue", value is byte[] ? DbType.Binary : DbType.String) { Value = value };
                    SQLiteParameter paramRegion = new SQLiteParameter("CacheRegion", DbType.String) { Value = regionName ?? "" };
                    // This is set on every write, UPDATE included, so Flush compares against the
                    // last write time. A sliding refresh in Get counts as a write too.
                    SQLiteParameter paramAdded = new SQLiteParameter("ItemAdded", DbType.Int64) { Value = DateTime.Now.Ticks };
                    SQLiteParameter paramSlidingExpiration = new SQLiteParameter("SlidingExpiration", DbType.Int64) { Value = payload.Policy.SlidingExpiration.Ticks };
                    SQLiteParameter paramAbsoluteExpiration = new SQLiteParameter("AbsoluteExpiration", DbType.Int64) { Value = payload.Policy.AbsoluteExpiration.UtcTicks };

                    command.Parameters.Add(paramKey);
                    command.Parameters.Add(paramValue);
                    command.Parameters.Add(paramRegion);
                    command.Parameters.Add(paramAdded);
                    command.Parameters.Add(paramSlidingExpiration);
                    command.Parameters.Add(paramAbsoluteExpiration);

                    command.ExecuteNonQuery();
                }
                transaction.Commit();
            }

        }
        #region optional stuff for memory tracking

        /// <summary>
        /// An event that fires when the max cache size is reached
        /// </summary>
        public event EventHandler<SqliteCacheEventArgs> MaxCacheSizeReached = delegate { };
        #endregion

        #region constructors

        /// <summary>
        /// Initializes a new instance of SqliteCache
        /// </summary>
        /// <param name="cachePath">A path that will point to the Sqlite3 db file on disk</param>
        public SqliteCache(string cachePath)
        {
            //extended to give a cache a unique name
            _name = "SqliteCache_" + _nameCounter;
            // Successive instances built with this constructor are named SqliteCache_1,
            // SqliteCache_2 and so on. The other constructors leave Name empty.
            _nameCounter++;

            _binder = new SqliteCacheBinder();
            DefaultRegion = null;
            DefaultPolicy = new CacheItemPolicy();
            AccessTimeout = new TimeSpan();

            CacheFile = cachePath;
        }

        /// <summary>
        /// Initializes a new instance of SqliteCache
        /// </summary>
        /// <param name="binder">A type binder that can bind in the appropriate .Net type for this object</param>
        public SqliteCache(SerializationBinder binder)
        {
            _binder = binder;
        }

        /// <summary>
        /// Initializes a new instance of SqliteCache
        /// </summary>
        /// <param name="cacheFile">Path to the target db file</param>
        /// <param name="binder">A type binder that can bind in the appropriate .Net type for this object</param>
        public SqliteCache(string cacheFile, SerializationBinder binder)
        {
            CacheFile = cacheFile;
            _binder = binder;
            DefaultPolicy = new CacheItemPolicy();
        }

        #endregion




        /// <summary>
        /// Removes cached items added before now from a cache region.
        /// Note: .NET 4.0 Cache Provder specs says this is an API that is specific to the implementation.
        /// </summary>
        public void Flush(string regionName = null)
        {
            // Removes every entry in the region that was last written before this instant.
            Flush(DateTime.Now, regionName);
        }

        /// <summary>
        /// Removes cached items added before a given date from a cache region.
        /// Note: .NET 4.0 Cache Provder specs says this is an API that is specific to the implementation.
        /// </summary>
        /// <param name="minDate">Min Date of cache items</param>
        /// <param name="regionName">Cache region to flush</param>
        public void Flush(DateTime minDate, string regionName = null)
        {
            FlushDb(minDate, regionName);
        }

        /// <summary>
        /// Get Cache Item Policy
        /// Note: .NET 4.0 Cache Provder specs says this is an API that is specific to the implementation.
        /// </summary>
        /// <param name="key">KEy to check Policy of</param>
        /// <param name="regionName">Optional cache region name</param>
        /// <returns>Value indicating the policy for key/regionName pair</returns>
        public CacheItemPolicy GetPolicy(string key, string regionName = null)
        {
            var policy = new CacheItemPolicy();
            var result = GetDb(key, regionName);
            if (result != null)
            {
                try
                {
                    policy.SlidingExpiration = result.Policy.SlidingExpiration;
                    policy.AbsoluteExpiration = result.Policy.AbsoluteExpiration;
                }
                catch (Exception)
                {
                    //this item might not be cached
                }
            }
            return policy;
        }

        /// <summary>
        /// Return a list of all keys in a named cache region.
        /// Note: .NET 4.0 Cache Provder specs says this is an API that is specific to the implementation.
        /// </summary>
        /// <param name="regionName">Cache region name. If this is null or empty then the default region is used</param>
        /// <returns>Array of keys</returns>
        public string[] GetKeys(string regionName = null)
        {
            var region = "";
            // Null and empty both mean the "" region, where entries stored with a null region
            // live.
            if (!String.IsNullOrEmpty(regionName))
            {
                region = regionName;
            }

            return GetDbKeys(region).ToArray();
        }

        /// <summary>
        /// Stores a key/value pair in the cache unless the key exists, and returns the entry that exists, if any
        /// </summary>
        /// <param name="key">A key to use for storage and retrieval</param>
        /// <param name="value">The value to cache against that key</param>
        /// <param name="policy">Cache Policy to apply on this cacheItem. Remember that .NET ignores settings such as Priority.</param>
        /// <param name="regionName">The name of a cache region in which to store the key/value pair</param>
        /// <returns>The previously cached value or null</returns>
        public override object AddOrGetExisting(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            // An entry that exists and has not expired is kept and its value returned; otherwise
            // the new value is stored and null is returned.
            var oldValue = Get(key, regionName);
            var serializablePolicy = new SerializableCacheItemPolicy(policy);
            var payload = new SqliteCachePayload(value, serializablePolicy);
            if (oldValue == null)
                SetDb(key, payload, regionName);

            return oldValue;
        }

        public override CacheItem AddOrGetExisting(CacheItem value, CacheItemPolicy policy)
        {
            var existing = AddOrGetExisting(value.Key, value.Value, policy, value.RegionName);
            CacheItem result = null;
            if (existing != null)
            {
                result = new CacheItem(value.Key)
                {
                    Value = existing,
                    RegionName = value.RegionName
                };
            }
            return result;
        }

        /// <summary>
        /// Add such that values in this instance of the cache expire after a certain time has elapsed
        /// </summary>
        /// <param name="key">The key used for reference to the cache item</param>
        /// <param name="value">Value to cache</param>
        /// <param name="absoluteExpiration">The time at which the cache entry should be removed</param>
        /// <param name="regionName">The name of the cache region in which to store the key/value pair</param>
        /// <returns>The previously cached value or null</returns>
        public override object AddOrGetExisting(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            var policy = new CacheItemPolicy();
            policy.AbsoluteExpiration = absoluteExpiration;
            return AddOrGetExisting(key, value, policy, regionName);
        }

        /// <summary>
        /// Checks to see if a key exists in the cache
        /// </summary>
        /// <param name="key">The key to be found in the cache</param>
        /// <param name="regionName">Region in cache to use. Required if this instance also uses regions.</param>
        /// <returns>Whether or not the key is in the cache</returns>
        public override bool Contains(string key, string regionName = null)
        {
            return GetDb(key, regionName) != null;
        }

        /// <summary>
        /// Change monitors are not supported by this cache.
        /// </summary>
        /// <param name="keys">A collection of keys to monitor</param>
        /// <param name="regionName">Cache region in which to find keys or leave blank for the default region</param>
        /// <returns>CacheEntryChangeMonitor object</returns>
        /// <exception cref="NotSupportedException"></exception>
        public override CacheEntryChangeMonitor CreateCacheEntryChangeMonitor(IEnumerable<string> keys, string regionName = null)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Gets the default capabilites for the cache
        /// Note: .NET 4.0 Cache Provder specs says this is an API that is specific to the implementation.
        /// </summary>
        public override DefaultCacheCapabilities DefaultCacheCapabilities
        {
            get { 
                // Only absolute and sliding expiry and regions are advertised; change monitors
                // throw NotSupportedException.
                return DefaultCacheCapabilities.AbsoluteExpirations | DefaultCacheCapabilities.SlidingExpirations | DefaultCacheCapabilities.CacheRegions;
            }
        }

        /// <summary>
        /// Gets a cache item from the cache
        /// </summary>
        /// <param name="key">An ID of a cache item to fetch</param>
        /// <param name="regionName">Optional region to use for caching</param>
        /// <returns>A reference to the cached object</returns>
        public override object Get(string key, string regionName = null)
        {
            var result = GetDb(key, regionName);
            if (result != null)
            {

                // DateTime.Now converts implicitly to a DateTimeOffset with the local offset for
                // this comparison. An expired entry yields null and its row is deleted; a failed
                // delete is swallowed, so the caller still gets null.
                if (result.Policy.AbsoluteExpiration < DateTime.Now)
                {
                    result.Payload = null;
                    try
                    {
                        RemoveDb(key, regionName);
                    }
                    catch (Exception)
                    {
                        // ignore errors due to race condition
                    }
                }
                else if (result.Policy.SlidingExpiration > new TimeSpan())
                {
                    // A sliding entry is pushed out by its span on every read and written back,
                    // which also refreshes ItemAdded.
                    result.Policy.AbsoluteExpiration = DateTime.Now.Add(result.Policy.SlidingExpiration);
                    SetDb(key, result, regionName);
                }
            }
            else
            {
                RemoveDb(key, regionName);
                // A missing key yields null through a placeholder payload.
                result = new SqliteCachePayload(null);
            }
            return result.Payload;
        }

        /// <summary>
        /// Gets a cache item from the cache
        /// </summary>
        /// <param name="key">An ID of a cache item to fetch</param>
        /// <param name="regionName">Optional region to use for caching</param>
        /// <returns>A cacheItem object</returns>
        public override CacheItem GetCacheItem(string key, string regionName = null)
        {
            // Always returns a CacheItem; a missing or expired entry gives one whose Value is
            // null.
            var value = Get(key, regionName);
            return new CacheItem(key) { Value = value, RegionName = regionName };
        }

        /// <summary>
        /// Counts the cached entries in a region
        /// Note: .NET 4.0 Cache Provder specs says this is an API that is specific to the implementation.
        /// </summary>
        /// <param name="regionName">Optional region name</param>
        /// <returns>Count of items in cache</returns>
        public override long GetCount(string regionName = null)
        {
            // Counts stored rows, including entries past their expiry that no Get has removed yet.
            if (regionName == null) { regionName = ""; }
            return GetDbKeys(regionName).Count;
        }



        /// <summary>
        /// Enumerates the collection of all cached entries
        /// Note: .NET 4.0 Cache Provder specs says this is an API that is specific to the implementation.
        /// </summary>
        /// <param name="regionName">An optional region name to get entries from</param>
        /// <returns>An enumerator containing all cached entries</returns>
        /// <remarks>
        /// This doesn't seem to be used by .Net 4 MemoryCache, but keeping for compatibility
        /// </remarks>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator(string regionName = null)
        {
            var results = new List<KeyValuePair<string, object>>();

            // Each value goes through Get. Expired entries therefore come back as null and are
            // deleted, and sliding entries get their expiry extended during enumeration.
            var keys = GetDbKeys(regionName);
            foreach (var key in keys)
            {
                results.Add(new KeyValuePair<string, object>(key, Get(key, regionName)));
            }
            return results.GetEnumerator();
        }

        protected override IEnumerator<KeyValuePair<string, object>> GetEnumerator()
        {
            return GetEnumerator((string)null);
        }



        /// <summary>
        /// Gets multiple values from the cache
        /// </summary>
        /// <param name="keys">Keys to pull, note they don't need to exist</param>
        /// <param name="regionName">Optional region to use for caching</param>
        /// <returns></returns>
        public override IDictionary<string, object> GetValues(IEnumerable<string> keys, string regionName = null)
        {
            var result = new Dictionary<string, object>();
            // Keys that don't exist map to null. A repeated key just overwrites the same
            // dictionary slot.
            foreach (var key in keys)
            {
                result[key] = Get(key, regionName);
            }
            return result;
        }


        /// <summary>
        /// Gets the name of the cache
        /// </summary>
        public override string Name
        {
            get { return _name; }
        }



        /// <summary>
        /// Removes values from the cache based off their keys
        /// </summary>
        /// <param name="key">An ID of a cache item to delete</param>
        /// <param name="regionName">Optional region to use for caching</param>
        /// <returns></returns>
        public override object Remove(string key, string regionName = null)
        {
            // Always returns null, not the removed value.
            if (Contains(key, regionName)) { RemoveDb(key, regionName); }
            return null;
        }


        /// <summary>
        /// Inserts a new entry into the cache, overwriting any existing item
        /// </summary>
        /// <param name="key">Key to index new cache object</param>
        /// <param name="value">Value to add to the cache</param>
        /// <param name="policy">Policy that dictates the behvaior of this cache item</param>
        /// <param name="regionName">Optional Region name where to insert this object</param>
        public override void Set(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            // Writes whether or not the key exists; Add and AddOrGetExisting keep an existing entry.
            SetDb(key, new SqliteCachePayload(value, new SerializableCacheItemPolicy(policy)), regionName);
        }


        public override void Set(CacheItem item, CacheItemPolicy policy)
        {
            // Overwrites an existing entry, as the overload above does.
            Set(item.Key, item.Value, policy, item.RegionName);
        }


        public override void Set( string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            // Overwrites an existing entry, as the overload above does.
            Set( key, value, new CacheItemPolicy { AbsoluteExpiration = absoluteExpiration }, regionName);
        }


        /// <summary>
        /// Provides a dictionary like interface to the cache
        /// </summary>
        /// <param name="key">An ID of a cache item</param>
        /// <returns>Returns a reference to the cached object</returns>
        public override object this[string key]
        {
            // DefaultRegion is null unless set, which maps to the "" region.
            get { return Get(key, DefaultRegion); }
            set { Set(key, value, DefaultPolicy, DefaultRegion); }
        }

        /// <summary>
        /// Cleanup if connection is not null.
        /// THIS MUST BE CALLED BEFORE THE OS HALTS. 
        /// </summary>
        public void Dispose()
        {

            //close the connection if not null
            _connection?.Close();

            // The instance stays usable after Dispose, because the next call sees a null field and
            // opens a new connection.
            _connection = null;
        }
    }

    public sealed class SqliteCacheBinder : System.Runtime.Serialization.SerializationBinder
    {
        /// <summary>
        /// Controls the binding of a serialized object to a type.
        /// </summary>
        /// <param name="assemblyName">Specifies the assembly name of the serialized object.</param>
        /// <param name="typeName">Specifies the type name of the serialized object.</param>
        /// <returns>The agent to be put in instance of type specified</returns>
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Ignores the assembly recorded in the stream and looks the type up in the assembly
            // holding this binder. A type not defined there makes Type.GetType return null.
            assemblyName = Assembly.GetExecutingAssembly().FullName;
            return Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
        }
    }

    public class SqliteCacheEventArgs : EventArgs
    {
        public long CurrentCacheSize { get; private set; }
        public long MaxCacheSize { get; private set; }

        public SqliteCacheEventArgs(long currentSize, long maxSize)
        {
            CurrentCacheSize = currentSize;
            MaxCacheSize = maxSize;
        }
    }

    [Serializable()]
    class SqliteCachePayload
    {
        public object Payload
        {
            get;
            set;
        }

        public SerializableCacheItemPolicy Policy
        {
            get;
            set;
        }

        public SqliteCachePayload(object payload)
        {
            Payload = payload;
            // GetDb replaces this policy right after construction. Get uses it for a miss, where
            // only the null payload is returned.
            Policy = new SerializableCacheItemPolicy
            {
                AbsoluteExpiration = DateTime.Now.AddYears(10)
            };
        }

        public SqliteCachePayload(object payload, SerializableCacheItemPolicy policy)
        {
            Payload = payload;
            Policy = policy;
        }
    }


    /// <summary>
    /// CacheItemPolicy could not be binary serialized, so this class was born
    /// </summary>
    [Serializable()]
    public class SerializableCacheItemPolicy
    {
        TimeSpan _slidingExpiration;
        public DateTimeOffset AbsoluteExpiration { get; set; }
        public TimeSpan SlidingExpiration
        {
            get
            {
                return _slidingExpiration;
            }
            set
            {
                _slidingExpiration = value;
                // Assigning a positive span recomputes the absolute time; for example, 30 minutes
                // set at 09:00 gives 09:30. A zero or negative span leaves AbsoluteExpiration as
                // it was.
                if (_slidingExpiration > new TimeSpan(0)) { AbsoluteExpiration = DateTimeOffset.Now.Add(_slidingExpiration); }
            }
        } //work around to be able to expose interface semantics, which are that you only set one and the abs value is calculated internally

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableCacheItemPolicy"/> class.
        /// </summary>
        /// <param name="policy">The policy.</param>
        public SerializableCacheItemPolicy(CacheItemPolicy policy)
        {
            // Absolute is copied before sliding so that a positive sliding span wins. A default
            // CacheItemPolicy gives DateTimeOffset.MaxValue (3155378975999999999 ticks, which fits
            // the long column) and zero sliding.
            AbsoluteExpiration = policy.AbsoluteExpiration;
            SlidingExpiration = policy.SlidingExpiration;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SerializableCacheItemPolicy"/> class.
        /// </summary>
        public SerializableCacheItemPolicy()
        {
            SlidingExpiration = new TimeSpan(0);
        }

    }
}
