/*
 * Serves as the launcher activity and also receives view intents for .calverel file paths and
 * content URIs. OnCreate wires the shared library once. OnResume either goes straight to the
 * account after a confirmed PIN, or waits for the key service binder and then runs InitSignIn.
 * InitSignIn restores the encryption key and asks for the password when only a hashed password
 * exists. InitSignInComplete then loads the caches and either opens the account, with file-opening
 * options, or builds the sign-in form. The static autoOpenFile fields record a file the user
 * agreed to open once signed in.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using Android.Database;
using Android.Provider;
using Mindscape.Raygun4Net;
using Calverel.Common;

namespace Calverel
{
	[Activity (Label = "@string/appName", MainLauncher = true, ScreenOrientation = ScreenOrientation.Portrait)]
	[IntentFilter (new[] { Intent.ActionView }, Categories = new[] { "android.intent.category.DEFAULT" }, DataScheme = "file", DataHost = "*", DataPathPattern = @".*\.calverel")]
	[IntentFilter (new[] { Intent.ActionView }, Categories = new[] { "android.intent.category.DEFAULT" }, DataScheme = "content", DataMimeType = "*/*")]
	public class SignInActivity : SKActivity
	{
		// Set together with autoOpenFile when the user presses OK in the "Sign In Required"
		// dialog. It holds either the file URI's path or the path of a copy of the content. Cancel
		// clears both.
		public static string autoOpenFilePath;
		public static bool autoOpenFile = false;

		protected override void OnCreate(Bundle bundle)
		{
			// Android requires window features to be requested before content is set, so this
			// comes first.
			RequestWindowFeature(WindowFeatures.NoTitle);
			base.OnCreate(bundle);

			RaygunClient.Attach("YOUR_RAYGUN_API_KEY");
			CreateShortcut(this);
			InitLibrary();
		}

		protected override void OnResume()
		{
			base.OnResume();

			// Both conditions are needed: the extra stored under SKPinCodeConfirmedKey must be
			// true, and a key must be in memory. When they hold, InitSignIn is skipped entirely.
			bool didUnlockSuccessfully = Intent.GetBooleanExtra(SKConstants.SKPinCodeConfirmedKey, false) && CalverelDataProtectionAPI.GetEncryptionKey() != null;
			if (didUnlockSuccessfully)
			{
				LoadCache();
				Dictionary<string, string> options = new Dictionary<string, string>()
				{
					{ "operation", "signIn" },
				};

				CalverelLogin.ShowAccount(this, options);

				// Arms the one-time welcome dialog that AccountActivity.ShowWelcomeScreen shows.
				CalverelPreferences.SetShowWelcomeScreen(this);
			}
			else
			{
				// With no binder yet, sign-in waits for the KeyServiceConnected event. OnPause
				// unsubscribes, so a paused activity is not driven and repeated resumes do not
				// stack handlers.
				if (KeyService.GetBinder() == null)
				{
					App.Current.KeyServiceConnected += OnKeyServiceConnected;
				}
				else
				{
					InitSignIn(this);
				}
			}
		}

		protected override void OnPause()
		{
			base.OnPause();
			App.Current.KeyServiceConnected -= OnKeyServiceConnected;
		}

		void OnKeyServiceConnected(object sender, ServiceConnectedEventArgs e)
		{
			InitSignIn(this);
		}

		static void InitLibrary()
		{
			try
			{
				// Errors go to both the platform log and the exception reporter.
				List<Action<object, Exception>> logCallbacks = new List<Action<object, Exception>>();
				logCallbacks.Add(CalverelLogger.Error);
				logCallbacks.Add(ExceptionReporter.Error);

				Common.InitLibrary.Logger(logCallbacks, CalverelLogger.Debug, CalverelLogger.Fatal, CalverelLogger.Info);
				Common.InitLibrary.Json(Json.Parse, Json.ParseObject, Json.Deserialize);
				AccessManager.Init();
				Common.InitLibrary.AccessManager(CalverelOfflineAccess.GetCurrentState, CalverelOfflineAccess.UserHasUnlockedCache, CalverelOfflineAccess.UserHasOpenedAFile);
				Common.InitLibrary.UnlockScreen(UnlockForm.ShowUnlockScreen, UnlockPromptManager.Prompt, UnlockPromptManager.Reset);

				// The cache file sits in the same folder as decrypted files. CleanupDecryptedFiles
				// spares it by name.
				string cacheFilePath = Path.Combine(EnvironmentHelper.GetCalverelFileCacheFolder(), EnvironmentHelper.cacheFilename);
				Common.InitLibrary.CacheManager(CalverelCrypto.EncryptString, CalverelCrypto.DecryptString, EnvironmentHelper.AppVersionInt, cacheFilePath);
				Common.InitLibrary.Request("YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET");

				// Only compute UDID once at app startup.
				String udid = UDID.generate();
				Common.InitLibrary.Udid(udid);

				string os = EnvironmentHelper.GetOSFriendlyName();
				string computer = EnvironmentHelper.GetComputerName();
				string calverelFileCacheDir = EnvironmentHelper.GetCalverelFileCacheFolder();

				Common.InitLibrary.Environment(os, computer, calverelFileCacheDir, EnvironmentHelper.AppVersionString, null, null, null, null);
				Common.InitLibrary.MessageBox(CalverelMessageBox.ShowBox, CalverelMessageBox.ShowBox, CalverelMessageBox.ShowBox);
				APIHelper.InvalidateKeysCache = KeysCache.Clear;

				Common.InitLibrary.ShowLoginScreen += CalverelLogin.ShowLoginScreen;

				Common.InitLibrary.CalverelDataProtection(CalverelDataProtectionAPI.SetEncryptionKeyInMemory);
			}
			catch (Exception exception)
			{
				// A failure in any step skips the steps after it, and is logged to both sinks.
				CalverelLogger.Error("InitLibrary", exception);
				ExceptionReporter.Error("InitLibrary", exception);
			}
		}

		static void InitSignIn(Activity currentActivity)
		{
			CleanupDecryptedFiles(currentActivity);

			// The "quit" operation skips sign-in. QuitApp stops the key service and kills the
			// process on a background task.
			if (currentActivity.Intent.GetStringExtra("operation") != "quit")
			{
				KeyService.RestoreEncryptionKey();

				string encryptionKey = CalverelDataProtectionAPI.GetEncryptionKey();
				string hashedPassword = CalverelDataProtectionAPI.GetHashedPassword();
				// There are two paths. If no key is in memory but a hashed password is stored, the
				// password is asked for. In every other case, such as a key already present or no
				// stored user, sign-in completes directly.
				if (encryptionKey == null && hashedPassword != null)
				{
					ShowPasswordVerification(currentActivity, false);
				}
				else
				{
					InitSignInComplete(currentActivity);
				}
			}
			else
			{
				QuitApp();
			}
		}

		public static void CleanupDecryptedFiles(Activity currentActivity)
		{
			// Deletes every file in the cache folder except the cache file and the intent's
			// "filename". That comparison is against the full path returned by EnumerateFiles, so
			// callers must pass full paths, as Intent.Data.Path and SaveContentToFilePath do.
			if (Directory.Exists(EnvironmentHelper.GetCalverelFileCacheFolder()))
			{
				string skippedFileName = currentActivity.Intent.GetStringExtra("filename");
				foreach (string file in Directory.EnumerateFiles(EnvironmentHelper.GetCalverelFileCacheFolder()))
				{
					if (Path.GetFileName(file) != EnvironmentHelper.cacheFilename && file != skippedFileName)
					{
						File.Delete(file);
					}
				}
			}
		}

		static void ShowPasswordVerification(Activity currentActivity, bool retry)
		{
			// When the preference is set, PinCodeActivity is started in Enter mode, marked as the
			// start screen, and no password dialog is built.
			bool shouldShowPinEntryScreen = CalverelPreferences.GetShouldShowPinEntryScreen(currentActivity);
			if (shouldShowPinEntryScreen)
			{
				Intent pinIntent = new Intent(currentActivity, typeof(PinCodeActivity));
				pinIntent.PutExtra(SKConstants.SKPinCodeIntentArgumentIsStartKey, true);
				pinIntent.PutExtra(SKConstants.SKPinCodeIntentArgumentTypeKey, (int)PinCodeActivity.Type.Enter);
				currentActivity.StartActivity(pinIntent);
				return;
			}

			AlertDialog.Builder alertBuilder = new AlertDialog.Builder(currentActivity);

			var passwordField = new EditText(currentActivity);
			passwordField.InputType = InputTypes.TextVariationPassword | InputTypes.ClassText;
			passwordField.Hint = "Password";
			alertBuilder.SetView(passwordField);

			if (!retry)
			{
				alertBuilder.SetTitle("Password Required");
			}
			else
			{
				alertBuilder.SetTitle("Authentication Failed");
			}
			alertBuilder.SetMessage("Please verify your Calverel password to continue:");

			// Wipes stored credentials and the cached user. InitSignInComplete then finds no
			// logged-in user and shows the sign-in form.
			alertBuilder.SetNeutralButton("Sign Out", (sender, e) => {
				CalverelDataProtectionAPI.RemoveUserCredentials();
				UsersCache.RemoveUser();
				InitSignInComplete(currentActivity);
			});
			alertBuilder.SetPositiveButton("Submit", (sender, e) => {
				// On a match, the key is loaded into memory with the password before completing
				// sign-in and unlocking access. On a mismatch, a new dialog opens with the
				// "Authentication Failed" title.
				if (CalverelLogin.DoPasswordsMatch(passwordField.Text))
				{
					CalverelDataProtectionAPI.LoadEncryptionKeyFromStorageInMemory(passwordField.Text);
					InitSignInComplete(currentActivity);
					AccessManager.Unlock();
				}
				else
				{
					ShowPasswordVerification(currentActivity, true);
				}
			});

			alertBuilder.SetCancelable(false);

			currentActivity.RunOnUiThread(() => {
				alertBuilder.Show();
			});
		}

		static void InitSignInComplete(Activity currentActivity)
		{
			// Must run before IsLoggedIn is checked, because it reads the user from the cache.
			LoadCache();

			if (UsersCache.IsLoggedIn)
			{
				Dictionary<string, string> options = new Dictionary<string, string>();

				if (currentActivity.Intent != null)
				{
					// An intent reopened from Recents still carries its original data, so this
					// flag keeps the file from being opened again.
					if (!currentActivity.Intent.Flags.HasFlag(ActivityFlags.LaunchedFromHistory)) // Ignore intents from Recents or
					{
						if (currentActivity.Intent.Scheme == "file" || currentActivity.Intent.Scheme == "content") // Log into account when opening .calverel file
						{
							options.Add("operation", "openFile");

							if (currentActivity.Intent.Scheme == "file") // Path was pressed from cache screen
							{
								options.Add("filename", currentActivity.Intent.Data.Path);
							}
							else if (currentActivity.Intent.Scheme == "content") // Content was passed though the app and was opened in a .calverel file
							{
								// The content is copied into the cache folder, so the account
								// screen gets a real file path.
								options.Add("filename", SaveContentToFilePath(currentActivity));
							}
						}
					}
				}

				// With an empty dictionary, the plain account screen is shown.
				CalverelLogin.ShowAccount(currentActivity, options);
			}
			else
			{
				if (currentActivity.Intent != null)
				{
					if (!currentActivity.Intent.Flags.HasFlag(ActivityFlags.LaunchedFromHistory)) // Ignore intents from Recents or
					{
						if (currentActivity.Intent.Scheme == "file" || currentActivity.Intent.Scheme == "content") // Log into account when opening .calverel file
						{
							var notSignedInAlert = new AlertDialog.Builder(currentActivity);
							notSignedInAlert.SetMessage("Please sign into Calverel in order to open the requested file.");
							notSignedInAlert.SetTitle("Sign In Required");
							notSignedInAlert.SetNeutralButton("Cancel", (sender, e) => {
								autoOpenFile = false;
								autoOpenFilePath = null;
							});
							// OK only records the file. The sign-in form below is built whether or
							// not the dialog is answered.
							notSignedInAlert.SetPositiveButton("OK", (sender, e) => {
								autoOpenFile = true;

								if (currentActivity.Intent.Scheme == "file") // Path was pressed from cache screen
								{
									autoOpenFilePath = currentActivity.Intent.Data.Path;
								}
								else if (currentActivity.Intent.Scheme == "content") // Content was passed though the app and was opened in a .calverel file
								{
									autoOpenFilePath = SaveContentToFilePath(currentActivity);
								}
							});
							notSignedInAlert.SetCancelable(false);

							currentActivity.RunOnUiThread(() => {
								notSignedInAlert.Show();
							});
						}
					}
				}

				currentActivity.SetContentView(Resource.Layout.SignIn);

				string email = CalverelPreferences.GetDefaultUserEmail(currentActivity);

				EditText emailField = currentActivity.FindViewById<EditText>(Resource.Id.signInEmailField);
				EditText passwordField = currentActivity.FindViewById<EditText>(Resource.Id.signInPasswordField);
				Button signInButton = currentActivity.FindViewById<Button>(Resource.Id.signInButton);

				emailField.Text = email;

				// A prefilled email moves focus to the password field.
				if (email != null)
				{
					passwordField.RequestFocus();
				}

				// On the user's first change to the email field, we remove the prefilled email in memory.
				bool hasRemovedDefaultUserEmail = false;
				emailField.AfterTextChanged += (sender, e) =>
				{
					if (!hasRemovedDefaultUserEmail)
					{
						hasRemovedDefaultUserEmail = true;
						CalverelPreferences.RemoveDefaultUserEmail(currentActivity);
					}
				};

				passwordField.KeyPress += (sender, e) =>
				{
					// Releasing Enter submits. Other keys are marked unhandled, so the field still
					// processes typed characters.
					if (e.Event.Action == KeyEventActions.Up && e.KeyCode == Keycode.Enter)
					{
						SignIntoAccount(currentActivity);
					}
					else
					{
						e.Handled = false;
					}
				};

				signInButton.Click += (sender, e) =>
				{
					SignIntoAccount(currentActivity);
				};
			}
		}

		static void SignIntoAccount(Activity currentActivity)
		{
			// The loading dialog and keyboard hiding run on the calling thread before sign-in
			// moves to a background task.
			CalverelMessageBox.ShowLoadingDialog(currentActivity, "Signing in...");

			EditText passwordField = currentActivity.FindViewById<EditText>(Resource.Id.signInPasswordField);
			InputMethodManager inputMethodManager = (InputMethodManager)currentActivity.GetSystemService(Context.InputMethodService);
			inputMethodManager.HideSoftInputFromWindow(passwordField.WindowToken, HideSoftInputFlags.None);

			try
			{
				var task = new System.Threading.Tasks.Task(() => CalverelLogin.SignIn(currentActivity));
				task.Start();
			}
			catch
			{
			}
		}

		static void QuitApp()
		{
			try
			{
				var task = new System.Threading.Tasks.Task(() =>
				{
					KeyService.QuitService();
					// Kills this app's own process after the key service has been told to quit.
					Android.OS.Process.KillProcess(Android.OS.Process.MyPid());
				});
				task.Start();
			}
			catch
			{
			}
		}

		static string SaveContentToFilePath(Activity currentActivity)
		{
			Android.Net.Uri docUri = currentActivity.Intent.Data;

			// Queries every column of the URI and reads the display name from the first row.
			ICursor returnCursor = currentActivity.ContentResolver.Query(docUri, null, null, null, null);
			int nameIndex = returnCursor.GetColumnIndex(OpenableColumns.DisplayName);

			returnCursor.MoveToFirst();
			string fileName = returnCursor.GetString(nameIndex);
			returnCursor.Close();

			// Path.GetFileName drops any directory part of the display name, so "docs/a.calverel"
			// becomes "a.calverel" inside the cache folder. FileMode.Create overwrites an existing
			// file with that name.
			string filePath = Path.Combine(EnvironmentHelper.GetCalverelFileCacheFolder(), Path.GetFileName(fileName));

			using (Stream inputStream = currentActivity.ContentResolver.OpenInputStream(docUri))
			using (Stream outputStream = File.Open(filePath, FileMode.Create))
			{
				inputStream.CopyTo(outputStream);
			}

			return filePath;
		}

		static void CreateShortcut(Activity currentActivity)
		{
			// The preference makes the install-shortcut broadcast go out once, not on every
			// launch.
			if (!CalverelPreferences.GetCreatedShortcut(currentActivity))
			{
				Intent.ShortcutIconResource iconResource = Intent.ShortcutIconResource.FromContext(currentActivity, Resource.Drawable.icon);
				Intent intent = new Intent(currentActivity, typeof(SignInActivity));
				intent.SetAction("android.intent.action.MAIN");

				Intent shortcutIntent = new Intent();
				shortcutIntent.PutExtra(Intent.ExtraShortcutIntent, intent);
				shortcutIntent.PutExtra(Intent.ExtraShortcutName, "Calverel");
				shortcutIntent.PutExtra(Intent.ExtraShortcutIconResource, iconResource);
				shortcutIntent.SetAction("com.android.launcher.action.INSTALL_SHORTCUT");

				currentActivity.SendBroadcast(shortcutIntent);

				CalverelPreferences.SetCreatedShortcut(currentActivity);
			}
		}

		// Reads the user, file pairs, cloud accounts and keys in that order. The first exception
		// stops the remaining reads and is logged under the label "InitSignInComplete".
		static void LoadCache()
		{
			try
			{
				UsersCache.ReadUserFromCache();
				FilesCache.Instance.ReadFilePairsFromCache();
				CloudAccountsCache.Instance.ReadCloudAccountsFromCache();
				KeysCache.ReadKeysFromCache();
			}
			catch (Exception exception)
			{
				CalverelLogger.Error("InitSignInComplete", exception);
				ExceptionReporter.Error("InitSignInComplete", exception);
			}
		}
	}
}
