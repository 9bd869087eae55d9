// Stand-in for Mono.Android's Android.App classes (and the support library's NotificationCompat)
// that the app calls. The device (DeviceHost) drives the life cycle and shows the dialogs.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool MainLauncher { get; set; }
        public bool NoHistory { get; set; }
        public Android.Content.PM.ScreenOrientation ScreenOrientation { get; set; }
        public Android.Content.PM.ConfigChanges ConfigurationChanges { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
    }

    /// <summary>The intents an activity takes, matched by the device as Android matches them.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataScheme { get; set; }
        public string DataHost { get; set; }
        public string DataPath { get; set; }
        public string DataPathPattern { get; set; }
        public string DataMimeType { get; set; }
    }

    public class Application : ContextWrapper
    {
        protected Application(IntPtr javaReference, JniHandleOwnership transfer)
        {
        }

        /// <summary>The running app's Application object.</summary>
        public static Context Context => DeviceHost.Application;

        public virtual void OnCreate()
        {
        }
    }

    public class Activity : ContextWrapper
    {
        internal View ContentView;
        internal View Focused;
        internal bool Resumed;
        internal bool Finishing;

        public Intent Intent { get; set; }

        /// <summary>
        /// When nothing has focus, this falls back to the content view, whereas Android returns
        /// null.
        /// </summary>
        public View CurrentFocus => Focused ?? ContentView;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        internal void Create() => OnCreate(null);

        internal void Resume() => OnResume();

        internal void Pause() => OnPause();

        internal void Destroy() => OnDestroy();

        /// <summary>
        /// This stub always returns true for any feature, whereas Android returns whether the
        /// feature is supported.
        /// </summary>
        public bool RequestWindowFeature(WindowFeatures featureId) => true;

        public void SetContentView(int layoutResID)
        {
            ContentView = DeviceHost.Inflate(this, layoutResID);
            Focused = null;
        }

        public T FindViewById<T>(int id) where T : View => DeviceHost.FindView(ContentView, id) as T;

        /// <summary>Runs at once on the UI thread, or is queued there from any other thread.</summary>
        public void RunOnUiThread(Action action) => DeviceHost.RunOnUiThread(action);

        public override void StartActivity(Intent intent) => DeviceHost.StartActivity(intent);

        /// <summary>
        /// This stub ignores the request code and never sends a result back, unlike Android, which
        /// delivers the result to the caller's OnActivityResult.
        /// </summary>
        public void StartActivityForResult(Intent intent, int requestCode) => DeviceHost.StartActivity(intent);

        public void Finish() => DeviceHost.Finish(this);
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2
    }

    public abstract class Service : ContextWrapper
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public abstract IBinder OnBind(Intent intent);

        public virtual void OnDestroy()
        {
        }

        /// <summary>
        /// This stub ignores the id, whereas Android posts the notification under that id.
        /// </summary>
        public void StartForeground(int id, Notification notification) => DeviceHost.ShowNotification(notification);

        /// <summary>
        /// With false this stub does nothing, whereas Android still takes the service out of the
        /// foreground state and only keeps the notification.
        /// </summary>
        public void StopForeground(bool removeNotification)
        {
            if (removeNotification)
            {
                DeviceHost.ShowNotification(null);
            }
        }
    }

    /// <summary>A window over an activity, with a title, a message, an optional view and buttons.</summary>
    public class Dialog : Java.Lang.Object
    {
        internal readonly Context Owner;
        internal readonly List<DialogButton> Buttons = new List<DialogButton>();
        internal string Title;
        internal string Message;
        internal View View;
        internal bool Cancelable = true;

        public Dialog(Context context)
        {
            Owner = context;
        }

        public void Show() => DeviceHost.ShowDialog(this, true);

        public void Dismiss() => DeviceHost.ShowDialog(this, false);

        public void SetMessage(string message) => Message = message;

        public void SetCancelable(bool flag) => Cancelable = flag;
    }

    internal class DialogButton
    {
        public int Which;
        public string Text;
        public EventHandler<DialogClickEventArgs> Handler;
    }

    public class AlertDialog : Dialog
    {
        internal AlertDialog(Context context) : base(context)
        {
        }

        public class Builder : Java.Lang.Object
        {
            private readonly AlertDialog dialog;

            public Builder(Context context)
            {
                dialog = new AlertDialog(context);
            }

            public Builder SetTitle(string title)
            {
                dialog.Title = title;
                return this;
            }

            public Builder SetMessage(string message)
            {
                dialog.Message = message;
                return this;
            }

            public Builder SetView(View view)
            {
                dialog.View = view;
                return this;
            }

            public Builder SetCancelable(bool cancelable)
            {
                dialog.Cancelable = cancelable;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(-1, text, handler);

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(-2, text, handler);

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => SetButton(-3, text, handler);

            /// <summary>One button per kind, as on Android: setting a kind again replaces it.
            /// They are shown neutral, negative, positive.</summary>
            private Builder SetButton(int which, string text, EventHandler<DialogClickEventArgs> handler)
            {
                dialog.Buttons.RemoveAll(b => b.Which == which);
                dialog.Buttons.Add(new DialogButton { Which = which, Text = text, Handler = handler });
                dialog.Buttons.Sort((a, b) => a.Which.CompareTo(b.Which));
                return this;
            }

            public AlertDialog Show()
            {
                dialog.Show();
                return dialog;
            }
        }
    }

    public enum ProgressDialogStyle
    {
        Spinner = 0
    }

    public class ProgressDialog : AlertDialog
    {
        public ProgressDialog(Context context) : base(context)
        {
        }

        public bool Indeterminate { get; set; }

        /// <summary>
        /// The body is empty in this stub, whereas Android sets the dialog's progress style.
        /// </summary>
        public void SetProgressStyle(ProgressDialogStyle style)
        {
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        internal Intent Intent;

        /// <summary>
        /// This stub ignores the request code and flags and makes a new object on each call,
        /// whereas Android uses them to match and update existing pending intents.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) =>
            new PendingIntent { Intent = intent };
    }

    public class Notification : Java.Lang.Object
    {
        internal int Icon;
        internal string Title;
        internal string Text;
        internal PendingIntent ContentIntent;

        public void SetLatestEventInfo(Context context, string contentTitle, string contentText, PendingIntent contentIntent)
        {
            Title = contentTitle;
            Text = contentText;
            ContentIntent = contentIntent;
        }
    }
}

namespace Android.Support.V4.App
{
    public class NotificationCompat
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Android.App.Notification notification = new Android.App.Notification();

            public Builder(Context context)
            {
            }

            public Builder SetSmallIcon(int icon)
            {
                notification.Icon = icon;
                return this;
            }

            /// <summary>
            /// This stub returns the same Notification object on every call, whereas Android builds
            /// a new one each time.
            /// </summary>
            public Android.App.Notification Build() => notification;
        }
    }
}

namespace Android.Runtime
{
    public enum JniHandleOwnership
    {
        DoNotTransfer = 0,
        TransferLocalRef = 1
    }
}
