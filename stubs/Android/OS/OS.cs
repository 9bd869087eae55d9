// Stand-in for Mono.Android's Android.OS, Android.Util and Android.Net classes that the app calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Runtime;

namespace Android.OS
{
    /// <summary>Key and value pairs, as intents carry their extras.</summary>
    public class Bundle : Java.Lang.Object
    {
        internal readonly Dictionary<string, object> Values;

        public Bundle() : this(new Dictionary<string, object>())
        {
        }

        internal Bundle(Dictionary<string, object> values)
        {
            Values = values;
        }

        public int GetInt(string key) => Values.TryGetValue(key, out var value) && value is int i ? i : 0;

        public bool GetBoolean(string key) => Values.TryGetValue(key, out var value) && value is bool b && b;

        public string GetString(string key) => Values.TryGetValue(key, out var value) ? value as string : null;
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    /// <summary>The device this runs on; the device program may change the fields.</summary>
    public static class Build
    {
        public static string Model = "Console Device";

        public static class VERSION
        {
            public static string Release = "4.4";
        }
    }

    public static class Process
    {
        public static int MyPid() => System.Diagnostics.Process.GetCurrentProcess().Id;

        /// <summary>Ends the app's process: the device stops it and all its state goes.</summary>
        public static void KillProcess(int pid)
        {
            DeviceHost.EndProcess("process " + pid + " killed");
        }
    }
}

namespace Android.Util
{
    /// <summary>Writes to the device's log (logcat).</summary>
    public static class Log
    {
        public static int Error(string tag, string msg, Exception tr) => Write("E", tag, msg, tr);

        public static int Debug(string tag, string msg, Exception tr) => Write("D", tag, msg, tr);

        public static int Info(string tag, string msg, Exception tr) => Write("I", tag, msg, tr);

        /// <summary>
        /// This stub always returns 0, whereas Android returns the number of bytes written.
        /// </summary>
        private static int Write(string level, string tag, string msg, Exception tr)
        {
            DeviceHost.Log(string.Format("{0:HH:mm:ss.fff} {1}/{2}: {3}{4}", DateTime.Now, level, tag, msg, tr == null ? string.Empty : " " + tr));
            return 0;
        }
    }
}

namespace Android.Net
{
    public class Uri : Java.Lang.Object
    {
        private readonly string text;
        private readonly System.Uri uri;

        private Uri(string text)
        {
            this.text = text;
            // A relative string leaves uri null, so Host and Path give null in this stub.
            // Android's Uri also parses relative references, for example giving the path "a/b" for
            // "a/b".
            System.Uri.TryCreate(text, UriKind.Absolute, out uri);
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public static Uri FromFile(Java.IO.File file) => new Uri(new System.Uri(file.AbsolutePath).AbsoluteUri);

        public string Scheme => text.Contains(":") ? text.Substring(0, text.IndexOf(':')) : null;

        public string Host => uri?.Host;

        public string Path => uri == null ? null : System.Uri.UnescapeDataString(uri.AbsolutePath);

        public string GetQueryParameter(string key)
        {
            if (uri == null || uri.Query.Length < 2)
            {
                return null;
            }
            var pair = uri.Query.Substring(1).Split('&').Select(p => p.Split(new[] { '=' }, 2)).FirstOrDefault(p => System.Uri.UnescapeDataString(p[0]) == key);
            return pair == null ? null : pair.Length > 1 ? System.Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : string.Empty;
        }

        public override string ToString() => text;
    }
}
