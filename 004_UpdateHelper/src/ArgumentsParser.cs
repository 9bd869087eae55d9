/*
 * Turns the command-line arguments into a map from flag to its values, then checks for the
 * set-permissions flag, the service name and the user SID, and exposes them as public fields. Any
 * unknown flag, missing value or missing required flag makes the constructor throw
 * ArgumentException, so a constructed instance always has Action, ServiceName and UserSid set.
 */
namespace UpdateHelper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    internal class ArgumentsParser
    {
        public const string SetPermissionsArg = "/sp";
        public string Action;
        public string ServiceName;
        public string UserSid;

        public ArgumentsParser(string[] args)
        {
            var defines = Parse(args);
            if (defines.ContainsKey(SetPermissionsArg))
            {
                this.Action = SetPermissionsArg;
                this.Uninstall = defines.ContainsKey(UninstallArg);
                if (!defines.ContainsKey(ServiceNameArg))
                {
                    throw new ArgumentException(string.Format("{0} is missing", ServiceNameArg));
                }
                // Each of these flags is declared with exactly one value, so First() takes the
                // only item in its list.
                this.ServiceName = defines[ServiceNameArg].First();
                if (!defines.ContainsKey(UserSidArg))
                {
                    throw new ArgumentException(string.Format("{0} is missing", UserSidArg));
                }
                this.UserSid = defines[UserSidArg].First();
            }
            else
            {
                throw new ArgumentException("Action is not specified");
            }
        }

        /// <summary>
        /// Reads the flags by position: each known flag takes the next N tokens as its values, with
        /// N taken from Parameters, whatever those tokens look like. For example, /sp /sn Svc /user
        /// X gives /sp with no values, /sn with Svc and /user with X.
        /// </summary>
        private static Dictionary<string, List<string>> Parse(string[] args)
        {
            var parsed = new Dictionary<string, List<string>>();
            for (var iArg = 0; iArg < args.Length; iArg++)
            {
                if (!Parameters.ContainsKey(args[iArg]))
                {
                    throw new ArgumentException(string.Format("Unknown parameter [{0}]", args[iArg]));
                }
                // Dictionary.Add throws ArgumentException if the same flag appears twice.
                parsed.Add(args[iArg], new List<string>());
                for (var jParam = 1; jParam <= Parameters[args[iArg]]; jParam++)
                {
                    if (iArg + jParam >= args.Length)
                    {
                        throw new ArgumentException(string.Format("Not enough parameters for [{0}]", args[iArg]));
                    }
                    parsed[args[iArg]].Add(args[iArg + jParam]);
                }

                // Skips past the consumed values; the loop's own increment then moves on to the
                // next flag.
                iArg += Parameters[args[iArg]];
            }
            return parsed;
        }

        private static readonly Dictionary<string, int> Parameters = new Dictionary<string, int>
        {
            { SetPermissionsArg, 0 }, { UninstallArg, 0 }, { ServiceNameArg, 1 }, { UserSidArg, 1 }
        };

        private const string ServiceNameArg = "/sn";
        private const string UserSidArg = "/user";
        private const string UninstallArg = "/u";
        public bool Uninstall;
    }
}
