using System;

namespace Calverel.Common
{
    /// <summary>
    /// Offline access to cached keys. Going offline is recorded in offline_start_date, the last
    /// unlock of offline access in eoa_time; offline access ends cache_lifetime seconds after going
    /// offline, and needs an unlock once after going offline.
    /// </summary>
    public static class CalverelOfflineAccess
    {
        public enum State
        {
            Online,
            Offline,
            OutsideWorkingHours,
            TooMuchTimeOfflineBlocked
        }

        public static Func<State> GetState;
        public static Action userHasUnlockedCache;
        public static Action userHasOpenedAFile;

        /// <summary>
        /// Raised with AccessArgs for Offline: locked on going offline, unlocked on an unlock.
        /// </summary>
        public static EventHandler StateChanged;

        public static State CurrentState
        {
            get { return GetState != null ? GetState() : GetCurrentState(); }
        }

        public static State GetCurrentState()
        {
            DateTime offlineStart;
            if (!DateTime.TryParse(UsersCache.GetValue(UsersCache.OfflineStartDate), out offlineStart))
            {
                return State.Online;
            }

            int cacheLifetime;
            int.TryParse(UsersCache.GetValue(UsersCache.CacheLifetime), out cacheLifetime);
            if (DateTime.Now.Subtract(offlineStart).TotalSeconds > cacheLifetime)
            {
                return State.TooMuchTimeOfflineBlocked;
            }

            DateTime unlocked;
            if (!DateTime.TryParse(UsersCache.GetValue(UsersCache.EnableOfflineAccessTime), out unlocked) || unlocked < offlineStart)
            {
                return State.OutsideWorkingHours;
            }

            return State.Offline;
        }

        public static void UserHasUnlockedCache()
        {
            UsersCache.SetValue(UsersCache.EnableOfflineAccessTime, DateTime.Now.ToString("o"));
            RaiseStateChanged(false);
        }

        /// <summary>
        /// A file was opened with a cached key while the server could not be reached: the first
        /// such file starts the offline time.
        /// </summary>
        public static void UserHasOpenedAFile()
        {
            if (CurrentState == State.Online)
            {
                UsersCache.SetValue(UsersCache.OfflineStartDate, DateTime.Now.ToString("o"));
                RaiseStateChanged(true);
            }
        }

        /// <summary>
        /// The server answered: offline time ends.
        /// </summary>
        public static void UserIsOnline()
        {
            UsersCache.SetValue(UsersCache.OfflineStartDate, string.Empty);
        }

        private static void RaiseStateChanged(bool locked)
        {
            if (StateChanged != null)
            {
                StateChanged(null, new AccessArgs(AccessManager.AccessType.Offline, locked));
            }
        }
    }
}
