/*
 * Runs a sticky Android service and lets the app move it to the foreground with a notification,
 * while an encryption key string is held in a static field. The App singleton's static constructor
 * starts and binds the service on a background task. The service's OnBind stores a
 * KeyServiceBinder statically, and the connection records that binder, marks it bound and raises
 * KeyServiceConnected. StartForegroundService, StopForegroundService and QuitService read the
 * static binder, so OnBind must run before any of them is called.
 */
using System;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using System.Threading.Tasks;
using Android.Support.V4.App;
using Calverel.Common;

namespace Calverel
{
    [Service]
    public class KeyService : Service
    {
        /// <summary>
        /// The notification id passed to StartForeground; Android requires it to be non-zero.
        /// </summary>
        private const int FOREGROUND_ID = 64;

        /// <summary>
        /// Null until the first OnBind, so static methods that read binder.Service throw a
        /// NullReferenceException if called before binding.
        /// </summary>
        private static KeyServiceBinder binder = null;
        private static string encryptionKey;

        public override void OnCreate()
        {
            base.OnCreate();
        }

        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            // Sticky asks Android to recreate the service after its process is killed; nothing
            // else is done for each start request.
            return StartCommandResult.Sticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            binder = new KeyServiceBinder(this);
            return binder;
        }

        public static KeyServiceBinder GetBinder()
        {
            return binder;
        }

        public static void SetEncryptionKey(string currentEncryptionKey)
        {
            encryptionKey = currentEncryptionKey;
        }

        public static void RestoreEncryptionKey()
        {
            // Hands back whatever SetEncryptionKey last stored, or null if it was never called.
            CalverelDataProtectionAPI.RestoreEncryptionKey(encryptionKey);
        }

        public static void StartForegroundService()
        {
            Service context = binder.Service;

            NotificationCompat.Builder notificationBuilder = new NotificationCompat.Builder(context);
            notificationBuilder.SetSmallIcon(Resource.Drawable.icon);
            Notification notification = notificationBuilder.Build();

            // Tapping the notification opens SignInActivity with operation set to "quit".
            Intent logoffIntent = new Intent(context, typeof(SignInActivity));
            logoffIntent.PutExtra("operation", "quit");
            // UpdateCurrent replaces the extras of an existing pending intent with request code 0
            // instead of creating a second one.
            PendingIntent pendingIntent = PendingIntent.GetActivity(context, 0, logoffIntent, PendingIntentFlags.UpdateCurrent);
            notification.SetLatestEventInfo(context, "Calverel", "Touch to lock your account.", pendingIntent);
            
            context.StartForeground(FOREGROUND_ID, notification);
        }

        public static void StopForegroundService()
        {
            binder.Service.StopForeground(true);
        }

        /// <summary>
        /// The order matters: StopForegroundService still needs the binder. Unbinding then removes
        /// the bind reference, and StopService ends the start made with StartService.
        /// </summary>
        public static void QuitService()
        {
            StopForegroundService();
            App.Current.UnbindService();
            Application.Context.StopService(new Intent(Application.Context, typeof(KeyService)));
        }
    }

    public class KeyServiceBinder : Binder
    {
        protected KeyService service;

        public KeyServiceBinder(KeyService service)
        {
            this.service = service;
        }

        public KeyService Service
        {
            get { return service; }
        }

        public bool IsBound
        {
            get;
            set;
        }
    }

    public class KeyServiceConnection : Java.Lang.Object, IServiceConnection
    {
        protected KeyServiceBinder binder;

        public event EventHandler<ServiceConnectedEventArgs> ServiceConnected = delegate { };

        public KeyServiceConnection(KeyServiceBinder binder)
        {
            // With null, the field stays empty until OnServiceConnected stores the real binder.
            if (binder != null)
                this.binder = binder;
        }

        public KeyServiceBinder Binder
        {
            get { return binder; }
            set { binder = value; }
        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // The cast succeeds only when the service runs in this process; otherwise nothing is
            // recorded and no event is raised.
            var serviceBinder = service as KeyServiceBinder;
            if (serviceBinder != null)
            {
                binder = serviceBinder;
                binder.IsBound = true;

                // raise our own strongly typed event:
                ServiceConnected(this, new ServiceConnectedEventArgs() { Binder = service });
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            binder.IsBound = false;
        }
    }

    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder
        {
            get;
            set;
        }
    }

    public class App
    {
        protected KeyServiceConnection keyServiceConnection;

        public event EventHandler<ServiceConnectedEventArgs> KeyServiceConnected = delegate { };

        private static App current;

        /// <summary>
        /// Runs on the first access to App, which starts and binds the service.
        /// </summary>
        static App()
        {
            current = new App();
        }

        protected App()
        {
            // The connection field is assigned inside this task, so callers should wait for
            // KeyServiceConnected before using KeyService or UnbindService.
            new Task(() =>
            {
                Application.Context.StartService(new Intent(Application.Context, typeof(KeyService)));
                keyServiceConnection = new KeyServiceConnection(null);
                keyServiceConnection.ServiceConnected += (sender, e) =>
                {
                    KeyServiceConnected(this, e);
                };

                Intent serviceIntent = new Intent(Application.Context, typeof(KeyService));
                // AutoCreate creates the service if it is not already running, in addition to the
                // StartService call above.
                Application.Context.BindService(serviceIntent, keyServiceConnection, Bind.AutoCreate);
            }).Start();
        }

        public static App Current
        {
            get { return current; }
        }

        public KeyService KeyService
        {
            get
            {
                // Throws until OnServiceConnected has stored a binder.
                if (keyServiceConnection.Binder == null)
                {
                    throw new Exception("Service not bound yet");
                }

                return keyServiceConnection.Binder.Service;
            }
        }

        public void UnbindService()
        {
            Application.Context.UnbindService(keyServiceConnection);
        }
    }
}
