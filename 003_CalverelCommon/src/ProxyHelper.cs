/*
 * Works out which web proxy to use for a URL. With ParsePac set, it asks WinHTTP to evaluate a
 * proxy auto-config script, first the one in the current user's Internet settings and then
 * ProxyPacUri, and reduces the returned list to one host:port entry; otherwise, or when that
 * fails, it falls back to the system default proxy. The structs and imports mirror the WinHTTP
 * declarations they are passed to, so field order and types must not change.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace Calverel.Common
{
    public static class ProxyHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_PROXY_INFO
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwAccessType;
            public string lpszProxy;
            public string lpszProxyBypass;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_AUTOPROXY_OPTIONS
        {
            [MarshalAs(UnmanagedType.U4)]
            public int dwFlags;

            [MarshalAs(UnmanagedType.U4)]
            public int dwAutoDetectFlags;

            public string lpszAutoConfigUrl;

            public IntPtr lpvReserved;

            [MarshalAs(UnmanagedType.U4)]
            public int dwReserved;

            public bool fAutoLoginIfChallenged;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct WINHTTP_CURRENT_USER_IE_PROXY_CONFIG
        {
            public bool fAutoDetect;
            public string lpszAutoConfigUrl;
            public string lpszProxy;
            public string lpszProxyBypass;
        }

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WinHttpGetProxyForUrl(IntPtr hSession, string lpcwszUrl, ref WINHTTP_AUTOPROXY_OPTIONS pAutoProxyOptions, ref WINHTTP_PROXY_INFO pProxyInfo);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern IntPtr WinHttpOpen(string pwszUserAgent, int dwAccessType, IntPtr pwszProxyName, IntPtr pwszProxyBypass, int dwFlags);

        [DllImport("winhttp.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool WinHttpCloseHandle(IntPtr hInternet);

        [DllImport("winhttp.dll", SetLastError = true)]
        public static extern bool WinHttpGetIEProxyConfigForCurrentUser(ref WINHTTP_CURRENT_USER_IE_PROXY_CONFIG pProxyConfig);

        [DllImport("kernel32.dll")]
        public static extern int GetLastError();

        /// <summary>
        /// Values are passed straight to WinHTTP; only CONFIG_URL, AUTO_DETECT_TYPE_DHCP,
        /// AUTO_DETECT_TYPE_DNS_A and ACCESS_TYPE_DEFAULT_PROXY are used here.
        /// </summary>
        public const int WINHTTP_AUTOPROXY_AUTO_DETECT = 0x00000001;
        public const int WINHTTP_AUTOPROXY_CONFIG_URL = 0x00000002;
        public const int WINHTTP_ACCESS_TYPE_DEFAULT_PROXY = 0;
        public const int WINHTTP_ACCESS_TYPE_NO_PROXY = 1;
        public const int WINHTTP_ACCESS_TYPE_NAMED_PROXY = 3;
        public const int WINHTTP_AUTOPROXY_RUN_INPROCESS = 0x00010000;
        public const int WINHTTP_AUTOPROXY_RUN_OUTPROCESS_ONLY = 0x00020000;
        public const int WINHTTP_AUTO_DETECT_TYPE_DHCP = 0x00000001;
        public const int WINHTTP_AUTO_DETECT_TYPE_DNS_A = 0x00000002;

        /// <summary>
        /// Makes the first PAC lookup after startup log its details; the flag is cleared once that
        /// log is written.
        /// </summary>
        static ProxyHelper()
        {
            logEnabledOnce = true;
        }

        /// <summary>
        /// Read on each lookup as the PAC location tried after the system one; it has no public
        /// getter.
        /// </summary>
        public static string ProxyPacUri { private get; set; }

        /// <summary>
        /// Chooses between WinHTTP PAC evaluation and the plain default proxy in GetProxyForUrl.
        /// </summary>
        public static bool ParsePac { get; set; }

        #region Public Methods

        /// <summary>
        /// Returns the proxy found for the URL, or the given one when none is found.
        /// </summary>
        public static IWebProxy SetProxy(IWebProxy proxy, string url)
        {
            return GetProxyForUrl(url) ?? proxy;
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the system default proxy with the process's default credentials attached, or
        /// null if there is none or reading it throws.
        /// </summary>
        private static IWebProxy GetDefaultProxy()
        {
            try
            {
                var proxy = WebRequest.DefaultWebProxy;
                if (proxy != null)
                {
                    proxy.Credentials = CredentialCache.DefaultCredentials;
                    return proxy;
                }
                return null;
            }
            catch (Exception e)
            {
                CalverelLogger.Error("GetDefaultProxy", e);
                return null;
            }
        }

        /// <summary>
        /// Any exception, such as a malformed URL, is logged with the ParsePac setting and answered
        /// with the default proxy, so the result is null only for a URL the default proxy bypasses,
        /// or when no default proxy is available either.
        /// </summary>
        private static IWebProxy GetProxyForUrl(string url)
        {
            var pacUri = ProxyPacUri;
            try
            {
                if (ParsePac)
                {
                    var pacProxy = GetProxyForUrlUsingPac(url, pacUri, false);
                    return pacProxy ?? GetDefaultProxy();
                }
                // Without PAC parsing, the address the default proxy picks for this URL is wrapped
                // in a new WebProxy with no credentials set; a URL it bypasses gets none.
                var destination = new Uri(url);
                if (WebRequest.DefaultWebProxy.IsBypassed(destination))
                {
                    return null;
                }
                var proxyUri = WebRequest.DefaultWebProxy.GetProxy(destination);
                return new WebProxy(proxyUri);
            }
            catch (Exception e)
            {
                CalverelLogger.Error(string.Format("GetProxyForUrl: ParsingPac - {0}", ParsePac), e);
                return GetDefaultProxy();
            }
        }

        /// <summary>
        /// Returns a WebProxy for the chosen entry when either WinHTTP lookup succeeds, otherwise
        /// null. The second lookup runs only if the first failed or there was no system PAC URL,
        /// and it reuses the same options struct, so the log shows the last PAC URL tried.
        /// </summary>
        private static WebProxy GetProxyForUrlUsingPac(string destinationUrl, string pacUri, bool logEnabled = false)
        {
            var shouldLog = logEnabled || logEnabledOnce;

            // The session handle is closed after both lookups, whatever their outcome.
            var sessionHandle = WinHttpOpen("User", WINHTTP_ACCESS_TYPE_DEFAULT_PROXY, IntPtr.Zero, IntPtr.Zero, 0);

            var autoProxyOptions = new WINHTTP_AUTOPROXY_OPTIONS();
            var proxyInfo = new WINHTTP_PROXY_INFO();
            var success = false;

            var customPac = false;
            var errcode = 0;

            // Null when the user has no auto-config URL, which skips the first attempt.
            string pac = GetIEProxySettingsUrl();

            // try once with pac from system
            if (!success && !string.IsNullOrEmpty(pac))
            {
                autoProxyOptions.fAutoLoginIfChallenged = true;
                autoProxyOptions.dwFlags = WINHTTP_AUTOPROXY_CONFIG_URL;
                autoProxyOptions.dwAutoDetectFlags = (WINHTTP_AUTO_DETECT_TYPE_DHCP | WINHTTP_AUTO_DETECT_TYPE_DNS_A);
                autoProxyOptions.lpszAutoConfigUrl = pac;
                success = WinHttpGetProxyForUrl(sessionHandle, destinationUrl, ref autoProxyOptions, ref proxyInfo);
                // errcode is only written to the log below.
                errcode = GetLastError();
            }

            pac = pacUri;

            if (!success && !string.IsNullOrEmpty(pac))
            {
                customPac = true;
                autoProxyOptions.fAutoLoginIfChallenged = true;
                autoProxyOptions.dwFlags = WINHTTP_AUTOPROXY_CONFIG_URL; // enable pac file
                autoProxyOptions.dwAutoDetectFlags = (WINHTTP_AUTO_DETECT_TYPE_DHCP | WINHTTP_AUTO_DETECT_TYPE_DNS_A); //fallback options if pac file is unavailable
                autoProxyOptions.lpszAutoConfigUrl = pac;
                success = WinHttpGetProxyForUrl(sessionHandle, destinationUrl, ref autoProxyOptions, ref proxyInfo); //Finally, using the pac file, get the proxy for a URL from the pac file
                errcode = GetLastError();
            }

            WinHttpCloseHandle(sessionHandle);

            var proxylist = proxyInfo.lpszProxy;
            // A null or empty proxy list is passed on unchanged; otherwise it is narrowed to the
            // last valid host:port entry.
            proxylist = string.IsNullOrEmpty(proxyInfo.lpszProxy) ? proxylist : ParseProxy(proxyInfo.lpszProxy, shouldLog);

            if (shouldLog)
            {
                CalverelLogger.Info(string.Format("GetProxyForUrlUsingPac: isSuccess {0}, errcode {1}, pacUri {2}, customPac {3}, Url {4}, pacProxy {5}, result {6}",
                    success,
                    errcode,
                    autoProxyOptions.lpszAutoConfigUrl,
                    customPac,
                    destinationUrl,
                    proxyInfo.lpszProxy,
                    string.IsNullOrEmpty(proxylist) ? "NO PAC PROXY" : proxylist));

                logEnabledOnce = false;
            }

            return success ? new WebProxy(proxylist) : null;
        }

        /// <summary>
        /// If the WinHTTP call fails, the struct keeps its default and null is returned, which
        /// skips the system PAC attempt.
        /// </summary>
        public static string GetIEProxySettingsUrl()
        {
            var proxyConfig = new WINHTTP_CURRENT_USER_IE_PROXY_CONFIG();

            WinHttpGetIEProxyConfigForCurrentUser(ref proxyConfig);

            return proxyConfig.lpszAutoConfigUrl;
        }

        private const int MAX_ADDRESS_LENGTH = 1024;

        /// <summary>
        /// Splits on spaces, semicolons and tabs and keeps the last entry that is at most 1024
        /// characters, has exactly one colon and an integer port. Example: "a:80;b:x;c:8080" gives
        /// "c:8080", and "a:80;b:x" gives "a:80". Returns an empty string when nothing qualifies.
        /// </summary>
        private static string ParseProxy(string proxylist, bool logEnabled = false)
        {

            if (logEnabled)
                CalverelLogger.Info(string.Format("ParseProxy: Parsing proxy list: {0}", proxylist));

            var result = string.Empty;

            var delimiters = new char[] { ' ', ';', '\t' };
            var proxies = proxylist.Split(delimiters);
            foreach (var proxy in proxies)
            {
                if (logEnabled)
                    CalverelLogger.Info(string.Format("ParseProxy: Verifying proxy entry: {0}", proxy));

                if (proxy.Length > MAX_ADDRESS_LENGTH)
                {
                    CalverelLogger.Error(string.Format("Proxy address too long: {0}", proxy));
                    continue;
                }

                var delimiter = new char[] { ':' };
                var addressAndPort = proxy.Split(delimiter);
                // Empty pieces from doubled delimiters, and addresses with several colons, fail
                // this check and are skipped.
                if (addressAndPort.Length != 2)
                {
                    CalverelLogger.Error(string.Format("Proxy address without port: {0}", proxy));
                    continue;
                }

                var address = addressAndPort[0];
                var port = addressAndPort[1];

                int portNumber;
                if (!int.TryParse(port, out portNumber))
                {
                    CalverelLogger.Error(string.Format("Proxy address with invalid port: {0}", port));
                    continue;
                }

                result = proxy;
            }

            return result;
        }

        #endregion Private Methods
        /// <summary>
        /// Set by the static constructor and cleared after the first PAC log, so later lookups log
        /// only when asked to.
        /// </summary>
        private static bool logEnabledOnce;
    }
}
