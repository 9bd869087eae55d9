/*
 * Keeps five per-user settings in the application's default shared preferences, each under a fixed
 * string key. Each getter opens the preferences and reads one key, with null or false as the
 * default. Each setter or remover opens an editor, changes one key and calls Apply. The change is
 * therefore visible to later reads in this process at once, while the disk write runs in the
 * background. The Activity argument serves only as the context used to locate the preferences
 * file.
 */
using Android.App;
using Android.Content;

namespace Calverel
{
    public class CalverelPreferences
    {
        /// <summary>
        /// These strings are the stored key names, so renaming one leaves values saved under the
        /// old name unread.
        /// </summary>
        private const string KeyUserEmail = "user_email";
        private const string KeyLoggingInUsername = "logging_in_username";
        private const string KeyShowWelcomeScreen = "show_welcome_screen";
        private const string KeyCreatedShortcut = "created_shortcut";
        private const string KeyShouldShowPINEntryScreen = "should_show_pin_entry_screen";

        public CalverelPreferences()
        {
        }

        public static string GetDefaultUserEmail(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            // Returns null when the key was never set or has been removed.
            return sharedPreferences.GetString(KeyUserEmail, null);
        }

        public static void SetDefaultUserEmail(Activity activity, string email)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);
            editor.PutString(KeyUserEmail, email);
            finishEditingSharedPreferences(editor);
        }

        public static void RemoveDefaultUserEmail(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);
            editor.Remove(KeyUserEmail);
            finishEditingSharedPreferences(editor);
        }

        public static string GetLoggingInUsername(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            return sharedPreferences.GetString(KeyLoggingInUsername, null);
        }

        public static void SetLoggingInUsername(Activity activity, string username)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);
            editor.PutString(KeyLoggingInUsername, username);
            finishEditingSharedPreferences(editor);
        }

        public static void RemoveLoggingInUsername(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);
            editor.Remove(KeyLoggingInUsername);
            finishEditingSharedPreferences(editor);
        }

        public static bool GetShowWelcomeScreen(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            // Absent reads as false, so this returns true only after SetShowWelcomeScreen, and
            // RemoveShowWelcomeScreen brings it back to false.
            return sharedPreferences.GetBoolean(KeyShowWelcomeScreen, false);
        }

        /// <summary>
        /// Can store only true; clearing the flag goes through RemoveShowWelcomeScreen.
        /// </summary>
        public static void SetShowWelcomeScreen(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);
            editor.PutBoolean(KeyShowWelcomeScreen, true);
            finishEditingSharedPreferences(editor);
        }

        public static void RemoveShowWelcomeScreen(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);
            editor.Remove(KeyShowWelcomeScreen);
            finishEditingSharedPreferences(editor);
        }

        public static bool GetCreatedShortcut(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            return sharedPreferences.GetBoolean(KeyCreatedShortcut, false);
        }

        /// <summary>
        /// There is no single remover for this key, so only RemoveAllPreferences clears it once it
        /// has been set.
        /// </summary>
        public static void SetCreatedShortcut(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);
            editor.PutBoolean(KeyCreatedShortcut, true);
            finishEditingSharedPreferences(editor);
        }

        public static bool GetShouldShowPinEntryScreen(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            // Defaults to false, so an explicitly stored false and a missing key read the same
            // way.
            return sharedPreferences.GetBoolean(KeyShouldShowPINEntryScreen, false);
        }

        /// <summary>
        /// Unlike the other boolean setters, this one writes the caller's value, so it can turn the
        /// flag off without removing the key.
        /// </summary>
        public static void SetShouldShowPinEntryScreen(Activity activity, bool shouldShowPinEntryScreen)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);
            editor.PutBoolean(KeyShouldShowPINEntryScreen, shouldShowPinEntryScreen);
            finishEditingSharedPreferences(editor);
        }

        public static void RemoveAllPreferences(Activity activity)
        {
            ISharedPreferences sharedPreferences = getSharedPreferences(activity);
            ISharedPreferencesEditor editor = getSharedPreferencesEditor(sharedPreferences);

            // All five removals go into one editor and are applied together. Any new key constant
            // needs its own line here, or it will survive a full reset.
            editor.Remove(KeyUserEmail);
            editor.Remove(KeyLoggingInUsername);
            editor.Remove(KeyShouldShowPINEntryScreen);
            editor.Remove(KeyCreatedShortcut);
            editor.Remove(KeyShowWelcomeScreen);

            finishEditingSharedPreferences(editor);
        }

        static ISharedPreferences getSharedPreferences(Activity activity)
        {
            // The default preference file is shared with any other code that reads default
            // preferences, so these key names must not clash with keys used there.
            return Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(activity);
        }

        static ISharedPreferencesEditor getSharedPreferencesEditor(ISharedPreferences sharedPreferences)
        {
            return sharedPreferences.Edit();
        }

        static void finishEditingSharedPreferences(ISharedPreferencesEditor editor)
        {
            // Apply returns without reporting success; a synchronous, checked write would need
            // Commit instead.
            editor.Apply();
        }
    }
}
