/*
 * Checks the shared library's rules outside the cache: how HTTP errors map to result codes, OAuth
 * 1.0 HMAC-SHA1 request signing, input validation, query-string handling, retry logic, file-name
 * repair, reference counting of decrypted copies, the key queue, auto-logoff, offline states and
 * user messages. Several tests reach internal or private members through reflection, so renaming
 * those members breaks the tests at run time rather than at compile time. The Answer helper starts
 * a one-request loopback HTTP server to produce real WebExceptions with a chosen status and body.
 * Tests that need a signed-in user call CommonSetup.SignIn themselves.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Calverel.Common;
using Calverel.Common.Cache;
using Xunit;

namespace Tests
{
    [Collection("common")]
    public class CommonRulesTests
    {
        private readonly CommonSetup setup;

        public CommonRulesTests(CommonSetup setup)
        {
            this.setup = setup;
            UsersCache.RemoveUser();
        }

        /// <summary>The WebException a request gets from a loopback server answering status and body.</summary>
        private static WebException Answer(int status, string body)
        {
            var listener = new HttpListener();
            // Binding a TcpListener to port 0 lets the operating system pick a free port; it is
            // released again so HttpListener can claim the same number.
            var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // The callback serves exactly one request, writing the chosen status and body,
            // matching the single GetResponse below.
            listener.BeginGetContext(result =>
            {
                var response = listener.EndGetContext(result).Response;
                response.StatusCode = status;
                var bytes = Encoding.UTF8.GetBytes(body);
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.Close();
            }, null);
            try
            {
                // An error status makes GetResponse throw WebException, which is returned; if the
                // request succeeds, the InvalidOperationException escapes instead and fails the
                // test.
                CalverelWebRequest.Create("http://127.0.0.1:" + port + "/").GetResponse();
                throw new InvalidOperationException("no error");
            }
            catch (WebException e)
            {
                return e;
            }
            finally
            {
                // Closing the listener in finally frees the port whether or not the request
                // failed.
                listener.Close();
            }
        }

        [Fact]
        public void WebExceptionsBecomeResultCodes()
        {
            // For 401 the body decides the code: JSON error 24 means a two-factor token is needed,
            // the xAuth text means bad credentials, and a body with no recognised code is expected
            // to give the raw value 4019.
            Assert.Equal(CalverelResult.TwoFactorTokenRequired, CalverelRequest.HandleWebException(Answer(401, "{\"error\": 24}")));
            Assert.Equal(CalverelResult.InvalidUserNameOrPassword, CalverelRequest.HandleWebException(Answer(401, "Invalid xAuth credentials")));
            Assert.Equal(4019, CalverelRequest.HandleWebException(Answer(401, "no code")));
            Assert.Equal(CalverelResult.AccessDenied, CalverelRequest.HandleWebException(Answer(403, "15")));
            Assert.Equal(CalverelResult.CheckNetwork1, CalverelRequest.HandleWebException(Answer(503, "")));
            Assert.Equal(CalverelResult.General, CalverelRequest.HandleWebException(Answer(500, "no code")));
            // A WebException built without a response, as from a timeout, is expected to map to
            // CheckNetwork2, distinct from the 503 case.
            Assert.Equal(CalverelResult.CheckNetwork2, CalverelRequest.HandleWebException(new WebException("The operation has timed out")));
        }

        [Fact]
        public void RequestsAreSignedWithOAuthHmacSha1()
        {
            // Space becomes %20 rather than +, + and / are escaped, é is encoded as its UTF-8
            // bytes %C3%A9, and the unreserved - _ . ~ stay as they are.
            Assert.Equal("a%20b%2Bc%2F%C3%A9-_.~", CalverelRequest.PercentEncode("a b+c/é-_.~"));

            var uri = new Uri("https://api.vault.example/v3/keys/file/fp?x=1");
            var header = XAuthAuthorizer.AuthorizeRequest("token", "token secret", "POST", uri, new Dictionary<string, string> { { "md", "a b" } });

            // Parses the header's key="value" pairs, unescaping each value, so the signature can
            // be recomputed independently.
            var oauth = Regex.Matches(header.Substring("OAuth ".Length), "(\\w+)=\"([^\"]*)\"").Cast<Match>()
                .ToDictionary(m => m.Groups[1].Value, m => Uri.UnescapeDataString(m.Groups[2].Value));
            Assert.Equal("token", oauth["oauth_token"]);
            Assert.Equal("HMAC-SHA1", oauth["oauth_signature_method"]);
            // The signature base covers every oauth parameter except the signature itself, plus
            // the body parameter md and the query parameter x, sorted by ordinal key and
            // percent-encoded; the URL goes in without its query string.
            var signed = oauth.Where(p => p.Key != "oauth_signature").ToDictionary(p => p.Key, p => p.Value);
            signed["md"] = "a b";
            signed["x"] = "1";
            var parameters = string.Join("&", signed.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
            var signatureBase = "POST&" + Uri.EscapeDataString("https://api.vault.example/v3/keys/file/fp") + "&" + Uri.EscapeDataString(parameters);
            // The HMAC key is the client secret and the percent-encoded token secret joined by &,
            // so the space in "token secret" becomes %20.
            var hmac = new HMACSHA1(Encoding.UTF8.GetBytes("YOUR_CLIENT_SECRET&token%20secret"));
            Assert.Equal(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signatureBase))), oauth["oauth_signature"]);
        }

        [Fact]
        public void ValidatorRules()
        {
            Assert.True(Validator.IsValidEmail("ann.lee@example.com"));
            Assert.False(Validator.IsValidEmail("ann@@example.com"));
            Assert.False(Validator.IsValidEmail("ann@b..com"));
            Assert.False(Validator.IsValidEmail(""));

            // Policy of 8 to 12 characters with at least one upper-case letter and one digit:
            // "Password1" (9 characters) passes, "password1" lacks an upper-case letter, "Pass1"
            // has 5 characters and "Password12345" has 13.
            Validator.SetPasswordStrength("{\"min_length\": 8, \"max_length\": 12, \"complexity\": {\"UPPER\": 1, \"DIGITS\": 1}}");
            Assert.True(Validator.IsValidPassword("Password1"));
            Assert.False(Validator.IsValidPassword("password1"));
            Assert.False(Validator.IsValidPassword("Pass1"));
            Assert.False(Validator.IsValidPassword("Password12345"));
            // Text that is not JSON is expected to leave no rules in force, so even the
            // one-character "x" is accepted.
            Validator.SetPasswordStrength("not json");
            Assert.True(Validator.IsValidPassword("x"));

            // Two-factor tokens must be exactly seven digits; six digits or a letter fail.
            Assert.True(Validator.IsTwoFactorTokenValid("1234567"));
            Assert.False(Validator.IsTwoFactorTokenValid("123456"));
            Assert.False(Validator.IsTwoFactorTokenValid("123456a"));
        }

        [Fact]
        public void QueryStringsParseAndBuild()
        {
            // Values are URL-decoded (%2B becomes +), and a bare name without = is stored under
            // the empty key with the name as its value.
            var parsed = HttpUtility.ParseQueryString("oauth_token=t%2B1&oauth_token_secret=s&flag");
            Assert.Equal("t+1", parsed["oauth_token"]);
            Assert.Equal("s", parsed["oauth_token_secret"]);
            Assert.Equal("flag", parsed[""]);
            // Given a full URL, only the part after ? is parsed.
            Assert.Equal("a", HttpUtility.ParseQueryString("https://h/p?x=a")["x"]);
            // BuildPostString escapes @ as %40, space as %20 and & as %26, so a value cannot split
            // into another field.
            Assert.Equal("x_auth_username=ann%40example.com&x=a%20b%26c",
                HttpUtility.BuildPostString(new NameValueCollection { { "x_auth_username", "ann@example.com" }, { "x", "a b&c" } }));
        }

        [Fact]
        public void RetryStopsOnAcceptedResultOrGivesUp()
        {
            var tries = new List<int>();
            var calls = 0;
            // The predicate returns true to ask for another attempt. Trace: call 1 throws
            // IOException and the handler gets index 0, call 2 returns 2 which satisfies result <
            // 3 so it runs again, call 3 returns 3 and stops, giving 3.
            Assert.Equal(3, Retry.Do(() => { if (++calls == 1) throw new IOException(); return calls; }, (e, i) => tries.Add(i), result => result < 3, 5, 1));
            Assert.Equal(new[] { 0 }, tries);
            // When every result asks for a retry and the attempts run out, 0 is returned rather
            // than the last result.
            Assert.Equal(0, Retry.Do(() => 1, null, result => true, 3, 1));
            calls = 0;
            // The action overload takes a parameterless condition: after the first call calls is 1
            // (below 2, retry), after the second it is 2, so it stops at two calls.
            Retry.Do(() => calls++, null, () => calls < 2, 5, 1);
            Assert.Equal(2, calls);
            calls = 0;
            // With no condition and no exception the action runs once.
            Retry.Do(() => { calls++; }, null, null, 5, 1);
            Assert.Equal(1, calls);
        }

        [Fact]
        public void MalformedExtensionsAreRepaired()
        {
            // The cache name moves a trailing _v2 from after .pdf to before it and drops
            // .calverel, so r.pdf_v2.calverel maps to r_v2.pdf in the "l" subfolder of the fixture
            // folder.
            var cached = FilesCache.CalcCachePathForFile("/secure/r.pdf_v2.calverel");
            Assert.Equal(Path.Combine(setup.Folder, "l", "r_v2.pdf"), cached);
            Assert.Equal(Path.Combine(setup.Folder, "l", "plain.pdf"), FilesCache.CalcCachePathForFile("/secure/plain.pdf.calverel"));

            // The handler type is not public, so it is created by name with the _v\d+$ pattern and
            // its methods are called through reflection.
            var handlerType = typeof(CalverelFiles).Assembly.GetType("Calverel.Common.MalformedExtensionHandler");
            var handler = Activator.CreateInstance(handlerType, @"_v\d+$");
            Func<string, string, bool> call = (method, path) => (bool)handlerType.GetMethod(method).Invoke(handler, new object[] { path });
            var folder = Repo.NewFolder();
            var malformed = Path.Combine(folder, "r.pdf_v2.calverel");
            File.WriteAllText(malformed, "a");
            File.WriteAllText(Path.Combine(folder, "r_v2.pdf.calverel"), "b");
            // Only a name whose version suffix follows the real extension needs processing; the
            // already-correct r_v2.pdf.calverel does not.
            Assert.True(call("DoesFileRequirePostProcessing", malformed));
            Assert.False(call("DoesFileRequirePostProcessing", Path.Combine(folder, "r_v2.pdf.calverel")));
            // The repaired name r_v2.pdf.calverel is taken, so the file is expected under r_v2
            // (1).pdf.calverel with its original content "a".
            Assert.True(call("PostProcessFile", malformed));
            Assert.Equal("a", File.ReadAllText(Path.Combine(folder, "r_v2 (1).pdf.calverel")));
        }

        [Fact]
        public void CachedFilesAreReferenceCounted()
        {
            var secure = "/secure/report.pdf.calverel";
            var cached = FilesCache.CalcCachePathForFile(secure);
            File.WriteAllText(cached, "clear");
            // Add counts as one reference and RegisterReference adds a second, so the first
            // UnregisterReference returns false (one left) and the second true (none left).
            FilesCache.Instance.Add(secure, cached);
            FilesCache.Instance.RegisterReference(secure);

            Assert.Equal(cached, FilesCache.Instance.GetCachedPathForFile(secure));
            Assert.Equal(secure, FilesCache.Instance.GetSecurePathForCachedPath(cached));
            Assert.False(FilesCache.Instance.UnregisterReference(secure));
            Assert.True(FilesCache.Instance.UnregisterReference(secure));
            // Delete removes both the entry and the decrypted copy on disk.
            Assert.True(FilesCache.Instance.Delete(secure));
            Assert.False(File.Exists(cached));
            Assert.False(FilesCache.Instance.Contains(secure));

            // A folder renamed, then a file in it renamed by case only, keeps its copy and count.
            Directory.CreateDirectory(FilesCache.CalcCachePathForFile("/secure/dir"));
            File.WriteAllText(Path.Combine(FilesCache.CalcCachePathForFile("/secure/dir"), "part"), "");
            File.WriteAllText(FilesCache.CalcCachePathForFile(secure), "clear");
            FilesCache.Instance.Add("/secure/dir/report.pdf.calverel", cached);
            // Renaming the secure folder is expected to move its cache folder too, with the file
            // inside it.
            FilesCache.Instance.AdjustCacheToDirectoryRename("/secure/dir", "/secure/dir2");
            Assert.True(Directory.Exists(FilesCache.CalcCachePathForFile("/secure/dir2")));
            // A rename that changes only letter case keeps the same cached path and the single
            // reference from Add, so one unregister reaches zero.
            FilesCache.Instance.RenameEncryptedPath("/secure/dir2/report.pdf.calverel", "/secure/dir2/Report.pdf.calverel");
            Assert.Equal(cached, FilesCache.Instance.GetCachedPathForFile("/secure/dir2/Report.pdf.calverel"));
            Assert.True(FilesCache.Instance.UnregisterReference("/secure/dir2/Report.pdf.calverel"));
            FilesCache.Instance.Remove("/secure/dir2/Report.pdf.calverel");
        }

        [Fact]
        public void KeysGoThroughTheQueueToTheCache()
        {
            // The true argument sends the key through the queue: it is readable from memory at
            // once but reaches the database later, so the loop below polls up to 50 times at 100
            // ms, about five seconds.
            KeysCache.Add(new EncryptionKeyEntry { Fingerprint = "queued", EncryptionKey = "{\"k\": 1}" }, true);
            Assert.Equal("{\"k\": 1}", KeysCache.GetKeyForFile("queued"));
            var stored = new Dictionary<string, string>();
            for (var i = 0; i < 50 && !stored.ContainsKey("queued"); i++)
            {
                Thread.Sleep(100);
                CacheManager.Instance.GetEncryptionKeysFromCache(stored);
            }
            Assert.True(stored.ContainsKey("queued"));

            // Removal is checked right away in both memory and database, with no polling.
            KeysCache.Remove("queued");
            stored.Clear();
            CacheManager.Instance.GetEncryptionKeysFromCache(stored);
            Assert.Null(KeysCache.GetKeyForFile("queued"));
            Assert.False(stored.ContainsKey("queued"));
        }

        [Fact]
        public void AutoLogoffLocksAfterInactivityAndUnlocks()
        {
            var changes = new List<string>();
            var prompts = new List<AccessManager.AccessType>();
            // Both delegates record their calls so the test can check the exact sequence of lock
            // changes and unlock prompts.
            AccessManager.AppStateHasChanged = (type, locked) => changes.Add(type + " " + locked);
            CalverelUnlocker.SetPromptToUnlockDelegate((type, priority) => prompts.Add(type));
            CommonSetup.SignIn(autoLogoff: "300");
            AutoLogoff.Timeout = 300;
            AccessManager.Unlock();
            // Drops the changes recorded during sign-in and the first unlock, so only the logoff
            // cycle is compared.
            changes.Clear();
            // Six minutes without activity, then the one-minute timer ticks.
            const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;
            // Moving the private last-activity time back six minutes, past the 300-second timeout,
            // and invoking the private timer callback directly avoids waiting for the real timer.
            typeof(AutoLogoff).GetField("_lastOperation", hidden).SetValue(null, DateTime.Now.AddMinutes(-6));
            typeof(AutoLogoff).GetMethod("TimerCallback", hidden).Invoke(null, new object[] { null });

            Assert.Equal(AutoLogoff.State.Locked, AutoLogoff.CurrentState);
            Assert.True(AutoLogoff.IsLoggedOff);
            // The locked state is also written to the user record under the reserved field, as the
            // string "True".
            Assert.Equal("True", UsersCache.GetValue(UsersCache.AutoLogoffReservedField));
            AccessManager.Unlock();
            Assert.False(AutoLogoff.IsLoggedOff);
            // Exactly one lock and one unlock notification are expected, in that order, and a
            // single prompt for the AutoLogoff access type.
            Assert.Equal(new[] { "AutoLogoff True", "AutoLogoff False" }, changes);
            Assert.Equal(AccessManager.AccessType.AutoLogoff, Assert.Single(prompts));
            Assert.False(CalverelUnlocker.ShowUnlockScreen(AccessManager.AccessType.AutoLogoff));
            // 21600 seconds is 6 hours, which TimeoutString renders as "6 hours".
            AutoLogoff.Timeout = 21600;
            Assert.Equal("6 hours", AutoLogoff.TimeoutString);
        }

        [Fact]
        public void OfflineAccessFollowsTheCachedTimes()
        {
            CommonSetup.SignIn(lifetime: "3600");
            Assert.Equal(CalverelOfflineAccess.State.Online, CalverelOfflineAccess.GetCurrentState());
            // Opening a file while online moves to OutsideWorkingHours, and unlocking the cache
            // then moves to Offline; the expected states depend on this order of calls.
            CalverelOfflineAccess.UserHasOpenedAFile();
            Assert.Equal(CalverelOfflineAccess.State.OutsideWorkingHours, CalverelOfflineAccess.GetCurrentState());
            CalverelOfflineAccess.UserHasUnlockedCache();
            Assert.Equal(CalverelOfflineAccess.State.Offline, CalverelOfflineAccess.GetCurrentState());
            // An offline start two hours back (7200 seconds) exceeds the 3600 given as lifetime at
            // sign-in, so access is expected to be blocked.
            UsersCache.SetValue(UsersCache.OfflineStartDate, DateTime.Now.AddHours(-2).ToString("o"));
            Assert.Equal(CalverelOfflineAccess.State.TooMuchTimeOfflineBlocked, CalverelOfflineAccess.GetCurrentState());
            // Going online returns the state to Online whatever the offline time.
            CalverelOfflineAccess.UserIsOnline();
            Assert.Equal(CalverelOfflineAccess.State.Online, CalverelOfflineAccess.GetCurrentState());
        }

        [Fact]
        public void MessagesForResults()
        {
            Assert.Equal("The email or password you entered is incorrect.", CalverelMessage.MessageForResult(CalverelResult.InvalidUserNameOrPassword).Content);
            // A code with no specific message is expected to yield text containing the number
            // itself.
            Assert.Contains("40399", CalverelMessage.MessageForResult(40399).Content);

            var shown = new List<string>();
            // The delegate replaces the real message box, capturing title and text and answering
            // OK, so ShowBox returns without user input.
            InitLibrary.MessageBox((text, name, title, button) => { shown.Add(title + ": " + text); return CalverelMessageBox.DialogResult.OK; }, null, null);
            CalverelMessageBox.ShowBox(CalverelResult.DeviceBlocked, false, null);
            // The title for DeviceBlocked is expected to be "Device Blocked".
            Assert.StartsWith("Device Blocked: ", shown.Single());
        }
    }
}
