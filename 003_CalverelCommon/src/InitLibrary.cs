/*
 * Static entry points through which the host app plugs its platform pieces into the shared
 * library: logging, JSON parsing, device id, access state, dialogs, cache encryption, request
 * credentials, environment settings and UI callbacks. Each method stores the given delegates or
 * values in static members of other classes. Every method that returns bool returns true.
 */
using System;
using System.Collections.Generic;


namespace Calverel.Common
{
	public class InitLibrary
	{
		public static Action<bool> ShowLoginScreen = null;
		public InitLibrary ()
		{
		}
		/// <summary>
		/// Handlers are added with +=, so calling this again subscribes them a second time instead
		/// of replacing them. Every delegate in errorDelegates is attached.
		/// </summary>
		public static bool Logger (IEnumerable<Action<object, Exception>> errorDelegates, Action<object, Exception> debugDelegate, Action<object, Exception> fatalDelegate, Action<object, Exception> infoDelegate)
		{
			foreach (var del in errorDelegates) {
				CalverelLogger.Error += del.Invoke;
			}
			CalverelLogger.Debug += debugDelegate.Invoke;
			CalverelLogger.Fatal += fatalDelegate.Invoke;
			CalverelLogger.Info += infoDelegate.Invoke;
			return true;
		}

		/// <summary>
		/// Json is fully qualified because, inside this class, the bare name Json means this
		/// method. The delegates are added with +=, so they accumulate over repeated calls.
		/// </summary>
		public static bool Json (Func<string, Dictionary<string, string>> jsonDelegate, Func<string, Dictionary<string, object>> jsonObjectDelegate, Func<string, Type, object> deserialize)
		{
			Calverel.Common.Json.ParseDelegate += jsonDelegate;
			Calverel.Common.Json.ParseObjectDelegate += jsonObjectDelegate;
			Calverel.Common.Json.Deserialize += deserialize;
			return true;
		}

		public static void Udid (string udid)
		{
			OpenUDID.Value = udid;
		}

		public static bool AccessManager (Func<CalverelOfflineAccess.State> getState, Action unlock, Action openedFile)
		{
			CalverelOfflineAccess.GetState += getState;
			CalverelOfflineAccess.userHasUnlockedCache += unlock;
			CalverelOfflineAccess.userHasOpenedAFile += openedFile;
			return true;
		}


        /// <summary>
        /// Adds the same three handlers as the other overload and also sets AppStateHasChanged by
        /// assignment, which replaces any earlier delegate. The type name is fully qualified
        /// because AccessManager here names this method.
        /// </summary>
        public static bool AccessManager(Func<CalverelOfflineAccess.State> getState, Action unlock, Action openedFile, AccessManager.AppStateHasChangedDelegate del)
		{
			CalverelOfflineAccess.GetState += getState;
			CalverelOfflineAccess.userHasUnlockedCache += unlock;
			CalverelOfflineAccess.userHasOpenedAFile += openedFile;
            Calverel.Common.AccessManager.AppStateHasChanged = del;

			return true;
		}

		/// <summary>
		/// Plain assignment, so a later call replaces the earlier delegates instead of adding to
		/// them.
		/// </summary>
		public static bool MessageBox (CalverelMessageBox.ShowBoxWithTitle boxWithTitle, CalverelMessageBox.ShowBoxWithIgnore boxWithIgnore,
		                               CalverelMessageBox.ShowBoxWithButtons boxWithButtons)
		{
			CalverelMessageBox.showBoxWithTitle = boxWithTitle;
			CalverelMessageBox.showBoxWithIgnore = boxWithIgnore;
			CalverelMessageBox.showBoxWithButtons = boxWithButtons;
			return true;
		}

		public static bool UnlockScreen (CalverelUnlocker.UnlockScreenDelegate unlock, CalverelUnlocker.PromptToUnlockDelegate promptDelegate, CalverelUnlocker.ResetPromptTimeoutDelegate reset)
		{
			CalverelUnlocker.UnlockScreen = unlock;
			CalverelUnlocker.SetPromptToUnlockDelegate (promptDelegate);
			CalverelUnlocker.SetResetPromptTimeoutDelegate (reset);
			return true;
		}
			
		/// <summary>
		/// Besides the given values, this also wires the cache's SignOut to
		/// EnvironmentHelper.SignOut; cacheFilePath defaults to a bare file name.
		/// </summary>
		public static bool CacheManager (Cache.CacheManager.EncryptStringDelegate encrypt, Cache.CacheManager.DecryptStringDelegate decrypt, int appVersion, string cacheFilePath = "calverel_cache.s3db")
		{
			Cache.CacheManager.Encrypt = encrypt;
			Cache.CacheManager.Decrypt = decrypt;
			Cache.CacheManager.DatabaseVersion = appVersion;
			Cache.CacheManager.CacheFileName = cacheFilePath;
			Cache.CacheManager.SignOut = EnvironmentHelper.SignOut;
			return true;
		}

		public static bool Request (string consumerKey, string consumerSecret)
		{
			XAuthAuthorizer.InitWithConsumerKeyAndSecret (consumerKey, consumerSecret);
			return true;
		}

		public static bool Environment (string osName, string computerName, string fileCacheFolderPath, string appVersionString, Action<bool> stopFileSystem, Action<bool> userStatusChanged, Action startCalverelFileSystem, Action<string, string, bool> moveWithUi)
		{
			EnvironmentHelper.InitWithParameters (osName, computerName, fileCacheFolderPath, appVersionString, stopFileSystem, userStatusChanged, startCalverelFileSystem, moveWithUi);
			return true;
		}

		public static bool CalverelDataProtection (CalverelDataProtection.EncryptionDelegate setEncryptionKey)
		{
			Calverel.Common.CalverelDataProtection.SetEncryptionKey = setEncryptionKey;
			return true;
		}

		public static bool InitEncryptionProgressForm (Action open, Action<string> setFileName, Action<bool> close)
		{
			EncryptionProgressForm.Initialize (open, setFileName, close);
			return true;
		}

		public static bool InitNotificationManager (Action<INotification> showNotification)
		{
			NotificationManager.SetShowNotificationDelegate (showNotification);
			return true;
		}
	}
}
