/*
 * Drives the device program under mono with the app, a data folder and a server address, acting
 * the way a user would. Each command goes to the program's standard input, and the reply is read
 * until two "----" marker lines have arrived. The constructor waits for the first screen, so Do
 * can be called as soon as construction returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>The device program running the app, driven through its console as its user would.</summary>
    public sealed class Phone : IDisposable
    {
        public readonly string Data;
        private readonly Process process;

        public Phone(string server, string data = null, string options = "")
        {
            // Passing an existing folder lets a new Phone start on the data a previous one left
            // behind.
            Data = data ?? Repo.NewFolder();
            process = Process.Start(new ProcessStartInfo("mono", string.Format("Device.exe --app Calverel.dll --data \"{0}\" --server {1} {2}", Data, server, options))
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            Screen = Read();
        }

        /// <summary>What the device printed after the last command: its events, then the screen.</summary>
        public string Screen { get; private set; }

        public string Do(string command)
        {
            process.StandardInput.WriteLine(command);
            return Screen = Read();
        }

        public string SignIn(string email, string password = "Secret123")
        {
            Do("type signInEmailField " + email);
            Do("type signInPasswordField " + password);
            return Do("click signInButton");
        }

        /// <summary>
        /// Each read of Ended blocks for up to 20 seconds and is true only if the process has
        /// exited.
        /// </summary>
        public bool Ended => process.WaitForExit(20000);

        private string Read()
        {
            var text = new StringBuilder();
            var marks = 0;
            // Stops after the second "----" line, or earlier if the output stream ends (a null
            // line). The marker lines are included in the returned text.
            while (marks < 2)
            {
                var line = process.StandardOutput.ReadLineAsync();
                // Each line may take up to 90 seconds to arrive. The exception carries everything
                // read so far.
                if (!line.Wait(90000))
                {
                    throw new TimeoutException(text.ToString());
                }
                if (line.Result == null)
                {
                    break;
                }
                marks += line.Result == "----" ? 1 : 0;
                text.AppendLine(line.Result);
            }
            return text.ToString();
        }

        public void Dispose()
        {
            // The process is killed only if it is still running, so disposing after it has ended
            // does nothing.
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }
}
