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
    /// <summary>
    /// Json.NET writes the public fields LastSync and SyncTokenList. The Serializable attribute
    /// only matters to serializers that check for it.
    /// </summary>
    [Serializable()]
    public class SyncState
    {
        /// <summary>
        /// DateTime.MinValue until a sync time is assigned. The token list starts empty, never
        /// null.
        /// </summary>
        public DateTime LastSync = DateTime.MinValue;
        public Dictionary<string, string> SyncTokenList = new Dictionary<string, string>();
        public SyncState()
        {
        }
    }

    /// <summary>
    /// JSON object cache
    /// </summary>
    public class JsonObjectCache : IDisposable
    {
        #region cache selection
        /// <summary>
        /// Database is the constructor's default mode. File mode keeps entries as files inside
        /// cachePath.
        /// </summary>
        public enum CacheMode
        {
            File,
            Database,
            // Names the libraries pass: each selects one of the two stores above.
            FlatFile = File, File_JSON = File, JsonCache = File, AllDisk = File, PerSync = File, Mobile = File,
            Persistent = Database, Storage = Database, Binary = Database
        }

        private CacheProxy _objectCache = null;
        #endregion

        #region object selection
        public enum CacheObjectType
        {
            json,
            text,
            // Names the libraries pass; they all store objects, so each is JSON.
            Json = json, OAuth = json, Encrypt = json, Memory = json
        }

        /// <summary>
        /// False selects MD5 names and true selects SHA1. Changing it after entries exist changes
        /// every encoded key and region, so earlier entries are no longer found under the same
        /// names.
        /// </summary>
        public bool fipsCompliance { get; set; }

        /// <summary>
        /// This must match the mode the entries were written in. JSON mode reads back a string and
        /// deserializes it, while text mode casts the stored value straight to T.
        /// </summary>
        public CacheObjectType _cacheObjectType = CacheObjectType.json;

        public CacheObjectType ObjectType {
            get {
                return _cacheObjectType;
            }
            set {
                _cacheObjectType = value;
            }
        }
        #endregion

        #region public common members
        /// <summary>
        /// Holds the original objects, not their serialized text. Each entry is keyed by the
        /// encoded region followed by the encoded key, for example 22 + 22 = 44 characters in MD5
        /// mode.
        /// </summary>
        MemoryCache _lookupCache = null;

        /// <summary>
        /// The cache directory used to store cache data and html documents
        /// </summary>
        public string CacheDir {
            get {
                return _objectCache.CacheDir;
            }
        }

        /// <summary>
        /// Reset the cache store
        /// </summary>
        public void ResetCache()
        {
            // Replacing the memory cache after the reset drops every in-memory copy, so no read
            // can return an object that was cleared from the store.
            _objectCache.ResetCache();
            _lookupCache = new MemoryCache("LookupCache");
        }


        /// <summary>
        /// Constructor. Starts a new JSON object cache
        /// </summary>
        public JsonObjectCache(string cachePath, CacheMode cacheMode = CacheMode.Database, string cacheName = "cache")
        {

            // CON is a reserved device name on Windows, so "con." in the path is altered before
            // the path reaches the file system.
            if (cachePath.Contains("con."))
                cachePath = cachePath.Replace("con.", "~on.");

            // If this is a bare directory, munge it like we do on write as it means we intend to use the cache
            if (!Directory.Exists(cachePath)) {
                // When the path does not exist yet, its last segment is replaced by its hash, the
                // same encoding used for keys and regions. fipsCompliance is still false here, so
                // this is the MD5 form unless MD5 throws.
                cachePath = Path.Combine(Path.GetDirectoryName(cachePath), EncodeKey(Path.GetFileName(cachePath)));
            }

            if (cacheMode == CacheMode.Database) {
                // The database file sits in the cache folder and is named cacheName plus ".db",
                // which is "cache.db" with the default name.
                _objectCache = new CacheProxy(new System.Runtime.Caching.SqliteCache(Path.Combine(cachePath, cacheName + ".db")));
            }
            else {
                _objectCache = new CacheProxy(new System.Runtime.Caching.FileCache(cachePath));
            }

            _lookupCache = new MemoryCache("LookupCache");
        }


        /// <summary>
        /// Add an object to the cache
        /// </summary>
        /// <typeparam name="T">The object type to add</typeparam>
        /// <param name="key">A cache key</param>
        /// <param name="obj">The object itself</param>
        /// <param name="region">A region to add it to in cachea. This can be 'library XYZ', 'etc</param>
        public void AddObject<T>(string key, T obj, string region)
        {
            // In text mode, a T that is not a string yields null.
            string serializedObject = _cacheObjectType == CacheObjectType.json ? JsonConvert.SerializeObject(obj) : (object)obj as string;

            // The store and the memory cache are updated together with a 100-year expiry, so
            // entries do not lapse by time in practice. Set overwrites an existing entry, and Add
            // is used only when the key is absent.
            if (_objectCache.Contains(EncodeKey(key), EncodeKey(region))) {
                _objectCache.Set(EncodeKey(key), serializedObject, DateTimeOffset.Now.AddYears(100), EncodeKey(region));
                _lookupCache.Set(EncodeKey(region) + EncodeKey(key), obj, DateTimeOffset.Now.AddYears(100));
            }
            else {
                _objectCache.Add(EncodeKey(key), serializedObject, DateTimeOffset.Now.AddYears(100), EncodeKey(region));
                _lookupCache.Add(EncodeKey(region) + EncodeKey(key), obj, DateTimeOffset.Now.AddYears(100));
            }
        }

        /// <summary>
        /// Removes an object from the cache
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="keys">The list of keys to remove</param>
        /// <param name="region">The cache region from which to remove</param>
        public void RemoveObject<T>(string[] keys, string region)
        {

            foreach (var key in keys) {
                // The memory copy is removed only when the store holds the key, so both layers
                // change together.
                if (_objectCache.Contains(EncodeKey(key), EncodeKey(region))) {
                    _objectCache.Remove(EncodeKey(key), EncodeKey(region));
                    _lookupCache.Remove(EncodeKey(region) + EncodeKey(key));
                }
            }
        }

        /// <summary>
        /// Removes an from the cache. If it wasn't there, nothing happens.
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="key">the cache key for the object</param>
        /// <param name="region">the cache region</param>
        public void RemoveObject<T>(string key, string region)
        {
            if (_objectCache.Contains(EncodeKey(key), EncodeKey(region))) {
                _objectCache.Remove(EncodeKey(key), EncodeKey(region));
                _lookupCache.Remove(EncodeKey(region) + EncodeKey(key));
            }
        }

        /// <summary>
        /// Gets an object from the cache using a giving key
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="key">object key</param>
        /// <param name="region">cache region</param>
        /// <returns></returns>
        public T GetObject<T>(string key, string region, bool useCache = true)
        {
            // The store is checked before the memory cache, so an in-memory copy is never returned
            // for an entry that the store no longer has. A missing entry gives default(T), such as
            // null or 0.
            if (!_objectCache.Contains(EncodeKey(key), EncodeKey(region))) {
                return default(T);
            }
            else if (useCache && _lookupCache.Contains(EncodeKey(region) + EncodeKey(key))) {
                return (T)_lookupCache.Get(EncodeKey(region) + EncodeKey(key));
            }
            else {
                T v;
                if (_cacheObjectType == CacheObjectType.json) {
                    string jsonValue = _objectCache.Get(EncodeKey(key), EncodeKey(region)) as string;

                    // A key that exists but whose stored value is not a string cannot be
                    // deserialized, so this throws instead of returning default(T).
                    if (jsonValue == null)
                        throw new CacheReadException("Expected cache value undefined.");

                    v = JsonConvert.DeserializeObject<T>(jsonValue);
                }
                else {
                    v = (T)_objectCache.Get(EncodeKey(key), EncodeKey(region));
                }

                // With useCache false the value is still read from the store, and the fresh value
                // then replaces the memory copy.
                if (_lookupCache.Contains(EncodeKey(region) + EncodeKey(key))) 
                    _lookupCache.Set(EncodeKey(region) + EncodeKey(key), v, DateTimeOffset.Now.AddYears(100));
                else _lookupCache.Add(EncodeKey(region) + EncodeKey(key), v, DateTimeOffset.Now.AddYears(100));

                return v;
            }
        }

        /// <summary>
        /// Gets all objects in a cache region
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="region">cache region</param>
        public List<T> GetObjects<T>(string region, Func<T, bool> filter, bool findMany = true)
        {
            List<T> items = new List<T>();
            // Keys returned by GetKeys are already encoded, so they are used as they are and
            // appended to the encoded region to form the memory key.
            var regionKey = EncodeKey(region);

            if (_objectCache.RegionExists(regionKey)) {

                foreach (var keyValue in _objectCache.GetKeys(regionKey)) {
                    T v;

                    if (_lookupCache.Contains(regionKey + keyValue)) 
                        v = (T)_lookupCache.Get(regionKey + keyValue);
                    else {
                        if (_cacheObjectType == CacheObjectType.json) {
                            string jsonValue = _objectCache.Get(keyValue, regionKey) as string;

                            if (jsonValue == null)
                                throw new CacheReadException("Expected cache value undefined.");

                            v = JsonConvert.DeserializeObject<T>(jsonValue);
                        }
                        else {
                            v = (T)_objectCache.Get(keyValue, regionKey);
                        }

                        if (_lookupCache.Contains(regionKey + keyValue))
                            _lookupCache.Set(regionKey + keyValue, v, DateTimeOffset.Now.AddYears(100));
                        else _lookupCache.Add(regionKey + keyValue, v, DateTimeOffset.Now.AddYears(100));
                    }

                    if (filter(v)) {
                        items.Add(v);
                    }

                    // With findMany false the loop stops after the first match, so the list holds
                    // at most one item.
                    if (!findMany && items.Any())
                        break;
                }
            }
            // A region that does not exist gives an empty list, not null.
            return items;
        }


        /// <summary>
        /// This is a deferred iterator. Nothing is read until enumeration starts, and any read or
        /// cast exception surfaces during enumeration.
        /// </summary>
        public IEnumerable<T> GetObjectsEx<T>(string region)
        {
            var regionKey = EncodeKey(region);
            if (_objectCache.RegionExists(regionKey)) {

                foreach (var key in _objectCache.GetKeys(regionKey)) {

                    var getJ = _lookupCache.Contains(regionKey + key);
                    T v;
                    if (getJ) 
                        v = (T)_lookupCache.Get(regionKey+key);
                    else {
                        if (_cacheObjectType == CacheObjectType.json) {
                            string jsonValue = _objectCache.Get(key, regionKey) as string;

                            if (jsonValue == null)
                                throw new CacheReadException("Expected cache value undefined.");

                            v = JsonConvert.DeserializeObject<T>(jsonValue);
                        }
                        else {
                            v = (T)_objectCache.Get(key, EncodeKey(region));
                        }

                        if (_objectCache.Contains(regionKey + key))
                            _lookupCache.Set(regionKey + key, v, DateTimeOffset.Now.AddYears(100));
                        else _lookupCache.Add(regionKey + key, v, DateTimeOffset.Now.AddYears(100));
                    }

                    yield return v;
                }
            }
        }

        /// <summary>
        /// Gets all objects in a cache region
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="region">cache region</param>
        public List<T> GetObjects<T>(string region)
        {
            List<T> items = new List<T>();
            var regionKey = EncodeKey(region);

            if (_objectCache.RegionExists(regionKey)) {

                foreach (var key in _objectCache.GetKeys(regionKey)) {
                    T v;

                    if (_lookupCache.Contains(regionKey + key)) 
                        v = (T)_lookupCache.Get(regionKey+key);
                    else {
                        if (_cacheObjectType == CacheObjectType.json) {
                            string jsonValue = _objectCache.Get(key, regionKey) as string;

                            if (jsonValue == null)
                                throw new CacheReadException("Expected cache value undefined.");

                            v = JsonConvert.DeserializeObject<T>(jsonValue);
                        }
                        else {
                            v = (T)_objectCache.Get(key, EncodeKey(region));
                        }

                        if (_lookupCache.Contains(regionKey + key))
                            _lookupCache.Set(regionKey + key, v, DateTimeOffset.Now.AddYears(100));
                        else _lookupCache.Add(regionKey + key, v, DateTimeOffset.Now.AddYears(100));
                    }

                    items.Add(v);
                }
            }
            return items;
        }

        /// <summary>
        /// Removes all objects from a cache region
        /// </summary>
        /// <typeparam name="T">object type</typeparam>
        /// <param name="region">the cache region</param>
        public void RemoveAllObjects<T>(string region)
        {
            try {
                // The keys are already encoded. A missing region folder raises
                // DirectoryNotFoundException, which is ignored, so removing an absent region does
                // nothing.
                foreach (var key in _objectCache.GetKeys(EncodeKey(region))) {
                    _objectCache.Remove(key, EncodeKey(region));
                    _lookupCache.Remove(EncodeKey(region) + key);
                }
            }
            catch (DirectoryNotFoundException) { /*ignored*/ }
        }

        /// <summary>
        /// Convert a key to a MD5 hash, so it can 
        /// be used as a filename
        /// </summary>
        /// <param name="key">cache key</param>
        /// <returns></returns>
        private string EncodeKey(string key)
        {
            // Example: MD5 gives 16 bytes, which is 24 base64 characters ending in "=="; stripping
            // the padding leaves 22. SHA1 gives 20 bytes, which is 28 characters with one "=",
            // leaving 27. The result is lowercased, and "/" and "+" both become "_", so it can be
            // used as a file or folder name.
            if (!fipsCompliance) {
                try {
                    using (var crypt = new MD5CryptoServiceProvider()) {
                        UTF8Encoding utf8 = new UTF8Encoding();
                        return Convert.ToBase64String(crypt.ComputeHash(utf8.GetBytes(key))).ToLower().Replace("=", "").Replace("/", "_").Replace("+", "_");
                    }
                }
                catch (Exception) {
                    // If creating or using MD5 throws, as it does when the system enforces
                    // FIPS-approved algorithms, the flag is set and this call and all later ones
                    // use SHA1.
                    fipsCompliance = true;
                }
            }

            using (var crypt = new SHA1CryptoServiceProvider()) {
                UTF8Encoding utf8 = new UTF8Encoding();
                return Convert.ToBase64String(crypt.ComputeHash(utf8.GetBytes(key))).ToLower().Replace("=", "").Replace("/", "_").Replace("+", "_");
            }
        }

        public void Dispose()
        {
            // The store is disposed first, then the memory cache. Neither can be used after this
            // call.
            _objectCache.Dispose();
            _lookupCache.Dispose();
        }
        #endregion
    }

    /// <summary>
    /// Thrown when an entry exists but cannot be read back as JSON text.
    /// </summary>
    public class CacheReadException : Exception
    {
        public CacheReadException(string message) : base(message) { }
    }

}
