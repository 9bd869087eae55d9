/*
 * Android application object that, in OnCreate, builds a ConfigHelper and uses its staging flag to
 * pick the base URI that CalverelRequest is set to, and that holds whichever activity callers
 * report through the current-activity setter.
 */
using Android.App;
using Calverel.Common;

namespace Calverel
{
    [Application(Label = "@string/appName")]
    public class SKApplication : Application
    {
        /// <summary>
        /// Null until setCurrentActivity is called; this class never clears it.
        /// </summary>
        private Activity currentActivity;

        internal ConfigHelper configHelper;

        public SKApplication(System.IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public override void OnCreate()
        {
            base.OnCreate();
            // Must be created before SetupPreferences, which reads stagingEnabled from this
            // instance.
            configHelper = new ConfigHelper();
            SetupPreferences();
        }

        public Activity getCurrentActivity()
        {
            return currentActivity;
        }

        public void setCurrentActivity(Activity currentActivity)
        {
            this.currentActivity = currentActivity;
        }

        private void SetupPreferences()
        {
            SetupBaseUriForCalverelRequest();
        }

        private void SetupBaseUriForCalverelRequest()
        {
            // Preset to Production so that an exception while reading the flag still ends with
            // Production selected.
            var baseType = CalverelRequest.BaseType.Production;
            try
            {
                var staging = this.configHelper.stagingEnabled;
                baseType = staging ? CalverelRequest.BaseType.Staging : baseType;
            } catch (System.Exception)
            {
                baseType = CalverelRequest.BaseType.Production;
            }
            CalverelRequest.SetBaseUri(baseType);
        }
    }
}
