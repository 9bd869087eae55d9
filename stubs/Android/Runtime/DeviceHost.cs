// Stand-in only, not an Android API: the device's side of the Android stand-in. It loads the app,
// runs one UI thread, keeps the activity stack, services, dialogs and the notification, resolves
// intents against the app's intent filters and the device's other apps, inflates the app's layout
// files by the ids in its Resource class, and prints the screen. The device program drives it.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;

namespace Android.Runtime
{
    public static class DeviceHost
    {
        public const string ViewerPackage = "com.device.viewer";
        private const string SettingsPackage = "com.android.settings";
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";

        private static readonly UiScheduler Scheduler = new UiScheduler();
        private static readonly List<Activity> Stack = new List<Activity>();
        private static readonly List<Dialog> Dialogs = new List<Dialog>();
        private static readonly Dictionary<Type, ServiceRecord> Services = new Dictionary<Type, ServiceRecord>();
        private static readonly object OutputLock = new object();
        private static Assembly app;
        private static string appFolder;
        private static string appLabel;
        private static string foreground;
        private static Notification notification;
        private static int startId;
        private static Thread uiThread;

        /// <summary>The phone's storage for the app: its files, shared preferences and log.</summary>
        public static string DataDir { get; private set; }

        public static string PackageName { get; private set; }

        /// <summary>The packages installed beside the app.</summary>
        public static readonly HashSet<string> Installed = new HashSet<string>();

        /// <summary>The package set as the default app for .calverel files, or null.</summary>
        public static string DefaultCalverelApp;

        public static TextWriter Out = Console.Out;

        public static Context Application { get; private set; }

        internal static readonly Android.Content.Res.Resources Resources = new Android.Content.Res.Resources();
        internal static readonly Android.Content.PM.PackageManager PackageManager = new Android.Content.PM.PackageManager();
        internal static readonly ContentResolver ContentResolver = new ContentResolver();
        internal static Android.Content.PM.PackageInfo PackageInfo;

        /// <summary>
        /// Loads the app and its manifest, starts the UI thread, creates the app's [Application]
        /// class (then runs afterCreate) and starts its main launcher activity.
        /// </summary>
        public static void Boot(string appPath, string dataDir, Action afterCreate)
        {
            app = Assembly.LoadFrom(appPath);
            appFolder = Path.GetDirectoryName(Path.GetFullPath(appPath));
            DataDir = dataDir;
            Directory.CreateDirectory(dataDir);
            var manifest = XElement.Load(Path.Combine(appFolder, "AndroidManifest.xml"));
            PackageName = (string)manifest.Attribute("package");
            PackageInfo = new Android.Content.PM.PackageInfo { VersionName = (string)manifest.Attribute(AndroidNs + "versionName"), VersionCode = (int)manifest.Attribute(AndroidNs + "versionCode") };
            uiThread = new Thread(Scheduler.Loop) { IsBackground = true, Name = "main" };
            uiThread.Start();
            Post(() =>
            {
                var applicationType = app.GetTypes().Single(t => t.GetCustomAttribute<ApplicationAttribute>() != null);
                var application = (Android.App.Application)Activator.CreateInstance(applicationType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { IntPtr.Zero, JniHandleOwnership.DoNotTransfer }, null);
                appLabel = ResourceText(applicationType.GetCustomAttribute<ApplicationAttribute>().Label);
                Application = application;
                application.OnCreate();
                afterCreate?.Invoke();
                StartLauncher();
            });
        }

        /// <summary>Waits until the UI thread and every task the app started have finished.</summary>
        public static void WaitIdle()
        {
            var deadline = DateTime.Now.AddSeconds(60);
            int quiet = 0;
            while (quiet < 3 && DateTime.Now < deadline)
            {
                Thread.Sleep(40);
                quiet = Scheduler.Idle ? quiet + 1 : 0;
            }
        }

        public static void Post(Action action) => new Task(_ => Guard(action), UiScheduler.UiMark).Start(Scheduler);

        internal static void RunOnUiThread(Action action)
        {
            if (Thread.CurrentThread == uiThread)
            {
                action();
            }
            else
            {
                Post(action);
            }
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Log("E/AndroidRuntime: FATAL EXCEPTION: " + e);
                EndProcess((appLabel ?? PackageName) + " has stopped: " + e.Message, 1);
            }
        }

        /// <summary>Prints a line of what the device shows or does, beside the screen.</summary>
        public static void Event(string line)
        {
            lock (OutputLock)
            {
                Out.WriteLine(line);
                Out.Flush();
            }
        }

        internal static void Log(string line)
        {
            lock (OutputLock)
            {
                File.AppendAllText(Path.Combine(DataDir, "logcat.txt"), line + "\n");
            }
        }

        /// <summary>The app's process ends, and the device with it; its storage stays.</summary>
        internal static void EndProcess(string reason, int exitCode = 0)
        {
            Event(reason);
            Environment.Exit(exitCode);
        }

        // ---- activities

        private static Activity Top => Stack.LastOrDefault();

        internal static void StartActivity(Intent intent) => Post(() => StartNow(intent));

        private static void StartNow(Intent intent)
        {
            var target = Resolve(intent);
            if (target?.Item1 == PackageName)
            {
                Launch(intent.Component ?? AppActivityFor(intent), intent);
                return;
            }
            if (target == null)
            {
                // Android's startActivity throws ActivityNotFoundException to the caller. Here the
                // throw happens later, inside the posted work, so Guard ends the process as a
                // crash that the app cannot catch.
                throw new InvalidOperationException("No Activity found to handle " + intent.Action + " " + intent.Data);
            }
            PauseTop();
            foreground = target.Item2;
            var what = intent.Data?.ToString() ?? intent.Package ?? intent.Action;
            Event(string.Format("[{0}] opened {1}", target.Item2, what));
            if (target.Item1 == ViewerPackage && intent.Scheme == "file" && File.Exists(intent.Data.Path))
            {
                Event(string.Format("[{0}] {1}", target.Item2, File.ReadAllText(intent.Data.Path)));
            }
        }

        private static void Launch(Type type, Intent intent)
        {
            foreground = null;
            // Unlike Android, which leaves getIntent unchanged when ReorderToFront brings back an
            // existing activity and delivers the new intent through onNewIntent, this replaces the
            // activity's Intent and calls no new-intent callback; the activity is only paused and
            // resumed.
            var existing = intent.Flags.HasFlag(ActivityFlags.ReorderToFront) ? Stack.LastOrDefault(a => a.GetType() == type) : null;
            var previous = Top;
            if (existing != null)
            {
                if (existing != previous)
                {
                    PauseTop();
                    Stack.Remove(existing);
                    Stack.Add(existing);
                }
                existing.Intent = intent;
                ResumeTop();
                return;
            }
            PauseTop();
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            Stack.Add(activity);
            activity.Create();
            if (!activity.Finishing)
            {
                activity.Resumed = true;
                activity.Resume();
            }
            // The NoHistory activity is dropped only when another activity of this app starts over
            // it. StartNow's branch for other apps just pauses the top, so a NoHistory activity
            // stays on the stack when another app opens, where Android would finish it.
            if (previous != null && previous.GetType().GetCustomAttribute<ActivityAttribute>()?.NoHistory == true)
            {
                Remove(previous);
            }
        }

        private static void PauseTop()
        {
            var top = Top;
            if (top != null && top.Resumed)
            {
                top.Resumed = false;
                top.Pause();
            }
        }

        private static void ResumeTop()
        {
            var top = Top;
            if (foreground == null && top != null && !top.Resumed)
            {
                top.Resumed = true;
                top.Resume();
            }
        }

        internal static void Finish(Activity activity) => Post(() =>
        {
            if (Stack.Contains(activity))
            {
                Remove(activity);
                Post(ResumeTop);
            }
        });

        private static void Remove(Activity activity)
        {
            activity.Finishing = true;
            if (activity.Resumed)
            {
                activity.Resumed = false;
                activity.Pause();
            }
            Stack.Remove(activity);
            Dialogs.RemoveAll(d => d.Owner == activity);
            activity.Destroy();
        }

        /// <summary>The package and label of the app that takes the intent, or null when none does.</summary>
        internal static Tuple<string, string> Resolve(Intent intent)
        {
            if (intent.Component != null)
            {
                return Tuple.Create(PackageName, appLabel);
            }
            if (intent.Package != null)
            {
                // Any intent with an installed package resolves to that package whatever its
                // action or data. Android would also match the intent against that package's
                // intent filters.
                return Installed.Contains(intent.Package) ? Tuple.Create(intent.Package, intent.Package) : null;
            }
            if (intent.Action == Android.Provider.Settings.ActionApplicationDetailsSettings)
            {
                return Tuple.Create(SettingsPackage, "Settings");
            }
            if (intent.Action != Intent.ActionView || intent.Data == null)
            {
                return null;
            }
            if (DefaultCalverelApp != null && (intent.Data.Path ?? string.Empty).EndsWith(".calverel", StringComparison.OrdinalIgnoreCase))
            {
                return Tuple.Create(DefaultCalverelApp, DefaultCalverelApp);
            }
            if (AppActivityFor(intent) != null)
            {
                return Tuple.Create(PackageName, appLabel);
            }
            return new[] { "file", "content", "http", "https" }.Contains(intent.Scheme) ? Tuple.Create(ViewerPackage, "Viewer") : null;
        }

        private static Type AppActivityFor(Intent intent) => app.GetTypes().FirstOrDefault(t => t.GetCustomAttributes<IntentFilterAttribute>().Any(f => Matches(f, intent)));

        private static bool Matches(IntentFilterAttribute filter, Intent intent)
        {
            var data = intent.Data;
            // Categories are never checked, though Android requires CATEGORY_DEFAULT for an
            // implicit activity intent. A filter without data never matches here, while Android
            // lets it take an intent without data.
            return filter.Actions.Contains(intent.Action) && data != null
                && (filter.DataScheme == null || filter.DataScheme == data.Scheme)
                && (filter.DataHost == null || filter.DataHost == "*" || filter.DataHost == data.Host)
                && (filter.DataPath == null || filter.DataPath == data.Path)
                && (filter.DataPathPattern == null || Regex.IsMatch(data.Path ?? string.Empty, "^(?:" + filter.DataPathPattern + ")$"))
                && (filter.DataMimeType == null || filter.DataMimeType == "*/*" || filter.DataMimeType == intent.Type);
        }

        /// <summary>
        /// No receivers are run. The broadcast is only printed as its action and the shortcut-name
        /// extra, where Android would deliver it to the matching receivers.
        /// </summary>
        internal static void SendBroadcast(Intent intent) =>
            Event("broadcast " + intent.Action + ": " + intent.GetStringExtra(Intent.ExtraShortcutName));

        // ---- services

        private class ServiceRecord
        {
            public Service Service;
            public bool Started;
            public Android.OS.IBinder Binder;
            public readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
        }

        private static ServiceRecord GetService(Type type, bool create)
        {
            ServiceRecord record;
            if (!Services.TryGetValue(type, out record) && create)
            {
                record = Services[type] = new ServiceRecord { Service = (Service)Activator.CreateInstance(type) };
                record.Service.OnCreate();
            }
            return record;
        }

        internal static ComponentName StartService(Intent intent)
        {
            Post(() =>
            {
                var record = GetService(intent.Component, true);
                record.Started = true;
                record.Service.OnStartCommand(intent, 0, ++startId);
            });
            return new ComponentName(PackageName, intent.Component.FullName);
        }

        internal static bool StopService(Intent intent)
        {
            Post(() =>
            {
                var record = GetService(intent.Component, false);
                if (record != null)
                {
                    record.Started = false;
                    StopIfUnused(intent.Component, record);
                }
            });
            // Returns true even when no such service runs. Android's stopService returns false in
            // that case.
            return true;
        }

        internal static bool BindService(Intent intent, IServiceConnection connection, Bind flags)
        {
            Post(() =>
            {
                var record = GetService(intent.Component, flags.HasFlag(Bind.AutoCreate));
                if (record != null)
                {
                    record.Binder = record.Binder ?? record.Service.OnBind(intent);
                    record.Connections.Add(connection);
                    connection.OnServiceConnected(new ComponentName(PackageName, intent.Component.FullName), record.Binder);
                }
            });
            return true;
        }

        internal static void UnbindService(IServiceConnection connection) => Post(() =>
        {
            foreach (var service in Services.ToList())
            {
                // The connection is removed from every service, and each service is checked for
                // stopping, whether or not this connection was bound to it. OnUnbind is never
                // called, unlike Android, which calls onUnbind once the last client has left.
                service.Value.Connections.Remove(connection);
                StopIfUnused(service.Key, service.Value);
            }
        });

        private static void StopIfUnused(Type type, ServiceRecord record)
        {
            if (!record.Started && record.Connections.Count == 0)
            {
                Services.Remove(type);
                record.Service.OnDestroy();
            }
        }

        /// <summary>
        /// Only one notification is kept, so each call replaces the previous one. Android keeps one
        /// notification per id.
        /// </summary>
        internal static void ShowNotification(Notification shown) => notification = shown;

        // ---- dialogs and views

        internal static void ShowDialog(Dialog dialog, bool show) => RunOnUiThread(() =>
        {
            Dialogs.Remove(dialog);
            if (show)
            {
                Dialogs.Add(dialog);
            }
        });

        private static List<Dialog> VisibleDialogs => Dialogs.Where(d => d.Owner == Top || !(d.Owner is Activity)).ToList();

        internal static void Focus(View view)
        {
            if (view.Context is Activity activity)
            {
                activity.Focused = view;
            }
        }

        internal static View Inflate(Activity activity, int layoutId)
        {
            var name = ResourceName("Layout", layoutId);
            var file = Directory.GetFiles(Path.Combine(appFolder, "Resources", "layout"), name + ".*").Single();
            return Build(activity, XElement.Load(file));
        }

        private static View Build(Activity activity, XElement element)
        {
            View view;
            switch (element.Name.LocalName)
            {
                case "EditText": view = new EditText(activity); break;
                case "Button": view = new Button(activity); break;
                case "TextView": view = new TextView(activity); break;
                case "ProgressBar": view = new ProgressBar(activity); break;
                // Layout containers and any other unknown element become a plain View. Only id,
                // text and hint are read from the XML, so android:visibility, android:enabled and
                // layout attributes are ignored, and every inflated view starts visible and
                // enabled.
                default: view = new View(activity); break;
            }
            var id = (string)element.Attribute(AndroidNs + "id");
            if (id != null)
            {
                view.Id = ResourceId("Id", id.Substring(id.IndexOf('/') + 1));
            }
            if (view is TextView textView)
            {
                // Only literal text and @string/ references are resolved. Any other reference,
                // such as another resource type or a theme attribute, is shown as the raw
                // attribute text, where Android would resolve it.
                textView.Text = ResourceText((string)element.Attribute(AndroidNs + "text"));
                textView.Hint = ResourceText((string)element.Attribute(AndroidNs + "hint"));
            }
            view.Children.AddRange(element.Elements().Select(child => Build(activity, child)));
            return view;
        }

        internal static View FindView(View root, int id) =>
            root == null ? null : root.Id == id ? root : root.Children.Select(child => FindView(child, id)).FirstOrDefault(v => v != null);

        // ---- resources

        private static Type ResourceClass(string kind) =>
            app.GetTypes().First(t => t.Name == "Resource" && t.GetNestedType("Layout") != null).GetNestedType(kind);

        private static string ResourceName(string kind, int id) =>
            ResourceClass(kind).GetFields(BindingFlags.Public | BindingFlags.Static).Single(f => (int)f.GetValue(null) == id).Name;

        private static int ResourceId(string kind, string name) => (int)ResourceClass(kind).GetField(name).GetValue(null);

        internal static string ResourceValue(string type, int id) =>
            ResourceValue(type, ResourceName(type == "bool" ? "Boolean" : "String", id));

        private static string ResourceValue(string type, string name) =>
            Directory.GetFiles(Path.Combine(appFolder, "Resources", "values"), "*.xml").SelectMany(f => XElement.Load(f).Elements(type))
                .First(e => (string)e.Attribute("name") == name).Value;

        private static string ResourceText(string value) =>
            value != null && value.StartsWith("@string/") ? ResourceValue("string", value.Substring(8)) : value;

        // ---- the user

        private static View Named(string name)
        {
            if (name == "dialog")
            {
                return VisibleDialogs.LastOrDefault()?.View;
            }
            var field = ResourceClass("Id").GetField(name);
            return field == null ? null : FindView(Top?.ContentView, (int)field.GetValue(null));
        }

        /// <summary>Types into a field ("dialog" for the open dialog's field): clears it, then types one character at a time.</summary>
        public static void Type(string field, string text) => Post(() =>
        {
            var view = Named(field) as TextView;
            if (view == null || !view.Enabled)
            {
                Event(view == null ? "no field " + field : field + " is not enabled");
                return;
            }
            Focus(view);
            if (view.Text.Length > 0)
            {
                view.Text = string.Empty;
            }
            foreach (var c in text)
            {
                view.Text += c;
            }
        });

        /// <summary>Presses Enter in a field.</summary>
        public static void Enter(string field) => Post(() =>
        {
            var view = Named(field);
            // Only a key-up event is sent. Android dispatches ACTION_DOWN before ACTION_UP, so a
            // listener that acts on the down event sees nothing here.
            view?.DispatchKeyEvent(new KeyEvent(KeyEventActions.Up, Keycode.Enter));
        });

        public static void Click(string id) => Post(() =>
        {
            var button = Named(id) as Button;
            if (button == null || !button.PerformClick())
            {
                Event(button == null ? "no button " + id : id + " is not enabled");
            }
        });

        /// <summary>Presses the button with this text on the topmost open dialog that has one; the dialog closes first, as on Android.</summary>
        public static void Press(string text) => Post(() =>
        {
            Func<DialogButton, bool> named = b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase);
            var dialog = VisibleDialogs.LastOrDefault(d => d.Buttons.Any(named));
            var button = dialog?.Buttons.First(named);
            if (button == null)
            {
                Event("no dialog button " + text);
                return;
            }
            Dialogs.Remove(dialog);
            button.Handler?.Invoke(dialog, new DialogClickEventArgs(button.Which));
        });

        /// <summary>Sends a VIEW intent, as a file manager, a browser or another app does.</summary>
        public static void View(string uri)
        {
            var data = Android.Net.Uri.Parse(uri);
            var intent = new Intent(Intent.ActionView, data);
            if (data.Scheme == "file" || data.Scheme == "content")
            {
                intent.SetDataAndType(data, Java.Net.URLConnection.GuessContentTypeFromName(data.Path) ?? "application/octet-stream");
            }
            StartActivity(intent);
        }

        /// <summary>Starts an app activity by its class name, with int, bool or text extras, as "am start" does.</summary>
        public static void AmStart(string activity, IEnumerable<KeyValuePair<string, string>> extras)
        {
            var intent = new Intent(Application, app.GetTypes().Single(t => t.Name == activity));
            foreach (var extra in extras)
            {
                int number;
                bool flag;
                if (int.TryParse(extra.Value, out number))
                {
                    intent.PutExtra(extra.Key, number);
                }
                else if (bool.TryParse(extra.Value, out flag))
                {
                    intent.PutExtra(extra.Key, flag);
                }
                else
                {
                    intent.PutExtra(extra.Key, extra.Value);
                }
            }
            StartActivity(intent);
        }

        public static void TouchNotification() => Post(() =>
        {
            if (notification?.ContentIntent == null)
            {
                Event("no notification");
                return;
            }
            StartNow(notification.ContentIntent.Intent);
        });

        /// <summary>Back: leaves another app, closes a cancelable dialog, or finishes the top activity.</summary>
        public static void Back() => Post(() =>
        {
            var dialog = VisibleDialogs.LastOrDefault();
            if (foreground != null)
            {
                foreground = null;
                ResumeTop();
            }
            else if (dialog != null)
            {
                if (dialog.Cancelable)
                {
                    Dialogs.Remove(dialog);
                }
            }
            else if (Top != null)
            {
                // Back on the last activity finishes it and shows the home screen. The activity is
                // paused and destroyed, with no separate stop step between those calls.
                Remove(Top);
                ResumeTop();
            }
        });

        /// <summary>Starts the app from its launcher icon, or brings it back to the front.</summary>
        public static void Launch() => Post(() =>
        {
            foreground = null;
            if (Top != null)
            {
                ResumeTop();
                return;
            }
            StartLauncher();
        });

        private static void StartLauncher()
        {
            var launcher = app.GetTypes().Single(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
            StartNow(new Intent(Application, launcher).SetAction(Intent.ActionMain));
        }

        /// <summary>What the screen shows now.</summary>
        public static string Screen()
        {
            var screen = new StringBuilder();
            var done = new ManualResetEventSlim();
            Post(() =>
            {
                if (foreground != null)
                {
                    screen.AppendLine("app: " + foreground);
                }
                else if (Top == null)
                {
                    screen.AppendLine("home screen");
                }
                else
                {
                    screen.AppendLine("activity: " + Top.GetType().Name);
                    Print(screen, Top.ContentView);
                    foreach (var dialog in VisibleDialogs)
                    {
                        screen.AppendLine("dialog: " + dialog.Title);
                        if (dialog.Message != null)
                        {
                            screen.AppendLine("  " + dialog.Message.Replace("\n", "\n  "));
                        }
                        if (dialog.View is TextView field)
                        {
                            screen.AppendLine(string.Format("  dialog: \"{0}\" hint \"{1}\"", field.Text, field.Hint));
                        }
                        if (dialog.Buttons.Count > 0)
                        {
                            screen.AppendLine("  " + string.Join(" ", dialog.Buttons.Select(b => "[" + b.Text + "]")));
                        }
                    }
                }
                if (notification != null)
                {
                    screen.AppendLine(string.Format("notification: {0}: {1}", notification.Title, notification.Text));
                }
                foreach (var service in Services)
                {
                    screen.AppendLine(string.Format("service: {0}{1}{2}", service.Key.Name, service.Value.Started ? " started" : string.Empty, service.Value.Connections.Count > 0 ? " bound" : string.Empty));
                }
                done.Set();
            });
            done.Wait();
            return screen.ToString();
        }

        private static void Print(StringBuilder screen, View view)
        {
            if (view == null)
            {
                return;
            }
            if (view.Id != 0 && view.Visibility == ViewStates.Visible)
            {
                var text = view as TextView;
                screen.AppendLine(string.Format("  {0} {1}{2}{3}{4}", ResourceName("Id", view.Id), view.GetType().Name,
                    text == null ? string.Empty : " \"" + text.Text + "\"",
                    string.IsNullOrEmpty(text?.Hint) ? string.Empty : " hint \"" + text.Hint + "\"",
                    view.Enabled ? string.Empty : " (disabled)"));
            }
            foreach (var child in view.Children)
            {
                Print(screen, child);
            }
        }

        /// <summary>
        /// Runs UI work on the one UI thread and the tasks the app starts on the thread pool,
        /// counting both, so the device can tell when the app has finished what a command began.
        /// Tasks started from either kind of work come back here as TaskScheduler.Current.
        /// </summary>
        private class UiScheduler : TaskScheduler
        {
            public static readonly object UiMark = new object();
            private readonly BlockingCollection<Task> queue = new BlockingCollection<Task>();
            private int pending;

            public bool Idle => Volatile.Read(ref pending) == 0;

            public void Loop()
            {
                foreach (var task in queue.GetConsumingEnumerable())
                {
                    Run(task);
                }
            }

            protected override void QueueTask(Task task)
            {
                Interlocked.Increment(ref pending);
                if (task.AsyncState == UiMark)
                {
                    queue.Add(task);
                }
                else
                {
                    ThreadPool.QueueUserWorkItem(_ => Run(task));
                }
            }

            private void Run(Task task)
            {
                try
                {
                    TryExecuteTask(task);
                }
                finally
                {
                    Interlocked.Decrement(ref pending);
                }
            }

            protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) => false;

            protected override IEnumerable<Task> GetScheduledTasks() => queue.ToArray();
        }
    }
}
