/*
 * Shows the signed-in account screen. On every resume it runs a fixed sequence: it deletes
 * leftover decrypted files, refreshes user data in the background, checks which app handles
 * .calverel files by default, opens a file passed in by the launching intent, and shows a one-time
 * welcome dialog. The file-association check keeps a static flag across resumes, so it can tell
 * the user when a problem it reported earlier is gone. Each dialog is built on the calling thread
 * and shown through RunOnUiThread.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Net;

namespace Calverel
{
	[Activity (Label = "@string/appName", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges=ConfigChanges.Orientation)]
	public class AccountActivity : SKActivity
	{
		/// <summary>
		/// Set when CheckFileAssociations finds another app as the default handler. A later check
		/// that finds the system chooser or this package as the default clears it and shows the
		/// "Settings Fixed" dialog once. It is static, so it outlives activity instances within the
		/// process.
		/// </summary>
		private static bool hasDefaultProblem = false;

		private const string CALVEREL_EXTENSION = ".calverel";

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			SetContentView(Resource.Layout.Account);

			TextView accountEmailField = FindViewById<TextView>(Resource.Id.accountEmailField);
			TextView accountVersionField = FindViewById<TextView>(Resource.Id.accountVersionField);
			Button signOutButton = FindViewById<Button>(Resource.Id.signOutButton);

			accountEmailField.Text = Common.UsersCache.GetValue(Common.UsersCache.Username);
			accountVersionField.Text = EnvironmentHelper.AppVersionString;

			signOutButton.Click += (sender, e) => {
				CalverelLogin.SignOut(this);
			};
		}

		protected override void OnResume()
		{
			base.OnResume();

			// Cleanup runs before OpenCalverelFile. It spares the file named by the intent's
			// "filename" extra, so the file about to be opened survives.
			SignInActivity.CleanupDecryptedFiles(this);

			UpdateUser();

			CheckFileAssociations(this);

			OpenCalverelFile(this);

			ShowWelcomeScreen(this);
		}

		static void UpdateUser()
		{
			try
			{
				// Starts the fetch on a thread-pool task and does not wait for it. The catch only
				// sees failures to create or start the task, not exceptions thrown inside it.
				var task = new System.Threading.Tasks.Task(() => Common.APIHelper.GetUserData(Common.UsersCache.GetValue(Common.UsersCache.Username)));
				task.Start();
			}
			catch
			{
			}
		}

		static void CheckFileAssociations(Activity currentActivity)
		{
			// The probe file is not created here. Only its URI is used, to ask the package manager
			// which activity would handle ACTION_VIEW for a .calverel name.
			string testFilePath = Path.Combine(EnvironmentHelper.GetCalverelFileCacheFolder(), "test.txt.calverel");

			Java.IO.File demoFile = new Java.IO.File(testFilePath);
			Android.Net.Uri demoFileUri = Android.Net.Uri.FromFile(demoFile);

			Intent viewIntent = new Intent(Intent.ActionView);
			viewIntent.SetDataAndType(demoFileUri, "application/octet-stream");

			PackageManager packageManager = Application.Context.PackageManager;

			// MatchDefaultOnly returns the default handler. When no default is set and several
			// apps match, Android returns its chooser, whose package is "android".
			ResolveInfo resolveInfo = packageManager.ResolveActivity(viewIntent, PackageInfoFlags.MatchDefaultOnly);
			string applicationLabel = packageManager.GetApplicationLabel(resolveInfo.ActivityInfo.ApplicationInfo);
			string defaultPackageName = resolveInfo.ActivityInfo.PackageName;

			// Example: if another app's package comes back, the warning dialog names that app.
			// "android" means the chooser will appear, and this app's own package means it is the
			// default. Neither of those is a problem.
			if (defaultPackageName != "android" && defaultPackageName != "com.calverel.calverel")
			{
				hasDefaultProblem = true;

				var fileAssociationAlert = new AlertDialog.Builder(currentActivity);
				fileAssociationAlert.SetMessage(string.Format("{0} is interfering with Calverel. Please open Settings and Clear Defaults to fix this problem.", applicationLabel));
				fileAssociationAlert.SetTitle("Settings Error");
				fileAssociationAlert.SetPositiveButton("Open Settings", (sender, e) => {
					// Opens the system details page of the interfering package, where its defaults
					// can be cleared. The next OnResume checks again.
					Intent intent = new Intent(Android.Provider.Settings.ActionApplicationDetailsSettings, Android.Net.Uri.Parse("package:" + defaultPackageName));
					currentActivity.StartActivityForResult(intent, 0);
				});
				fileAssociationAlert.SetCancelable(false);

				currentActivity.RunOnUiThread(() => {
					fileAssociationAlert.Show();
				});
			}
			else if (hasDefaultProblem)
			{
				hasDefaultProblem = false;

				var fileAssociationAlert = new AlertDialog.Builder(currentActivity);
				fileAssociationAlert.SetMessage("Your settings problem has been fixed and Calverel is now working properly.");
				fileAssociationAlert.SetTitle("Settings Fixed");
				fileAssociationAlert.SetNeutralButton("Dismiss", (sender, e) => {
				});
				fileAssociationAlert.SetCancelable(false);

				currentActivity.RunOnUiThread(() => {
					fileAssociationAlert.Show();
				});
			}
		}

		static void OpenCalverelFile(Activity currentActivity)
		{
			string operation = currentActivity.Intent.GetStringExtra("operation");

			if (string.Equals(operation, "openFile"))
			{
				string filename = currentActivity.Intent.GetStringExtra("filename");

				// Only names ending in ".calverel" are passed on. For example, "report.pdf" throws
				// with ".pdf" in the message.
				if (!filename.EndsWith(CALVEREL_EXTENSION))
				{
					throw new Exception(string.Format("Calverel doesn't handle files of type {0}", Path.GetExtension(filename)));
				}

				UnlockForm.openCalverelFile(filename);
			}
		}

		static void ShowWelcomeScreen(Activity currentActivity)
		{
			// SignInActivity sets this preference after a PIN unlock. It is removed before the
			// dialog is built, so the dialog appears once.
			bool isFirstRun = CalverelPreferences.GetShowWelcomeScreen(currentActivity);
			if (isFirstRun)
			{
				CalverelPreferences.RemoveShowWelcomeScreen(currentActivity);

				// This is null when the package is not installed. In that case the message omits
				// the question and no "Open Dropbox" button is added.
				Intent intent = currentActivity.PackageManager.GetLaunchIntentForPackage("com.dropbox.android");

				var welcomeAlert = new AlertDialog.Builder(currentActivity);
				welcomeAlert.SetMessage(string.Format("You can now open Calverel files from Dropbox.{0}", intent != null ? "\n\nWould you like to open Dropbox now?" : string.Empty));
				welcomeAlert.SetTitle("Welcome to Calverel");
				welcomeAlert.SetNeutralButton("Dismiss", (sender, e) => {
				});

				if (intent != null)
				{
					welcomeAlert.SetPositiveButton("Open Dropbox", (sender, e) => {
						currentActivity.StartActivity(intent);
					});
				}

				welcomeAlert.SetCancelable(false);

				currentActivity.RunOnUiThread(() => {
					welcomeAlert.Show();
				});
			}
		}
	}
}
