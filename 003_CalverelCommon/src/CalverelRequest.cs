/*
 * Builds service endpoint addresses by joining a switchable API base or cloud base with fixed
 * paths. It also holds helpers that request code shares: a Unix timestamp, client headers, percent
 * encoding, and the conversion of a WebException into one integer result code. BaseUri and
 * CloudUri are public static fields, and every Uri property reads them on each access. SetBaseUri,
 * or a direct assignment, therefore changes every derived address at once. HandleWebException
 * takes the HTTP status from the exception message through MainErrorFromWebException and then
 * appends a sub-code read from the response body.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Calverel.Common
{
    public static class CalverelRequest
    {
        public enum BaseType
        {
            Production,

            Staging
        };

        //open to external changes
        public static string BaseUri = ProductionApiBase;

        /// <summary>
        /// Base for account and web pages such as device registration, password strength, desktop
        /// login, password reset and downloads; SetBaseUri switches it together with BaseUri.
        /// </summary>
        public static string CloudUri = ProductionCloudBase;

        //API CALLS
        private const string UserDataAPI = "/v3/user/";

        private const string FetchKeyAPI = "/v3/keys/file/";

        private const string OauthAPI = "/oauth/access_token";

        public const string DashboardLinkCreate = "/link/show_create/";

        public const string ShareFolderWithCalverelLink = "/share_folder/";

        private const string SingleSignOnLoginAPI = "/sso/get_url";

        private const string OtpSendCodeAPI = "/otp/send_code";

        private const string DeviceRegistrationAPI = "/accounts/device_registration/";

        private const string AlertsNew = "/alerts/";

        private const string PasswordStrengthAPI = "/accounts/password_strength";

        private const string DesktopLoginAPI = "/accounts/desktop_login/";

        private const string ResetPassword = "/accounts/password/reset/";

        private const string Downloads = "/downloads/win";

        private const string ArticlesBase = "https://support.vault.example/hc/en-us/articles";

        private const string ProductionApiBase = "https://api.vault.example";

        private const string ProductionCloudBase = "https://cloud.vault.example";

        private const string StagingApiBase = "https://staging.vault.example/api";

        private const string StagingCloudBase = "https://staging.vault.example";


        /// <summary>
        /// Plain concatenation with no slash inserted, so each path constant carries its own
        /// leading slash and, where present, its trailing one.
        /// </summary>
        public static string UserCallUri { get { return BaseUri + UserDataAPI; } }

        public static string FetchKeyUri { get { return BaseUri + FetchKeyAPI; } }

        public static string OauthUri { get { return BaseUri + OauthAPI; } }

        public static string SingleSignOnLoginUri { get { return BaseUri + SingleSignOnLoginAPI; } }

        public static string OtpSendCode { get { return BaseUri + OtpSendCodeAPI; } }

        public static string DeviceRegistrationUri { get { return CloudUri + DeviceRegistrationAPI; } }

        public static string AlertsUri { get { return BaseUri + AlertsNew; } }

        public static string PasswordStrengthUri { get { return CloudUri + PasswordStrengthAPI; } }

        public static string DesktopLoginUri { get { return CloudUri + DesktopLoginAPI; } }

        //ARTICLES
        public static string ResetPinUri { get { return ArticlesBase + "/206603963"; } }
        public static string ResetPasswordUri { get { return CloudUri + ResetPassword; } }
        public static string DownloadAppUri { get { return CloudUri + Downloads; } }

        /// <summary>
        /// Sets both bases together so API and cloud addresses always point at the same
        /// environment; a value outside the enum matches no case and leaves both unchanged.
        /// </summary>
        public static void SetBaseUri(BaseType type)
        {
            switch (type)
            {
                case BaseType.Production:
                    BaseUri = ProductionApiBase;
                    CloudUri = ProductionCloudBase;
                    break;
                case BaseType.Staging:
                    BaseUri = StagingApiBase;
                    CloudUri = StagingCloudBase;
                    break;
            }
        }

        /*--------------------------------------------------------
        REQUEST HELPERS
         * 
         * ------------------------------------------------------*/

        private static readonly DateTime UnixBaseTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Whole seconds since the Unix epoch in UTC as a decimal string; the long cast truncates,
        /// so 12.9 elapsed seconds gives "12".
        /// </summary>
        public static string MakeTimestamp()
        {
            return ((long)(DateTime.UtcNow - UnixBaseTime).TotalSeconds).ToString();
        }

        /// <summary>
        /// Add client version and OS version headers to web request
        /// </summary>
        /// <param name="headers"></param>
        /// 
        public static void AddClientHeadersToRequestHeaders(WebHeaderCollection headers)
        {
            // Any exception, including one raised while reading the EnvironmentHelper values, is
            // logged and swallowed, so the request goes on without the headers not yet added.
            try
            {
                headers.Add("Calverel-OS-Version", EnvironmentHelper.OSFriendlyName);
                headers.Add("Calverel-Client-Version", EnvironmentHelper.AppVersionString);
            }
            catch (Exception ex)
            {
                CalverelLogger.Error("Error settings headers for request", ex);
            }
        }

        public static string ContentType { get { return "application/x-www-form-urlencoded"; } }

        /// <summary>
        /// Generate an error code from web exception
        /// </summary>
        /// <returns>error code</returns>
        /// <param name="webex">Webex.</param>
        public static int HandleWebException(WebException webex)
        {
            try
            {
                // The message text is checked before any parsing: name-resolution and timeout
                // failures return CheckNetwork2 and a closed connection returns CheckNetwork1,
                // with no status code involved.
                if (webex.Message.Contains("remote name") || webex.Message.Contains("timed out"))
                {
                    return CalverelResult.CheckNetwork2;
                }
                if (webex.Message.Contains("The underlying connection was closed"))
                {
                    return CalverelResult.CheckNetwork1;
                }

                string result = string.Empty;
                // Without a response the body stays empty; then a non-503/401 status finds no
                // digits, int.Parse throws, and the catch returns General.
                if (webex.Response != null)
                {
                    using (var stream = new StreamReader(webex.Response.GetResponseStream()))
                    {
                        result = stream.ReadToEnd();
                    }
                }
                // Takes the first digit run in the message as the status, e.g. "The remote server
                // returned an error: (403) Forbidden." gives 403; a message with no digits throws
                // into the catch.
                int firstError = MainErrorFromWebException(webex);
                // Every branch below assigns secondError, so -1 never reaches the result.
                int secondError = -1;
                //handle case where firstError == 503 or 401 and secondError = -1

                if (firstError == 503)
                {
                    //503 means service isn't available, please try again later
                    secondError = 3;

                }
                else if (firstError == 401)
                {
                    // For 401, a body containing "xauth" in any case gives 8, otherwise the first
                    // number in the body, or 9 if there is none; a body with 24 yields 40124,
                    // TwoFactorTokenRequired.
                    if (result.ToLower().Contains("xauth"))
                        secondError = 8;

                    else if (!int.TryParse(Regex.Match(result, @"\d+").Value, out secondError))
                        //no inner error
                        secondError = 9;
                }
                //non 503 or 401 error
                else
                    secondError = int.Parse(Regex.Match(result, @"\d+").Value, CultureInfo.InvariantCulture);
                // The pair 403/21 forms 40321, DeviceBlocked; BlockDevice runs on a new task, so
                // the code is returned without waiting for it.
                if (firstError == 403 && secondError == 21)
                {
                    new Task(EnvironmentHelper.BlockDevice).Start();
                }
                // The two numbers are joined as text, not added: 403 and 22 give 40322
                // (UserNameAlreadyExists), and 503 with its fixed 3 gives 5033 (CheckNetwork1). A
                // result too large for an int makes Convert.ToInt32 throw, which yields General.
                string retString = string.Format("{0}{1}", firstError, secondError);
                CalverelLogger.Info(string.Format("HandleWebException returning [{0}]", retString));
                return Convert.ToInt32(retString);
            }
            catch (Exception ex)
            {
                // Every parse or conversion failure ends here with General.
                CalverelLogger.Error("HandleWebException failed for: " + webex.Message, ex);
                return CalverelResult.General;
            }
        }

        //percentEncode
        public static string PercentEncode(string s)
        {
            // Works on UTF-8 bytes. It keeps ASCII letters, digits, '-', '_', '.' and '~' as they
            // are and writes every other byte as % plus two uppercase hex digits, so "a b" becomes
            // "a%20b" and "é" becomes "%C3%A9".
            var sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(s))
            {
                if (b >= 0x61 && b <= 0x7A || b >= 0x41 && b <= 0x5A || b >= 0x30 && b <= 0x39 || b == 0x2D || b == 0x5F || b == 0x2E || b == 0x7E)
                    sb.Append((char)b);
                else
                    sb.AppendFormat("%{0:X2}", b);
            }
            return sb.ToString();
        }


        //helper
        public static int MainErrorFromWebException(WebException webex)
        {
            // Uses the first run of digits anywhere in the message and throws FormatException when
            // there is none.
            return int.Parse(Regex.Match(webex.Message, @"\d+").Value, NumberFormatInfo.InvariantInfo);
        }

        public const int TimeoutSeconds = 8;
    }
}
