using System;
using System.Collections.Generic;
using System.Net;
using Android.App;
using Android.Content;
using Android.Widget;
using Calverel.Common;

namespace Calverel
{
	/// <summary>
	/// Signing in from the sign-in screen (with its two-factor and single sign-on turns), what
	/// follows a new access token, the account screen and signing out.
	/// </summary>
	public static class CalverelLogin
	{
		/// <summary>
		/// Runs on a task while the loading dialog shows; every path dismisses it.
		/// </summary>
		public static void SignIn(Activity currentActivity)
		{
			EditText emailField = currentActivity.FindViewById<EditText> (Resource.Id.signInEmailField);
			EditText passwordField = currentActivity.FindViewById<EditText> (Resource.Id.signInPasswordField);
			var user = new CalverelUser { UserName = emailField.Text.Trim (), Password = passwordField.Text };

			int result = CalverelResult.Success;
			if (string.IsNullOrEmpty (user.UserName))
			{
				result = CalverelResult.EmptyUserName;
			}
			else if (!Validator.IsValidEmail (user.UserName))
			{
				result = CalverelResult.EmailNotValid;
			}
			else if (string.IsNullOrEmpty (user.Password))
			{
				result = CalverelResult.EmptyPassword;
			}
			else
			{
				try
				{
					APIHelper.Login (user);
					PostAccessToken (currentActivity, user.UserName);
					CalverelDataProtectionAPI.SecurelyStoreUnlockPassword (user.Password);
					CalverelDataProtectionAPI.SecurelyStoreEncryptionKey (user.Password);
					CalverelMessageBox.DismissLoadingDialog (currentActivity);

					if (UsersCache.IsPinRequired ())
					{
						var pinIntent = new Intent (currentActivity, typeof(PinCodeActivity));
						pinIntent.PutExtra (SKConstants.SKPinCodeIntentArgumentIsStartKey, true);
						pinIntent.PutExtra (SKConstants.SKPinCodeIntentArgumentTypeKey, (int)PinCodeActivity.Type.Set);
						currentActivity.StartActivity (pinIntent);
					}
					else
					{
						ShowAccount (currentActivity, new Dictionary<string, string> { { "operation", "signIn" } });
					}
					return;
				}
				catch (WebException exception)
				{
					result = CalverelRequest.HandleWebException (exception);
				}
				catch (Exception exception)
				{
					CalverelLogger.Error ("SignIn", exception);
					result = CalverelResult.GeneralFatal;
				}
			}

			CalverelMessageBox.DismissLoadingDialog (currentActivity);

			if (result == CalverelResult.TwoFactorTokenRequired)
			{
				TwoFactorAuthenticationActivity.CalverelUser = user;
				currentActivity.StartActivity (new Intent (currentActivity, typeof(TwoFactorAuthenticationActivity)));
				return;
			}

			if (result == CalverelResult.SingleSignOnRequired)
			{
				result = APIHelper.SetSingleSignOnWebPageForUserWithRedirectUrl (user, SKConstants.SKSingleSignOnRedirectUrlString);
				if (result == CalverelResult.Success)
				{
					// The login page redirects to SKSingleSignOnRedirectUrlString, which
					// SingleSignOnActivity takes with this user name.
					CalverelPreferences.SetLoggingInUsername (currentActivity, user.UserName);
					currentActivity.StartActivity (new Intent (Intent.ActionView, Android.Net.Uri.Parse (user.SingleSignOnWebPage)));
					return;
				}
			}

			CalverelMessage.Message msg = CalverelMessage.MessageForResult (result);
			CalverelMessageBox.ShowBox (msg.Content, null, msg.Title, "Dismiss");
		}

		/// <summary>
		/// After a new access token: fetches the user's data, remembers the email for the sign-in
		/// screen, asks for the welcome dialog and unlocks, since the user has just authenticated.
		/// </summary>
		public static void PostAccessToken(Activity currentActivity, string userName)
		{
			APIHelper.GetUserData (userName);
			CalverelPreferences.SetDefaultUserEmail (currentActivity, userName);
			CalverelPreferences.RemoveLoggingInUsername (currentActivity);
			CalverelPreferences.SetShowWelcomeScreen (currentActivity);
			AccessManager.Unlock ();
		}

		/// <summary>
		/// Opens the account screen with the options as extras; a file that waited for sign-in
		/// is opened there.
		/// </summary>
		public static void ShowAccount(Activity currentActivity, Dictionary<string, string> options)
		{
			if (SignInActivity.autoOpenFile)
			{
				options["operation"] = "openFile";
				options["filename"] = SignInActivity.autoOpenFilePath;
				SignInActivity.autoOpenFile = false;
				SignInActivity.autoOpenFilePath = null;
			}

			var intent = new Intent (currentActivity, typeof(AccountActivity));
			foreach (var option in options)
			{
				intent.PutExtra (option.Key, option.Value);
			}
			currentActivity.StartActivity (intent);
		}

		public static bool DoPasswordsMatch(string password)
		{
			return CalverelCrypto.GetHashedString (password) == CalverelDataProtectionAPI.GetHashedPassword ();
		}

		/// <summary>
		/// Clears Common's caches and the stored credentials and returns to the sign-in screen,
		/// which gets the reason; a blocked device is told why.
		/// </summary>
		public static void SignOut(Activity currentActivity, string reason = null)
		{
			Common.EnvironmentHelper.SignOut ();
			CalverelDataProtectionAPI.RemoveUserCredentials ();
			CalverelPreferences.SetShouldShowPinEntryScreen (currentActivity, false);

			var intent = new Intent (currentActivity, typeof(SignInActivity));
			intent.SetFlags (ActivityFlags.ReorderToFront);
			if (reason != null)
			{
				intent.PutExtra ("reason", reason);
			}
			currentActivity.StartActivity (intent);

			if (reason == "DEVICE_BLOCKED")
			{
				CalverelMessage.Message msg = CalverelMessage.MessageForResult (CalverelResult.DeviceBlocked);
				currentActivity.RunOnUiThread (() => CalverelMessageBox.ShowBox (msg.Content, null, msg.Title, "Dismiss"));
			}

			if (!(currentActivity is SignInActivity))
			{
				currentActivity.Finish ();
			}
		}

		/// <summary>
		/// Common asks for it when the password changed on the server.
		/// </summary>
		public static void ShowLoginScreen(bool blocked)
		{
			Activity currentActivity = ((SKApplication)Application.Context).getCurrentActivity ();
			SignOut (currentActivity, blocked ? "DEVICE_BLOCKED" : null);
		}
	}
}
