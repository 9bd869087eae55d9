/*
 * Collects a one-time token for two-factor sign-in and either verifies it or requests a new code.
 * Callers set the static CalverelUser before starting the screen, and both background tasks read
 * it. Verify runs the login off the UI thread, stores the unlock password and encryption key from
 * the user's password, and returns to sign-in. Progress-bar and field updates from the task go
 * through RunOnUiThread. The verify button is enabled only while the field holds a valid token.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Net;
using Android.Util;

using System.Threading.Tasks;
using Android.Views.InputMethods;
using Android.Preferences;
using System.Net;
using Android.Text;
using Calverel.Common;

namespace Calverel{
	/// <summary>
	/// NoHistory is off, so NavigateToSignInActivity finishes this screen itself.
	/// </summary>
	[Activity (Label = "@string/appName", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.KeyboardHidden, NoHistory = false)]
	public class TwoFactorAuthenticationActivity : SKActivity
	{
		#region Interface
		/// <summary>
		/// Shared static state that must be assigned before Verify or the text-code button is used.
		/// </summary>
		public static CalverelUser CalverelUser = null;
		#endregion

		Button verifyButton;
		Button textCodeButton;
		Button returnToSignInScreenButton;
		EditText tokenField;
		ProgressBar verifyProgressBar;

		#region Lifecycle
		protected override void OnCreate (Bundle savedInstanceState)
		{
			base.OnCreate (savedInstanceState);
			SetContentView(Resource.Layout.TwoFactorAuthentication);
			SetupViews ();
		}

		protected override void OnResume ()
		{
			base.OnResume ();
		}
		#endregion
		#region Setup
		/// <summary>
		/// Setup methods
		/// </summary>

		void SetupViews()
		{

			verifyButton = FindViewById<Button> (Resource.Id.verifyButton);
			// The button starts disabled until the token field validates, and the progress bar
			// starts hidden.
			ToggleVerifyButton (false);
			verifyButton.Click += VerifyButton_Click;

			textCodeButton = FindViewById<Button> (Resource.Id.textCodeButton);
			textCodeButton.Click += TextCodeButton_Click;

			returnToSignInScreenButton = FindViewById<Button> (Resource.Id.returnToSignInScreenButton);
			returnToSignInScreenButton.Click += ReturnToSignInScreenButton_Click;

			tokenField = FindViewById<EditText> (Resource.Id.tokenField);
			ToggleTokenField (true);
			tokenField.AfterTextChanged += TokenField_AfterTextChanged;
			tokenField.KeyPress += TokenField_KeyPress;

			verifyProgressBar = FindViewById<ProgressBar> (Resource.Id.verifyProgressBar);
			ToggleVerifyProgressBar (true);
		}

		void DismissKeyboard()
		{
			var imm = (InputMethodManager)GetSystemService (Context.InputMethodService);
			imm.HideSoftInputFromWindow (CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
		}
		#endregion
		#region Event Handlers
		void VerifyButton_Click (object sender, EventArgs e)
		{
			if(Calverel.Common.Validator.IsTwoFactorTokenValid(tokenField.Text) == false)
			{
				return;
			}

			DismissKeyboard ();

			// The field and button are locked and the progress bar is shown first, so a second
			// verify cannot start while the task runs.
			ToggleTokenField (false);
			ToggleVerifyProgressBar (false);
			ToggleVerifyButton (false);

			// process the verification in the background while keeping the UI responsive.
			var user = CalverelUser;
			user.TwoFactorToken = tokenField.Text;
			try{
				var task = new Task( delegate() {
					VerifyUserWithTwoFactorAuthentication(user);
				});
				task.Start();
			}catch{
				// Do nothing
			}
		}

		void TextCodeButton_Click (object sender, EventArgs e)
		{
			DismissKeyboard ();
			ClearTokenField ();
			// The button is renamed on the first tap, and later taps keep the same label.
			textCodeButton.Text = "Resend code";
			ToggleVerifyButton (false);

			// send the code in the background while keeping the UI responsive.
			try{
				var task = new Task(delegate() {
					SendOTPCodeToUser(CalverelUser);
				});
				task.Start();
			}catch{
				// Do nothing
			}
		}

		void ReturnToSignInScreenButton_Click (object sender, EventArgs e)
		{
			NavigateToSignInActivity ();
		}

		void TokenField_AfterTextChanged (object sender, AfterTextChangedEventArgs e)
		{
			if (Validator.IsTwoFactorTokenValid (tokenField.Text)) {
				ToggleVerifyButton (true);
			} else {
				ToggleVerifyButton (false);
			}
		}

		void TokenField_KeyPress (object sender, View.KeyEventArgs e)
		{
			// Only an Enter key release submits, and only with a valid token. All other keys are
			// left unhandled so that typing still reaches the field.
			if (e.Event.Action == KeyEventActions.Up && e.KeyCode == Keycode.Enter) {
				if (Validator.IsTwoFactorTokenValid (tokenField.Text)) {
					VerifyButton_Click (null, null);
				}
				e.Handled = true;
			}else
			{
				e.Handled = false;
			}
		}
		#endregion
		#region Navigation

		void ClearTokenField()
		{
			tokenField.Text = string.Empty;
		}

		void ToggleVerifyButton(bool enabled)
		{
			verifyButton.Enabled = enabled;
		}

		void ToggleVerifyProgressBar(bool hidden)
		{
			// True hides the bar and false shows it.
			verifyProgressBar.Visibility = hidden 
				? ViewStates.Invisible 
				: ViewStates.Visible;
		}

		void ToggleTokenField(bool enabled)
		{
			tokenField.Enabled = enabled;
		}
		#endregion
		#region Login and Send OTP Methods
		void VerifyUserWithTwoFactorAuthentication(CalverelUser calverelUser)
		{
			try{
				APIHelper.Login (calverelUser);
				CalverelLogin.PostAccessToken (this, calverelUser.UserName);

				// This method runs on a background task, so UI changes must be marshalled to the
				// UI thread.
				RunOnUiThread (() => {
					ToggleVerifyProgressBar(true);
				});

				// These are stored only after login succeeds; the password, not the token, becomes
				// the unlock secret.
				CalverelDataProtectionAPI.SecurelyStoreUnlockPassword (calverelUser.Password);
				CalverelDataProtectionAPI.SecurelyStoreEncryptionKey (calverelUser.Password);
					
				NavigateToSignInActivity ();

			}
			catch (Exception exception){
				RunOnUiThread (() => {
					ToggleVerifyProgressBar(true);
				});

				CalverelLogger.Error ("Two Factor Authentication", exception);
				CalverelMessage.Message msg;
				if (exception is WebException) {
					var errorNumber = CalverelRequest.HandleWebException (exception as WebException);
					// A Retry result becomes InvalidUserNameOrPassword, so the user sees a
					// credentials message.
					if(errorNumber == CalverelResult.Retry)
					{
						//switch 4019 "Incorrect password" to 4018 "Invalid Credentials"
						errorNumber = CalverelResult.InvalidUserNameOrPassword;
					}
					msg = CalverelMessage.MessageForResult (errorNumber);
				} else {
					msg = CalverelMessage.MessageForResult (CalverelResult.GeneralFatal);
				}
				CalverelMessageBox.ShowBox(msg.Content, null, msg.Title, "Dismiss");
			}
			finally
			{
				// This runs on both success and failure, re-enabling and clearing the field.
				// Clearing fires AfterTextChanged, which re-evaluates the verify button.
				RunOnUiThread (() => {
					ToggleTokenField (true);
					ClearTokenField ();
				});
			}
		}

		void SendOTPCodeToUser(CalverelUser calverelUser)
		{
			try{
				var result = APIHelper.RequestToSendOtpCode (calverelUser);
				if(result != CalverelResult.Success)
				{
					CalverelMessage.Message msg = CalverelMessage.MessageForResult(result);
					CalverelMessageBox.ShowBox(msg.Content, null, msg.Title, "Dismiss");
				}
			}
			catch(Exception exception){
				CalverelLogger.Error ("Send OPT Code", exception);
			}
		}

		void NavigateToSignInActivity()
		{
			var intent = new Intent (this, typeof(SignInActivity));
			// Finish comes before StartActivity because this screen keeps history; otherwise Back
			// would return here.
			Finish ();
			StartActivity (intent);
		}
		#endregion
	}
}
