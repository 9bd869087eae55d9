// Stand-in for the commercial driver SDK that 001_Drivers calls (CbFlt.CallbackFilter and
// CallbackFS.CallbackFileSystem): no kernel driver is loaded. Installing records the driver under its
// key as a file in the state folder that DRIVERS_STATE_DIR names (default ~/.drivers-state);
// uninstalling removes that record. Installing over a driver that is already there replaces one that
// is in use, so it asks for a reboot. Failures throw the SDK's error types with Windows error codes.
using System;
using System.IO;

namespace CallbackFS
{
    public class ECBFSError : Exception
    {
        public ECBFSError(string message, int nativeErrorCode) : base(message)
        {
            NativeErrorCode = nativeErrorCode;
        }

        public int NativeErrorCode { get; }
    }

    public class CallbackFileSystem
    {
        public static void Install(string cabPath, string key, string systemDir, bool supportPnP, uint modulesToInstall, ref uint reboot)
        {
            CbFlt.DriverStore.CheckFile(cabPath, (message, code) => new ECBFSError(message, code));
            reboot = CbFlt.DriverStore.Record("cbfs", key) ? 1u : 0u;
        }

        public static void Uninstall(string cabPath, string key, string systemDir, ref uint reboot)
        {
            CbFlt.DriverStore.CheckFile(cabPath, (message, code) => new ECBFSError(message, code));
            CbFlt.DriverStore.Remove("cbfs", key, (message, code) => new ECBFSError(message, code));
            reboot = 0;
        }
    }
}

namespace CbFlt
{
    public class ECBFltError : Exception
    {
        public ECBFltError(string message, int nativeErrorCode) : base(message)
        {
            NativeErrorCode = nativeErrorCode;
        }

        public int NativeErrorCode { get; }
    }

    public class CallbackFilter
    {
        public static void InstallDriver(string driverPath, string key, ref bool reboot)
        {
            DriverStore.CheckFile(driverPath, (message, code) => new ECBFltError(message, code));
            reboot = DriverStore.Record("cbflt", key);
        }

        public static void UninstallDriver(string key, ref bool reboot)
        {
            DriverStore.Remove("cbflt", key, (message, code) => new ECBFltError(message, code));
            reboot = false;
        }
    }

    internal static class DriverStore
    {
        private const int ErrorFileNotFound = 2;
        private const int ErrorServiceDoesNotExist = 1060;

        private static string RecordPath(string driver, string key)
        {
            var folder = Environment.GetEnvironmentVariable("DRIVERS_STATE_DIR");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".drivers-state");
            }
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, driver + "-" + key);
        }

        public static void CheckFile(string path, Func<string, int, Exception> error)
        {
            if (!File.Exists(path.Replace('\\', Path.DirectorySeparatorChar)))
            {
                throw error("The system cannot find the file specified: " + path, ErrorFileNotFound);
            }
        }

        /// <summary>Records the driver as installed; true when it replaced one already there.</summary>
        public static bool Record(string driver, string key)
        {
            var path = RecordPath(driver, key);
            var replaced = File.Exists(path);
            File.WriteAllText(path, DateTime.Now.ToString("o"));
            return replaced;
        }

        public static void Remove(string driver, string key, Func<string, int, Exception> error)
        {
            var path = RecordPath(driver, key);
            if (!File.Exists(path))
            {
                throw error("The driver " + driver + " is not installed under " + key, ErrorServiceDoesNotExist);
            }
            File.Delete(path);
        }
    }
}
