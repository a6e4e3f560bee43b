namespace Obravel.Cache.Base
{
    using System.Collections.Generic;
    using System.Configuration;
    using System.Linq;
    using Enyim.Caching;
    using Enyim.Caching.Memcached;

    /// <summary>
    /// Represents Memcached Value
    /// </summary>
    /// <typeparam name="T">Key Type</typeparam>
    /// <typeparam name="TR">Value Type</typeparam>
    public abstract class BaseCache<T, TR>
        where T : struct
        where TR : class, new()
    {
        /// <summary>
        /// Override this property to specify the key that identifies the values of this cache.
        /// </summary>
        protected abstract byte Key { get; }

        private static string KeyPrefix
        {
            get
            {
                // The prefix is read on each key build. A null setting formats as an empty string,
                // which gives keys like ".3:42".
                return ConfigurationManager.AppSettings["MemCacheKeyPrefix"];
            }
        }

        /// <summary>
        /// número de la versión de la cache
        /// </summary>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns></returns>
        public int Version(IMemcachedClient cacheClient)
        {
            object version;
            // When no version is stored, the version reads as 0. The cast expects the entry to
            // have been stored as an int.
            return !cacheClient.TryGet(GetVersionKey(), out version) ? 0 : (int)version;
        }

        /// <summary>
        /// Sets the version value cache.
        /// </summary>
        /// <param name="cacheClient">The cache client.</param>
        /// <param name="newVersion">The new version.</param>
        /// <returns></returns>
        public bool SetVersion(IMemcachedClient cacheClient, int newVersion)
        {
            return cacheClient.Store(StoreMode.Set, GetVersionKey(), newVersion);
        }

        /// <summary>
        /// Gets a value indicating whether [is valid version] [the specified last version].
        /// </summary>
        /// <param name="lastVersion">The last version.</param>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns>
        ///   <c>true</c> if [is valid version] [the specified last version]; otherwise, <c>false</c>.
        /// </returns>
        public bool IsValidVersion(int lastVersion, IMemcachedClient cacheClient)
        {
            // The check is equality only, so an older or a newer stored version both count as
            // invalid.
            return lastVersion == Version(cacheClient);
        }

        /// <summary>
        /// Gets the default value, overriding this function
        /// provides a way to implement the specific semantics of a value's default.
        /// </summary>
        /// <returns>
        /// A new instance of TR type
        /// </returns>
        protected virtual TR GetDefaultValue()
        {
            return new TR();
        }

        /// <summary>
        /// Adds a value using the inner key to determine the cache-key used
        /// to cache the value.
        /// The key generated concatenates the configured key prefix, the Key and the inner key.
        /// </summary>
        /// <param name="innerKey">The primary key for the value.</param>
        /// <param name="value">The value to be cached.</param>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns>
        /// true if operation succeeds; otherwise, false.
        /// </returns>
        public virtual bool TryAdd(T innerKey, TR value, IMemcachedClient cacheClient)
        {
            return cacheClient.Store(StoreMode.Set, GetKey(innerKey), value);
        }

        /// <summary>
        /// Tries to add a dictionary of data to memcached using one version for all of them.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="newVersion">The new version.</param>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        public virtual bool TryAdd(IDictionary<T, TR> dictionary, int newVersion, out int count)
        {
            using (var cacheClient = new MemcachedClient())
            {
                count = 0;
                foreach (var item in dictionary)
                {
                    if (!TryAdd(item.Key, item.Value, cacheClient))
                    {
                        // On the first failed store, earlier items stay cached, and neither the
                        // key set nor the version changes. Count holds how many values were
                        // stored.
                        return false;
                    }

                    count++;
                }

                AddInnerKeys(dictionary.Keys, cacheClient);
                SetVersion(cacheClient, newVersion);
            }

            return true;
        }

        /// <summary>
        /// Merges the given keys into the registered key set rather than replacing it.
        /// </summary>
        private bool AddInnerKeys(ICollection<T> keys, IMemcachedClient cacheClient)
        {
            IEnumerable<T> innerKeys;
            try
            {
                innerKeys = GetInnerKeys(cacheClient);
                // GetInnerKeys returns an empty list when the entry is missing. The result is then
                // just the given keys.
                innerKeys = innerKeys != null ? innerKeys.Union(keys) : null;
                innerKeys = innerKeys ?? keys;
            }
            catch (System.Exception)
            {
                // If reading the existing set fails, the stored set contains only the new keys.
                innerKeys = keys;
            }

            // A HashSet is stored, so repeated keys are kept once.
            return cacheClient.Store(StoreMode.Set, GetInnerKey(), new HashSet<T>(innerKeys));
        }

        /// <summary>
        /// Tries to update a cache value using the innerKey.
        /// The key generated concatenates the configured key prefix, the Key
        /// and the given innerKey.
        /// </summary>
        /// <param name="innerKey">The inner key.</param>
        /// <param name="value">The value.</param>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns>
        /// true if success, otherwise false.
        /// </returns>
        public virtual bool TryUpdate(T innerKey, TR value, IMemcachedClient cacheClient)
        {
            return cacheClient.Store(StoreMode.Set, GetKey(innerKey), value);
        }

        /// <summary>
        /// Tries to update a dictionary of data to memcached using one version for all of them.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <param name="newVersion">The new version.</param>
        /// <param name="count">The count.</param>
        /// <returns></returns>
        public virtual bool TryUpdate(IDictionary<T, TR> dictionary, int newVersion, out int count)
        {
            using (var cacheClient = new MemcachedClient())
            {
                count = 0;
                foreach (var item in dictionary)
                {
                    if (!TryUpdate(item.Key, item.Value, cacheClient))
                    {
                        return false;
                    }

                    count++;
                }

                UpdateInnerKeys(dictionary.Keys, cacheClient);
                SetVersion(cacheClient, newVersion);
            }

            return true;
        }

        /// <summary>
        /// Contains key.
        /// </summary>
        /// <param name="innerKey">The inner key.</param>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns>
        /// true if True, otherwise false
        /// </returns>
        public bool ContainsKey(T innerKey, IMemcachedClient cacheClient)
        {
            var keys = GetInnerKeys(cacheClient);
            // Only the registered key set is checked, not whether the value entry itself still
            // exists.
            return keys != null && keys.Contains(innerKey);
        }

        /// <summary>
        /// Replaces the registered key set with exactly the given keys. The values of registered
        /// keys that are not in the new set are deleted first.
        /// </summary>
        private bool UpdateInnerKeys(ICollection<T> keys, IMemcachedClient cacheClient)
        {
            try
            {
                var oldKeys = GetInnerKeys(cacheClient);
                if (oldKeys != null)
                {
                    var removedKeys = oldKeys.Except(keys);

                    // Remove also deletes the keys-list entry. This is why the Store below has to
                    // run after it, to write the new set back.
                    Remove(removedKeys, cacheClient);
                }
            }
            catch (System.Exception)
            {
                // Nothing
            }

            return cacheClient.Store(StoreMode.Set, GetInnerKey(), new HashSet<T>(keys));
        }

        /// <summary>
        /// Returns the inner keys currently registered in the cache.
        /// </summary>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns></returns>
        public IEnumerable<T> GetInnerKeys(IMemcachedClient cacheClient)
        {
            var keys = cacheClient.Get<IEnumerable<T>>(GetInnerKey());
            return keys ?? new List<T>();
        }

        /// <summary>
        /// Gets the values associated with all the registered inner keys from the cache server.
        /// </summary>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns>The cached values, or the default value for TR for each one that wasn't found in the cache</returns>
        public IEnumerable<TR> Get(IMemcachedClient cacheClient)
        {
            return GetInnerKeys(cacheClient).Select(innerKey => Get(innerKey, cacheClient));
        }

        public IEnumerable<TR> GetExclude(IEnumerable<T> excludeInnerKeys, IMemcachedClient cacheClient)
        {
            // The lookups are deferred, so each enumeration of the result queries the cache again,
            // and the client must still be usable at that point. Except also drops duplicate inner
            // keys.
            return GetInnerKeys(cacheClient).Except(excludeInnerKeys).Select(innerKey => Get(innerKey, cacheClient));
        }

        public IEnumerable<TR> Get(IEnumerable<T> innerKeys, IMemcachedClient cacheClient)
        {
            return innerKeys.Select(innerKey => Get(innerKey, cacheClient));
        }

        /// <summary>
        /// Gets the value associated with the specified key from the cache server.
        /// The key generated concatenates the configured key prefix, the Key and the inner key.
        /// </summary>
        /// <param name="innerKey">The key identifying the requested object.</param>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns>A cached value, or the default value for TR if it wasn't found in the cache</returns>
        public TR Get(T innerKey, IMemcachedClient cacheClient)
        {
            TR value;
            // A missing value yields GetDefaultValue, which subclasses may override. Callers
            // cannot tell a default from a stored value here; TryGet makes that distinction.
            return TryGet(innerKey, out value, cacheClient) ? value : GetDefaultValue();
        }

        /// <summary>
        /// Tries to get a value from cache using the key provided.
        /// The key generated concatenates the configured key prefix, the Key
        /// and the key given.
        /// </summary>
        /// <param name="innerKey">The inner key.</param>
        /// <param name="value">The value.</param>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns>True if operation succeeds, otherwise false</returns>
        public bool TryGet(T innerKey, out TR value, IMemcachedClient cacheClient)
        {
            object cachedValue;
            if (cacheClient.TryGet(GetKey(innerKey), out cachedValue))
            {
                // The cast throws if the stored object is not a TR.
                value = (TR)cachedValue;
                return true;
            }

            value = default(TR);
            return false;
        }

        /// <summary>
        /// Removes the cache values associate with the specified inner keys
        /// and the registered inner keys entry.
        /// </summary>
        /// <param name="innerKeys">The inner keys.</param>
        /// <param name="cacheClient">The cache client.</param>
        public void Remove(IEnumerable<T> innerKeys, IMemcachedClient cacheClient)
        {
            foreach (var innerKey in innerKeys)
            {
                // Passing false skips rewriting the key set once per key. The whole keys-list
                // entry is deleted once afterwards.
                Remove(innerKey, cacheClient, false);
            }

            // This deletes the registered key set entirely, not only the given keys.
            RemoveKeys(cacheClient);
        }

        /// <summary>
        /// Remove a cache value associated with an Inner key.
        /// The key generated concatenates the configured key prefix, the Key and the inner key.
        /// </summary>
        /// <param name="innerKey">The inner key.</param>
        /// <param name="cacheClient">The cache client.</param>
        /// <param name="withInnerKey">if set to <c>true</c> [with inner key].</param>
        /// <returns>
        ///   <c>true</c> if [has been removed] [the specified inner key]; otherwise, <c>false</c>.
        /// </returns>
        public bool Remove(T innerKey, IMemcachedClient cacheClient, bool withInnerKey = true)
        {
            // The key set is rewritten only when a value was actually removed. If the value was
            // already gone, its key stays registered.
            if (cacheClient.Remove(GetKey(innerKey)))
            {
                if (withInnerKey)
                {
                    // The kept keys are every registered key except this one. UpdateInnerKeys
                    // removes the difference and then stores the kept set again.
                    UpdateInnerKeys(
                        GetInnerKeys(cacheClient).Where(x => !x.Equals(innerKey)).ToList(),
                        cacheClient);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the keys.
        /// </summary>
        /// <param name="cacheClient">The cache client.</param>
        /// <returns></returns>
        public bool RemoveKeys(IMemcachedClient cacheClient)
        {
            return cacheClient.Remove(GetInnerKey());
        }

        private static string GetKey(byte key)
        {
            return string.Format("{0}.{1}", KeyPrefix, key);
        }

        private string GetVersionKey()
        {
            // With prefix "P" and Key 3 the version entry is "P.v:3".
            return string.Format("{0}.v:{1}", KeyPrefix, Key);
        }

        private string GetInnerKey()
        {
            return string.Format("{0}:Keys", GetKey(Key));
        }

        private string GetKey(T innerkey)
        {
            // With prefix "P", Key 3 and inner key 42, the value is stored at "P.3:42". The inner
            // key's ToString sets the suffix.
            return string.Format("{0}:{1}", GetKey(Key), innerkey);
        }
    }
}
