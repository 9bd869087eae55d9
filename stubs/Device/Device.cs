// Stand-in for an Android phone and its user: starts the app on the Android stand-in and takes
// the user's commands from the console, printing the screen after each one.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Runtime;

namespace Device
{
    public static class Program
    {
        private const string Usage = "usage: mono Device.exe --app Calverel.dll --data FOLDER [--server URL] [--install PACKAGE]... [--default-calverel PACKAGE]";

        private const string Help = @"commands:
  type FIELD TEXT     type into a field (by its id; 'dialog' for the open dialog's field)
  enter FIELD         press Enter in a field
  click BUTTON        click a button by its id
  press TEXT          press the open dialog's button with that text
  view URI            send a VIEW intent (file:///PATH, content://downloads/PATH, a URL)
  am start ACTIVITY [NAME=VALUE]...   start an app activity with extras
  notification        touch the notification
  back                press Back
  start               tap the app's launcher icon
  install PACKAGE     install a package on the device
  default PACKAGE     make PACKAGE the default app for .calverel files ('none' clears it)
  wait SECONDS        let time pass
  screen              print the screen again
  quit                switch the device off";

        /// <summary>Switching the device off, by quit or the end of input, ends every thread the app started.</summary>
        public static void Main(string[] args) => Environment.Exit(Run(args));

        private static int Run(string[] args)
        {
            string appPath = null, dataDir = null, server = null;
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--app": appPath = args[i + 1]; break;
                    case "--data": dataDir = args[i + 1]; break;
                    case "--server": server = args[i + 1]; break;
                    case "--install": DeviceHost.Installed.Add(args[i + 1]); break;
                    case "--default-calverel": DeviceHost.DefaultCalverelApp = args[i + 1]; break;
                }
            }
            if (appPath == null || dataDir == null)
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            DeviceHost.Boot(appPath, dataDir, server == null ? (Action)null : () => SetServer(server));
            PrintScreen();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var words = line.Trim().Split(new[] { ' ' }, 2);
                var verb = words[0];
                var rest = words.Length > 1 ? words[1] : string.Empty;
                switch (verb)
                {
                    case "": continue;
                    case "type":
                        var field = rest.Split(new[] { ' ' }, 2);
                        DeviceHost.Type(field[0], field.Length > 1 ? field[1] : string.Empty);
                        break;
                    case "enter": DeviceHost.Enter(rest); break;
                    case "click": DeviceHost.Click(rest); break;
                    case "press": DeviceHost.Press(rest); break;
                    case "view": DeviceHost.View(rest); break;
                    case "am":
                        var parts = rest.Split(' ');
                        DeviceHost.AmStart(parts[1], parts.Skip(2).Select(p => p.Split(new[] { '=' }, 2)).Select(p => new KeyValuePair<string, string>(p[0], p[1])));
                        break;
                    case "notification": DeviceHost.TouchNotification(); break;
                    case "back": DeviceHost.Back(); break;
                    case "start": DeviceHost.Launch(); break;
                    case "install": DeviceHost.Installed.Add(rest); break;
                    case "default": DeviceHost.DefaultCalverelApp = rest == "none" ? null : rest; break;
                    case "wait": System.Threading.Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest))); break;
                    case "screen": break;
                    case "quit": return 0;
                    default: Console.WriteLine(Help); break;
                }
                PrintScreen();
            }
            return 0;
        }

        private static void PrintScreen()
        {
            DeviceHost.WaitIdle();
            DeviceHost.Event("----\n" + DeviceHost.Screen() + "----");
            if (!Console.IsInputRedirected)
            {
                Console.Write("> ");
            }
        }

        /// <summary>Points the app's server address, CalverelRequest.BaseUri and CloudUri, at this URL.</summary>
        private static void SetServer(string url)
        {
            var request = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType("Calverel.Common.CalverelRequest")).First(t => t != null);
            request.GetField("BaseUri").SetValue(null, url);
            request.GetField("CloudUri").SetValue(null, url);
        }
    }
}
