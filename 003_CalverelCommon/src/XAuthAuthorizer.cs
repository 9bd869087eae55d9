/*
 * Builds OAuth 1.0 HMAC-SHA1 authorization headers and uses them to exchange a user's credentials
 * for an access token. The public AcquireAccessToken picks an endpoint from the call type and
 * gathers the x_auth and device fields. The private overload then signs and posts those fields,
 * and on success the user, the encryption key and the token pair go into the cache.
 * AuthorizeRequest signs later requests with that token and secret. Both paths read the shared
 * consumer key and secret, so InitWithConsumerKeyAndSecret has to run first.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace Calverel.Common
{
    /// <summary>
    /// Signs users in and authorizes API requests with OAuth.
    /// </summary>
    public class XAuthAuthorizer
    {
        /// <summary>
        /// Current version of OAuth.
        /// </summary>
        private const string OauthVersion = "1.0";

        /// <summary>
        /// Method to sign request to the app.
        /// </summary>
        private const string OauthSignatureMethod = "HMAC-SHA1";
        /// <summary>
        /// Set by InitWithConsumerKeyAndSecret and read by both signing paths.
        /// </summary>
        private static string _consumerKey;
        private static string _consumerSecret;

        public static void InitWithConsumerKeyAndSecret(string key, string secret)
        {
            // Only the first non-null value is kept, so later calls cannot replace a key or secret
            // that is already set.
            if (_consumerKey == null)
                _consumerKey = key;
            if (_consumerSecret == null)
                _consumerSecret = secret;
        }

        /// <summary>
        /// Returns true only when the response carries an oauth_token. An unlisted call type throws
        /// before any request is sent.
        /// </summary>
        public static bool AcquireAccessToken(Call type, CalverelUser calverelUser)
        {
            var isOtpEnabled = calverelUser.TwoFactorToken != null;
            var isSingleSignOnEnabled = calverelUser.SingleSignOnEnabled;
            var parameters = new NameValueCollection
            {
                {"x_auth_username", calverelUser.UserName},
                {"x_auth_password", calverelUser.Password},
                {"x_auth_mode", "client_auth"},
                {"calverel_otp_supported", "calverel_otp_supported"},
                {"calverel_devicename", calverelUser.DeviceName},
                {"calverel_deviceusername", Environment.UserName},
                {"calverel_deviceid", calverelUser.DeviceId},
            };
            // A two-factor token takes precedence, so the single sign-on flag is not sent when
            // both apply.
            if (isOtpEnabled)
                parameters.Add("calverel_otp_token", calverelUser.TwoFactorToken);
            else
                if (isSingleSignOnEnabled)
                    parameters.Add("calverel_sso_enabled", string.Empty);
            string uri;
            // Sign-up adds name fields, plus company when it is non-empty, and posts to device
            // registration. Sign-in and the code request differ only in their URI.
            if (type == Call.SignUp)
            {
                parameters.Add("first_name", calverelUser.FirstName);
                parameters.Add("last_name", calverelUser.LastName);
                if (!string.IsNullOrEmpty(calverelUser.Company))
                    parameters.Add("company", calverelUser.Company);
                uri = CalverelRequest.DeviceRegistrationUri;
            }
            else
                if (type == Call.SignIn)
                    uri = CalverelRequest.OauthUri;
                else
                    if (type == Call.OtpSendCode)
                        uri = CalverelRequest.OtpSendCode;
                    else
                        throw new Exception("Unknown call type");
            var result = AcquireAccessToken(uri, parameters);
            // The parsed collection returns null for an absent key, so a response without
            // oauth_token returns false and caches nothing.
            if (result["oauth_token"] != null)
            {
                // The data protection key is set from the password before the user and password
                // are cached.
                CalverelDataProtection.SetEncryptionKey.Invoke(calverelUser.Password);
                CacheUser(calverelUser);
                UsersCache.SetValue(UsersCache.AccessToken, result["oauth_token"]);
                UsersCache.SetValue(UsersCache.AccessSecret, result["oauth_token_secret"]);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Form fields must appear in the signature base, but they travel in the POST body and not
        /// in the Authorization header.
        /// </summary>
        private static NameValueCollection AcquireAccessToken(string uri, NameValueCollection parameters)
        {
            var headers = new Dictionary<string, string>
            {
                {"oauth_consumer_key", _consumerKey},
                {"oauth_nonce", MakeNonce()},
                {"oauth_signature_method", OauthSignatureMethod},
                {"oauth_timestamp", CalverelRequest.MakeTimestamp()},
                {"oauth_version", OauthVersion}
            };
            // Values are encoded once here. MakeSignature encodes them again and adds its %3D and
            // %26 separators, which gives the doubly encoded parameter block the base string
            // needs.
            foreach (var param in parameters.AllKeys)
                headers.Add(param, CalverelRequest.PercentEncode(parameters[param]));
            var parametersString = HttpUtility.BuildPostString(parameters);
            var signatureBase = MakeSignature("POST", uri, headers);
            // No token secret exists yet, so the key is the encoded consumer secret followed by a
            // bare "&".
            var compositeSigningKey = MakeSigningKey(_consumerSecret, null);
            var oauthSignature = MakeOAuthSignature(compositeSigningKey, signatureBase);
            using (var client = new CalverelWebClient((int)TimeSpan.FromSeconds(20).TotalMilliseconds, uri))
            {
                // Added only after signing, because the signature cannot be part of its own base
                // string.
                headers.Add("oauth_signature", CalverelRequest.PercentEncode(oauthSignature));
                // Removing the body fields leaves only oauth_ entries and the signature in the
                // header.
                foreach (var param in parameters.AllKeys)
                    headers.Remove(param);
                client.Headers[HttpRequestHeader.Authorization] = HeadersToOAuth(headers);
                return HttpUtility.ParseQueryString(client.UploadString(uri, parametersString));
            }
        }

        /// <summary>
        /// Returns an Authorization header value. Body data and query pairs count toward the
        /// signature but are not placed in the header. A key that repeats across data, the query or
        /// the oauth_ names makes Dictionary.Add throw.
        /// </summary>
        public static string AuthorizeRequest(string oauthToken, string oauthTokenSecret, string method, Uri uri, Dictionary<string, string> data)
        {
            Dictionary<string, string> headers = new Dictionary<string, string>
            {
                {"oauth_consumer_key", _consumerKey},
                {"oauth_nonce", MakeNonce()},
                {"oauth_signature_method", OauthSignatureMethod},
                {"oauth_timestamp", CalverelRequest.MakeTimestamp()},
                {"oauth_token", oauthToken},
                {"oauth_version", OauthVersion}
            };
            // A copy, so the header set stays limited to the oauth fields.
            var parameters = new Dictionary<string, string>(headers);
            if (data != null)
            {
                foreach (var d in data)
                {
                    parameters.Add(d.Key, CalverelRequest.PercentEncode(d.Value));
                }
            }
            var queryParameters = HttpUtility.ParseQueryString(uri.Query);
            foreach (string key in queryParameters)
            {
                // Query items without a name are grouped under a null key and are skipped here.
                if (key != null)
                {
                    parameters.Add(key, CalverelRequest.PercentEncode(queryParameters[key]));
                }
            }
            string signatureBase = MakeSignature(method, uri.GetLeftPart(UriPartial.Path), parameters);
            string compositeSigningKey = MakeSigningKey(_consumerSecret, oauthTokenSecret);
            string oauthSignature = MakeOAuthSignature(compositeSigningKey, signatureBase);
            headers.Add("oauth_signature", CalverelRequest.PercentEncode(oauthSignature));
            return HeadersToOAuth(headers);
        }

        /// <summary>
        /// Each random byte picks a character by its remainder. For example, byte 37 mod 35 gives
        /// index 2, which is 'c'.
        /// </summary>
        private static string MakeRandomString(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyz1234567890";
            char[] charsarr = chars.ToCharArray();
            RNGCryptoServiceProvider crypto = new RNGCryptoServiceProvider();
            byte[] data = new byte[length];
            crypto.GetNonZeroBytes(data);
            var result = new StringBuilder(length);
            foreach (byte b in data)
            {
                result.Append(charsarr[b % (charsarr.Length - 1)]);
            }
            return result.ToString();
        }

        private static string MakeNonce()
        {
            return MakeRandomString(16);
        }

        private static string MakeSignature(string method, string baseUri, Dictionary<string, string> headers)
        {
            // Keys are sorted, and each one is joined to its value by %3D. With a=1 and b=2 the
            // result is "POST&https%3A...&a%3D1%26b%3D2".
            IEnumerable<string> keyValPairs = from k in headers.Keys.OrderBy(k => k) select k + "%3D" + CalverelRequest.PercentEncode(headers[k]);
            return method + "&" + CalverelRequest.PercentEncode(baseUri) + "&" + string.Join("%26", keyValPairs.ToArray());
        }

        private static string MakeSigningKey(string consumerSecret, string oauthTokenSecret)
        {
            // A null token secret leaves the part after "&" empty.
            return CalverelRequest.PercentEncode(consumerSecret) + "&" + (oauthTokenSecret != null ? CalverelRequest.PercentEncode(oauthTokenSecret) : string.Empty);
        }

        private static string MakeOAuthSignature(string compositeSigningKey, string signatureBase)
        {
            HMACSHA1 encryptor = new HMACSHA1(Encoding.UTF8.GetBytes(compositeSigningKey));
            // The 20-byte HMAC-SHA1 digest becomes a 28-character Base64 string.
            return Convert.ToBase64String(encryptor.ComputeHash(Encoding.UTF8.GetBytes(signatureBase)));
        }

        private static string HeadersToOAuth(Dictionary<string, string> headers)
        {
            // Values are written as already encoded, each in double quotes, comma-joined in the
            // dictionary's enumeration order.
            return "OAuth " + string.Join(",", (from x in headers.Keys select string.Format("{0}=\"{1}\"", x, headers[x])).ToArray());
        }

        /// <summary>
        /// The caller here relies on the default, so the password is always cached after a
        /// successful token request.
        /// </summary>
        private static void CacheUser(CalverelUser calverelUser, bool doCachePassword = true)
        {
            UsersCache.SetValue(UsersCache.Username, calverelUser.UserName);
            UsersCache.SetValue(UsersCache.DeviceId, calverelUser.DeviceId);
            UsersCache.SetValue(UsersCache.DeviceName, calverelUser.DeviceName);
            if (doCachePassword)
                CalverelCryptor.CachePassword(calverelUser.Password);
        }

        /// <summary>
        /// Chooses the endpoint and any extra fields in AcquireAccessToken.
        /// </summary>
        public enum Call
        {
            SignIn,
            SignUp,
            OtpSendCode
        }
    }
}
