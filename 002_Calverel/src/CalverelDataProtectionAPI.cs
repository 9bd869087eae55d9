using Android.App;
using Android.Content;
using Calverel.Common;

namespace Calverel
{
	/// <summary>
	/// Keeps the user's credentials on the device: the hash of the unlock password (or PIN), and
	/// the encryption key of the cache stored encrypted under that password or PIN, both in the
	/// app's preferences so they can be read before the key is in memory. The key itself lives
	/// in CalverelCrypto and KeyService while the app runs.
	/// </summary>
	public static class CalverelDataProtectionAPI
	{
		const string KeyHashedPassword = "hashed_password";
		const string KeyStoredEncryptionKey = "stored_encryption_key";

		static ISharedPreferences Preferences
		{
			get { return Android.Preferences.PreferenceManager.GetDefaultSharedPreferences (Application.Context); }
		}

		/// <summary>
		/// Also caches the password's hash in Common, which CalverelCryptor.UnlockWithPassword checks.
		/// </summary>
		public static void SecurelyStoreUnlockPassword(string password)
		{
			Preferences.Edit ().PutString (KeyHashedPassword, CalverelCrypto.GetHashedString (password)).Commit ();
			CalverelCryptor.CachePassword (password);
		}

		/// <summary>
		/// Stores the key now in memory, encrypted under the password or PIN.
		/// </summary>
		public static void SecurelyStoreEncryptionKey(string password)
		{
			Preferences.Edit ().PutString (KeyStoredEncryptionKey, CalverelCrypto.Encrypt (GetEncryptionKey (), KeyFromPassword (password))).Commit ();
		}

		public static void LoadEncryptionKeyFromStorageInMemory(string password)
		{
			SetKeyInMemory (CalverelCrypto.Decrypt (Preferences.GetString (KeyStoredEncryptionKey, null), KeyFromPassword (password)));
		}

		/// <summary>
		/// Common hands in the password at sign-in; the cache's key is derived from it.
		/// </summary>
		public static void SetEncryptionKeyInMemory(string password)
		{
			SetKeyInMemory (KeyFromPassword (password));
		}

		/// <summary>
		/// Takes back the key that KeyService held; a null key leaves none in memory.
		/// </summary>
		public static void RestoreEncryptionKey(string encryptionKey)
		{
			if (encryptionKey != null)
			{
				SetKeyInMemory (encryptionKey);
			}
		}

		public static string GetEncryptionKey()
		{
			return CalverelCrypto.EncryptionKey;
		}

		public static string GetHashedPassword()
		{
			return Preferences.GetString (KeyHashedPassword, null);
		}

		public static void RemoveUserCredentials()
		{
			Preferences.Edit ().Remove (KeyHashedPassword).Remove (KeyStoredEncryptionKey).Commit ();
			CalverelCrypto.EncryptionKey = null;
			KeyService.SetEncryptionKey (null);
			if (KeyService.GetBinder () != null)
			{
				KeyService.StopForegroundService ();
			}
		}

		/// <summary>
		/// While the key is in memory, the key service runs in the foreground with its notification.
		/// </summary>
		static void SetKeyInMemory(string encryptionKey)
		{
			CalverelCrypto.EncryptionKey = encryptionKey;
			KeyService.SetEncryptionKey (encryptionKey);
			if (KeyService.GetBinder () != null)
			{
				KeyService.StartForegroundService ();
			}
		}

		static string KeyFromPassword(string password)
		{
			return CalverelCoding.GetBase64String (CalverelCrypto.GetPBKDF2key (password));
		}
	}
}
