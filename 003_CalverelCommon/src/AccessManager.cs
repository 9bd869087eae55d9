using System;

namespace Calverel.Common
{
    /// <summary>
    /// Joins the locks of auto-logoff and offline access to the unlock prompt and to the host's
    /// AppStateHasChanged.
    /// </summary>
    public static class AccessManager
    {
        public enum AccessType
        {
            Offline,
            AutoLogoff,
            OutsideWorkingHours,
            ManualLogoff
        }

        public delegate void AppStateHasChangedDelegate(AccessType type, bool locked);

        public static AppStateHasChangedDelegate AppStateHasChanged;

        public static void Init()
        {
            AutoLogoff.StateChanged -= StateChanged;
            AutoLogoff.StateChanged += StateChanged;
            CalverelOfflineAccess.StateChanged -= StateChanged;
            CalverelOfflineAccess.StateChanged += StateChanged;
        }

        /// <summary>
        /// Ends an auto-logoff lock; the user has just given the password or PIN.
        /// </summary>
        public static void Unlock()
        {
            AutoLogoff.Unlock();
        }

        private static void StateChanged(object sender, EventArgs e)
        {
            var args = (AccessArgs)e;
            if (args.Locked)
            {
                CalverelUnlocker.PromptToUnlock(args.Type);
            }

            if (AppStateHasChanged != null)
            {
                AppStateHasChanged(args.Type, args.Locked);
            }
        }
    }

    public class AccessArgs : EventArgs
    {
        public readonly AccessManager.AccessType Type;
        public readonly bool Locked;

        public AccessArgs(AccessManager.AccessType type, bool locked)
        {
            Type = type;
            Locked = locked;
        }
    }
}
