/*
 * Parses the arguments and, for the set-permissions action, applies the service permission change.
 * The outcome becomes the exit code: 0 on success and 1 on any failure.
 */
namespace UpdateHelper
{
    using System;
    using System.Diagnostics;

    internal class Program
    {
        private static readonly TraceSource TraceSource = new TraceSource("UpdateHelper");

        private static int Main(string[] args)
        {
            TraceSource.TraceInformation("UpdateHelper: {0}", args == null ? "null" : string.Join(" ", args));
            int retVal;
            try
            {
                var parsedArguments = new ArgumentsParser(args);
                if (parsedArguments.Action == ArgumentsParser.SetPermissionsArg)
                {
                    retVal = PermissionsHelper.SetServicePermissionsForUser(parsedArguments.ServiceName, parsedArguments.UserSid, parsedArguments.Uninstall) ? 0 : 1;
                }
                else
                {
                    retVal = 1;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including the parser's ArgumentException or a failure to start
                // sc, is logged and turned into exit code 1 instead of escaping Main.
                TraceSource.TraceInformation("UpdateHelper exception: {0}", ex);
                retVal = 1;
            }

            TraceSource.TraceInformation("UpdateHelper returns: {0}", retVal);
            return retVal;
        }
    }
}
