/*
 * Installs or uninstalls one of two components, a filter driver through the CbFlt library or a
 * file system package through CallbackFS, based on command-line arguments. It returns an exit code
 * that tells the caller whether a reboot is needed. Main validates the arguments and retries
 * PerformActionOnComponent up to three times, pausing two seconds after each failed attempt. Error
 * dialogs can appear only on the last attempt, while every step is traced through the shared
 * TraceSource. Driver and cab files are resolved relative to the executable's own directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CbFlt;
using CallbackFS;

namespace Drivers
{
    internal class Program
    {
        /// <summary>
        /// Passed as the identifier to every install and uninstall call for both components.
        /// </summary>
        private const string Guid = "CALVEREL";
        private const string Install = "install";
        private const string Uninstall = "uninstall";
        /// <summary>
        /// Messages reach whatever listeners the application configuration attaches to this source
        /// name.
        /// </summary>
        private static readonly TraceSource TraceSource = new TraceSource("TraceSourceDrivers");

        /// <summary>
        /// These values become the process exit code: 0 for success, 1 for failure, 2 for success
        /// that needs a reboot.
        /// </summary>
        private enum Result
        {
            SuccessRebootNotRequired = 0x00,
            Failure = 0x01,
            SuccessRebootRequired = 0x02
        }

        /// <summary>
        /// Expects args[0] to be the component ("cbflt" or "cbfs"), args[1] the action ("install"
        /// or "uninstall"), and an optional boolean args[2] that controls error dialogs, for
        /// example "cbfs uninstall false".
        /// </summary>
        private static int Main(string[] args)
        {
            var result = Result.SuccessRebootNotRequired;
            int exitCode;
            try
            {
                if ((args == null) || (args.Count() < 2))
                {
                    ReportError("This program was ran incorrectly (missing parameters).");
                    result = Result.Failure;
                }
                else
                {
                    // Runs up to three attempts, and either success value ends the loop early.
                    for (var i = 0; i < 3; i++)
                    {
                        var reportErrors = true;
                        // TryParse sets reportErrors to false when args[2] is not a valid boolean,
                        // so it is reset to true; for example, "yes" still shows dialogs.
                        if ((args.Count() > 2) && !Boolean.TryParse(args[2], out reportErrors))
                        {
                            reportErrors = true;
                        }

                        Log("Drivers try #" + i);

                        // Earlier attempts pass false so their failures stay silent, and only the
                        // third attempt (i == 2) may show a dialog.
                        result = PerformActionOnComponent(args[1], args[0], i == 2 ? reportErrors : false);
                        if (result != Result.Failure)
                        {
                            break;
                        }

                        Thread.Sleep(2000);
                    }
                }
            }
            finally
            {
                exitCode = (int)result;

                Log("result is: " + exitCode);

                // With fewer than two arguments the result is Failure, so args[1] is read only
                // when it exists; a run prints, for example, "Done installing cbflt".
                if ((exitCode != (int)Result.Failure) && (args != null))
                {
                    Log("Done " + args[1] + "ing " + args[0]);
                }
            }

            return exitCode;
        }

        /// <summary>
        /// Component names match exactly and case-sensitively, while actions match
        /// case-insensitively. Every exception is turned into Failure rather than escaping, which
        /// lets Main retry.
        /// </summary>
        private static Result PerformActionOnComponent(string action, string component, bool reportErrors)
        {
            var result = Result.SuccessRebootNotRequired;

            try
            {
                if (component == "cbflt")
                {
                    Log(action + "ing CbFlt...");

                    // Picks the subfolder by operating system bitness, not process bitness, so a
                    // 32-bit process on 64-bit Windows still gets 64\cbfltfs3.sys.
                    string driverPath = (Environment.Is64BitOperatingSystem) ? @"64\cbfltfs3.sys" : @"32\cbfltfs3.sys";

                    bool reboot = false;
                    if (action.Equals(Install, StringComparison.CurrentCultureIgnoreCase))
                    {
                        CallbackFilter.InstallDriver(Path.Combine(GetRunningDirectory(), driverPath), Guid, ref reboot);
                    }
                    else if (action.Equals(Uninstall, StringComparison.CurrentCultureIgnoreCase))
                    {
                        CallbackFilter.UninstallDriver(Guid, ref reboot);
                    }
                    else
                    {
                        Log("Unknown argument: " + action);
                        result = Result.Failure;
                    }

                    // For an unknown action reboot stays false, so the Failure set above is not
                    // overwritten.
                    Log("Need to reboot: " + reboot);

                    if (reboot)
                    {
                        result = Result.SuccessRebootRequired;
                    }
                }
                else if (component == "cbfs")
                {
                    Log(action + "ing CbFs...");

                    uint reboot = 0;
                    // The same cab file next to the executable is passed for both install and
                    // uninstall.
                    var pathToCab = Path.Combine(GetRunningDirectory(), "cbfs.cab");
                    if (action.Equals(Install, StringComparison.CurrentCultureIgnoreCase))
                    {
                        CallbackFileSystem.Install(pathToCab, Guid, Environment.SystemDirectory, false, 2u, ref reboot);
                    }
                    else if (action.Equals(Uninstall, StringComparison.CurrentCultureIgnoreCase))
                    {
                        CallbackFileSystem.Uninstall(pathToCab, Guid, Environment.SystemDirectory, ref reboot);
                    }
                    else
                    {
                        Log("Unknown argument: " + action);
                        result = Result.Failure;
                    }

                    Log("Need to reboot: " + (reboot != 0));

                    // Any nonzero value reported by the library counts as needing a reboot.
                    if (reboot != 0)
                    {
                        result = Result.SuccessRebootRequired;
                    }
                }
                else
                {
                    Log("Unknown argument: " + component);
                    result = Result.Failure;
                }
            }
            catch (ECBFltError e)
            {
                if (reportErrors)
                {
                    ReportError(
                        "Calverel was unable to " + action + " a required component. Please contact support@calverel.example.\n\nCBFLT error:\n " + e.Message + " [" + e.NativeErrorCode + "]");
                }
                result = Result.Failure;
            }
            catch (ECBFSError e)
            {
                if (reportErrors)
                {
                    ReportError(
                        "Calverel was unable to " + action + " a required component. Please contact support@calverel.example.\n\nCBFS error:\n " + e.Message + " [" + e.NativeErrorCode + "]");
                }
                result = Result.Failure;
            }
            catch (Exception e)
            {
                if (reportErrors)
                {
                    ReportError("Calverel was unable to " + action + " a required component. Please contact support@calverel.example.\n\nError:\n " + e);
                }
                result = Result.Failure;
            }

            return result;
        }

        private static string GetRunningDirectory()
        {
            // Uses the assembly's file location rather than the working directory, so the driver
            // and cab paths resolve wherever the program is launched from.
            return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        }

        private static void ReportError(string message)
        {
            TraceSource.TraceInformation(message);

            // The modal box blocks until the user dismisses it, so the exit code is returned only
            // after it is closed.
            MessageBox.Show(message, "Calverel Driver Installer");
        }

        private static void Log(string message)
        {
            TraceSource.TraceInformation(message);
        }
    }
}
