/*
 * Static helpers forward a message's ToString text and an optional exception to Android's Log
 * under one shared tag. Fatal writes at error level, the same as Error.
 */
using Android.Util;
using System;

namespace Calverel
{
	// Used for platform dependent debugging information only.
	public class CalverelLogger
	{
		const string LOG_TAG = "Calverel";

		CalverelLogger()
		{
		}

		public static void Error(object message, Exception exception = null)
		{
			Log.Error(LOG_TAG, message?.ToString(), exception);
		}

		public static void Debug(object message, Exception exception = null)
		{
			Log.Debug(LOG_TAG, message?.ToString(), exception);
		}

		public static void Fatal(object message, Exception exception = null)
		{
			Log.Error(LOG_TAG, message?.ToString(), exception);
		}

		public static void Info(object message, Exception exception = null)
		{
			Log.Info(LOG_TAG, message?.ToString(), exception);
		}
	}
}
