// Stand-in for the service's API server: a small HTTP server on 127.0.0.1 answering the paths in
// CalverelRequest, with accounts, teams and blocked devices read from a data file on each request
// (so a person can edit it while it runs). Each team's RSA key pair is made on first use and kept
// in keys/ beside the data file; the public half is handed out as public_key and the private half
// unwraps the file keys in .calverel metadata. Errors are an HTTP status with the sub-code as the
// first number in the body. Usage: Server.exe PORT DATAFILE
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Server
{
    internal class Failure : Exception
    {
        public readonly int Status;

        public Failure(int status, string body) : base(body)
        {
            Status = status;
        }
    }

    internal static class Program
    {
        private static string _dataFile;
        private static int _port;
        private static JObject _data;

        private static int Main(string[] args)
        {
            _port = int.Parse(args[0]);
            _dataFile = Path.GetFullPath(args[1]);
            var listener = new HttpListener();
            listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", _port));
            listener.Start();
            _data = JObject.Parse(File.ReadAllText(_dataFile));
            foreach (var team in ((JObject)_data["teams"]).Properties())
            {
                TeamKey(team.Name);
            }
            Console.WriteLine("listening on http://127.0.0.1:{0}", _port);
            while (true)
            {
                var context = listener.GetContext();
                var status = 200;
                string body;
                try
                {
                    _data = JObject.Parse(File.ReadAllText(_dataFile));
                    body = Handle(context.Request);
                }
                catch (Failure f)
                {
                    status = f.Status;
                    body = f.Message;
                }
                catch (Exception e)
                {
                    status = 500;
                    body = "17 " + e.Message;
                }
                Console.WriteLine("{0} {1} -> {2} {3}", context.Request.HttpMethod, context.Request.Url.AbsolutePath, status, status == 200 ? "" : body);
                var bytes = Encoding.UTF8.GetBytes(body);
                context.Response.StatusCode = status;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private static string Handle(HttpListenerRequest request)
        {
            var path = request.Url.AbsolutePath;
            var form = new NameValueCollection();
            if (request.HasEntityBody)
            {
                using (var reader = new StreamReader(request.InputStream))
                {
                    form = Parse(reader.ReadToEnd());
                }
            }

            if (path == "/accounts/device_registration/")
            {
                CheckSignature(request, form, null);
                if (_data["accounts"].Any(a => (string)a["username"] == form["x_auth_username"]))
                {
                    throw new Failure(403, "22 user name already exists");
                }
                ((JArray)_data["accounts"]).Add(new JObject { { "username", form["x_auth_username"] }, { "password", form["x_auth_password"] }, { "team", ((JObject)_data["teams"]).Properties().First().Name } });
                File.WriteAllText(_dataFile, _data.ToString());
            }
            if (path == "/oauth/access_token" || path == "/otp/send_code" || path == "/accounts/device_registration/")
            {
                return AccessToken(request, form, path == "/otp/send_code");
            }
            if (path == "/sso/get_url")
            {
                var account = Account(form["username"]);
                return JsonConvert.SerializeObject(new { login_url = string.Format("http://127.0.0.1:{0}/sso/login?username={1}", _port, Uri.EscapeDataString((string)account["username"])) });
            }
            if (path == "/accounts/password_strength")
            {
                return _data["password_strength"].ToString();
            }

            var user = Account(Verify(request, form));
            if (path.StartsWith("/v3/user/"))
            {
                return UserData(user);
            }
            if (path.StartsWith("/v3/keys/file/"))
            {
                return FileKey(user, path.Substring("/v3/keys/file/".Length), form["md"]);
            }
            if (path == "/alerts/")
            {
                return new JObject { { "alerts", _data["alerts"] } }.ToString();
            }
            throw new Failure(404, "unknown path");
        }

        /// <summary>xAuth: checks the consumer's signature, then the password, two-factor code or SSO token.</summary>
        private static string AccessToken(HttpListenerRequest request, NameValueCollection form, bool sendCode)
        {
            CheckSignature(request, form, null);
            var account = Account(form["x_auth_username"]);
            var device = form["calverel_deviceid"];
            if (_data["blocked_devices"].Values<string>().Contains(device))
            {
                throw new Failure(403, "21 device blocked");
            }

            if (account["sso_token"] != null)
            {
                if (form["calverel_sso_enabled"] == null)
                {
                    throw new Failure(401, "28 single sign-on required");
                }
                if (form["x_auth_password"] != (string)account["sso_token"])
                {
                    throw new Failure(401, "30 invalid single sign-on token");
                }
            }
            else if (form["x_auth_password"] != (string)account["password"])
            {
                throw new Failure(401, "invalid xAuth credentials");
            }

            if (account["otp_code"] != null)
            {
                if (sendCode)
                {
                    Console.WriteLine("two-factor code for {0}: {1}", account["username"], account["otp_code"]);
                    return string.Empty;
                }
                if (form["calverel_otp_token"] == null)
                {
                    throw new Failure(401, "24 two-factor code required");
                }
                if (form["calverel_otp_token"] != (string)account["otp_code"])
                {
                    throw new Failure(401, "25 invalid two-factor code");
                }
            }

            var owner = BitConverter.ToString(Encoding.UTF8.GetBytes(account["username"] + "|" + device)).Replace("-", "");
            var token = owner + "x" + Mac("token", owner);
            return string.Format("oauth_token={0}&oauth_token_secret={1}", token, Mac("secret", token));
        }

        /// <summary>Checks a request signed with an access token; returns its user name.</summary>
        private static string Verify(HttpListenerRequest request, NameValueCollection form)
        {
            var oauth = OAuthHeader(request);
            var token = oauth["oauth_token"] ?? string.Empty;
            var parts = token.Split('x');
            if (parts.Length != 2 || parts[1] != Mac("token", parts[0]))
            {
                throw new Failure(401, "16 unknown token");
            }
            CheckSignature(request, form, Mac("secret", token));
            var owner = Encoding.UTF8.GetString(Enumerable.Range(0, parts[0].Length / 2).Select(i => Convert.ToByte(parts[0].Substring(2 * i, 2), 16)).ToArray()).Split('|');
            if (_data["blocked_devices"].Values<string>().Contains(owner[1]))
            {
                throw new Failure(403, "21 device blocked");
            }
            return owner[0];
        }

        private static void CheckSignature(HttpListenerRequest request, NameValueCollection form, string tokenSecret)
        {
            var oauth = OAuthHeader(request);
            if (oauth["oauth_consumer_key"] != (string)_data["consumer_key"])
            {
                throw new Failure(401, "16 unknown consumer");
            }

            var parameters = new Dictionary<string, string>();
            foreach (var set in new[] { oauth, form, Parse(request.Url.Query.TrimStart('?')) })
            {
                foreach (string key in set)
                {
                    if (key != "oauth_signature" && key != null)
                    {
                        parameters[key] = Encode(set[key]);
                    }
                }
            }
            var pairs = parameters.Keys.OrderBy(k => k).Select(k => k + "%3D" + Encode(parameters[k]));
            var url = string.Format("http://127.0.0.1:{0}{1}", _port, request.Url.AbsolutePath);
            var signatureBase = request.HttpMethod + "&" + Encode(url) + "&" + string.Join("%26", pairs);
            var signingKey = Encode((string)_data["consumer_secret"]) + "&" + (tokenSecret == null ? string.Empty : Encode(tokenSecret));
            var expected = Convert.ToBase64String(new HMACSHA1(Encoding.UTF8.GetBytes(signingKey)).ComputeHash(Encoding.UTF8.GetBytes(signatureBase)));
            if (oauth["oauth_signature"] != expected)
            {
                throw new Failure(401, "18 bad signature");
            }
        }

        private static string UserData(JObject account)
        {
            var team = (string)account["team"];
            var settings = (JObject)_data["teams"][team] ?? new JObject();
            var user = new JObject
            {
                { "public_key", PublicKeyPem(TeamKey(team)) },
                { "public_key_id", team + "-key" },
                { "user_salt", Mac("salt", (string)account["username"]) },
                { "team", team },
                { "cache_lifetime", (string)settings["cache_lifetime"] ?? "172800" },
                { "auto_logoff_timeout", (string)settings["auto_logoff_timeout"] ?? "0" },
                { "cloud_accounts", new JArray() },
                { "pwd_changed_time", (string)account["pwd_changed_time"] ?? "0" },
                { "alert_poll_frequency", (string)_data["alert_poll_frequency"] ?? "3600" }
            };
            if (account["pin_required"] != null)
            {
                user["pin_required"] = (string)account["pin_required"];
            }
            return user.ToString();
        }

        /// <summary>Unwraps the file key in the metadata for a user of the file's team.</summary>
        private static string FileKey(JObject account, string fingerprint, string metadata)
        {
            var bytes = Convert.FromBase64String(metadata.Replace('-', '+').Replace('_', '/').PadRight(metadata.Length + (4 - metadata.Length % 4) % 4, '='));
            var json = JObject.Parse(Encoding.UTF8.GetString(bytes, 0, bytes.Length - 20));
            var team = (string)json["team"];
            if (team != (string)account["team"] || (string)json["fingerprint"] != fingerprint)
            {
                throw new Failure(403, "15 access denied");
            }
            var fileKey = TeamKey(team).Decrypt(Convert.FromBase64String((string)json["wrapped_key"]), true);
            var settings = (JObject)_data["teams"][team] ?? new JObject();
            return new JObject
            {
                { "key", new JObject { { "file_key", Convert.ToBase64String(fileKey) } }.ToString(Formatting.None) },
                { "cache_lifetime", (string)settings["cache_lifetime"] ?? "172800" }
            }.ToString();
        }

        private static JObject Account(string userName)
        {
            var account = _data["accounts"].Cast<JObject>().FirstOrDefault(a => (string)a["username"] == userName);
            if (account == null)
            {
                throw new Failure(401, "invalid xAuth credentials");
            }
            return account;
        }

        private static RSACryptoServiceProvider TeamKey(string team)
        {
            var file = Path.Combine(Path.GetDirectoryName(_dataFile), "keys", team + ".xml");
            var rsa = new RSACryptoServiceProvider(2048);
            if (File.Exists(file))
            {
                rsa.FromXmlString(File.ReadAllText(file));
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, rsa.ToXmlString(true));
            }
            return rsa;
        }

        /// <summary>The public key as PEM SubjectPublicKeyInfo, DER written by hand.</summary>
        private static string PublicKeyPem(RSA rsa)
        {
            var p = rsa.ExportParameters(false);
            Func<byte, byte[], byte[]> der = (tag, content) =>
            {
                var length = content.Length < 128 ? new[] { (byte)content.Length }
                    : content.Length < 256 ? new byte[] { 0x81, (byte)content.Length }
                    : new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
                return new[] { tag }.Concat(length).Concat(content).ToArray();
            };
            Func<byte[], byte[]> integer = value => der(0x02, value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value);
            var rsaKey = der(0x30, integer(p.Modulus).Concat(integer(p.Exponent)).ToArray());
            var algorithm = new byte[] { 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01, 0x05, 0x00 };
            var info = der(0x30, algorithm.Concat(der(0x03, new byte[] { 0 }.Concat(rsaKey).ToArray())).ToArray());
            return "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(info, Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----\n";
        }

        private static string Mac(string purpose, string text)
        {
            var hmac = new HMACSHA1(Encoding.UTF8.GetBytes((string)_data["consumer_secret"] + purpose));
            return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
        }

        private static NameValueCollection OAuthHeader(HttpListenerRequest request)
        {
            var values = new NameValueCollection();
            foreach (Match m in Regex.Matches(request.Headers["Authorization"] ?? string.Empty, "(\\w+)=\"([^\"]*)\""))
            {
                values[m.Groups[1].Value] = Uri.UnescapeDataString(m.Groups[2].Value);
            }
            return values;
        }

        private static NameValueCollection Parse(string text)
        {
            var values = new NameValueCollection();
            foreach (var pair in text.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                values[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1].Replace('+', ' ')) : string.Empty;
            }
            return values;
        }

        private static string Encode(string s)
        {
            var sb = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                if (b >= 'a' && b <= 'z' || b >= 'A' && b <= 'Z' || b >= '0' && b <= '9' || b == '-' || b == '_' || b == '.' || b == '~')
                    sb.Append((char)b);
                else
                    sb.AppendFormat("%{0:X2}", b);
            }
            return sb.ToString();
        }
    }
}
