/*
 * Wraps the service's HTTP API and the client state built around it. APIHelper gets token pairs
 * through XAuthAuthorizer and keeps them in a shared dictionary, refilled from UsersCache when
 * needed. It signs every credentialed GET or POST with that pair, and GetUserData feeds the user
 * record into UsersCache, CloudAccountsCache, AutoLogoff and EnvironmentHelper. AuditQueue hands
 * audit records to a single background thread that replays them as key requests. AutoLogoff runs a
 * one-minute timer that locks the session after inactivity and keeps its state in UsersCache so a
 * restart stays locked.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Calverel.Common.Cache;

// ReSharper disable CheckNamespace

namespace Calverel.Common
{
    public static class APIHelper
    {
        /// <summary>
        /// Token pair shared by every signed request. Login, Register and the OTP request replace
        /// it wholesale; otherwise CreateOAuthDictionary fills it lazily from UsersCache.
        /// </summary>
        private static StringDictionary _oAuthDict;
        /// <summary>
        /// Keys inside _oAuthDict, not the token values themselves.
        /// </summary>
        private const string AccessTokenKey = "accessToken";
        private const string AccessTokenSecret = "accessTokenSecret";
				
		/// <summary>
		/// Set by the host. HandleUserResponse calls it when the server's cache invalidation time
		/// differs from an earlier cached one, so it must be assigned before GetUserData sees such
		/// a response.
		/// </summary>
		public static Action InvalidateKeysCache { private get; set; }
		
        /// <summary>
        /// Signs in, then reads the token pair back from UsersCache right after the call and
        /// replaces _oAuthDict with it. A false result throws before _oAuthDict is touched, which
        /// leaves the previous pair in place.
        /// </summary>
        public static void Login(CalverelUser user)
        {
            if (!XAuthAuthorizer.AcquireAccessToken(XAuthAuthorizer.Call.SignIn, user))
            {
                throw new Exception("Failed to acquire access token");
            }

            _oAuthDict = new StringDictionary
            {
                {AccessTokenKey, UsersCache.GetValue(UsersCache.AccessToken)},
                {AccessTokenSecret, UsersCache.GetValue(UsersCache.AccessSecret)}
            };
        }

        /// <summary>
        /// Same flow as Login but with the sign-up call; a false result throws with a sign-up
        /// message.
        /// </summary>
        public static void Register(CalverelUser user)
        {
            if (!XAuthAuthorizer.AcquireAccessToken(XAuthAuthorizer.Call.SignUp, user))
            {
                throw new Exception("Failed to sign up");
            }

            _oAuthDict = new StringDictionary
            {
                {AccessTokenKey, UsersCache.GetValue(UsersCache.AccessToken)},
                {AccessTokenSecret, UsersCache.GetValue(UsersCache.AccessSecret)}
            };
        }

        public static int RequestToSendOtpCode(CalverelUser user)
        {
            try
            {
                // Success is returned whether or not a token pair came back; a reply without one
                // leaves _oAuthDict as it was. Only a WebException changes the outcome, mapped to a
                // code by HandleWebException; other exceptions propagate.
                if (XAuthAuthorizer.AcquireAccessToken(XAuthAuthorizer.Call.OtpSendCode, user))
                {
                    _oAuthDict = new StringDictionary
                    {
                        {AccessTokenKey, UsersCache.GetValue(UsersCache.AccessToken)},
                        {AccessTokenSecret, UsersCache.GetValue(UsersCache.AccessSecret)}
                    };
                }

                return (int) CalverelErrorCode.Success;
            }
            catch (WebException e)
            {
                return CalverelRequest.HandleWebException(e);
            }
        }
				
		/// <summary>
		/// Shorthand for the overload below with no redirect URL.
		/// </summary>
		public static int SetSingleSignOnWebPageForUser(CalverelUser user) => 
			SetSingleSignOnWebPageForUserWithRedirectUrl(user, null);

		/// <summary>
		/// Posts the user name unsigned, since no session exists yet, and stores the returned
		/// login_url on the user. A non-success status from Post is returned as is; any exception
		/// while posting or parsing is logged and reported as AuthorizationFailed.
		/// </summary>
		public static int SetSingleSignOnWebPageForUserWithRedirectUrl(CalverelUser user, string redirectUrlString = null)
		{
			try
			{
		        var ssoParams = new NameValueCollection { {"username", user.UserName} };
			    // redirect_url is sent only when a value is given.
			    if (redirectUrlString != null)
			    {
			        ssoParams.Set("redirect_url", redirectUrlString);
			    }

                string response;
                int status = Post(CalverelRequest.SingleSignOnLoginUri, ssoParams, out response, false);
				if (status != (int)CalverelErrorCode.Success)
				{
					return status;
				}

			    var responseDict = Json.ParseToObject(response);
				// A login_url that is not a string leaves SingleSignOnWebPage null while still
				// reporting Success.
				user.SingleSignOnWebPage = responseDict["login_url"] as string;
				return (int)CalverelErrorCode.Success;
			}
			catch (Exception e)
			{
			    CalverelLogger.Error("SetSingleSignOnWebPageForUser failed", e);
                return (int)CalverelErrorCode.AuthorizationFailed;
			}
		}

        /// <summary>
        /// Fetches the user record with a signed GET and hands the body to HandleUserResponse.
        /// Nothing is caught here, so network failures, lost credentials and parse failures all
        /// reach the caller. The user name is appended to UserCallUri as given, without encoding.
        /// </summary>
        public static void GetUserData(string userName)
        {
            var uri = CalverelRequest.UserCallUri + userName;
            // Must run before the header is built; it throws "lost credentials" when neither
            // _oAuthDict nor UsersCache holds a full pair.
            CreateOAuthDictionary();

            var wr = CalverelWebRequest.Create(uri);
            wr.Headers[HttpRequestHeader.Authorization] = XAuthAuthorizer.AuthorizeRequest(
                _oAuthDict[AccessTokenKey],
                _oAuthDict[AccessTokenSecret],
                "GET",
                new Uri(uri),
                null /* data */);

            var response = wr.GetResponse();
            using (var stream = response.GetResponseStream())
            {
                var encode = Encoding.UTF8;
                using (var reader = new StreamReader(stream, encode))
                {
                    string responseString = reader.ReadToEnd();
                    HandleUserResponse(responseString);
                }
            }
        }

		//synchronous
		public static string GetKeyFromServerWithMetadata(CalverelHeader header, string metadata, string fileName, out string cacheFingerprint, out string cacheJson, out bool isCacheAllowed, string timestamp = null, bool requestOffline = false)
        {
            // Asks the server for a file key by fingerprint. It sends the header version, metadata
            // and path, an optional timestamp, and an operation of CACHE for offline requests or
            // READ otherwise. The key is returned and also written to cacheJson, and
            // cacheFingerprint is set to the header's fingerprint. Errors are not caught, so a
            // WebException reaches the caller.
            isCacheAllowed = false;
            CreateOAuthDictionary();
            var uri = CalverelRequest.FetchKeyUri + header.FingerPrint;

            // Process-wide setting: it lifts the per-host connection cap for every later request
            // in the app, not just this one.
            ServicePointManager.DefaultConnectionLimit = int.MaxValue;
			using (var client = new CalverelWebClient(uri))
			{
				// The signature is computed over these pairs, so the body built below carries the
				// same fields and values in the same order.
				var dataDict = new Dictionary<string, string>(5);
				dataDict.Add("header", header.Version.ToString());
				dataDict.Add("md", metadata);
				dataDict.Add("path", fileName);

				if (timestamp != null)
				{
					dataDict.Add("timestamp", timestamp);
				}

				if (requestOffline)
				{
					dataDict.Add("operation", "CACHE");
				}
				else
				{
					dataDict.Add("operation", "READ");
				}

				client.Headers[HttpRequestHeader.Authorization] = XAuthAuthorizer.AuthorizeRequest(
					_oAuthDict[AccessTokenKey],
					_oAuthDict[AccessTokenSecret],
					"POST",
					new Uri(uri),
					dataDict /* data */);

				// Body of the form header=...&md=...&path=..., with metadata and path
				// percent-encoded; timestamp and operation follow in the same order as in the
				// dictionary above.
				string data = String.Format("header={0}&md={1}&path={2}", header.Version.ToString(), CalverelRequest.PercentEncode(metadata), CalverelRequest.PercentEncode(fileName));

				if (timestamp != null)
				{
					data = String.Format("{0}&timestamp={1}",data, CalverelRequest.PercentEncode(timestamp));
				}

				string operation = "READ";
				if (requestOffline)
				{
					operation = "CACHE";
				}

				data = String.Format("{0}&operation={1}", data, operation);

				string responseString = client.UploadString(new Uri(uri), data);
				var dict = Json.Parse(responseString);

				// Any value other than the exact string "0" allows caching: "3600" sets
				// isCacheAllowed true, while "0" leaves it at its initial false.
				string cacheLifetime = dict["cache_lifetime"];
				if (cacheLifetime != "0")
				{
					isCacheAllowed = true;
				}

				cacheFingerprint = header.FingerPrint;
				cacheJson = dict["key"];
			}

			return cacheJson;
		}

		/// <summary>
		/// Returns the raw alert body, or null when the signed GET fails; the status code from Get
		/// is dropped.
		/// </summary>
		public static string PollAlerts()
		{
			string response;
			Get(CalverelRequest.AlertsUri, out response, true);
			return response;
		}

		//synchronous
		public static int Post(string uri, bool requireCredentials = true)
		{
			return Post(uri, new NameValueCollection(), requireCredentials);
		}

		/// <summary>
		/// Discards the response body and returns only the status code.
		/// </summary>
		public static int Post(string uri, NameValueCollection data, bool requireCredentials = true)
		{
			string response;
			return Post(uri, data, out response, requireCredentials);
		}

		/// <summary>
		/// Central POST: it returns Success with the body, or a code from HandleWebException with a
		/// null body. Only WebException is caught; lost credentials and other exceptions propagate.
		/// </summary>
		public static int Post(string uri, NameValueCollection data, out string response, bool requireCredentials = true)
		{
			try
			{
				// Flattens the form into a dictionary for signing. A key holding several values
				// becomes one comma-joined entry, as the NameValueCollection indexer returns it.
				var qStringDict = data.Cast<string>().ToDictionary(s => s, s => data[s]);
				// Unsigned posts skip the credential check entirely, which lets sign-on calls run
				// before any token exists.
				if (requireCredentials)
				{
					CreateOAuthDictionary();
				}

				using (var client = new CalverelWebClient(uri))
				{
					if (requireCredentials)
					{
						client.Headers[HttpRequestHeader.Authorization] = XAuthAuthorizer.AuthorizeRequest(
							_oAuthDict[AccessTokenKey],
							_oAuthDict[AccessTokenSecret],
							"POST",
							new Uri(uri),
							qStringDict /* data */);
					}
					var queryString = HttpUtility.BuildPostString(data);
					response = client.UploadString(new Uri(uri), queryString);
					return (int)CalverelErrorCode.Success;
				}
			}
			catch (WebException e)
			{
				response = null;
				return CalverelRequest.HandleWebException(e);
			}
		}

        /// <summary>
        /// Signed or unsigned GET that returns the body through responseString. A WebException maps
        /// through HandleWebException; anything else, including lost credentials, is logged and
        /// becomes GeneralError. In both failure cases responseString stays null.
        /// </summary>
        public static int Get(string url, out string responseString, bool requireCredentials = true)
        {
            responseString = null;
			
			try
			{
			    var wr = CalverelWebRequest.Create(url);
			    if (requireCredentials)
			    {
			        CreateOAuthDictionary();
			        wr.Headers[HttpRequestHeader.Authorization] = XAuthAuthorizer.AuthorizeRequest(
			            _oAuthDict[AccessTokenKey],
			            _oAuthDict[AccessTokenSecret],
			            "GET",
			            new Uri(url),
			            null /* data */);
			    }

			    var response = wr.GetResponse();
			    using (var stream = response.GetResponseStream())
			    {
			        var encode = Encoding.UTF8;
			        using (var reader = new StreamReader(stream, encode))
			        {
			            responseString = reader.ReadToEnd();
			            return (int)CalverelErrorCode.Success;
			        }
			    }
			}
			catch (Exception e)
			{
			    CalverelLogger.Error("Get", e);
                var wex = e as WebException;
                if (wex != null) 
                {
                    return CalverelRequest.HandleWebException(wex);
                }

			    return (int) CalverelErrorCode.GeneralError;
			}
		}

	    /// <summary>
	    /// Fetches the strength rules unsigned and passes the body to Validator; on failure that
	    /// body is null.
	    /// </summary>
	    public static void GetPasswordStrength()
	    {
		    string response;
		    Get(CalverelRequest.PasswordStrengthUri, out response, false);
		    Validator.SetPasswordStrength(response);
	    }

	    /// <summary>
	    /// A complete pair already in _oAuthDict is reused without consulting UsersCache again;
	    /// only a missing or partial pair is rebuilt, and it throws when UsersCache lacks either
	    /// value.
	    /// </summary>
	    private static void CreateOAuthDictionary()
        {
            if (_oAuthDict == null || 
				!_oAuthDict.ContainsKey(AccessTokenKey) ||
				!_oAuthDict.ContainsKey(AccessTokenSecret))
            {
                if (UsersCache.GetValue(UsersCache.AccessToken) != null && UsersCache.GetValue(UsersCache.AccessSecret) != null)
                {
                    _oAuthDict = new StringDictionary();
                    _oAuthDict.Add(AccessTokenKey, UsersCache.GetValue(UsersCache.AccessToken));
                    _oAuthDict.Add(AccessTokenSecret, UsersCache.GetValue(UsersCache.AccessSecret));
                }
                else
                {
                    throw new Exception("lost credentials");
                }
            }
        }

        /// <summary>
        /// Applies the user record to local state. The three key fields are required and everything
        /// else is optional with a default. The auto-logoff timeout and cloud accounts are applied
        /// first, so they take effect even when the password check later returns early. The
        /// UsersCache writes at the end and the file system start happen only when no early return
        /// occurs.
        /// </summary>
        private static void HandleUserResponse(string response)
        {
            var jResponse = Json.ParseToObject(response);
		    var key = jResponse["public_key"] as string;
		    var keyId = jResponse["public_key_id"] as string;
		    var salt = jResponse["user_salt"] as string;
			
			// A missing field or a non-string value throws before any state changes.
			if ((key == null) || (keyId == null) || (salt == null))
		    {
				throw new Exception("could not get user's data from server");
		    }
			
			var cacheLifetime = jResponse["cache_lifetime"] as string;
			if (cacheLifetime == null)
			{
				// Fallback cache lifetime, kept as a string like the server's value.
				cacheLifetime = "172800";
			}

		    var team = jResponse["team"] as string;
			
			// 0 disables auto-logoff, since AutoLogoff.Enabled is false for 0. A non-string value
			// leaves null here, which Convert.ToInt32 turns into 0; a non-numeric string throws
			// FormatException.
			var autoLogoffTimeout = "0";
		    if (jResponse.ContainsKey("auto_logoff_timeout") && 
				jResponse["auto_logoff_timeout"] != null)
		    {
			    autoLogoffTimeout = jResponse["auto_logoff_timeout"] as string;
		    }

			AutoLogoff.Timeout = Convert.ToInt32(autoLogoffTimeout);

		    // Reconciles the cached accounts with the server list by type. Example: cached types A
		    // and B, server sends B and C. B is overwritten, C is added and logged as new, and A
		    // stays in toBeRemoved and is removed from memory and from the persistent cache.
		    var cloudAccounts = ParseCloudAccounts(jResponse["cloud_accounts"] as List<object>);
		    var toBeRemoved = CloudAccountsCache.GetAllCloudAccounts().Select(cloudAccount => cloudAccount.Type).ToList();
            foreach (var cloudAccount in cloudAccounts)
            {
                CloudAccountsCache.AddCloudAccount(cloudAccount);
                if (toBeRemoved.Contains(cloudAccount.Type))
                {
                    toBeRemoved.Remove(cloudAccount.Type);
                }
                else
                {
                    CalverelLogger.Info(string.Format("New cloud account type: {0}", cloudAccount.Type), null);
                }
            }

            foreach (var absentType in toBeRemoved)
            {
                CalverelLogger.Info(string.Format("No cloud account for: {0}", absentType), null);
                CloudAccountsCache.RemoveCloudAccountForType(absentType);
            }

            var passwordChangedTime = string.Empty;
            if (jResponse.ContainsKey("pwd_changed_time") &&
                jResponse["pwd_changed_time"] != null)
            {
                passwordChangedTime = jResponse["pwd_changed_time"] as string;
                var cachedPasswordChangedTime = UsersCache.GetValue(UsersCache.PasswordChanged);
                // A password change since the cached time forces the login screen and stops here,
                // skipping the writes below, so the old time stays cached. Only a null cached
                // value is exempt; a cached empty string counts as different.
                if (cachedPasswordChangedTime != null && passwordChangedTime != cachedPasswordChangedTime)
                {
                    InitLibrary.ShowLoginScreen(false);
                    return;
                }

            }

            var cacheInvalidationTime = string.Empty;
            if (jResponse.ContainsKey("app_cache_invalid_time") &&
                jResponse["app_cache_invalid_time"] != null)
            {
                cacheInvalidationTime = jResponse["app_cache_invalid_time"] as string;
                var cachedInvalidationTime = UsersCache.GetValue(UsersCache.CacheInvalidationTime);
                // Unlike the password check, an empty cached value is ignored here too, so the
                // first value to arrive triggers no invalidation.
                if (!string.IsNullOrEmpty(cachedInvalidationTime) && cacheInvalidationTime != cachedInvalidationTime)
                {
                    InvalidateKeysCache();
                }
            }

            var appcast = string.Empty;
            if (jResponse.ContainsKey("auto_update_appcast") &&
                jResponse["auto_update_appcast"] != null)
            {
                // The field is itself a JSON string that is parsed a second time, and only its
                // "win" entry is used. When the field, entry or value is absent or empty, an empty
                // appcast is stored, clearing any earlier link.
                var appcasts = jResponse["auto_update_appcast"] as string;
				var dict = Json.Parse(appcasts);
                if (dict != null && dict.ContainsKey("win"))
                {
                    var appcastForWin = dict["win"];
                    CalverelLogger.Info(string.Format("Received a new appcast link: {0}", appcastForWin), null);
                    if (!string.IsNullOrEmpty(appcastForWin))
                    {
                        appcast = appcastForWin;
                    }
                }
            }

            EnvironmentHelper.AppCast = appcast;

            // Stays empty when absent, and is written to UsersCache below either way.
            var secureFolderName = string.Empty;
            if (jResponse.ContainsKey("secure_folder_name") &&
                jResponse["secure_folder_name"] != null)
            {
                secureFolderName = jResponse["secure_folder_name"] as string;
            }

            if (jResponse.ContainsKey("alert_poll_frequency") &&
                jResponse["alert_poll_frequency"] != null)
            {
                var pollFrequency = jResponse["alert_poll_frequency"] as string;
                NotificationListener.SetPollFrequency(pollFrequency);
            }

            if (jResponse.ContainsKey("pin_required") && jResponse["pin_required"] != null)
            {
                // A pin_required value is stored only when none is cached yet; later server values
                // do not replace it.
                var pin = UsersCache.GetValue(UsersCache.PinRequired);
                if (pin == null)
                {
                    UsersCache.SetValue(UsersCache.PinRequired, jResponse["pin_required"] as string);
                }
            }

            // All values are written together here; reaching this point means no early return
            // happened.
            UsersCache.SetValue(UsersCache.EncryptionKeySalt, salt);
			UsersCache.SetValue(UsersCache.PublicKey, key);
            UsersCache.SetValue(UsersCache.PublicKeyId, keyId);
            UsersCache.SetValue(UsersCache.Team, team);
		    UsersCache.SetValue(UsersCache.CacheLifetime, cacheLifetime);
	        UsersCache.SetValue(UsersCache.AutoLogoffTimeout, autoLogoffTimeout);
            UsersCache.SetValue(UsersCache.PasswordChanged, passwordChangedTime);
            UsersCache.SetValue(UsersCache.CacheInvalidationTime, cacheInvalidationTime);
            UsersCache.SetValue(UsersCache.SecureFolderName, secureFolderName);

            // Runs the host's start callback on a separate task, so GetUserData returns without
            // waiting for the file system.
            new Task(EnvironmentHelper.StartCalverelFileSystem).Start();
        }

        /// <summary>
        /// Builds CloudAccount objects from the parsed list. Each entry must be an object with
        /// username, type and a secure_folders list of objects carrying path. A null list or a
        /// missing key throws out of GetUserData, while an empty secure_folders list gives an
        /// account with no folders.
        /// </summary>
        private static IEnumerable<CloudAccount> ParseCloudAccounts(IEnumerable<object> cloudAccountsJson)
        {
            var cloudAccounts = new List<CloudAccount>();

            foreach (var oCloudAccount in cloudAccountsJson)
            {
                var cloudAccount = oCloudAccount as Dictionary<string, object>;
                var userName = cloudAccount["username"] as string;
                var type = cloudAccount["type"] as string;
                var secureFolders = cloudAccount["secure_folders"] as List<object>;
                var thisSecureFolders = new List<string>(secureFolders.Count);
                foreach (var oSecureFolder in secureFolders)
                {
                    var secureFolder = oSecureFolder as Dictionary<string, object>;
                    thisSecureFolders.Add(secureFolder["path"] as string);
                }
                cloudAccounts.Add(new CloudAccount(userName, type, thisSecureFolders));
            }

            return cloudAccounts;
        }
    }

    /// <summary>
    /// Arguments of one queued audit, replayed later as a key request by AuditQueue.
    /// </summary>
    public class AuditCall
    {
        public string FingerPrint;
        public uint HeaderVersion;
        public string Metadata;
        public string FileName;
        public string Timestamp;
    }
    
    /// <summary>
    ///     This is an horrible wrapper of APIHelper.GetKeyFromServerWithMetadata
    ///     but is currently the best way to asynchronously (and seamlessly) upload the audit to the server
    /// </summary>
    public sealed class AuditQueue
    {
        /// <summary>
        /// A single worker thread, created on the first QueueInput, drains the queue and sleeps on
        /// _waitHandle when it is empty; QueueInput wakes it.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static volatile AuditQueue _instance;
        private readonly ConcurrentQueue<AuditCall> _workQueue;
        private readonly EventWaitHandle _waitHandle;
        private Thread _workerThread;

        private AuditQueue()
        {
            _workQueue = new ConcurrentQueue<AuditCall>();
            // Starts signaled, so the worker's first wait on an empty queue returns at once and it
            // checks the queue again before truly blocking.
            _waitHandle = new AutoResetEvent(true);
        }

        /// <summary>
        /// Double-checked creation; the volatile field lets the unlocked first check see a fully
        /// built instance.
        /// </summary>
        public static AuditQueue Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (SyncRoot)
                    {
                        if (_instance == null)
                        {
                            _instance = new AuditQueue();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Enqueues first, then makes sure a worker exists or wakes it. A worker that is still busy
        /// finds the wake-up set when it next waits. Exceptions are logged, not thrown.
        /// </summary>
        public void QueueInput(AuditCall call)
        {
            try
            {
                _workQueue.Enqueue(call);
                lock (SyncRoot)
                {
                    if (_workerThread == null)
                    {
                        _workerThread = new Thread(Work) { IsBackground = true };
                        _workerThread.Start();
                        return;
                    }
                }

                _waitHandle.Set();
            }
            catch(Exception e)
            {
                CalverelLogger.Error("AuditQueueInput", e);
            }
        }

        /// <summary>
        /// Loops for the life of the process one call at a time, so audits reach the server in
        /// queue order. Exceptions are logged and the loop goes on.
        /// </summary>
        private void Work()
        {
            while (true)
            {
                try
                {
                    var call = RetrieveCall();
                    if (call != null)
                    {
                        ProcessAudit(call);
                    } 
                    else
                    {
                        _waitHandle.WaitOne();
                    }

                }
                catch (Exception e)
                {
                    CalverelLogger.Error("AuditQueue Work", e);
                }
            }
        }

        /// <summary>
        /// Returns null when the queue is empty or another consumer took the item first.
        /// </summary>
        private AuditCall RetrieveCall()
        {
            try
            {
                if (_workQueue.Count > 0)
                {
                    AuditCall call;
                    if (_workQueue.TryDequeue(out call))
                    {
                        return call;
                    }
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("AuditQueue RetrieveKey", e);
            }

            return null;
        }

        /// <summary>
        /// Runs the READ key request only for its server-side effect; the returned key and cache
        /// outputs are discarded. A WebException is still passed to HandleWebException so its side
        /// effects apply, though its code is ignored.
        /// </summary>
        private static void ProcessAudit(AuditCall call)
        {
            string cacheFingerprint;
            string cacheJson;
            bool isCacheAllowed;
            try
            {
                var header = new CalverelHeader {FingerPrint = call.FingerPrint, Version = call.HeaderVersion};
                APIHelper.GetKeyFromServerWithMetadata(header, call.Metadata, call.FileName, out cacheFingerprint, out cacheJson, out isCacheAllowed, call.Timestamp);
            }
            catch (WebException e)
            {
                CalverelLogger.Error("ProcessAudit", e);
                CalverelRequest.HandleWebException(e);
            }
            catch (Exception e)
            {
                CalverelLogger.Error("ProcessAudit", e);
            }
        }
    }

    /// <summary>
    /// Inactivity lock driven by a shared one-minute timer. Reset records user activity, and the
    /// timer compares the time since then with Timeout. Lock and Unlock change the state, persist
    /// it in UsersCache and raise StateChanged, all under SyncObj.
    /// </summary>
    public class AutoLogoff
    {
        /// <summary>
        /// Raised with AccessArgs for AutoLogoff: true on locking, false on unlocking.
        /// </summary>
        public static EventHandler StateChanged;

        /// <summary>
        /// Timeout in seconds, set from the user record; zero disables locking.
        /// </summary>
        public static int Timeout
        {
            set { _timeout = value; }
        }

        public static bool Enabled
        {
            get { return _timeout != 0; }
        }

        /// <summary>
        /// Reading the state before the first timer tick evaluates it at once through
        /// TimerCallback.
        /// </summary>
        public static State CurrentState
        {
            get
            {
                if (_currentState == State.NotInitialized)
                {
                    TimerCallback(null);
                }
                return _currentState;
            }
        }

        /// <summary>
        /// Example: 5400 seconds is 1.5 hours, shown as "1.5 hours". 3600 is exactly 1 hour, which
        /// is not above 1, so it shows "60 minute(s)".
        /// </summary>
        public static string TimeoutString
        {
            get
            {
                var span = TimeSpan.FromSeconds(_timeout);
                return span.TotalHours > 1
                    ? string.Format("{0:0.##} hours", span.TotalHours)
                    : string.Format("{0:0.##} minute(s)", span.TotalMinutes);
            }
        }

        public static bool IsLoggedOff
        {
            get
            {
                lock (SyncObj)
                {
                    return _currentState == State.Locked;
                }
            }
        }
			    
		/// <summary>
		/// Read from UsersCache once, when the class is first used; a missing value converts to 0.
		/// </summary>
		private static int _timeout = Convert.ToInt32(UsersCache.GetValue(UsersCache.AutoLogoffTimeout));

        private static readonly object SyncObj = new object();

        /// <summary>
        /// Time of the last user activity; MinValue makes the next check lock at once when a
        /// timeout is set.
        /// </summary>
        private static DateTime _lastOperation = DateTime.MinValue;
        private static State _currentState = State.NotInitialized;
        public enum State
        {
            NotInitialized = 0,
            Locked,
            Unlocked
        }

        /// <summary>
        /// Takes the time on the calling thread, then updates the field and UsersCache on a task so
        /// the caller is not blocked by the cache write.
        /// </summary>
        public static void Reset()
        {
            var now = DateTime.Now;
            var task = new Task(() =>
            {
                lock(SyncObj)
                {
                    _lastOperation = now;        
                }
                
                UsersCache.SetValue(UsersCache.AutoLogoffLastOperation, _lastOperation.ToString());
            });

            task.Start();
        }

        /// <summary>
        /// Only a logged-in session that is not yet locked gets locked. The reserved field is
        /// persisted as True before the state changes, so after a restart TimerCallback finds it
        /// and locks again.
        /// </summary>
        public static void Lock()
        {
            lock (SyncObj)
            {
                if (!UsersCache.IsLoggedIn)
                {
                    return;
                }

                if (_currentState == State.Locked)
                {
                    return;
                }

                UsersCache.SetValue(UsersCache.AutoLogoffReservedField, true.ToString());
            
                _currentState = State.Locked;
                StateChanged(null, new AccessArgs(AccessManager.AccessType.AutoLogoff, true));
            } 
        }

        /// <summary>
        /// Always refreshes the activity time and clears the reserved field, but raises
        /// StateChanged only when the state actually changes.
        /// </summary>
        public static void Unlock()
        {
            lock (SyncObj)
            {
                var shouldUpdateState = _currentState != State.Unlocked;
                _currentState = State.Unlocked;
                _lastOperation = DateTime.Now;
                UsersCache.SetValue(UsersCache.AutoLogoffLastOperation, _lastOperation.ToString());
                UsersCache.SetValue(UsersCache.AutoLogoffReservedField, false.ToString());

                if (shouldUpdateState)
                {
                    StateChanged(null, new AccessArgs(AccessManager.AccessType.AutoLogoff, false));
                }
            }
        }

        /// <summary>
        /// First tick one minute after the class is initialised, then every minute. Field
        /// initialisers run in order, so SyncObj and the state fields exist before the timer is
        /// created.
        /// </summary>
        private static readonly Timer LockTimer =
            new Timer(TimerCallback, null, (int)TimeSpan.FromMinutes(1).TotalMilliseconds, (int)TimeSpan.FromMinutes(1).TotalMilliseconds);

        /// <summary>
        /// Decides the state on each tick, in this order. A locked session stays locked until
        /// Unlock, and a reserved field that is missing, unparsable or True locks at once. On the
        /// first run the last activity time is restored from UsersCache, and only then is the
        /// timeout checked. Lock re-enters SyncObj, which Monitor allows on the same thread; when
        /// logged out, Lock returns early and the state is left as it was.
        /// </summary>
        private static void TimerCallback(object state)
        {
            lock (SyncObj)
            {
                if (_currentState == State.Locked)
                {
                    return;
                }

                bool isReserved;
                if (!bool.TryParse(UsersCache.GetValue(UsersCache.AutoLogoffReservedField), out isReserved) ||
                    isReserved)
                {
                    Lock();
                    return;
                }

                if (_currentState == State.NotInitialized)
                {
                    try
                    {
                        // A missing value counts as activity now; one that fails to convert falls
                        // back to MinValue, which locks at once if a timeout is set.
                        var timeInCache = UsersCache.GetValue(UsersCache.AutoLogoffLastOperation);
                        if (!string.IsNullOrEmpty(timeInCache))
                        {
                            _lastOperation = Convert.ToDateTime(timeInCache);
                        }
                        else
                        {
                            _lastOperation = DateTime.Now;
                        }
                    }
                    catch
                    {
                        _lastOperation = DateTime.MinValue;
                    }
                }

                // Example: with a timeout of 300 and last activity 360 seconds ago, 360 > 300, so
                // it locks; at exactly 300 seconds it stays unlocked.
                if (_timeout > 0)
                {
                    if (DateTime.Now.Subtract(_lastOperation).TotalSeconds > _timeout)
                    {
                        Lock();
                        return;
                    }
                }

                _currentState = State.Unlocked;
            }
        }
    }

    /// <summary>
    /// Plain holder for one linked cloud account and its secure folder paths.
    /// </summary>
    public class CloudAccount
    {
        public string UserName;
        public string Type;
        public List<string> SecureFolders;

        public CloudAccount(string user, string type, List<string> folders)
        {
            UserName = user;
            Type = type;
            SecureFolders = folders;
        }

        public CloudAccount()
        {
        }
    }

    /// <summary>
    /// Keeps cloud accounts in memory keyed by type and mirrors adds, removals and clears into
    /// CacheManager's persistent cache. There is at most one account per type: adding another with
    /// the same type replaces it.
    /// </summary>
    public class CloudAccountsCache
    {
        private static readonly object SingletonLock = new object();
        private static volatile CloudAccountsCache _instance;
        private readonly Dictionary<string, CloudAccount> _cloudAccounts;
		
        private CloudAccountsCache()
        {
            _cloudAccounts = new Dictionary<string, CloudAccount>();
        }

        public static CloudAccountsCache Instance
        {
            get
            {

                if (_instance == null)
                {
                    lock (SingletonLock)
                    {
                        if (_instance == null)
                        {
                            _instance = new CloudAccountsCache();
                        }
                    }
                }
                return _instance;
            }
        }

        public static void AddCloudAccount(CloudAccount account)
        {
            Instance.AddAccount(account);
            Common.Cache.CacheManager.Instance.AddCloudAccountToCache(account);
        }

        public static CloudAccount GetCloudAccountForType(string type)
        {
            return Instance.GetAccountForType(type);
        }
        
		public static List<CloudAccount> GetAllCloudAccounts()
		{
			return Instance.GetAllAccounts();
		}

        /// <summary>
        /// Loads persisted accounts into memory without writing them back. It is an instance
        /// method, so callers reach it through Instance.
        /// </summary>
        public void ReadCloudAccountsFromCache()
        {
            var accountsInCache = CacheManager.Instance.GetAllCloudAccounts();
            lock (_cloudAccounts)
            {
                foreach (var account in accountsInCache)
                {
                    _cloudAccounts[account.Type] = account;
                }
            }
        }

        public static void Clear()
        {
            Instance.ClearCache();
        }

        public static void RemoveCloudAccountForType(string type)
        {
            Instance.RemoveAccountForType(type);
            CacheManager.Instance.RemoveCloudAccountWithType(type);
        }

        private void AddAccount(CloudAccount account)
        {
            lock (_cloudAccounts)
            {
                _cloudAccounts[account.Type] = account;
            }
        }

        private CloudAccount GetAccountForType(string type)
        {
            lock (_cloudAccounts)
            {
                return _cloudAccounts.ContainsKey(type) ? _cloudAccounts[type] : null;
            }
        }

        /// <summary>
        /// Returns a new list each time, so callers can change it without touching the cache.
        /// </summary>
        private List<CloudAccount> GetAllAccounts()
        {
            lock (_cloudAccounts)
            {
                return _cloudAccounts.Count == 0 ? new List<CloudAccount>() : _cloudAccounts.Values.ToList();
            }
        }

        private void ClearCache()
        {
            lock (_cloudAccounts)
            {
                _cloudAccounts.Clear();
            }
            Cache.CacheManager.Instance.RemoveCloudAccountsFromCache();
            
        }

        /// <summary>
        /// An unknown type is a no-op in memory; RemoveCloudAccountForType still asks CacheManager
        /// to remove it.
        /// </summary>
        private void RemoveAccountForType(string type)
        {
            lock (_cloudAccounts)
            {
                if (!_cloudAccounts.ContainsKey(type))
                {
                    return;
                }
                _cloudAccounts.Remove(type);
            }
        }
    }

	/// <summary>
	/// Pairs a key fingerprint with its encryption key.
	/// </summary>
	public class EncryptionKeyEntry
	{
		public string Fingerprint;
		public string EncryptionKey;
	}

    /// <summary>
    /// Holds the values and callbacks the host passes in through InitWithParameters, and runs
    /// sign-out and device blocking. Its getters log an error and return null until initialised.
    /// </summary>
    public static class EnvironmentHelper
    {
        private static string _computerName;
        private static string _osFriendlyName;
        private static string _fileCacheFolderPath;
        private static string _appVersionString;

        private static Action<bool> _stopFileSystem;
        private static Action<bool> _setUserStatus;
        private static Action _startFileSystem;
        private static Action<string, string, bool> _moveWithUi;

        public static string OSFriendlyName
        {
            get
            {
                if (_osFriendlyName == null)
                {
                    CalverelLogger.Error("OSFriendlyName is null", null);
                }
                return _osFriendlyName;
            }
        }

        public static string AppVersionString
        {
            get
            {
                if (_appVersionString == null)
                {
                    CalverelLogger.Error("AppVersionString is null", null);
                }
                return _appVersionString;
            }
        }

        /// <summary>
        /// Stored in UsersCache; null or empty reads back as empty.
        /// </summary>
        public static string AppCast
        {
            get
            {
                var appCastLink = UsersCache.GetValue(UsersCache.AutoUpdateAppcast);
                if (string.IsNullOrEmpty(appCastLink))
                {
                    return string.Empty;
                }

                return appCastLink;
            }
            set
            {
                UsersCache.SetValue(UsersCache.AutoUpdateAppcast, value);
            }
        }

        /// <summary>
        /// The four string values are set only while still null, so the first non-null value sticks
        /// across repeated calls. The four callbacks are replaced on every call, including by null.
        /// </summary>
        public static void InitWithParameters(string osName, string computerName, string fileCacheFolderPath, string appVersionString, Action<bool> unmountAllDelegate,
            Action<bool> setUserStatusDelegate, Action startFileSystem, Action<string,string,bool> moveWithUi)
        {
            if (_osFriendlyName == null)
            {
                _osFriendlyName = osName;
            }

            if (_computerName == null)
            {
                _computerName = computerName;
            }

            if (_fileCacheFolderPath == null)
            {
                _fileCacheFolderPath = fileCacheFolderPath;
            }

            if (_appVersionString == null)
            {
                _appVersionString = appVersionString;
            }

            _stopFileSystem = unmountAllDelegate;
            _setUserStatus = setUserStatusDelegate;
            _startFileSystem = startFileSystem;
            _moveWithUi = moveWithUi;
        }

        public static string GetComputerName()
        {
            if (_computerName == null)
            {
                CalverelLogger.Error("_ComputerName is null", null);
            }

            return _computerName;
        }

        /// <summary>
        /// Creates the folder on demand; a creation failure is logged and the path is returned
        /// anyway.
        /// </summary>
        public static string GetCalverelFileCacheFolder()
        {
            if (_fileCacheFolderPath == null)
            {
                CalverelLogger.Error("_FileCacheFolder is null", null);   
            }
            else if (!Directory.Exists(_fileCacheFolderPath))
            {
                try
                {
                    CalverelLogger.Info("cache folder does not exist; creating...", null);
                    Directory.CreateDirectory(_fileCacheFolderPath);
                }
                catch (Exception e)
                {
                    CalverelLogger.Error("could not create cache folder", e);
                }
            }

            return _fileCacheFolderPath;
        }

        /// <summary>
        /// The message box runs on its own task so sign-out is not held up by it. Login is checked
        /// before SignOut removes the user, so the message is requested only for a signed-in
        /// device.
        /// </summary>
        public static void BlockDevice()
        {
            CalverelLogger.Info("Blocking device...", null);
            if (UsersCache.IsLoggedIn)
            {
                var task = new Task(() => CalverelMessageBox.ShowBox((int)CalverelErrorCode.DeviceBlocked, false, null));
                task.Start();
            }

            SignOut(true);
        }

        /// <summary>
        /// Stops the file system first, retrying up to five times one second apart; after five
        /// failures it carries on, and a null stop callback counts as success. Caches are then
        /// cleared only when CacheManager has an instance. Last, the host is told the user is
        /// signed out.
        /// </summary>
        public static void SignOut(bool blocked = false)
        {
            var retry = 5;
            while (retry > 0)
            {
                try
                {
                    if (_stopFileSystem != null)
                    {
                        _stopFileSystem(blocked);
                    }

                    break;
                }
                catch
                {
                    retry--;
                    Thread.Sleep(1000);
                }
            }

			if (CacheManager.IsInstanceAvailable())
			{
				UsersCache.RemoveUser();
				CloudAccountsCache.Clear();
				KeysCache.Clear();
				FilesCache.Instance.DeleteCache();
			}
		    
            if (_setUserStatus != null)
            {
                _setUserStatus(false);
            }
        }

        /// <summary>
        /// Called on a task by HandleUserResponse; without a host callback it logs and does
        /// nothing.
        /// </summary>
        public static void StartCalverelFileSystem()
        {
            if (_startFileSystem == null)
            {
                CalverelLogger.Error("StartFileSystem Action is null", null);
                return;
            }

            _startFileSystem();
        }

        /// <summary>
        /// Forwards a move to the host's UI callback, or logs when none is set.
        /// </summary>
        public static void MoveWithGui(string source, string destination, bool openAndSelectDestination)
        {
            if (_moveWithUi == null)
            {
                CalverelLogger.Error("MoveWithUI is null", null);
                return;
            }

            _moveWithUi(source, destination, openAndSelectDestination);
        }
    }
}
