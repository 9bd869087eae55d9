/*
 * Holds app-wide configuration read once from Android resources, currently whether staging is
 * enabled. Instance builds the shared object lazily with double-checked locking, and volatile lets
 * the first unlocked check see a fully built instance.
 */
using System;

using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using Android.OS;

namespace Calverel
{
	/// <summary>
	/// Configuration helper for shared strings referenced in Calverel.
	/// </summary>
	public class ConfigHelper
	{
		#region Singleton
		static readonly object SingletonLock = new object ();
		static volatile ConfigHelper _instance;

		public static ConfigHelper Instance
		{
			get
			{
				if (_instance != null)
				{
					return _instance;
				}

				lock ( SingletonLock )
				{
					if(_instance == null)
					{
						_instance = new ConfigHelper();
					}
				}

				return _instance;
			}
		}
		#endregion

		#region Interface
		public bool stagingEnabled { get; internal set; }
		#endregion
		public ConfigHelper()
		{
			ReadPreferencesFromPreferencesFile ();
		}

		void ReadPreferencesFromPreferencesFile()
		{
			Context context = Application.Context;
			// Reads the boolean resource through Application.Context, so no activity needs to
			// exist yet.
			stagingEnabled = context.Resources.GetBoolean (Resource.Boolean.stagingEnabled);
		}
	}
}
