// Stand-in for Mono.Android's Android.Content classes that the app calls; the work is done by the
// device (DeviceHost).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Runtime;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string InputMethodService = "input_method";

        public virtual Context ApplicationContext => DeviceHost.Application;

        public string PackageName => DeviceHost.PackageName;

        public Android.Content.Res.Resources Resources => DeviceHost.Resources;

        public Android.Content.PM.PackageManager PackageManager => DeviceHost.PackageManager;

        public ContentResolver ContentResolver => DeviceHost.ContentResolver;

        /// <summary>The app's private files folder on the device.</summary>
        public Java.IO.File FilesDir
        {
            get
            {
                var path = Path.Combine(DeviceHost.DataDir, "files");
                Directory.CreateDirectory(path);
                return new Java.IO.File(path);
            }
        }

        public string GetString(int resId) => Resources.GetString(resId);

        /// <summary>
        /// This stub knows only the input method service and gives null for any other name, whereas
        /// Android returns the matching system service.
        /// </summary>
        public Java.Lang.Object GetSystemService(string name) => name == InputMethodService ? new Android.Views.InputMethods.InputMethodManager() : null;

        public virtual void StartActivity(Intent intent) => DeviceHost.StartActivity(intent);

        public void SendBroadcast(Intent intent) => DeviceHost.SendBroadcast(intent);

        public ComponentName StartService(Intent service) => DeviceHost.StartService(service);

        public bool StopService(Intent service) => DeviceHost.StopService(service);

        public bool BindService(Intent service, IServiceConnection conn, Bind flags) => DeviceHost.BindService(service, conn, flags);

        public void UnbindService(IServiceConnection conn) => DeviceHost.UnbindService(conn);
    }

    public class ContextWrapper : Context
    {
    }

    [Flags]
    public enum ActivityFlags
    {
        ClearTask = 0x8000,
        ReorderToFront = 0x20000,
        LaunchedFromHistory = 0x100000,
        ExcludeFromRecents = 0x800000,
        NewTask = 0x10000000,
        NoHistory = 0x40000000
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ExtraShortcutIntent = "android.intent.extra.shortcut.INTENT";
        public const string ExtraShortcutName = "android.intent.extra.shortcut.NAME";
        public const string ExtraShortcutIconResource = "android.intent.extra.shortcut.ICON_RESOURCE";

        private readonly Dictionary<string, object> extras = new Dictionary<string, object>();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            Component = type;
        }

        /// <summary>The app class the intent names, or null for one that the device resolves.</summary>
        public Type Component { get; }

        public string Action { get; private set; }

        public string Package { get; set; }

        public Android.Net.Uri Data { get; set; }

        public string Type { get; private set; }

        public string Scheme => Data?.Scheme;

        public ActivityFlags Flags { get; private set; }

        public Android.OS.Bundle Extras => extras.Count == 0 ? null : new Android.OS.Bundle(extras);

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetDataAndType(Android.Net.Uri data, string type)
        {
            Data = data;
            Type = type;
            return this;
        }

        public Intent PutExtra(string name, bool value) => Put(name, value);

        public Intent PutExtra(string name, int value) => Put(name, value);

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, Java.Lang.Object value) => Put(name, value);

        private Intent Put(string name, object value)
        {
            extras[name] = value;
            return this;
        }

        public bool GetBooleanExtra(string name, bool defaultValue) => extras.TryGetValue(name, out var value) && value is bool b ? b : defaultValue;

        public string GetStringExtra(string name) => extras.TryGetValue(name, out var value) ? value as string : null;

        public class ShortcutIconResource : Java.Lang.Object
        {
            public string PackageName;
            public int ResourceId;

            public static ShortcutIconResource FromContext(Context context, int resourceId) =>
                new ShortcutIconResource { PackageName = context.PackageName, ResourceId = resourceId };
        }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(string pkg, string cls)
        {
            PackageName = pkg;
            ClassName = cls;
        }

        public string PackageName { get; }

        public string ClassName { get; }
    }

    public interface IServiceConnection
    {
        void OnServiceConnected(ComponentName name, Android.OS.IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);

        ISharedPreferencesEditor PutBoolean(string key, bool value);

        ISharedPreferencesEditor Remove(string key);

        void Apply();

        bool Commit();
    }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);

        bool GetBoolean(string key, bool defValue);

        ISharedPreferencesEditor Edit();
    }

    /// <summary>Shared preferences kept in an XML file on the device, as Android keeps them.</summary>
    internal class SharedPreferences : ISharedPreferences
    {
        private static readonly object Lock = new object();
        private readonly string file;

        internal SharedPreferences(string file)
        {
            this.file = file;
        }

        public string GetString(string key, string defValue) => Read().TryGetValue(key, out var value) && value is string s ? s : defValue;

        public bool GetBoolean(string key, bool defValue) => Read().TryGetValue(key, out var value) && value is bool b ? b : defValue;

        public ISharedPreferencesEditor Edit() => new Editor(this);

        private Dictionary<string, object> Read()
        {
            lock (Lock)
            {
                if (!File.Exists(file))
                {
                    return new Dictionary<string, object>();
                }
                // This stub reads the file again on every call, whereas Android loads it once and
                // serves later reads from memory.
                return XDocument.Load(file).Root.Elements().ToDictionary(
                    e => (string)e.Attribute("name"),
                    e => e.Name == "boolean" ? (object)((string)e.Attribute("value") == "true") : e.Value);
            }
        }

        private void Write(Dictionary<string, object> changes, HashSet<string> removed)
        {
            lock (Lock)
            {
                var values = Read();
                // Removals are applied before puts, so a key that is both removed and put keeps
                // the put value in whatever order the calls came. On Android the later call wins.
                foreach (var key in removed)
                {
                    values.Remove(key);
                }
                foreach (var change in changes)
                {
                    values[change.Key] = change.Value;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                new XElement("map", values.Select(v => v.Value is bool b
                    ? new XElement("boolean", new XAttribute("name", v.Key), new XAttribute("value", b ? "true" : "false"))
                    : new XElement("string", new XAttribute("name", v.Key), v.Value))).Save(file);
            }
        }

        private class Editor : ISharedPreferencesEditor
        {
            private readonly SharedPreferences preferences;
            private readonly Dictionary<string, object> changes = new Dictionary<string, object>();
            private readonly HashSet<string> removed = new HashSet<string>();

            public Editor(SharedPreferences preferences)
            {
                this.preferences = preferences;
            }

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);

            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);

            public ISharedPreferencesEditor Remove(string key)
            {
                removed.Add(key);
                return this;
            }

            /// <summary>
            /// This stub writes at once on the calling thread, whereas Android's Apply writes to
            /// disk asynchronously.
            /// </summary>
            public void Apply() => Commit();

            /// <summary>
            /// This stub always returns true and keeps the pending edits after writing. Android
            /// returns false when the write fails and starts each commit only from the edits made
            /// since the last one.
            /// </summary>
            public bool Commit()
            {
                preferences.Write(changes, removed);
                return true;
            }

            private ISharedPreferencesEditor Put(string key, object value)
            {
                changes[key] = value;
                return this;
            }
        }
    }

    /// <summary>Reads the device's content: content://downloads/PATH is the file at /PATH.</summary>
    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// This stub ignores the projection, selection, arguments and sort order and returns one
        /// row holding only a display name taken from the URI's path, unlike Android, which asks
        /// the content provider.
        /// </summary>
        public Android.Database.ICursor Query(Android.Net.Uri uri, string[] projection, string selection, string[] selectionArgs, string sortOrder) =>
            new Android.Database.Cursor(new Dictionary<string, string> { { Android.Provider.OpenableColumns.DisplayName, System.IO.Path.GetFileName(uri.Path) } });

        public Stream OpenInputStream(Android.Net.Uri uri) => File.OpenRead(uri.Path);
    }
}

namespace Android.Content.Res
{
    /// <summary>The app's values (strings, bools) from its Resources/values files, found by the ids in its Resource class.</summary>
    public class Resources : Java.Lang.Object
    {
        public string GetString(int id) => DeviceHost.ResourceValue("string", id);

        public bool GetBoolean(int id) => Convert.ToBoolean(DeviceHost.ResourceValue("bool", id));
    }
}

namespace Android.Content.PM
{
    public enum ScreenOrientation
    {
        Portrait = 1
    }

    [Flags]
    public enum ConfigChanges
    {
        KeyboardHidden = 0x20,
        Orientation = 0x80
    }

    public enum PackageInfoFlags
    {
        MatchDefaultOnly = 0x10000
    }

    public class ApplicationInfo : Java.Lang.Object
    {
        public string Label;
    }

    public class ActivityInfo : Java.Lang.Object
    {
        public string PackageName;
        public ApplicationInfo ApplicationInfo;
    }

    public class ResolveInfo : Java.Lang.Object
    {
        public ActivityInfo ActivityInfo;
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string VersionName;
        public int VersionCode;
    }

    public class PackageManager : Java.Lang.Object
    {
        /// <summary>The activity that would handle the intent, or null when no app on the device does.</summary>
        public ResolveInfo ResolveActivity(Intent intent, PackageInfoFlags flags)
        {
            var app = DeviceHost.Resolve(intent);
            return app == null ? null : new ResolveInfo { ActivityInfo = new ActivityInfo { PackageName = app.Item1, ApplicationInfo = new ApplicationInfo { Label = app.Item2 } } };
        }

        public string GetApplicationLabel(ApplicationInfo info) => info.Label;

        /// <summary>
        /// This stub ignores the package name and flags and returns the device's single
        /// PackageInfo, whereas Android throws NameNotFoundException for a package that is not
        /// installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, int flags) => DeviceHost.PackageInfo;

        /// <summary>An intent that starts the package, or null when it is not installed.</summary>
        public Intent GetLaunchIntentForPackage(string packageName) =>
            DeviceHost.Installed.Contains(packageName) ? new Intent(Intent.ActionMain) { Package = packageName } : null;
    }
}

namespace Android.Database
{
    public interface ICursor
    {
        int GetColumnIndex(string columnName);

        bool MoveToFirst();

        string GetString(int columnIndex);

        void Close();
    }

    /// <summary>One row of named columns.</summary>
    internal class Cursor : ICursor
    {
        private readonly List<KeyValuePair<string, string>> row;

        internal Cursor(Dictionary<string, string> row)
        {
            this.row = row.ToList();
        }

        public int GetColumnIndex(string columnName) => row.FindIndex(c => c.Key == columnName);

        /// <summary>
        /// This stub always returns true, even after Close, whereas Android returns false for an
        /// empty cursor.
        /// </summary>
        public bool MoveToFirst() => true;

        public string GetString(int columnIndex) => row[columnIndex].Value;

        public void Close() => row.Clear();
    }
}

namespace Android.Provider
{
    public static class OpenableColumns
    {
        public const string DisplayName = "_display_name";
    }

    public static class Settings
    {
        public const string ActionApplicationDetailsSettings = "android.settings.APPLICATION_DETAILS_SETTINGS";
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        public static Android.Content.ISharedPreferences GetDefaultSharedPreferences(Android.Content.Context context) =>
            new Android.Content.SharedPreferences(Path.Combine(DeviceHost.DataDir, "shared_prefs", context.PackageName + "_preferences.xml"));
    }
}
