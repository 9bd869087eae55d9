/*
 * Holds the signed-in user's credentials and settings as string pairs in a process-wide singleton
 * and writes every change through to CacheManager. The static key properties supply the strings
 * used both in memory and in CacheManager calls. The dictionary starts empty and is filled only by
 * SetValue or by ReadUserFromCache, which lets CacheManager fill it. IsLoggedIn latches: once all
 * required keys are present it stays true until RemoveUser resets it.
 */
using System.Collections.Generic;
using Calverel.Common.Cache;

namespace Calverel.Common
{
    public class UsersCache
    {
        /// <summary>
        /// volatile so the double-checked lock in Instance hands other threads a fully constructed
        /// object.
        /// </summary>
        private static volatile UsersCache _instance;
        /// <summary>
        /// Every read and write in this class locks on this dictionary; it is also the object
        /// passed to CacheManager.GetUserFromCache to be filled.
        /// </summary>
        private readonly Dictionary<string, string> _cache;
        /// <summary>
        /// Cached login result, set to true only by IsLoggedIn and back to false only by Remove.
        /// </summary>
        private bool _isLoggedIn;
        private UsersCache()
        {
            _cache = new Dictionary<string, string>();
            _isLoggedIn = false;
        }

        /// <summary>
        /// The singleton cache instance.
        /// </summary>
        public static UsersCache Instance
        {
            get
            {
                // Fast path without locking; the second null check inside the lock stops two
                // threads that both saw null from creating two instances.
                if (_instance != null)
                    return _instance;
                lock (SingletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new UsersCache();
                    }
                }
                return _instance;
            }
        }

        private static readonly object SingletonLock = new object();

        /// <summary>
        /// These key names are fixed strings and are passed unchanged to CacheManager, so renaming
        /// one changes which stored value is found.
        /// </summary>
        public static string Username { get { return "user_name"; } }

        public static string CacheEntropy { get { return "cache_entropy"; } }

        public static string AccessToken { get { return "access_token"; } }

        public static string AccessSecret { get { return "access_secret"; } }

        public static string EncryptionKeySalt { get { return "encryption_key_salt"; } }

        public static string PublicKey { get { return "public_key"; } }

        public static string PublicKeyId { get { return "public_key_id"; } }

        public static string Team { get { return "team_id"; } }

        public static string DeviceId { get { return "device_id"; } }

        public static string DeviceName { get { return "device_name"; } }

        public static string CacheLifetime { get { return "cache_lifetime"; } }

        public static string OfflineStartDate { get { return "offline_start_date"; } }

        public static string AutoLogoffTimeout { get { return "auto_logoff_timeout"; } }

        public static string AutoLogoffLastOperation { get { return "auto_logoff_last_operation"; } }

        public static string PasswordChanged { get { return "pwd_changed"; } }

        public static string CacheInvalidationTime { get { return "app_cache_invalid_time"; } }

        public static string EnableOfflineAccessTime { get { return "eoa_time"; } }

        public static string AutoUpdateAppcast { get { return "auto_update_appcast"; } }

        public static string AutoLogoffReservedField { get { return "auto_logoff_reserved_field"; } }

        public static string SecureFolderName { get { return "secure_folder_name"; } }

        // Single Sign On
        public static string SingleSignOnEnabled { get { return "sso_enabled"; } }
        public static string PinRequired { get { return "pin_required"; } }

        public static bool IsLoggedIn
        {
            get
            {
                lock (Instance._cache)
                {
                    // Rechecked only while false, so every false answer repeats the scan.
                    // CacheEntropy may be missing when SSO is enabled. IsSsoEnabled locks the same
                    // dictionary again, which Monitor allows on the same thread.
                    if (!Instance._isLoggedIn)
                    {
                        Instance._isLoggedIn = Instance._cache.ContainsKey(Username)
                            && (Instance._cache.ContainsKey(CacheEntropy) || IsSsoEnabled())
                                && Instance._cache.ContainsKey(AccessToken)
                                && Instance._cache.ContainsKey(AccessSecret)
                                && Instance._cache.ContainsKey(EncryptionKeySalt)
                                && Instance._cache.ContainsKey(PublicKey)
                                && Instance._cache.ContainsKey(PublicKeyId)
                                && Instance._cache.ContainsKey(Team)
                                && Instance._cache.ContainsKey(DeviceId)
                                && Instance._cache.ContainsKey(DeviceName)
                                && Instance._cache.ContainsKey(CacheLifetime)
                                && Instance._cache.ContainsKey(AutoLogoffTimeout)
                                && Instance._cache.ContainsKey(AutoLogoffReservedField);
                    }
                    return Instance._isLoggedIn;
                }
            }
        }

        public static void SetValue(string key, string value)
        {
            // Overwrites an existing key instead of throwing, updating memory under the lock and
            // then persisting through CacheManager outside it.
            Instance.Add(key, value);
        }

        public static string GetValue(string key)
        {
            // Returns null for a key that was never set.
            return Instance.GetValueForKey(key);
        }

        public static void RemoveUser()
        {
            // Clears the values and the login flag under the lock, then asks CacheManager to
            // remove the stored user.
            Instance.Remove();
        }

        public static void ReadUserFromCache()
        {
            // Hands the live dictionary to CacheManager to fill; the login flag is not touched
            // here.
            ReadUserFromCache(Instance._cache);
        }

        public static bool IsSsoEnabled()
        {
            return GetBool(SingleSignOnEnabled);
        }

        public static bool IsPinRequired()
        {
            return GetBool(PinRequired);
        }

        private void Add(string key, string value)
        {
            lock (_cache)
            {
                _cache[key] = value;
            }

            AddValueToCache(key, value);
        }

        private string GetValueForKey(string key)
        {
            lock (_cache)
            {
                return !_cache.ContainsKey(key) ? null : _cache[key];
            }
        }

        private void Remove()
        {
            lock (_cache)
            {
                _cache.Clear();
                _isLoggedIn = false;
            }

            RemoveUserFromCache();
        }

        private static void ReadUserFromCache(Dictionary<string, string> cache)
        {
            CacheManager.Instance.GetUserFromCache(cache);
        }

        private static void RemoveUserFromCache()
        {
            CacheManager.Instance.RemoveUserFromCache();
        }

        private static void AddValueToCache(string key, string value)
        {
            CacheManager.Instance.UpdateUserCache(key, value);
        }

        private static bool GetBool(string key)
        {
            bool value;
            // True only when the stored text parses as a boolean true, ignoring case; a missing
            // key, "yes" or "1" all give false.
            return bool.TryParse(GetValue(key), out value) && value;
        }
    }
}
