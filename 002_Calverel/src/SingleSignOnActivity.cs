/*
 * Handles the single sign-on redirect opened from a browser link and finishes the sign-in. The
 * token is read from the redirect URI's query. A missing token shows a failure dialog; otherwise a
 * user is built from the stored username and the token, then logged in. A successful login records
 * single sign-on in the users cache, posts the access token and opens PIN setup. Any failure shows
 * a dialog whose button returns to sign-in.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Calverel.Common;
namespace Calverel
{

	/// <summary>
	/// The intent filter matches the same scheme, host and path as SKSingleSignOnRedirectUrlString,
	/// and BROWSABLE lets a browser launch this activity.
	/// </summary>
	[Activity (Label = "@string/appName", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.KeyboardHidden, NoHistory = true)]			
	[IntentFilter (new[] { Intent.ActionView }, Categories = new[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" }, DataScheme = "com.calverel.calverel", DataHost = "sso", DataPath = "/login")]
	public class SingleSignOnActivity : Activity
	{
		#region Lifecycle
		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			SetContentView (Resource.Layout.SingleSignOn);

			HandleSingleSignOnRedirect ();
		}
		#endregion

		#region Single Sign On
		void HandleSingleSignOnRedirect()
		{
			var activity = this;
			Android.Net.Uri uri = activity.Intent.Data;
			string ssoTemporaryToken = SingleSignOnTokenFromUri (uri);
			if (ssoTemporaryToken == null)
			{
				HandleSingleSignOnFailure ();
			}
			else
			{
				HandleSingleSignOnSuccess (ssoTemporaryToken);
			}
		}


		string SingleSignOnTokenFromUri(Android.Net.Uri uri)
		{
			// Android returns null when the parameter is absent, which routes the redirect to the
			// failure path.
			return uri.GetQueryParameter (SKConstants.SKSSORedirectUrlSSOPasswordKey);
		}

		void HandleSingleSignOnFailure()
		{
			var alertBuilder = new AlertDialog.Builder (this);
			alertBuilder.SetTitle ("Access Denied");
			alertBuilder.SetMessage ("Single sign-on authentication failed. Please try again.");
			alertBuilder.SetNeutralButton ("Dismiss", (sender, e) => {
				// navigate to sign in activity
				GoToSignInActivity ();
				Finish ();
			});

			alertBuilder.SetCancelable (false);

			RunOnUiThread (() => {
				alertBuilder.Show(); 
			});
		}

		void HandleSingleSignOnSuccess(string ssoTemporaryToken)
		{
			var user = new CalverelUser ();
			user.UserName = CalverelPreferences.GetLoggingInUsername (this);
			// The temporary token is sent as the password in the login call.
			user.Password = ssoTemporaryToken;
			user.SingleSignOnEnabled = true;
			GetOAuthAccessTokenForCalverelUser (user);
		}
		#endregion
		#region OAuth Token Methods
		void GetOAuthAccessTokenForCalverelUser(CalverelUser calverelUser)
		{
			try{
				// This runs synchronously from OnCreate on the UI thread.
				APIHelper.Login (calverelUser);
					
				UsersCache.SetValue (UsersCache.SingleSignOnEnabled, true.ToString ());
				CalverelLogin.PostAccessToken (this, calverelUser.UserName);

				GoToPinCodeSetupActivity ();
				Finish ();
			}catch (Exception exception){
				CalverelLogger.Error ("SingleSignOn failed to sign in", exception);
				int errorNumber = CalverelResult.GeneralFatal;
				if(exception is System.Net.WebException)
				{
					errorNumber = CalverelRequest.HandleWebException(exception as System.Net.WebException);
				}
				var msg = CalverelMessage.MessageForResult (errorNumber);
				var alertBuilder = new AlertDialog.Builder (this);
				alertBuilder.SetMessage (msg.Content);
				alertBuilder.SetNeutralButton ("Dismiss", (sender, e) => {
					// navigate to sign in activity
					GoToSignInActivity();
					Finish ();
				});

				alertBuilder.SetCancelable (false);

				RunOnUiThread (() => {
					alertBuilder.Show(); 
				});
			}
		}

		void GoToSignInActivity()
		{
			var intent = new Intent (this, typeof(SignInActivity));
			intent.SetFlags (ActivityFlags.ReorderToFront);
			StartActivity (intent);
		}

		void GoToPinCodeSetupActivity()
		{
			var intent = new Intent (this, typeof(PinCodeActivity));
			// This starts a set flow, so the new PIN is created from its first page.
			intent.PutExtra (SKConstants.SKPinCodeIntentArgumentIsStartKey, true);
			intent.PutExtra (SKConstants.SKPinCodeIntentArgumentTypeKey, (int)PinCodeActivity.Type.Set);
			StartActivity (intent);
		}
		#endregion
	}
}
