using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace Calverel
{
    /// <summary>
    /// Base activity that publishes itself as the application's current activity while in the
    /// foreground, for code that needs a live context for dialogs.
    /// </summary>
    public class SKActivity : Activity
    {
        protected SKApplication myApplication;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // get an instance of the application
            myApplication = (SKApplication)ApplicationContext;
        }

        protected override void OnResume()
        {
            base.OnResume();

            // Register this as the current (activity) context. We need a 'live'
            // context for things like AlertDialog's...
            myApplication.setCurrentActivity(this);
        }

        protected override void OnPause()
        {
            // Don't leave any hanging references!
            clearReferences();

            base.OnPause();
        }

        protected override void OnDestroy()
        {
            // Don't leave any hanging references!
            clearReferences();

            base.OnDestroy();
        }

        /// <summary>
        /// Clears the reference only if it still points at this activity, so a newer activity that
        /// resumed first is not wiped.
        /// </summary>
        private void clearReferences()
        {
            Android.App.Activity currActivity = myApplication.getCurrentActivity();

            if (currActivity != null && currActivity == this)
            {
                myApplication.setCurrentActivity(null);
            }
        }
    }
}
