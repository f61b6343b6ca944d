/*
 * Provides a typed object cache that hashes every key and region name, keeps the values as JSON
 * strings (or as raw strings in text mode) in a persistent store, and keeps the deserialized
 * objects in memory for repeat reads. CacheProxy forwards most calls to either a SqliteCache or a
 * FileCache, depending on which one it was built with. JsonObjectCache builds the proxy in its
 * constructor and passes region and key through EncodeKey before each store call. The in-memory
 * key is the encoded region followed by the encoded key. Reads go to the persistent store and
 * deserialize only when the memory layer has no entry, then cache the result.
 */
#pragma warning disable IDE0130 // Namespace does not match folder structure
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json;

namespace ObjectCache
{


    # region ObjectCache

    /// <summary>
    /// Holds exactly one backend for its lifetime: each member tests _sqlCache for null and takes
    /// the file branch otherwise, so a proxy built from a FileCache always reaches the file
    /// backend.
    /// </summary>
    class CacheProxy : IDisposable
    {
        FileCache _fileCache = null;
        SqliteCache _sqlCache = null;

        /// <summary>
        /// Refers to the same backend instance as the typed field, seen through the base
        /// System.Runtime.Caching.ObjectCache type.
        /// </summary>
        readonly System.Runtime.Caching.ObjectCache _objectCache = null;

        public CacheProxy(SqliteCache cache)
        {
            _objectCache = cache;
            _sqlCache = cache;
        }

        public CacheProxy(FileCache cache)
        {
            _objectCache = cache;
            _fileCache = cache;
        }

        public string CacheFile
        {
            get
            {
                // In file mode the cache directory is returned here, the same value CacheDir
                // gives.
                if (_sqlCache != null)
                    return _sqlCache.CacheFile;
                else
                    return _fileCache.CacheDir;
            }
            // Only the SQLite backend takes a new file; in file mode the assigned value is
            // ignored.
            set
            {
                if (_sqlCache != null)
                    _sqlCache.CacheFile = value;
            }
        }

        public string CacheDir
        {
            get
            {
                if (_sqlCache != null)
                    return _sqlCache.CacheDir;
                else
                    return _fileCache.CacheDir;
            }
        }

        /// <summary>
        /// Only the SQLite backend is reset; in file mode this call does nothing.
        /// </summary>
        public void ResetCache()
        {
            if (_sqlCache != null)
                _sqlCache.ResetCache();
        }

        public void Flush(string regionName = null)
        {
            if (_sqlCache != null)
                _sqlCache.Flush(regionName);
            else
                _fileCache.Flush(regionName);
        }

        public void Flush(DateTime minDate, string regionName = null)
        {
            if (_sqlCache != null)
                _sqlCache.Flush(minDate, regionName);
            else
                _fileCache.Flush(minDate, regionName);
        }

        public CacheItemPolicy GetPolicy(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetPolicy(key, regionName);
            else
                return _fileCache.GetPolicy(key, regionName);
        }

        public string[] GetKeys(string regionName = null)
        {
            // The file backend's keys are copied into an array so both branches return string[].
            if (_sqlCache != null)
                return _sqlCache.GetKeys(regionName);
            else
                return _fileCache.GetKeys(regionName).ToArray();
        }

        public object AddOrGetExisting(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.AddOrGetExisting(key, value, policy, regionName);
            else
                return _fileCache.AddOrGetExisting(key, value, policy, regionName);
        }

        public CacheItem AddOrGetExisting(CacheItem value, CacheItemPolicy policy)
        {
            if (_sqlCache != null)
                return _sqlCache.AddOrGetExisting(value, policy);
            else
                return _fileCache.AddOrGetExisting(value, policy);
        }    

        public object AddOrGetExisting(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.AddOrGetExisting(key, value, absoluteExpiration, regionName);
            else
                return _fileCache.AddOrGetExisting(key, value, absoluteExpiration, regionName);
        }

        public bool Add(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.Add(key, value, absoluteExpiration, regionName);
            else
                return _fileCache.Add(key, value, absoluteExpiration, regionName);
        }

        public bool Contains(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.Contains(key, regionName);
            else
                return _fileCache.Contains(key, regionName);
        }

        public CacheEntryChangeMonitor CreateCacheEntryChangeMonitor(IEnumerable<string> keys, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.CreateCacheEntryChangeMonitor(keys, regionName);
            else
                return _fileCache.CreateCacheEntryChangeMonitor(keys, regionName);
        }

        public DefaultCacheCapabilities DefaultCacheCapabilities
        {
            get
            {
                if (_sqlCache != null)
                    return _sqlCache.DefaultCacheCapabilities;
                else
                    return _fileCache.DefaultCacheCapabilities;
            }
        }
    
        public object Get(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.Get(key, regionName);
            else
                return _fileCache.Get(key, regionName);
        }
    
        public CacheItem GetCacheItem(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetCacheItem(key, regionName);
            else
                return _fileCache.GetCacheItem(key, regionName);
        }

        public long GetCount(string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetCount(regionName);
            else
                return _fileCache.GetCount(regionName);
        }

        public IEnumerator<KeyValuePair<string, object>> GetEnumerator(string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetEnumerator(regionName);
            else
                return _fileCache.GetEnumerator(regionName);
        }

        public IDictionary<string, object> GetValues(IEnumerable<string> keys, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.GetValues(keys, regionName);
            else
                return _fileCache.GetValues(keys, regionName);
        }

        public string Name
        {
            get
            {
                if (_sqlCache != null)
                    return _sqlCache.Name;
                else
                    return _fileCache.Name;
            }
        }    

        public object Remove(string key, string regionName = null)
        {
            if (_sqlCache != null)
                return _sqlCache.Remove(key, regionName);
            else
                return _fileCache.Remove(key, regionName);
        }

        public void Set(string key, object value, CacheItemPolicy policy, string regionName = null)
        {
            if (_sqlCache != null)
                _sqlCache.Set(key, value, policy, regionName);
            else
                _fileCache.Set(key, value, policy, regionName);
        }

        public void Set(CacheItem item, CacheItemPolicy policy)
        {
            if (_sqlCache != null)
                _sqlCache.Set(item, policy);
            else
                _fileCache.Set(item, policy);
        }

        public void Set(string key, object value, DateTimeOffset absoluteExpiration, string regionName = null)
        {
            if (_sqlCache != null)
                _sqlCache.Set(key, value, absoluteExpiration, regionName);
            else
                _fileCache.Set(key, value, absoluteExpiration, regionName);
        }

        /// <summary>
        /// Uses the backend's DefaultRegion for both reads and writes, and its DefaultPolicy for
        /// writes, instead of a caller-given region and policy.
        /// </summary>
        public object this[string key] { 
            set {
                if (_sqlCache != null)
                    _sqlCache.Set(key, value, _sqlCache.DefaultPolicy, _sqlCache.DefaultRegion);
                else
                    _fileCache.Set(key, value, _fileCache.DefaultPolicy, _fileCache.DefaultRegion);
            }
            get { 
                if (_sqlCache != null)
                    return _sqlCache.Get(key, _sqlCache.DefaultRegion);
                else
                    return _fileCache.Get(key, _fileCache.DefaultRegion);
            }
        }

        public bool RegionExists(string regionName)
        {
            // With SQLite every region is reported as existing; with files the region's folder
            // must exist, e.g. CacheDir "C:\c" and region "abc" checks "C:\c\cache\abc".
            if (_sqlCache != null)
                return true;
            else
                return Directory.Exists(Path.Combine(CacheDir, "cache\\", regionName));        
        }


        public void Dispose()
        {
            // Only the SQLite backend is disposed; the file backend gets no call.
            if (_sqlCache != null)
                _sqlCache.Dispose();
        }
    }
    # endregion



    /// <summary>
    /// Holds the time of the last sync, starting at DateTime.MinValue so any real time compares
    /// later, and a string-to-string map of sync tokens.
    /// </summary>
    [Serializable]
    public class SyncState
    {
        public DateTime LastSync = DateTime.MinValue;
        public Dictionary<string, string> SyncTokenList = new Dictionary<string, string>();
    }
    
    public class JsonObjectCache : IDisposable
    {
        public enum CacheObjectType
        {
            json = 0,
            text = 1
        }

        public enum CacheMode
        {
            File = 0,
            Database = 1
        }

        /// <summary>
        /// Starts false, so EncodeKey hashes with MD5; EncodeKey sets it true if MD5 fails and uses
        /// SHA1 from then on. Switching it changes every encoded key, so entries written under one
        /// setting are not found under the other.
        /// </summary>
        public bool fipsCompliance { get; set; }

        /// <summary>
        /// In json mode values are serialized with JsonConvert. In text mode they are stored and
        /// read back as the object itself, so T is expected to be string.
        /// </summary>
        public CacheObjectType ObjectType
        {
            get
            {
                return _cacheObjectType;
            }
            set {
                _cacheObjectType = value;
            }
        }

        /// <summary>
        /// The persistent store, holding serialized strings under encoded keys and regions.
        /// </summary>
        CacheProxy _objectCache = null;
        /// <summary>
        /// Memory layer of deserialized objects, keyed by encoded region plus encoded key, e.g. a
        /// 22-character region hash followed by a 22-character key hash. The hashes have a fixed
        /// length, so each pair maps to its own lookup key.
        /// </summary>
        MemoryCache _lookupCache = null;

        public string CacheDir
        {
            get { 
                return _objectCache.CacheDir;
            }
        }

        public void ResetCache()
        {
            // In file mode the proxy ignores the reset, so only the memory layer starts over
            // empty.
            _objectCache.ResetCache();
            _lookupCache = new MemoryCache("LookupCache");
        }

        public CacheObjectType _cacheObjectType = CacheObjectType.json;
        /// <summary>
        /// Build a Cache system that takes in Name/Value pairs and stores
        /// them in a a Json serialized file cache.
        /// 
        /// Files are stored based on ObjectName and key
        /// with stable names so that files can be repeatedly
        /// updated/replaced.
        /// </summary>
        /// <param name="cachePath">Directory for the database</param>
        /// <param name="cacheMode">whether to use file-cache or db</param>
        /// <param name="cacheName">name of the db cache file (just name, no path)</param>
        public JsonObjectCache(string cachePath, CacheMode cacheMode = CacheMode.Database, string cacheName = "cache")
        {
            // Replaces every "con." in the path with "~on." so no path segment starts with the
            // reserved Windows device name CON; "falcon.data" becomes "fal~on.data" as well.
            if (cachePath.Contains("con."))
                cachePath = cachePath.Replace("con.", "~on.");

            // A path whose folder does not exist yet gets its last segment replaced by that
            // segment's hash. For example, "C:\data\My Cache" becomes "C:\data\" plus the hash of
            // "My Cache". A folder that already exists keeps its plain name.
            if(!System.IO.Directory.Exists(cachePath))
            cachePath = Path.Combine(Path.GetDirectoryName(cachePath), EncodeKey(Path.GetFileName(cachePath)));

            // Database mode puts the store in <cachePath>\<cacheName>.db, e.g. "C:\data\cache.db"
            // with the default name.
            if (cacheMode == CacheMode.Database)
                _objectCache = new CacheProxy(new SqliteCache(Path.Combine(cachePath, cacheName +".db")));
            else
                _objectCache = new CacheProxy(new FileCache(cachePath));
            _lookupCache = new MemoryCache("LookupCache");
        }

        /// <summary>
        /// Writes the value to the persistent store and puts the same object in memory, both with
        /// an absolute expiration 100 years ahead. In text mode the "as string" cast yields null
        /// for any T other than string.
        /// </summary>
        public void AddObject<T>(string key, T obj, string region)
        {
            string strObj = _cacheObjectType == CacheObjectType.json
                ? JsonConvert.SerializeObject(obj)
                : obj as string;

            // Add does not replace an existing entry, so entries that are already stored go
            // through Set.
            if (_objectCache.Contains(EncodeKey(key), EncodeKey(region)))
            {
                _objectCache.Set(EncodeKey(key), strObj, DateTimeOffset.Now.AddYears(100), EncodeKey(region));
                // Memory keeps the caller's own object reference, not a deserialized copy, so
                // later changes to that object show up in reads served from memory.
                _lookupCache.Set(EncodeKey(region)+EncodeKey(key), obj, DateTimeOffset.Now.AddYears(100), null);
            }
            else
            {                
                _objectCache.Add(EncodeKey(key), strObj, DateTimeOffset.Now.AddYears(100), EncodeKey(region)); ;
                _lookupCache.Add(EncodeKey(region) + EncodeKey(key), obj, DateTimeOffset.Now.AddYears(100), null);
            }
        }

        public void RemoveObject<T>(string[] keys, string region)
        {
            // Keys that are not in the store are skipped, and their memory entries are left alone.
            foreach (var key in keys)
            {
                if (_objectCache.Contains(EncodeKey(key), EncodeKey(region)))
                {
                    _objectCache.Remove(EncodeKey(key), EncodeKey(region));
                    _lookupCache.Remove(EncodeKey(region) + EncodeKey(key));
                }
            }
        }

        public void RemoveObject<T>(string key, string region)
        {
            if (_objectCache.Contains(EncodeKey(key), EncodeKey(region)))
            {
                _objectCache.Remove(EncodeKey(key), EncodeKey(region));
                _lookupCache.Remove(EncodeKey(region) + EncodeKey(key));
            }
        }


        /// <summary>
        /// Reads one object. It returns default(T), which is null for reference types, when the
        /// store lacks the key. Otherwise it serves the memory copy when useCache is true, or
        /// deserializes the stored value and refreshes memory with it.
        /// </summary>
        public T GetObject<T>(string key, string region, bool useCache = true)
        {
            // The store is checked first, so an entry removed from the store is not served from
            // memory even if a memory copy remains.
            if (!_objectCache.Contains(EncodeKey(key), EncodeKey(region)))
                return default(T);

            // Passing useCache false forces a read from the store; the fresh result then replaces
            // the memory entry below.
            if(useCache && _lookupCache.Contains(EncodeKey(region) + EncodeKey(key)))
            {
                return (T)_lookupCache.Get(EncodeKey(region) + EncodeKey(key));
            }

            T result;
            // In text mode the stored object is cast straight to T, which throws
            // InvalidCastException if the stored type differs.
            if (_cacheObjectType == CacheObjectType.json)
            {
                string strObj = _objectCache.Get(EncodeKey(key), EncodeKey(region)) as string;

                // A stored value that is not a string cannot be deserialized as JSON and is
                // reported as a CacheReadException.
                if (strObj == null)
                    throw new CacheReadException("Expected cache value undefined.");

                result = JsonConvert.DeserializeObject<T>(strObj);
            }                
            else                
                result = (T)_objectCache.Get(EncodeKey(key), EncodeKey(region));


            // Set overwrites an existing memory entry, while Add would leave it unchanged.
            if (_lookupCache.Contains(EncodeKey(region) + EncodeKey(key)))
                _lookupCache.Set(EncodeKey(region) + EncodeKey(key), result, DateTimeOffset.Now.AddYears(100), null);
            else
                _lookupCache.Add(EncodeKey(region) + EncodeKey(key), result, DateTimeOffset.Now.AddYears(100), null);

            return result;
        }


        /// <summary>
        /// Returns the objects in the region that pass the filter, reading each one through memory
        /// first and filling memory on a miss.
        /// </summary>
        public List<T> GetObjects<T>(string region, Func<T,bool> filter, bool findMany = true)
        {
            List<T> objects = new List<T>();

            string cacheKey = EncodeKey(region);
            if (_objectCache.RegionExists(cacheKey))
            { 
                // The keys come back already encoded, as AddObject stored them, so they are used
                // as they are and appended to the encoded region to form the memory key.
                foreach (var key in _objectCache.GetKeys(cacheKey))
                {
                    
                    T obj;
                    // Unlike GetObject, a memory hit here is not checked against the store first.
                    if(_lookupCache.Contains(cacheKey + key))
                    {
                        obj = (T) _lookupCache.Get(cacheKey + key);
                    }
                    else
                    {
                        if (_cacheObjectType == CacheObjectType.json)
                        {
                            string strObj = _objectCache.Get(key, cacheKey) as string;
                            if (strObj == null)
                                throw new CacheReadException("Expected cache value undefined.");

                            obj = JsonConvert.DeserializeObject<T>(strObj);
                        }
                        else
                            obj = (T)_objectCache.Get(key, cacheKey);

                        if (_lookupCache.Contains(cacheKey + key))
                            _lookupCache.Set(cacheKey + key, obj, DateTimeOffset.Now.AddYears(100), null);
                        else
                            _lookupCache.Add(cacheKey + key, obj, DateTimeOffset.Now.AddYears(100), null);
                    }

                    if (filter(obj))
                        objects.Add(obj);

                    // With findMany false the loop stops at the first match. For keys a, b and c
                    // where only b matches, a and b are read and c is never loaded.
                    if (!findMany && objects.Any())
                        break;
                }
            }
            return objects;
        }

        /// <summary>
        /// Runs lazily as an iterator: nothing is read until enumeration starts, and each object is
        /// loaded only when the caller moves to it, so stopping early skips the rest.
        /// </summary>
        public IEnumerable<T> GetObjectsEx<T>(string region)
        {
            string regionKey = EncodeKey(region);

            if (_objectCache.RegionExists(regionKey))
            {
                foreach (var cacheKey in _objectCache.GetKeys(regionKey))
                {
                    T obj;
                    if (_lookupCache.Contains(regionKey + cacheKey))
                    {
                        obj = (T)_lookupCache.Get(regionKey + cacheKey);
                    }
                    else
                    {
                        if (_cacheObjectType == CacheObjectType.json)
                        {
                            string cacheValue = _objectCache.Get(cacheKey, regionKey) as string;
                            if (cacheValue == null)
                                throw new CacheReadException("Expected cache value undefined.");

                            obj = JsonConvert.DeserializeObject<T>(cacheValue);
                        }
                        else
                            obj = (T)_objectCache.Get(cacheKey, EncodeKey(region));

                        if (_objectCache.Contains(regionKey + cacheKey))
                            _lookupCache.Set(regionKey + cacheKey, obj, DateTimeOffset.Now.AddYears(100), null);
                        else
                            _lookupCache.Add(regionKey + cacheKey, obj, DateTimeOffset.Now.AddYears(100), null);
                    }

                    // Returns each object as it is loaded, with no filter applied.
                    yield return obj;
                }
            }
        }



        /// <summary>
        /// Returns all objects for an object type
        /// </summary>
        /// <typeparam name="T">Object Type</typeparam>
        /// <returns>array of object type instances</returns>
        /// <exception cref="CacheReadException">This error occurs on any invalid deserialization, for example, if the schema changed since the object was last cached (json exception)</exception>
        /// <exception cref="InvalidCastException">This error occurs if attempting to cast a binary serialized object but used the wrong type for T (binary exception)</exception>
        public List<T> GetObjects<T>(string region)
        {
            // Follows the same read and memory-fill path as the filtered overload, but adds every
            // object in the region.
            List<T> objects = new List<T>();

            string cacheKey = EncodeKey(region);
            if (_objectCache.RegionExists(cacheKey))
            {
                foreach (var key in _objectCache.GetKeys(cacheKey))
                {
                    T obj;
                    if (_lookupCache.Contains(cacheKey + key))
                    {
                        obj = (T)_lookupCache.Get(cacheKey + key);
                    }
                    else
                    {
                        if (_cacheObjectType == CacheObjectType.json)
                        {
                            string strObj = _objectCache.Get(key, cacheKey) as string;
                            if (strObj == null)
                                throw new CacheReadException("Expected cache value undefined.");

                            obj = JsonConvert.DeserializeObject<T>(strObj);
                        }
                        else
                            obj = (T)_objectCache.Get(key, EncodeKey(region));

                        if (_lookupCache.Contains(cacheKey + key))
                            _lookupCache.Set(cacheKey + key, obj, DateTimeOffset.Now.AddYears(100), null);
                        else
                            _lookupCache.Add(cacheKey + key, obj, DateTimeOffset.Now.AddYears(100), null);
                    }
                    
                    objects.Add(obj);
                }
            }
            return objects;
        }

        /// <summary>
        /// Deletes all items in the cache in a given collection filename wise.
        /// </summary>
        /// <typeparam name="T">Object Type (eg. Customer for customer folder)</typeparam>
        public void RemoveAllObjects<T>(string region)
        {
            // Removes each stored key in the region and its memory entry. GetKeys returns an
            // array, so removals during the loop do not change the sequence being walked. A
            // missing region folder in file mode throws DirectoryNotFoundException, which is taken
            // to mean there is nothing to remove.
            try
            {
                foreach (var key in _objectCache.GetKeys(EncodeKey(region)))
                {
                    _objectCache.Remove(key, EncodeKey(region));
                    _lookupCache.Remove(EncodeKey(region) + key);
                }
            }
            catch (DirectoryNotFoundException)
            {
            }
        }

        /// <summary>
        /// Hashes any key, region or folder name into a fixed-length token. It lowercases the
        /// Base64 text, drops '=' and maps '/' and '+' to '_', which leaves only lowercase letters,
        /// digits and '_'.
        /// </summary>
        string EncodeKey(string key)
        {
            if (!fipsCompliance)
            {
                try
                {
                    // MD5CryptoServiceProvider throws on systems that enforce FIPS mode; the catch
                    // then flips fipsCompliance and control falls through to SHA1.
                    using (MD5CryptoServiceProvider md5Provider = new MD5CryptoServiceProvider())
                    {
                        UTF8Encoding utf8 = new UTF8Encoding();
                        var hash = md5Provider.ComputeHash(utf8.GetBytes(key));
                        // A 16-byte MD5 hash is 24 Base64 characters ending in "==", so the token
                        // is 22 characters long.
                        return System.Convert.ToBase64String(hash).ToLower().Replace("=", "").Replace("/", "_").Replace("+", "_");
                    }
                }
                catch (Exception)
                {
                    fipsCompliance = true;
                }                
            }

            using (SHA1CryptoServiceProvider shaProvider = new SHA1CryptoServiceProvider())
            {
                UTF8Encoding utf8 = new UTF8Encoding();
                var hash = shaProvider.ComputeHash(utf8.GetBytes(key));
                // A 20-byte SHA1 hash is 28 Base64 characters ending in one "=", so the token is
                // 27 characters long.
                return System.Convert.ToBase64String(hash).ToLower().Replace("=", "").Replace("/", "_").Replace("+", "_");
            }
        }


        #region IDisposable Members

        /// <summary>
        /// Disposes the proxy, and through it the SQLite backend in database mode, then the memory
        /// layer.
        /// </summary>
        public void Dispose()
        {
            _objectCache.Dispose();
            _lookupCache.Dispose();
        }
        #endregion

    }

    /// <summary>
    /// Thrown by the read methods in json mode when a stored value is present but is not a string.
    /// </summary>
    public class CacheReadException : Exception
    {
        public CacheReadException(string message) : base(message){}
    }

}
