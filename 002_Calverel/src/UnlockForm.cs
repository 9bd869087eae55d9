/*
 * Controls access to an encrypted file based on the current offline-access and auto-logoff state,
 * then decrypts it on a background task and opens it in an outside viewer app. openCalverelFile
 * either shows the offline-limit message, asks for a password or PIN and calls itself again after
 * a failure, or goes straight to handleCalverelFile. That method shows the shared loading dialog,
 * runs the UNLOCK decrypt on a Task and passes the integer result to HandleResult. HandleResult
 * maps the result to a message, a sign-out or, on OK, to openFile, and every branch ends by
 * dismissing the loading dialog. Each UI step looks up the current activity from the application
 * object at the moment it runs.
 */
using System;
using System.Threading.Tasks;
using Android.App;
using Android.Widget;
using Android.Content;
using Android.Views;
using System.IO;
using Calverel.Common;
using Convert = System.Convert;

namespace Calverel
{
    class UnlockForm
    {
        public static bool ShowUnlockScreen(bool loggedoff = false)
        {
            return true;
        }

        public static bool ShowUnlockScreen(AccessManager.AccessType type, int timeoutSeconds = 0)
        {
            return true;
        }

        public static void openCalverelFile(string filename)
        {
            CalverelOfflineAccess.State state = CalverelOfflineAccess.CurrentState;
            if (state == CalverelOfflineAccess.State.TooMuchTimeOfflineBlocked)
            {
                // The cached lifetime is read as seconds and shown in hours. For example, 86400
                // gives TotalHours 24, and 5400 gives 1.5. A value that Convert.ToInt32 cannot
                // parse throws here.
                string message = $"Offline access is limited to {TimeSpan.FromSeconds(Convert.ToInt32(UsersCache.GetValue(UsersCache.CacheLifetime))).TotalHours} hours. Please reconnect to the Internet to allow further access.";
                // The file is not opened on this path; the user only sees the message.
                CalverelMessageBox.ShowBox(message, Path.GetFileName(filename), "Offline Access Unavailable", "Dismiss");
            }
            else if (state == CalverelOfflineAccess.State.OutsideWorkingHours || AutoLogoff.CurrentState == AutoLogoff.State.Locked)
            {
                Android.App.Activity currentActivity = ((SKApplication)Android.App.Application.Context).getCurrentActivity();
                // loggedoff is true only when the lock comes from auto-logoff. If the app is both
                // outside working hours and locked, loggedoff is false, so the offline wording is
                // used and UserHasUnlockedCache runs.
                bool loggedoff = state != CalverelOfflineAccess.State.OutsideWorkingHours;

                // SSO users type a PIN and others a password; this flag picks both the label text
                // and the check used on Submit.
                bool isSSOEnabled = UsersCache.IsSsoEnabled();
                string passwordTitleString = isSSOEnabled ? "pin" : "password";
                string passwordString = isSSOEnabled ? "PIN" : "Password";

                var alertBuilder = new Android.App.AlertDialog.Builder(currentActivity);
                var passwordField = new EditText(currentActivity);
                // Combining ClassText with TextVariationPassword masks the typed characters.
                passwordField.InputType = Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword;
                passwordField.Hint = passwordString;
                alertBuilder.SetView(passwordField);

                if (loggedoff)
                {
                    alertBuilder.SetMessage($"Calverel has been inactive for over {AutoLogoff.TimeoutString}. Please type in your {passwordTitleString} to unlock.");
                }
                else
                {
                    alertBuilder.SetMessage($"To access files offline, type in your Calverel {passwordTitleString}:");
                }
                alertBuilder.SetTitle($"{passwordString} Required");
                alertBuilder.SetNeutralButton("Cancel", delegate { });
                alertBuilder.SetPositiveButton("Submit", delegate
                {
                    // validate password
                    bool passwordsMatch = false;
                    // Without SSO, the typed text unlocks the cryptor directly; with SSO, it is
                    // compared through the login check.
                    if (!isSSOEnabled)
                        passwordsMatch = CalverelCryptor.UnlockWithPassword(passwordField.Text);
                    else
                        passwordsMatch = CalverelLogin.DoPasswordsMatch(passwordField.Text);

                    // open file
                    if (passwordsMatch)
                    {
                        // Only the offline path records the unlock; after an auto-logoff the file
                        // opens without updating the offline state.
                        if (!loggedoff)
                        {
                            CalverelOfflineAccess.UserHasUnlockedCache();
                        }
                        handleCalverelFile(filename);
                    }
                    else
                    {
                        Android.App.AlertDialog.Builder retryAlert = new Android.App.AlertDialog.Builder(currentActivity);
                        retryAlert.SetMessage($"The {passwordTitleString} is incorrect. Please make sure you type in your Calverel {passwordTitleString}.");
                        retryAlert.SetTitle("Authentication Failed");
                        retryAlert.SetNeutralButton("Cancel", delegate { });
                        // Try Again re-enters openCalverelFile, which reads the state afresh, so a
                        // change in the meantime can lead to a different path.
                        retryAlert.SetPositiveButton("Try Again", delegate { openCalverelFile(filename); });
                        retryAlert.SetCancelable(false);
                        currentActivity.RunOnUiThread(() => { retryAlert.Show(); });
                    }
                });
                // Cancel is disabled, so the neutral Cancel button is the only way to back out,
                // and the file then stays unopened.
                alertBuilder.SetCancelable(false);
                currentActivity.RunOnUiThread(() => { alertBuilder.Show(); });
            }
            else
            {
                // With no block or lock, decryption starts right away.
                handleCalverelFile(filename);
            }
        }

        private static void handleCalverelFile(string filename)
        {
            Android.App.Activity currentActivity = ((SKApplication)Android.App.Application.Context).getCurrentActivity();
            // The loading dialog shown here is dismissed in HandleResult, which runs when the task
            // finishes.
            CalverelMessageBox.ShowLoadingDialog(currentActivity, "Opening file...");

            // decrypt file in another thread
            try
            {
                // Decryption and HandleResult both run on a thread-pool task, which is why every
                // dialog they trigger is posted with RunOnUiThread.
                var task = new Task(() =>
                {
                    CalverelFiles file = new CalverelFiles();
                    int result;
                    try
                    {
                        result = file.OpenCalverelFile(filename, CalverelFiles.CalverelAction.UNLOCK);
                    }
                    catch (Exception ex)
                    {
                        CalverelLogger.Error("handleCalverelFile", ex);
                        // Any exception from the decrypt becomes GENERAL_SERVER_ERROR, so the user
                        // sees the generic retry message instead of the task faulting.
                        result = (int)CalverelMessage.CommonMessages.GENERAL_SERVER_ERROR;
                    }
                    HandleResult(result, file, filename);
                });
                task.Start();
            }
            catch { }
        }

        private static void HandleResult(int result, CalverelFiles file, string filename)
        {
            Activity currentActivity = ((SKApplication)Android.App.Application.Context).getCurrentActivity();
            
            if (result == (int)CalverelMessage.CommonMessages.OK)
            {
                // The key is written to the cache before the viewer is launched on targetFileName,
                // the file the decrypt produced.
                file.WriteKeyToCache();
                openFile(file.targetFileName);
            }
            else if (result == (int)CalverelMessage.CommonMessages.GENERAL_SERVER_ERROR)
            {
                CalverelMessageBox.ShowBox("A problem occured, please try again.", null, "Calverel Error", "Dismiss");
            }
            else if (result == (int)CalverelMessage.CommonMessages.INVALID_SECURITY_KEY_LOCAL)
            {
                CalverelMessageBox.ShowBox("You do not have permission to open this file.", null, "Calverel Error", "Dismiss");
            }
            else if (result == (int)CalverelMessage.SessionMessages.MISSING_USER_DETAILS)
            {
                // go to sign in page
                CalverelLogin.SignOut(currentActivity, "LOGGED_OUT");
            }
            else if (result == (int)CalverelMessage.SessionMessages.DEVICE_BLOCKED)
            {
                // Both sign-out cases pass a reason string, "LOGGED_OUT" or "DEVICE_BLOCKED", to
                // the sign-out call.
                CalverelLogin.SignOut(currentActivity, "DEVICE_BLOCKED");
            }
            else if (result > CalverelResult.ServerErrorCodes)
            {
                // show corresponding error message
                string message = CalverelMessage.MessageForResult(result).Content;
                // Connection errors get a fixed network message; unknown and response-format
                // errors show the text from the lookup, as every other server error does.
                if (result == (int)CalverelMessage.ServerMessages.UNKNOWN_ERROR || result == (int)CalverelMessage.ServerMessages.HTTP_CONNECTION_ERROR || result == (int)CalverelMessage.ServerMessages.RESPONSE_FORMAT_ERROR)
                {
                    if (result == (int)CalverelMessage.ServerMessages.HTTP_CONNECTION_ERROR)
                    {
                        CalverelMessageBox.ShowBox("Calverel could not reach the server for authentication at the moment. Please check your network connection, and try again later.", null, "Calverel Error", "Dismiss");
                    }
                    else
                    {
                        CalverelMessageBox.ShowBox(message, null, "Calverel Error", "Dismiss");
                    }
                }
                else
                {
                    CalverelMessageBox.ShowBox(message, null, "Calverel Error", "Dismiss");
                }
            }
            else
            {
                // calverel message or unexpected
                CalverelMessageBox.ShowBox("Oops, something is wrong. Please contact support@vendor.example", null, "Calverel Error", "Dismiss");
            }

            // Every branch reaches this line, including the sign-out ones, so the spinner is
            // removed whatever the result.
            CalverelMessageBox.DismissLoadingDialog(currentActivity);
        }

        private static void openFile(string filename)
        {
            Activity currentActivity = ((SKApplication)Android.App.Application.Context).getCurrentActivity();

            try
            {
                // create file
                Java.IO.File file = new Java.IO.File(filename);
                // Builds a file URI straight from the decrypted path.
                Android.Net.Uri uri = Android.Net.Uri.FromFile(file);

                // guess mime type
                string mime = Java.Net.URLConnection.GuessContentTypeFromName(filename);

                // create intent to open correct allication
                Intent intent = new Intent(Intent.ActionView);
                // NewTask with ClearTask starts the viewer in a fresh task, and NoHistory with
                // ExcludeFromRecents keeps it out of the back stack and the recent apps list.
                intent.AddFlags(ActivityFlags.NoHistory | ActivityFlags.NewTask | ActivityFlags.ExcludeFromRecents | ActivityFlags.ClearTask);
                intent.SetDataAndType(uri, mime);

                // return to main activity after file is closed
                Android.Content.PM.PackageManager pm = Application.Context.PackageManager;
                // MatchDefaultOnly checks that some app accepts this view intent; a null result
                // leads to the alert below.
                Android.Content.PM.ResolveInfo resolveIntent = pm.ResolveActivity(intent, Android.Content.PM.PackageInfoFlags.MatchDefaultOnly);

                if (resolveIntent != null)
                {
                    try
                    {
                        var task = new Task(() =>
                        {
                            currentActivity.StartActivity(intent);
                            // Finishing the current activity after launch means pressing Back from
                            // the viewer returns to the activity beneath it.
                            currentActivity.Finish(); //finish CalverelDownloads : Activity in order to get back to the main activity when pressing back
                        });
                        task.Start();
                    }
                    catch { }
                }
                else
                {
                    //         error creating file or no application exist to open file
                    Android.App.AlertDialog.Builder noActivityFoundAlert = new Android.App.AlertDialog.Builder(currentActivity);
                    noActivityFoundAlert.SetMessage($"Please make sure you have an app that can open this file:\n\n{Path.GetFileName(filename)}");
                    noActivityFoundAlert.SetTitle("Application Not Found");
                    // Dismissing this alert also finishes the current activity.
                    noActivityFoundAlert.SetNeutralButton("Dismiss", (sender, e) => { currentActivity.Finish(); });
                    noActivityFoundAlert.SetCancelable(false);
                    currentActivity.RunOnUiThread(() => { noActivityFoundAlert.Show(); });
                }

            }
            catch (Exception ex)
            {
                // Any failure while building or resolving the intent is logged, and the current
                // activity is closed.
                CalverelLogger.Error(ex.Message, ex);
                currentActivity.Finish();
            }
        }
    }
}
