/*
 * Keeps an in-memory map from file fingerprint to encryption key, loaded from CacheManager when
 * the singleton is first built. Access is guarded by locking the dictionary itself. Static members
 * forward to Instance, so callers never hold a reference. Additions can also be persisted
 * asynchronously through KeysQueue, and Clear empties both memory and the stored keys.
 */
using System.Collections.Generic;
using Calverel.Common.Cache;

namespace Calverel.Common
{
    public partial class KeysCache
    {
        private static volatile KeysCache _instance;
        private readonly Dictionary<string, string> _cache;
        private static readonly object SingletonLock = new object();
        
        private KeysCache()
        {
            _cache = new Dictionary<string, string>();
            ReadKeysFromCache(_cache);
        }

        /// <summary>
        /// The volatile field lets later reads skip the lock, and the second check inside it stops
        /// two first callers from each building and loading a cache.
        /// </summary>
        public static KeysCache Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;

                lock (SingletonLock)
                {
                    if (_instance == null)
                        _instance = new KeysCache();
                }

                return _instance;
            }
        }

        public static void Add(EncryptionKeyEntry keyEntry, bool addToCache)
        {
            Instance.AddKey(keyEntry, addToCache);
        }

        public static string GetKeyForFile(string fingerPrint)
        {
            return Instance.GetKey(fingerPrint);
        }

        public static void Remove(string fingerPrint)
        {
            Instance.RemoveKey(fingerPrint);
        }

        public static void ReadKeysFromCache()
        {
            // Loads into the same dictionary under its lock, so GetKey, which takes that lock,
            // never sees a half-filled map.
            lock (Instance._cache)
                ReadKeysFromCache(Instance._cache);
        }

        /// <summary>
        /// This should only be used if we have logged out.
        /// </summary>
        public static void Clear()
        {
            Instance.ClearCache();
        }

        /// <summary>
        /// A fingerprint already present keeps its first key and returns before queuing, so it is
        /// never persisted twice. KeysQueue.QueueInput calls back with addToCache false and hits
        /// this check for entries that came through here.
        /// </summary>
        private void AddKey(EncryptionKeyEntry keyEntry, bool addToCache)
        {
            lock (_cache)
            {
                if (_cache.ContainsKey(keyEntry.Fingerprint))
                    return;

                _cache.Add(keyEntry.Fingerprint, keyEntry.EncryptionKey);
            }

            if (addToCache)
                AddKeyToCache(keyEntry);
        }

        private string GetKey(string fingerPrint)
        {
            lock (_cache)
            {
                // Unknown fingerprints give null rather than an exception.
                return !_cache.ContainsKey(fingerPrint) ? null : _cache[fingerPrint];
            }
        }

        /// <summary>
        /// Returns early for fingerprints not in memory, so RemoveKeyFromCache runs only for keys
        /// this cache holds.
        /// </summary>
        private void RemoveKey(string fingerPrint)
        {
            lock (_cache)
            {
                if (!_cache.ContainsKey(fingerPrint))
                    return;

                _cache.Remove(fingerPrint);
            }

            RemoveKeyFromCache(fingerPrint);
        }

        private static void ReadKeysFromCache(Dictionary<string, string> cache)
        {
            CacheManager.Instance.GetEncryptionKeysFromCache(cache);
        }

        private static void AddKeyToCache(EncryptionKeyEntry keyEntry)
        {
            KeysQueue.Instance.QueueInput(keyEntry);    
        }

        private void ClearCache()
        {
            // Memory is emptied under the lock, and the stored keys are removed after it is
            // released.
            lock (_cache)
                _cache.Clear();

            CacheManager.Instance.RemoveKeysFromCache();
        }
    }
}
