/*
 * Shows Android progress and alert dialogs and returns the shared DialogResult type. The alert
 * overloads get the foreground activity from the application object, build the dialog, post Show
 * to that activity's UI thread and return OK at once, so the result never reflects which button
 * the user pressed. One static progress dialog is shared between ShowLoadingDialog and
 * DismissLoadingDialog, so the two calls must pair up: a second Show replaces the stored
 * reference, and only the newest dialog can then be dismissed.
 */
using Android.App;
using Android.Widget;
using Android.Content;
using Android.Views;
using Calverel.Common;

namespace Calverel
{
    public class CalverelMessageBox
    {
        /// <summary>
        /// Written only by ShowLoadingDialog and never set back to null, so after a dismissal a
        /// later Dismiss call targets the same dialog again.
        /// </summary>
        private static ProgressDialog loadingDialog;

        public CalverelMessageBox() { }

        public static void ShowLoadingDialog(Activity currentActivity, string message = "Loading...")
        {
            loadingDialog = new ProgressDialog(currentActivity);
            loadingDialog.Indeterminate = true;
            loadingDialog.SetProgressStyle(ProgressDialogStyle.Spinner);
            loadingDialog.SetMessage(message);
            // With cancel disabled, the back key cannot close the spinner, so DismissLoadingDialog
            // is the only way to remove it.
            loadingDialog.SetCancelable(false);
            // Only Show is posted to the UI thread, which lets background tasks call this method,
            // as the file-opening task does.
            currentActivity.RunOnUiThread(() => { loadingDialog.Show(); });
        }

        public static void DismissLoadingDialog(Activity currentActivity)
        {
            if (loadingDialog != null)
            {
                // The lambda reads the static field when it runs, not when it is posted, so a Show
                // that lands in between makes this dismiss the newer dialog.
                currentActivity.RunOnUiThread(() => { loadingDialog.Dismiss(); });
            }
        }

        public static Common.CalverelMessageBox.DialogResult ShowBox(string txtMessage, string name = null, string title = "Calverel Error", string cancelButton = "Dismiss")
        {
            Activity currentActivity = ((SKApplication)Android.App.Application.Context).getCurrentActivity();
            var alertBuilder = new Android.App.AlertDialog.Builder(currentActivity);
            alertBuilder.SetMessage(txtMessage);

            // Passing null leaves the dialog untitled, while the default gives the error title.
            if (title != null)
            {
                alertBuilder.SetTitle(title);
            }
            // The empty handler still closes the dialog, because Android dismisses an alert after
            // any button click, and this button is the only way out since cancel is off.
            alertBuilder.SetNeutralButton(cancelButton, delegate { });
            alertBuilder.SetCancelable(false);
            currentActivity.RunOnUiThread(() => { alertBuilder.Show(); });
            return Common.CalverelMessageBox.DialogResult.OK;
        }

        public static Common.CalverelMessageBox.DialogResult ShowBox(string txtMessage, out bool ignore, bool ignoreErrors, string name = null)
        {
            ignore = false;
            return Common.CalverelMessageBox.DialogResult.OK;
        }

        /// <summary>
        /// Buttons are picked in order, and later calls replace earlier ones of the same kind. For
        /// example, YesNoCancel with cancelButton "Later" first adds a neutral "Cancel", which is
        /// then replaced by "Later". YesNo with no yesButton shows only "No".
        /// </summary>
        public static Calverel.Common.CalverelMessageBox.DialogResult ShowBox(string txtMessage, Calverel.Common.CalverelMessageBox.MessageBoxButtons buttons, string name = null, string yesButton = null, string cancelButton = null, string title = null)
        {
            Activity currentActivity = ((SKApplication)Android.App.Application.Context).getCurrentActivity();
            var alertBuilder = new Android.App.AlertDialog.Builder(currentActivity);
            alertBuilder.SetMessage(txtMessage);

            if (buttons == Common.CalverelMessageBox.MessageBoxButtons.YesNo)
            {
                alertBuilder.SetNegativeButton("No", delegate { });
            }
            else if (buttons == Common.CalverelMessageBox.MessageBoxButtons.YesNoCancel)
            {
                alertBuilder.SetNeutralButton("Cancel", delegate { });
            }
            else if (yesButton == null && cancelButton == null)
            {
                alertBuilder.SetPositiveButton("OK", delegate { });
            }
            if (yesButton != null)
            {
                alertBuilder.SetPositiveButton(yesButton, delegate { });
            }
            if (title != null)
            {
                alertBuilder.SetTitle(title);
            }
            if (cancelButton != null)
            {
                alertBuilder.SetNeutralButton(cancelButton, delegate { });
            }
            alertBuilder.SetCancelable(false);
            currentActivity.RunOnUiThread(() => { alertBuilder.Show(); });
            return Common.CalverelMessageBox.DialogResult.OK;
        }

        public static Common.CalverelMessageBox.DialogResult ShowUpgradeBox(string txtMessage, string name)
        {
            return Common.CalverelMessageBox.DialogResult.OK;
        }

        public static Common.CalverelMessageBox.DialogResult ShowUpgradeBox()
        {
            return Common.CalverelMessageBox.DialogResult.OK;
        }
    }
}
