using System;
using Android.App;
using Android.Content;

namespace Calverel
{
	/// <summary>
	/// The device id the server knows this device by: made once and kept in the app's
	/// preferences, so it stays the same across starts.
	/// </summary>
	public static class UDID
	{
		const string KeyUdid = "udid";

		public static string generate()
		{
			ISharedPreferences preferences = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences (Application.Context);
			string udid = preferences.GetString (KeyUdid, null);
			if (udid == null)
			{
				udid = Guid.NewGuid ().ToString ("N");
				preferences.Edit ().PutString (KeyUdid, udid).Commit ();
			}
			return udid;
		}
	}
}
