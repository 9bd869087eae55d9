/*
 * Drives the device PIN screens as a chain of activity instances, one per page, and passes state
 * between them through intent extras. OnCreate reads the flow type and start flag, picks the page
 * and sets the labels. Typing the fourth digit dispatches to the handler for the current flow.
 * Setting a PIN goes from Enter to Confirm and stores it, entering a PIN checks it and unlocks,
 * and changing a PIN checks the old one and then continues as a set flow. Each flow ends in
 * SignInActivity once its final page succeeds.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Content.Res;
using Android.Text;
using Android.Views.InputMethods;
using Calverel.Common;

namespace Calverel
{
	/// <summary>
	/// NoHistory drops each page from the back stack once the next one starts, so Back does not
	/// revisit earlier PIN pages.
	/// </summary>
	[Activity (Label = "@string/appName", ScreenOrientation = ScreenOrientation.Portrait, ConfigurationChanges = ConfigChanges.KeyboardHidden, NoHistory = true)]			
	public class PinCodeActivity : SKActivity
	{
		/// <summary>
		/// The type is stored in the intent as an int. Set is 0, which is also what Bundle.GetInt
		/// returns when the type extra is absent.
		/// </summary>
		public enum Type
		{
			Set,
			Enter,
			Change
		}
			
		/// <summary>
		/// Values are explicit because the page travels through the intent as an int.
		/// </summary>
		public enum Page
		{
			Enter = 0,
			Confirm = 1,
			Old = 2
		}
	
		#region Interface
		public Type activityType { get; internal set; }

		#endregion


		private EditText pinCodeField;
		private TextView devicePinInfoLabel;
		private bool isStart = false;
		private Page pageType;
		/// <summary>
		/// Entry completes when the text reaches exactly this length, which matches the 4-digit
		/// wording in the labels.
		/// </summary>
		private int pinMaxLength = 4;

		protected override void OnCreate (Bundle bundle)
		{
			base.OnCreate (bundle);
			SetupArgumentsFromIntent ();
			SetContentView(Resource.Layout.PinCode);
			SetupViews ();
		}

		protected override void OnResume ()
		{
			base.OnResume ();
			// Resetting the field fires AfterTextChanged with length 0, which does nothing, so the
			// screen starts blank on every resume.
			ClearPinCodeField ();
		}
			
		#region Setup Methods
		void SetupArgumentsFromIntent()
		{
			// The follow-up page intents built below carry no type extra, so this yields Set. For
			// example, after the old PIN passes in a Change flow, the next page reads Type.Set
			// with page Enter and continues as a set flow.
			activityType = (Type)Intent.Extras.GetInt(SKConstants.SKPinCodeIntentArgumentTypeKey);
			isStart = Intent.Extras.GetBoolean(SKConstants.SKPinCodeIntentArgumentIsStartKey);
			SetupPageFromIntent ();
		}

		void SetupPageFromIntent()
		{
			// A start intent carries only the type, so the first page is derived from it. Enter
			// maps to Confirm, although its labels ignore the page.
			if(isStart)
			{
				if(activityType == Type.Set){
					pageType = Page.Enter;
				}
				else if(activityType == Type.Enter){
					pageType = Page.Confirm;
				}
				else if(activityType == Type.Change){
					pageType = Page.Old;
				}

				return;
			}

			// Later pages carry their page explicitly.
			pageType = (Page)Intent.Extras.GetInt (SKConstants.SKPinCodeIntentArgumentPageKey);
		}
			

		void SetupViews ()
		{
			pinCodeField = FindViewById<EditText> (Resource.Id.pinCodeField);
			pinCodeField.AfterTextChanged += PinCodeField_AfterTextChanged;
			devicePinInfoLabel = FindViewById<TextView> (Resource.Id.devicePinInfoLabel);
			devicePinInfoLabel.Focusable = false;

			ConfigureUIInfoLabels ();
		}
			
		void DismissKeyboard()
		{
			var imm = (InputMethodManager)GetSystemService (Context.InputMethodService);
			imm.HideSoftInputFromWindow (CurrentFocus.WindowToken, HideSoftInputFlags.NotAlways);
		}

		void ConfigureUIInfoLabels()
		{
			if(activityType == Type.Set){
				switch (pageType) {
				case Page.Enter:
					ConfigureUIInfoLabelsForEnterPage ();
					break;
				case Page.Confirm:
					ConfigureUIInfoLabelsForConfirmPage ();
					break;
				default:
					break;
				}
			}
			else if(activityType == Type.Enter){
				ConfigureUIInfoLabelsForEnterActivity();
			}
			else if(activityType == Type.Change){
				switch (pageType) {
				case Page.Old:
					ConfigureUIInfoLabelsForOldPinPage ();
					break;
				case Page.Enter:
					ConfigureUIInfoLabelsForEnterPage ();
					break;
				case Page.Confirm:
					ConfigureUIInfoLabelsForConfirmPage ();
					break;
				}
			}
		}

		void ConfigureUIInfoLabelsForOldPinPage()
		{
			devicePinInfoLabel.Text = "To change your PIN, you must first enter your old 4-digit PIN.";
			pinCodeField.Hint = "Enter PIN";
		}

		void ConfigureUIInfoLabelsForEnterActivity()
		{
			devicePinInfoLabel.Text = "Please enter your PIN to unlock Calverel.";
			pinCodeField.Hint = "Enter PIN";
		}

		void ConfigureUIInfoLabelsForEnterPage()
		{
			devicePinInfoLabel.Text = "Create a 4-digit PIN for this device. This will be used to unlock Calverel on this device.";
			pinCodeField.Hint = "Enter PIN";
		}

		void ConfigureUIInfoLabelsForConfirmPage()
		{
			devicePinInfoLabel.Text = "Confirm your new 4-digit PIN.";
			pinCodeField.Hint = "Confirm PIN";
		}
		#endregion
		#region Event Handlers
		void PinCodeField_AfterTextChanged (object sender, AfterTextChangedEventArgs endTextChanged)
		{
			// This runs on every edit, so a short entry does nothing and only a full-length one
			// completes the page.
			if(pinCodeField.Text.Length == pinMaxLength)
			{
				if(activityType == Type.Set){
					HandleSetActivityPageCompletion();
				}
				else if(activityType == Type.Enter){
					HandleEnterActivityPageCompletion();
				}
				else if(activityType == Type.Change){
					HandleChangeActivityPageCompletion();
				}
			}
		}
		#endregion
		#region Page Completion Handlers
		void ClearPinCodeField()
		{
			pinCodeField.Text = string.Empty;
		}
			
		void HandleSetActivityPageCompletion()
		{
			// The Enter page forwards the typed PIN to a new Confirm page, and the Confirm page
			// compares against that forwarded value.
			switch (pageType) {
			case Page.Enter:
				string currentPin = pinCodeField.Text;
				Intent intent = new Intent (this, typeof(PinCodeActivity));
				intent.PutExtra (SKConstants.SKPinCodeIntentArgumentIsStartKey, false);
				intent.PutExtra (SKConstants.SKPinCodeIntentArgumentCurrentPinKey, currentPin);
				intent.PutExtra (SKConstants.SKPinCodeIntentArgumentPageKey, (int)Page.Confirm);
				StartActivity (intent);
				break;
			case Page.Confirm:

				string pin = pinCodeField.Text;
				string pinCode = Intent.Extras.GetString (SKConstants.SKPinCodeIntentArgumentCurrentPinKey);
				if (pin == pinCode)
				{
					DismissKeyboard ();
					// Both the unlock password and the encryption key are stored from the
					// confirmed PIN before the PIN screen is flagged for later launches.
					CalverelDataProtectionAPI.SecurelyStoreUnlockPassword (pin);
					CalverelDataProtectionAPI.SecurelyStoreEncryptionKey (pin);
					CalverelPreferences.SetShouldShowPinEntryScreen (this, true);
					MoveToSignInActivityAfterSuccessfulConfirmation ();
				}
				else
				{
					string title = "PINs Do Not Match";
					string message = "Your PINs don't match. Please try again.";
					string buttonText = "Dismiss";
					// A mismatch restarts the set flow from its first page instead of showing
					// Confirm again.
					DisplayError (title, message, buttonText, delegate(object sender, DialogClickEventArgs e) {
						// reset the flow
						Intent i = new Intent (this, typeof(PinCodeActivity));
						i.PutExtra (SKConstants.SKPinCodeIntentArgumentIsStartKey, true);
						i.PutExtra (SKConstants.SKPinCodeIntentArgumentTypeKey, (int)Type.Set);
						StartActivity (i);
					});
				}
				break;
			default:
				break;
			}
		}

		void HandleEnterActivityPageCompletion()
		{
			string pin = pinCodeField.Text;
			if (CalverelLogin.DoPasswordsMatch (pin))
			{
				DismissKeyboard ();
				CalverelDataProtectionAPI.LoadEncryptionKeyFromStorageInMemory (pin);
				AccessManager.Unlock ();
				MoveToSignInActivityAfterSuccessfulConfirmation ();
			}
			else
			{
				string title = "Incorrect PIN";
				string message = "Please enter the correct 4-digit PIN.";
				string buttonText = "Dismiss";
				DisplayError (title, message, buttonText, delegate(object sender, DialogClickEventArgs e) {
					ClearPinCodeField();
				});
			}
		}
			
		void HandleChangeActivityPageCompletion()
		{
			string pin = pinCodeField.Text;
			// This checks the old PIN for a Change flow. On success it opens the Enter page
			// without a type extra, which continues as the set flow.
			if (!CalverelCryptor.UnlockWithPassword (pin))
			{
				string title = "Incorrect PIN";
				string message = "Please enter the correct 4 digit PIN.";
				string buttonText = "Dismiss";
				DisplayError (title, message, buttonText, delegate(object sender, DialogClickEventArgs e) {
					ClearPinCodeField();
				});
			}
			else
			{
				// navigate to the set activity
				Intent intent = new Intent (this, typeof(PinCodeActivity));
				intent.PutExtra (SKConstants.SKPinCodeIntentArgumentIsStartKey, false);
				intent.PutExtra (SKConstants.SKPinCodeIntentArgumentPageKey, (int)Page.Enter);
				StartActivity (intent);
			}
		}

		void MoveToSignInActivityAfterSuccessfulConfirmation()
		{
			var intent = new Intent (this, typeof(SignInActivity));
			// ReorderToFront brings an existing SignInActivity forward instead of stacking a new
			// one, and the intent carries a true confirmed flag.
			intent.SetFlags(ActivityFlags.ReorderToFront);
			intent.PutExtra(SKConstants.SKPinCodeConfirmedKey, true);
			StartActivity (intent);
		}
		#endregion
	
		#region Display Helpers

		void DisplayError(string title, string message, string dismissButtonText, EventHandler<DialogClickEventArgs> eventHandler)
		{
			var incorrectCodesAlert = new AlertDialog.Builder (this);
			incorrectCodesAlert.SetTitle (title);
			incorrectCodesAlert.SetMessage (message);
			incorrectCodesAlert.SetNeutralButton (dismissButtonText, eventHandler);
			// The dialog is not cancelable, so only its button closes it and runs the handler that
			// resets the flow or the field.
			incorrectCodesAlert.SetCancelable (false);

			RunOnUiThread (() => {
				incorrectCodesAlert.Show(); 
			});
		}
		#endregion
	}
}
