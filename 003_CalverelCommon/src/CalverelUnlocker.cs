/*
 * Relays unlock requests from shared code to the app through static delegates that the app
 * registers. The prompt delegate and the timeout-reset delegate are optional and are skipped when
 * unset. ShowUnlockScreen first resets the prompt timeout and then returns the answer of the
 * UnlockScreen field.
 */
using System;

namespace Calverel.Common
{
    public class CalverelUnlocker
    {
        public enum PromptPriority
        {
            Normal,

            High
        }

        public delegate void PromptToUnlockDelegate(AccessManager.AccessType type,
            PromptPriority priority = PromptPriority.Normal);

        /// <summary>
        /// Set by SetPromptToUnlockDelegate; a later call replaces the previous handler, and
        /// passing null unregisters it.
        /// </summary>
        private static PromptToUnlockDelegate _promptToUnlock = null;
        public static void SetPromptToUnlockDelegate(PromptToUnlockDelegate del)
        {
            _promptToUnlock = del;
        }

        public delegate void ResetPromptTimeoutDelegate(AccessManager.AccessType type);

        private static ResetPromptTimeoutDelegate _resetPromptTimeout;
        public static void SetResetPromptTimeoutDelegate(ResetPromptTimeoutDelegate del)
        {
            _resetPromptTimeout = del;
        }

       
      
        public delegate bool UnlockScreenDelegate(AccessManager.AccessType type, int timeoutSeconds = 0);

        public static UnlockScreenDelegate UnlockScreen;

        public static bool ShowUnlockScreen(AccessManager.AccessType type, int timeoutSeconds = 0)
        {
            if (UnlockScreen == null)
            {
                CalverelLogger.Error("ShowUnlockScreenDelegate is null");
                return false;
            }
            // The timeout reset runs before the screen is shown.
            ResetPromptTimeout(type);
            // Passes timeoutSeconds through unchanged; the default of 0 is forwarded as is.
            return UnlockScreen(type, timeoutSeconds);
        }

        public static void PromptToUnlock(AccessManager.AccessType type, PromptPriority priority = PromptPriority.Normal)
        {
            if (_promptToUnlock != null)
            {
                _promptToUnlock(type, priority);
            }
        }

        private static void ResetPromptTimeout(AccessManager.AccessType type)
        {
            if (_resetPromptTimeout != null)
            {
                _resetPromptTimeout(type);
            }
        }

        public static void StopCalverelFileSystem(bool blocked)
        {

        }

        public static void StopCalverelFileSystem(object sender, EventArgs e)
        {
           
        }

        public static void StartCalverelFileSystem()
        {
            
        }
    }
}
