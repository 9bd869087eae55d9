/*
 * Runs the Drivers program's Main inside the test process, on a thread of its own. While it runs,
 * the test closes and records every dialog it shows, then checks the exit code and the number of
 * dialogs. The driver SDK stub keeps its install records in a fresh folder for each test, so
 * install state never carries over from one test to the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests
{
    public class DriversTests
    {
        public DriversTests()
        {
            // xUnit creates a new instance for each test, so every test starts with an empty
            // record folder. The stub reads this variable on every call.
            Environment.SetEnvironmentVariable("DRIVERS_STATE_DIR", Repo.NewFolder());
        }

        /// <summary>Runs Drivers' Main, closing each dialog it shows and noting its text.</summary>
        private static int Run(List<string> dialogs, params string[] args)
        {
            var exitCode = -1;
            // Main runs on its own thread so this thread stays free to watch for forms. exitCode
            // stays -1 unless Main returns.
            var program = new Thread(() => exitCode = Repo.RunMain("Drivers", args));
            program.Start();
            // Checks the open forms every 100 ms until Main finishes.
            while (!program.Join(100))
            {
                try
                {
                    foreach (Form form in Application.OpenForms)
                    {
                        // The key is the hash plus the title, so a form whose close is still
                        // pending is counted and closed only once. BeginInvoke runs Close on the
                        // thread that owns the form.
                        if (form.Visible && !dialogs.Contains(form.GetHashCode() + form.Text))
                        {
                            dialogs.Add(form.GetHashCode() + form.Text);
                            form.BeginInvoke(new Action(form.Close));
                        }
                    }
                }
                catch (InvalidOperationException)
                {
                    // The program opened or closed a form meanwhile; look again on the next turn.
                }
            }
            return exitCode;
        }

        [Theory]
        [InlineData("cbflt")]
        [InlineData("cbfs")]
        public void InstallsAndUninstalls(string component)
        {
            var dialogs = new List<string>();
            Assert.Equal(0, Run(dialogs, component, "install"));
            // The first install left a record, so the stub reports that a reboot is needed. The
            // test expects exit code 2 for this, with the action written in upper case.
            Assert.Equal(2, Run(dialogs, component, "INSTALL", "true"));
            Assert.Equal(0, Run(dialogs, component, "uninstall"));
            Assert.Empty(dialogs);
        }

        [Theory]
        [InlineData("cbfs")]
        [InlineData("CbFlt")]
        public void BadComponentOrActionFailsSilently(string component)
        {
            var dialogs = new List<string>();
            // "remove" is not a valid action, and "CbFlt" checks the component name's casing. Both
            // should give 1 with no dialog.
            Assert.Equal(1, Run(dialogs, component, "remove"));
            Assert.Empty(dialogs);
        }

        [Fact]
        public void MissingArgumentsShowDialog()
        {
            var dialogs = new List<string>();
            Assert.Equal(1, Run(dialogs, "cbflt"));
            Assert.Single(dialogs);
        }

        [Theory]
        [InlineData("cbflt", "true", 1)]
        [InlineData("cbfs", "false", 0)]
        public void DriverErrorRetriesThenReportsOnce(string component, string reportErrors, int dialogCount)
        {
            var dialogs = new List<string>();
            var clock = Stopwatch.StartNew();
            // Nothing is installed, so the stub's Remove throws error 1060. The elapsed time must
            // fall between 4 and 10 seconds. Whether a dialog appears depends on the third
            // argument.
            Assert.Equal(1, Run(dialogs, component, "uninstall", reportErrors));
            Assert.InRange(clock.ElapsedMilliseconds, 4000, 10000);
            Assert.Equal(dialogCount, dialogs.Count);
        }
    }
}
