/*
 * Keeps, under one shared lock, the time each unlock prompt was last reset: one timestamp for
 * offline access and one for all logoff-style access types. Prompt accepts only the four listed
 * access types, and logs and throws for any other.
 */
using System;
using Android.Widget;
using Calverel.Common;

namespace Calverel
{
    public class UnlockPromptManager
    {
        /// <summary>
        /// Both timestamps start at DateTime.MinValue until Reset stamps them.
        /// </summary>
        private static DateTime _logoffLastPromptTime = DateTime.MinValue;
        private static DateTime _offlineLastPromptTime = DateTime.MinValue;
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);
        private static readonly object Lock = new object();

        public UnlockPromptManager()
        {
        }

        public static void Prompt(AccessManager.AccessType type, CalverelUnlocker.PromptPriority priority = CalverelUnlocker.PromptPriority.Normal)
        {
            lock (Lock)
            {
                switch (type)
                {
                    case AccessManager.AccessType.Offline:
                    case AccessManager.AccessType.AutoLogoff:
                    case AccessManager.AccessType.OutsideWorkingHours:
                    case AccessManager.AccessType.ManualLogoff:
                        break;
                    default:
                        CalverelLogger.Error("UnlockPromptManager: Unsupported AccessManager type", null);
                        throw new Exception("UnlockPromptManager: Unsupported AccessManager type");
                }
            }
        }

        public static void Reset(AccessManager.AccessType type)
        {
            lock (Lock)
            {
                switch (type)
                {
                    // Offline has its own timestamp. The three logoff kinds share one, so
                    // resetting any of them resets it for all three.
                    case AccessManager.AccessType.Offline:
                        _offlineLastPromptTime = DateTime.Now;
                        break;
                    case AccessManager.AccessType.AutoLogoff:
                    case AccessManager.AccessType.OutsideWorkingHours:
                    case AccessManager.AccessType.ManualLogoff:
                        _logoffLastPromptTime = DateTime.Now;
                        // Unlisted types are ignored here without throwing, unlike in Prompt.
                        break;
                }
            }
        }
    }
}
