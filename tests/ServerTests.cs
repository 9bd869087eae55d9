/*
 * Starts the API server stub as a separate process on a free loopback port, working on its own
 * copy of the accounts data, and points CalverelRequest at it. The tests then call the library's
 * APIHelper, CalverelFiles and cache classes against that server. They cover password, two-factor
 * and single sign-on login, opening encrypted files both online and offline after the server is
 * killed, and device blocking done by editing the data file while the server runs. The server
 * fixture is shared by the whole class, so tests that stop it or edit its data restore it in a
 * finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calverel.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The API server stand-in on a free loopback port, with a copy of its accounts file.</summary>
    public sealed class ServerProcess : IDisposable
    {
        /// <summary>
        /// The stub keeps each team's RSA keys in keys/ beside this file. Restarting on the same
        /// file therefore reuses the same keys.
        /// </summary>
        public readonly string DataFile = Path.Combine(Repo.NewFolder(), "accounts.json");
        private readonly int port;
        private Process process;

        public string Url => "http://127.0.0.1:" + port;

        public ServerProcess()
        {
            File.Copy(Path.Combine(Repo.Root, "stubs", "Server", "accounts.json"), DataFile);
            // Binding to port 0 makes the operating system pick a free port. The listener is
            // stopped right away so the server can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start();
            // Sets both the base and the cloud address, so every library request goes to this
            // server.
            CalverelRequest.BaseUri = CalverelRequest.CloudUri = Url;
        }

        public void Start()
        {
            process = Process.Start(new ProcessStartInfo("mono", string.Format("Server.exe {0} \"{1}\"", port, DataFile))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // The server prints its first line only after it starts listening and has made every
            // team's key. Reading that line therefore waits until the server is ready.
            process.StandardOutput.ReadLine();
            // Reads the rest of the output in the background so the server's per-request logging
            // never blocks on a full pipe.
            new Thread(() => process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            // Also called in the middle of a test to take the server offline. Start brings it back
            // on the same port and data file.
            if (!process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
        }
    }

    [Collection("common")]
    public class ServerTests : IClassFixture<ServerProcess>
    {
        private readonly CommonSetup setup;
        private readonly ServerProcess server;

        /// <summary>
        /// Runs before each test. It clears the signed-in user and the cached file keys, and makes
        /// every message box answer OK.
        /// </summary>
        public ServerTests(CommonSetup setup, ServerProcess server)
        {
            this.setup = setup;
            this.server = server;
            UsersCache.RemoveUser();
            KeysCache.Clear();
            InitLibrary.MessageBox((text, name, title, button) => CalverelMessageBox.DialogResult.OK, null, null);
        }

        /// <summary>
        /// Login, user data, then unlock. A WebException is turned into a result code by
        /// HandleWebException, while any other exception fails the test.
        /// </summary>
        private static int SignIn(CalverelUser user)
        {
            try
            {
                APIHelper.Login(user);
                APIHelper.GetUserData(user.UserName);
                AccessManager.Unlock();
                return CalverelResult.Success;
            }
            catch (WebException e)
            {
                return CalverelRequest.HandleWebException(e);
            }
        }

        private static CalverelUser User(string name, string password = "Secret123") => new CalverelUser { UserName = name, Password = password };

        [Fact]
        public void SignInWithPasswordTwoFactorAndSingleSignOn()
        {
            // The stub rejects a wrong password with 401, which the test expects to map to
            // InvalidUserNameOrPassword.
            Assert.Equal(CalverelResult.InvalidUserNameOrPassword, SignIn(User("ann@example.com", "wrong")));
            Assert.False(UsersCache.IsLoggedIn);

            var otp = User("otp@example.com");
            // The stub answers 24 when no two-factor code is sent and 25 when the code is wrong.
            // On send_code it prints the code to its console and returns an empty body.
            Assert.Equal(CalverelResult.TwoFactorTokenRequired, SignIn(otp));
            Assert.Equal(CalverelResult.Success, APIHelper.RequestToSendOtpCode(otp));
            otp.TwoFactorToken = "7654321";
            Assert.Equal(CalverelResult.TwoFactorInvalidToken, SignIn(otp));
            otp.TwoFactorToken = "1234567";
            Assert.Equal(CalverelResult.Success, SignIn(otp));

            var sso = User("sso@example.com", "not used");
            // The stub gives 28 until the SSO flag is sent. After that, the password field must
            // hold the account's SSO token.
            Assert.Equal(CalverelResult.SingleSignOnRequired, SignIn(sso));
            Assert.Equal(CalverelResult.Success, APIHelper.SetSingleSignOnWebPageForUser(sso));
            Assert.Contains("/sso/login?username=sso%40example.com", sso.SingleSignOnWebPage);
            sso.SingleSignOnEnabled = true;
            sso.Password = "sso-token-1";
            Assert.Equal(CalverelResult.Success, SignIn(sso));

            Assert.Equal(CalverelResult.Success, SignIn(User("ann@example.com")));
            Assert.True(UsersCache.IsLoggedIn);
            Assert.Equal("team-1", UsersCache.GetValue(UsersCache.Team));
            // 172800 is also the value the stub falls back to when the team has no cache_lifetime
            // setting.
            Assert.Equal("172800", UsersCache.GetValue(UsersCache.CacheLifetime));
            Assert.StartsWith("-----BEGIN PUBLIC KEY-----", UsersCache.GetValue(UsersCache.PublicKey));
        }

        /// <summary>
        /// Signs in as the given user and encrypts a new plain file to a .calverel file beside it.
        /// It checks that the metadata names that user and returns the encrypted path.
        /// </summary>
        private string Encrypt(string user)
        {
            Assert.Equal(CalverelResult.Success, SignIn(User(user)));
            var clean = Path.Combine(Repo.NewFolder(), "report.txt");
            File.WriteAllText(clean, "quarterly figures for " + user);
            string keyJson, fingerprint;
            Assert.True(CalverelCryptor.EncryptCleanPathToSecurePath(clean, clean + ".calverel", out keyJson, out fingerprint));
            Assert.Contains(user, CalverelCryptor.GetValueFromMetadata(clean + ".calverel", "calverel_user"));
            return clean + ".calverel";
        }

        [Fact]
        public void EncryptedFilesOpenForTheirTeamAndOffline()
        {
            var otherTeams = Encrypt("bob@example.com");
            var secure = Encrypt("ann@example.com");
            // The current user is now the second one signed in. The stub refuses a file of another
            // team with 403, which the test expects as NoPermission.
            Assert.Equal(CalverelResult.NoPermission, new CalverelFiles().OpenCalverelFile(otherTeams, CalverelFiles.CalverelAction.UNLOCK));

            var file = new CalverelFiles();
            Assert.Equal(CalverelResult.Success, file.OpenCalverelFile(secure, CalverelFiles.CalverelAction.UNLOCK));
            Assert.Equal("quarterly figures for ann@example.com", File.ReadAllText(file.targetFileName));
            // Only this file's key goes into the cache. It is then found again through the
            // fingerprint in the file header.
            file.WriteKeyToCache();
            string header;
            Assert.True(CalverelCryptor.GetHeaderJsonForFile(secure, out header));
            Assert.NotNull(KeysCache.GetKeyForFile(JObject.Parse(header)["fingerprint"].ToString()));

            // The finally block restarts the server so later tests in the class still have it.
            server.Dispose();
            try
            {
                File.Delete(file.targetFileName);
                // With the server down, the file opens from the cached key alone.
                Assert.Equal(CalverelResult.Success, new CalverelFiles().OpenCalverelFile(secure, CalverelFiles.CalverelAction.UNLOCK));
                Assert.True(File.Exists(file.targetFileName));
                Assert.Equal(CalverelOfflineAccess.State.OutsideWorkingHours, CalverelOfflineAccess.GetCurrentState());
                // No key was cached for the other team's file, so opening it has to reach the
                // server and fails with a connection error.
                Assert.Equal((int)CalverelMessage.ServerMessages.HTTP_CONNECTION_ERROR, new CalverelFiles().OpenCalverelFile(otherTeams, CalverelFiles.CalverelAction.UNLOCK));
            }
            finally
            {
                server.Start();
            }
        }

        [Fact]
        public void BlockedDeviceIsSignedOut()
        {
            var signedOut = new ManualResetEventSlim();
            // Calls Environment again, with a callback in the sixth slot that releases the wait
            // below.
            InitLibrary.Environment("Linux", "test-box", setup.Folder, "1.0", null, signedIn => signedOut.Set(), null, null);
            Assert.Equal(CalverelResult.Success, SignIn(User("ann@example.com")));
            var data = JObject.Parse(File.ReadAllText(server.DataFile));
            // The stub re-reads the data file on every request, so the block takes effect on the
            // next call for the device id udid-1 that CommonSetup registered.
            data["blocked_devices"] = new JArray("udid-1");
            File.WriteAllText(server.DataFile, data.ToString());
            try
            {
                Assert.Equal(CalverelResult.DeviceBlocked, SignIn(User("ann@example.com")));
                Assert.True(signedOut.Wait(10000));
                Assert.Null(UsersCache.GetValue(UsersCache.Username));
            }
            finally
            {
                // Clears the block in the shared data file so later tests can sign in.
                data["blocked_devices"] = new JArray();
                File.WriteAllText(server.DataFile, data.ToString());
            }
        }
    }
}
