using System;
using Mindscape.Raygun4Net;

namespace Calverel
{
	/// <summary>
	/// Sends the exceptions that Common and the app log as errors to the crash reporter that
	/// SignInActivity attaches; messages without an exception are not sent.
	/// </summary>
	public static class ExceptionReporter
	{
		public static void Error(object message, Exception exception = null)
		{
			if (exception != null && RaygunClient.Current != null)
			{
				RaygunClient.Current.Send (exception);
			}
		}
	}
}
