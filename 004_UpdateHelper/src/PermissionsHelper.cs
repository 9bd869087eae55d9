/*
 * Grants or removes a fixed set of service rights for one user SID. It reads the service's
 * security descriptor with the sc tool, edits its SDDL text and writes it back.
 * SetServicePermissionsForUser drives the sequence: it reads and checks the current descriptor,
 * computes the new text, and runs sdset only when that text has changed. Each step reports failure
 * by returning false, which becomes the method's result.
 */
namespace UpdateHelper
{
    using System;
    using System.Diagnostics;
    using System.Text.RegularExpressions;

    internal class PermissionsHelper
    {
        private static readonly TraceSource TraceSource = new TraceSource("UpdateHelper");

        public static bool SetServicePermissionsForUser(string serviceName, string userSid, bool uninstall)
        {
            string sddl;
            if (!GetCurrentServiceSddl(serviceName, out sddl))
            {
                return false;
            }

            var resultingSddl = GenerateNewSddlForUser(sddl, userSid, uninstall);
            // Identical text means the entry is already there when adding, or already absent when
            // removing, so the descriptor is left as it is.
            if (resultingSddl == sddl)
            {
                TraceSource.TraceEvent(TraceEventType.Information, 0, "User already has {0} permissions", uninstall ? "no" : "");
                return true;
            }

            return SetSddlForService(serviceName, resultingSddl);
        }

        private static bool GetCurrentServiceSddl(string serviceName, out string sddl)
        {
            // Runs sc sdshow and captures all of its standard output. The output is read before
            // WaitForExit so that a full output pipe cannot block the child process.
            using (var proc = new Process { StartInfo = new ProcessStartInfo
            {
                WindowStyle = ProcessWindowStyle.Hidden,
                FileName =  "sc",
                Arguments = string.Format("sdshow {0}", QuoteArgument(serviceName)),
                UseShellExecute = false,
                RedirectStandardOutput = true
            }})
            {
                proc.Start();
                sddl = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
            }

            // Remove all whitespace characters
            sddl = Regex.Replace(sddl, @"\s", "");
            TraceSource.TraceEvent(TraceEventType.Information, 0, "GetCurrentServiceSddl returned\r\n\t{0}", sddl);
            // Accepts only text shaped like a DACL of one or more allow entries, optionally
            // followed by an SACL. Anything else, such as an error message from sc, makes the read
            // count as failed.
            return Regex.IsMatch(sddl, @"^D:(\(A;;.*;;;.*\))+(S:(\(.*\))+)?$");
        }

        private static bool SetSddlForService(string serviceName, string sddl)
        {
            string resultStr;
            using (var proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    WindowStyle = ProcessWindowStyle.Hidden,
                    FileName = "sc",
                    Arguments = string.Format("sdset {0} {1}", QuoteArgument(serviceName), QuoteArgument(sddl)),
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            })
            {
                proc.Start();
                resultStr = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
            }

            // Whitespace is turned into spaces here rather than removed, so the success pattern
            // can still match the separate words.
            resultStr = Regex.Replace(resultStr, @"\s", " ");
            TraceSource.TraceEvent(TraceEventType.Information, 0, "SetSddlForService returned\r\n\t{0}", resultStr);
            return Regex.IsMatch(resultStr, @"^\s*\[SC\]\s+SetServiceObjectSecurity\s+SUCCESS\s*$");
        }

        private static string QuoteArgument(string value)
        {
            // Wraps the value in double quotes and escapes embedded quotes with a backslash, so
            // ab"c becomes "ab\"c"; null becomes an empty quoted string.
            return "\"" + (value ?? "").Replace("\"", "\\\"") + "\"";
        }

        private static string GenerateNewSddlForUser(string currentSddl, string userSid, bool uninstall)
        {
            var sddlForUser = GetSddlForUser(userSid);
            // The entry is found by exact text, so an entry for the same SID with its rights
            // written in another order is not recognised. When it is found, removal deletes every
            // occurrence.
            if (currentSddl.Contains(sddlForUser))
            {
                // Current SDDL already contains permissions for updater
                return uninstall ? currentSddl.Replace(sddlForUser, "") : currentSddl;
            }

            if (uninstall)
            {
                // There is no changes to be done
                return currentSddl;
            }

            // A new entry goes at the end of the DACL, ahead of the SACL if there is one. For SID
            // X, D:(A;;CC;;;SY)S:(AU;...) becomes D:(A;;CC;;;SY)(A;;RPWPLO;;;X)S:(AU;...).
            const string s = ")S:(";
            int index = currentSddl.IndexOf(s, StringComparison.Ordinal);
            return index == -1
                ? currentSddl + sddlForUser
                : currentSddl.Replace(s, string.Format("){0}S:(", sddlForUser));
        }

        private static string GetSddlForUser(string userSid)
        {
            // Pause and Resume:
            //  	1. Read and control the service	(RP) - Start and Stop
            //  	2. Change The Configuration (WP) - Change Display Name and probably more
            //  	3. Query service status (LO)
            // Reference:
            //  	http://msdn.microsoft.com/en-us/library/windows/desktop/ms684330%28v=vs.85%29.aspx
            // Access Control List References:
            // 		http://msdn.microsoft.com/en-us/library/windows/desktop/aa374928%28v=vs.85%29.aspx
            return string.Format("(A;;{0};;;{1})", ServicePermissions, userSid);
        }

        private const string ServicePermissions = "RPWPLO";
    }
}
