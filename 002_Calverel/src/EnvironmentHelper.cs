using System.IO;
using Android.App;

namespace Calverel
{
	/// <summary>
	/// What the app tells Common about itself and the device: its version from the package, the
	/// OS and device names, and the folder for the cache and the decrypted files.
	/// </summary>
	public static class EnvironmentHelper
	{
		public const string cacheFilename = "calverel_cache.s3db";

		public static string AppVersionString
		{
			get { return Application.Context.PackageManager.GetPackageInfo (Application.Context.PackageName, 0).VersionName; }
		}

		public static int AppVersionInt
		{
			get { return Application.Context.PackageManager.GetPackageInfo (Application.Context.PackageName, 0).VersionCode; }
		}

		public static string GetOSFriendlyName()
		{
			return "Android " + Android.OS.Build.VERSION.Release;
		}

		public static string GetComputerName()
		{
			return Android.OS.Build.Model;
		}

		/// <summary>
		/// Inside the app's private files, made on first use.
		/// </summary>
		public static string GetCalverelFileCacheFolder()
		{
			string folder = Path.Combine (Application.Context.FilesDir.AbsolutePath, "calverel");
			Directory.CreateDirectory (folder);
			return folder;
		}
	}
}
