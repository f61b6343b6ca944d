using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography;

namespace ObjectCache
{
    /// <summary>
    /// Allows access to both SqliteCache and FileCache
    /// </summary>
    internal class CacheProxy : IDisposable
    {
        #region Fields

        /// <summary>
        /// Exactly one of the two stores is set, depending on which constructor ran. Every member
        /// tests _sqlCache first and otherwise uses _fileCache, so the store that is not set is
        /// never touched.
        /// </summary>
        private FileCache _fileCache;
        private SqliteCache _sqlCache;
        private System.Runtime.Caching.ObjectCache _objectCache;
        #endregion

        #region Construction
        /// <summary>
        /// Sqlite cache
        /// </summary>
        /// <param name="cache"></param>
        public CacheProxy(SqliteCache cache)
        {
            _objectCache = cache;
            _sqlCache = cache;
        }
        /// <summary>
        /// File cache.
        /// </summary>
        /// <param name="cache"></param>
        public CacheProxy(FileCache cache)
        {
            _objectCache = cache;
            _fileCache = cache;
        }
        #endregion

        #region Events

        #endregion

        #region Properties


        /// <summary>
        /// In file mode there is no single cache file, so the getter returns the cache directory
        /// instead. The setter ignores the value in file mode.
        /// </summary>
        public string CacheFile {
            get {
                if (_sqlCache != null) // If we are using sqlite mode, the path here is the the file to the db.
                    return _sqlCache.CacheFile;
                else
                    return _fileCache.CacheDir;
            }
            set {
                if (_sqlCache != null) // If we are using sqlite mode, the path here is the the file to the db.
                    _sqlCache.CacheFile = value;
            }
        }

        /// <summary>
        /// In sqlite mode this is the directory the sqlite store reports, not the database file
        /// path that CacheFile returns.
        /// </summary>
        public string CacheDir {
            get {
                if (_sqlCache != null) // If we are using sqlite mode, the path here is the the file to the db.
                    return _sqlCache.CacheDir;
                else
                    return _fileCache.CacheDir;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Resets the state of the sqlite cache by clearing all known values. This is the preferred method
        /// for clearing the cache.
        /// </summary>
        public void ResetCache()
        {
            // Only the sqlite store is cleared here. In file mode this call returns without
            // touching anything on disk.
            if (_sqlCache != null)
                _sqlCache.ResetCache();

        }

        /// <summary>
        /// This method removes old items from the cache that are past their expiration. The cache service will
        /// call this method periodically if so specified in the constructor.
        /// </summary>
        /// <param name="regionName"></param>
        public void Flush(string regionName = null)
        {
            // Both overloads pass the region straight through. A null region flushes whatever the
            // chosen store treats as its default scope.
            if (_sqlCache != null)
                _sqlCache.Flush(regionName);
            else
                _fileCache.Flush(regionName);
        }

        /// <summary>
        /// THis method removes old items that were placed in the cache since a specific date/time. The cache service 
        /// will call this method perodically if specified in the constructor.
        /// </summary>
        /// <param name="minDate">The oldest value in the cache in terms of DateTime</param>
        /// <param name="regionName"></param>
        public void Flush(DateTime minDate, string regionName = null)
        {
            if (_sqlCache != null)
                _sqlCache.Flush(minDate, regionName);
            else
                _fileCache.Flush(minDate, regionName);
        }

        public CacheItemPolicy GetPolicy(string key, string regionName = null)
        {
            // The returned policy comes from the active store. This proxy neither creates nor
            // alters it.
            if (_sqlCache != null)
                return _sqlCache.GetPolicy(key, regionName);
            else
                return _fileCache.GetPolicy(key, regionName);
        }

        /// <summary>
        /// There is a potential to overlap keys if multiple regions are used simulataneously. To avoid this possibility, you should
        /// set UseUniqueGlobalKeys = True on the FileCacheService and always pass region names to the methods that take them.
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public string[] GetKeys(string regionName = null)
        {
            // FileCache returns an enumerable of keys, which is copied into an array so that both
            // modes return the same type.
            if (_sqlCache != null)
                return _sqlCache.GetKeys(regionName);
            else
                return _fileCache.GetKeys(regionName).ToArray();
        }
        #endregion

        #region ObjectCache Implementation
        /// <summary>
        /// Inserts a cache entry into the cache if it does not exist. If the cache entry already exists, the existing entry is returned.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="policy"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public object AddOrGetExisting(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            // The add-or-get semantics belong to the chosen store. This proxy only decides which
            // store receives the call.
            if (_sqlCache != null)
                return _sqlCache.AddOrGetExisting(key, value, policy, regionName);
            else
                return _fileCache.AddOrGetExisting(key, value, policy, regionName);
        }

        /// <summary>
        /// Inserts a cache entry into the cache if it does not exist. If the cache entry already exists, the existing entry is returned.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="policy"></param>
        /// <returns></returns>
        public CacheItem AddOrGetExisting(CacheItem value, CacheItemPolicy policy)
        {
            if (_sqlCache != null)
                return _sqlCache.AddOrGetExisting(value, policy);
            else
                return _fileCache.AddOrGetExisting(value, policy);
        }

        /// <summary>
        /// Atomically adds a key/value pair to the cache if the key does not already exist.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="absoluteExpiration"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public object AddOrGetExisting(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.AddOrGetExisting(key, value, absoluteExpiration, regionName);
            else
                return _fileCache.AddOrGetExisting(key, value, absoluteExpiration, regionName);
        }

        /// <summary>
        /// Sets the item if the key does not exist. If the key already exists, no inesrtion occurs and false is returned.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="absoluteExpiration"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool Add(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.Add(key, value, absoluteExpiration, regionName);
            else
                return _fileCache.Add(key, value, absoluteExpiration, regionName);
        }

        /// <summary>
        /// Determines whether a cache entry exists in the cache.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public bool Contains(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.Contains(key, regionName);
            else
                return _fileCache.Contains(key, regionName);
        }

        /// <summary>
        /// Please see Microsoft Extenstions docs for details on this method
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public CacheEntryChangeMonitor CreateCacheEntryChangeMonitor(IEnumerable<string> keys, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.CreateCacheEntryChangeMonitor(keys, regionName);
            else
                return _fileCache.CreateCacheEntryChangeMonitor(keys, regionName);
        }

        /// <summary>
        /// See Microsoft extensions docs for details
        /// </summary>
        public DefaultCacheCapabilities DefaultCacheCapabilities {
            get {
                if (_sqlCache != null)
                    return _sqlCache.DefaultCacheCapabilities;
                else
                    return _fileCache.DefaultCacheCapabilities;
            }
        }

        /// <summary>
        /// Returns an object from the cache based on key and region. Null if not present.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public object Get(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.Get(key, regionName);
            else
                return _fileCache.Get(key, regionName);
        }

        /// <summary>
        /// Returns an object from the cache based on key and region. Null if not present.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public CacheItem GetCacheItem(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetCacheItem(key, regionName);
            else
                return _fileCache.GetCacheItem(key, regionName);
        }

        /// <summary>
        /// Returns the number of entries in the cache.
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public long GetCount(string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetCount(regionName);
            else
                return _fileCache.GetCount(regionName);
        }

        /// <summary>
        /// Returns an enumerator collection for the cache.
        /// </summary>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public IEnumerator<KeyValuePair<string, object>> GetEnumerator(string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetEnumerator(regionName);
            else
                return _fileCache.GetEnumerator(regionName);
        }

        /// <summary>
        /// Returns a set of key-value pairs for items in cache.
        /// </summary>
        /// <param name="keys"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public IDictionary<string, object> GetValues(IEnumerable<string> keys, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetValues(keys, regionName);
            else
                return _fileCache.GetValues(keys, regionName);
        }

        /// <summary>
        /// The name of the cache provider
        /// </summary>
        public string Name {
            get {
                if (_sqlCache != null)
                    return _sqlCache.Name;
                else
                    return _fileCache.Name;
            }
        }

        /// <summary>
        /// Removes an object from the cache. May not exist if it wasn't found.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="regionName"></param>
        /// <returns></returns>
        public object Remove(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.Remove(key, regionName);
            else
                return _fileCache.Remove(key, regionName);
        }

        /// <summary>
        /// Adds an item to the cache with a cache expiration policy.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="policy"></param>
        /// <param name="regionName"></param>
        public void Set(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            if (_sqlCache != null)
                _sqlCache.Set(key, value, policy, regionName);
            else
                _fileCache.Set(key, value, policy, regionName);
        }

        /// <summary>
        /// Adds a key-value pair to the cache with a cache expiration policy
        /// </summary>
        /// <param name="item"></param>
        /// <param name="policy"></param>
        public void Set(CacheItem item, CacheItemPolicy policy)
        {
            if (_sqlCache != null)
                _sqlCache.Set(item, policy);
            else
                _fileCache.Set(item, policy);
        }

        /// <summary>
        /// Adds a key-value pair to the cache with a cache expiration policy
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="absoluteExpiration"></param>
        /// <param name="regionName"></param>
        public void Set(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            if (_sqlCache != null)
                _sqlCache.Set(key, value, absoluteExpiration, regionName);
            else
                _fileCache.Set(key, value, absoluteExpiration, regionName);
        }

        /// <summary>
        /// Adds/gets a cache entry using the key within the default cahce.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public object this[string key] {
            get {
                // The indexer always uses the store's own DefaultRegion. Entries read or written
                // here can only be reached through that region, either here or by passing the same
                // region name explicitly.
                if (_sqlCache != null)
                    return _sqlCache.Get(key, _sqlCache.DefaultRegion);
                else
                    return _fileCache.Get(key, _fileCache.DefaultRegion);
            }
            set {
                // Values set through the indexer get the store's DefaultPolicy, so their expiry
                // follows that policy and not a value supplied by the caller.
                if (_sqlCache != null)
                    _sqlCache.Set(key, value, _sqlCache.DefaultPolicy, _sqlCache.DefaultRegion);
                else
                    _fileCache.Set(key, value, _fileCache.DefaultPolicy, _fileCache.DefaultRegion);
            }
        }
        #endregion

        /// <summary>
        /// Determines if a given regionm (directory) exists in the cache
        /// </summary>
        /// <param name="region"></param>
        /// <returns></returns>
        public bool RegionExists(string regionName)
        {
            // Sqlite mode reports every region as existing, so callers always go on to call
            // GetKeys for that region.
            if (_sqlCache != null)
                return true;

            // File mode looks for a folder named after the region under CacheDir/cache. For
            // example, a CacheDir of C:\data and a region of "ab12" give C:\data\cache\ab12.
            return Directory.Exists(Path.Combine(CacheDir, "cache", regionName));
        }


        public void Dispose()
        {
            // Only the sqlite store is disposed. In file mode this method does nothing.
            if (_sqlCache != null)
                _sqlCache.Dispose();

        }
    }
}
