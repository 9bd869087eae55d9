// Stand-in for Mindscape.Raygun4Net's Xamarin.Android client: it records what it is sent in memory
// and in the file that RAYGUN_LOG names, instead of posting it to the crash-reporting service.
using System;
using System.Collections.Generic;
using System.IO;

namespace Mindscape.Raygun4Net
{
    public class RaygunClient
    {
        public static RaygunClient Current { get; private set; }

        public string ApiKey { get; }

        public List<Exception> Sent { get; } = new List<Exception>();

        public RaygunClient(string apiKey)
        {
            ApiKey = apiKey;
        }

        /// <summary>Creates the client for the app and sends the exceptions that nothing catches.</summary>
        public static void Attach(string apiKey)
        {
            Current = new RaygunClient(apiKey);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Current.Send(e.ExceptionObject as Exception);
        }

        public void Send(Exception exception)
        {
            lock (Sent)
            {
                Sent.Add(exception);
                var log = Environment.GetEnvironmentVariable("RAYGUN_LOG");
                if (!string.IsNullOrEmpty(log))
                {
                    File.AppendAllText(log, DateTime.UtcNow.ToString("o") + " " + exception + "\n");
                }
            }
        }
    }
}

namespace Mindscape.Raygun4Net.Xamarin.Android
{
    /// <summary>The library's resource ids, which the app's Resource class sets.</summary>
    public partial class Resource
    {
        public partial class String
        {
            public static int library_name = 0;
        }
    }
}
