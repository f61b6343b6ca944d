/*
 * Keeps one encrypted file per record type, each holding that type's whole list as XML. CacheRead
 * decrypts and deserializes the file into a dictionary keyed by uid. CacheUpdate and CacheRemove
 * read that dictionary, change it, and always rewrite the full file through CacheWrite. Every T
 * must derive from PIEntity so that its uid can be read; otherwise the as-cast yields null and
 * reading uid throws.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO; //for filestream
using System.Security.Cryptography; //for tripledes
using System.Text; //for encoding
using System.Linq;

using Newtonsoft.Json;

namespace PocketInformantLib
{
    public class PIObjectCache
    {
        private string _cachePath = null;

        #region properties
        public string CachePath
        {
            get { return this._cachePath; }
            set { this._cachePath = value; }
        }
        #endregion
        public PIObjectCache() { }

        /// <summary>
        /// Changed items replace stored ones that have the same uid, and new uids are added. A null
        /// list still rewrites the file unchanged, and creates it if it is absent.
        /// </summary>
        public void CacheUpdate<T>(List<T> piChangedObjects) {
            Dictionary<string, T> items = this.CacheRead<T>();
 
            if (piChangedObjects!=null)
                foreach (T addedOrUpdatedItem in piChangedObjects)
                    if (items.ContainsKey((addedOrUpdatedItem as PIEntity).uid)) items[(addedOrUpdatedItem as PIEntity).uid] = addedOrUpdatedItem;
                    else items.Add((addedOrUpdatedItem as PIEntity).uid, addedOrUpdatedItem);
            this.CacheWrite<T>(new List<T>(items.Values.ToArray()));
        }

        /// <summary>
        /// Dictionary.Remove ignores unknown ids, and a null array leaves the content as it is but
        /// still rewrites the file.
        /// </summary>
        public void CacheRemove<T>(String[] piDeletedObjects) {
            Dictionary<string, T> items = this.CacheRead<T>();
 
            if (piDeletedObjects!=null)
                foreach (string deletedObjectId in piDeletedObjects)
                    items.Remove(deletedObjectId);
            this.CacheWrite<T>(new List<T>(items.Values.ToArray()));
        }

        public Dictionary<string, T> CacheRead<T>()
        {
            string cachePath = this.GetObjectCachePath<T>();
            
            // A missing file reads as an empty cache instead of failing.
            if (File.Exists(cachePath) == false) return new Dictionary<string,T>();
            Dictionary<string,T> entryDictionary = new Dictionary<string,T>();
            using (Stream myStream = File.Open(cachePath, System.IO.FileMode.Open))
            {
                TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
                // TripleDES needs a 16- or 24-byte key and an 8-byte IV, and these must match
                // CacheWrite exactly or the file cannot be read back.
                provider.Key = Encoding.UTF8.GetBytes("CACHE_KEY_PLACEHOLDER_24");
                provider.IV = Encoding.UTF8.GetBytes("4a5d0833");
                provider.Padding = PaddingMode.PKCS7;
                
                using (CryptoStream myCryptoStream = new CryptoStream(myStream, provider.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Read))
                {
                    XmlTextReader xmlReader = new XmlTextReader(myCryptoStream);
                    // With no resolver, external DTDs and entities named in the data are not
                    // fetched.
                    xmlReader.XmlResolver = null;
                    XmlSerializer serializer = new XmlSerializer(typeof(List<T>));

                    List<T> entries = null;

                    try
                    {
                        entries = (List<T>)serializer.Deserialize(xmlReader);
                    } catch (InvalidOperationException) { }

                    if (entries != null)
                        foreach (T entry in entries)
                            if (!entryDictionary.ContainsKey((entry as PIEntity).uid)) entryDictionary.Add((entry as PIEntity).uid, entry);
                    myCryptoStream.Close();
                }
                myStream.Close();
                return entryDictionary;
            }
        }

        public void CacheWrite<T>(List<T> entries)
        {
            String cachePath = this.GetObjectCachePath<T>();
            if (File.Exists(cachePath)) File.Delete(cachePath);
            using (Stream myStream = File.Open(cachePath, System.IO.FileMode.OpenOrCreate))
            {
                TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
                provider.Key = Encoding.UTF8.GetBytes("CACHE_KEY_PLACEHOLDER_24");
                provider.IV = Encoding.UTF8.GetBytes("4a5d0833");
                provider.Padding = PaddingMode.PKCS7;

                using (CryptoStream myCryptoStream = new CryptoStream(myStream, provider.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write))
                {
                    XmlWriter xmlWriter = new XmlTextWriter(myCryptoStream, Encoding.Unicode);

                    XmlSerializer Serializer = new XmlSerializer(typeof(List<T>));
                    Serializer.Serialize(xmlWriter, entries);

                    // Writes the final PKCS7-padded block; without it the file would end short and
                    // decryption on read would fail.
                    myCryptoStream.FlushFinalBlock();
                    myCryptoStream.Close();
                }
            }
        }

        public bool CacheExists<T>()
        {
            String cachePath = GetObjectCachePath<T>();
            return (System.IO.File.Exists(cachePath));
        }

        public string GetObjectCachePath<T>()
        {
            // For CachePath cache and T PITask this gives cache.PITask.dat; a null CachePath gives
            // .PITask.dat in the working directory.
            return this._cachePath + "." + typeof(T).Name + ".dat";
        }
    }
}
