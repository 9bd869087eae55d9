using System.IO;
using Calverel.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The app's jobs, run on the device against the API server stand-in.</summary>
    [Collection("common")]
    public class AppTests : IClassFixture<ServerProcess>
    {
        private readonly ServerProcess server;

        public AppTests(CommonSetup setup, ServerProcess server)
        {
            this.server = server;
        }

        /// <summary>Changes the server's data file, as its operator would.</summary>
        private static void Edit(ServerProcess server, System.Action<JObject> change)
        {
            var data = JObject.Parse(File.ReadAllText(server.DataFile));
            change(data);
            File.WriteAllText(server.DataFile, data.ToString());
        }

        [Fact]
        public void StartShowsTheSignInScreen()
        {
            using (var phone = new Phone(server.Url))
            {
                Assert.Contains("broadcast com.android.launcher.action.INSTALL_SHORTCUT: Calverel", phone.Screen);
                Assert.Contains("activity: SignInActivity", phone.Screen);
                Assert.Contains("signInEmailField EditText \"\" hint \"Email\"", phone.Screen);
                Assert.Contains("signInPasswordField EditText \"\" hint \"Password\"", phone.Screen);
                Assert.Contains("signInButton Button \"Sign In\"", phone.Screen);
                Assert.Contains("service: KeyService started bound", phone.Screen);
            }
        }

        [Fact]
        public void SignInChecksItsFieldsThenSignsIn()
        {
            using (var phone = new Phone(server.Url))
            {
                Assert.Contains("Please enter your email address.", phone.Do("click signInButton"));
                phone.Do("press Dismiss");
                Assert.Contains("Please enter a valid email address.", phone.SignIn("ann", ""));
                phone.Do("press Dismiss");
                Assert.Contains("Please enter your password.", phone.SignIn("ann@example.com", ""));
                phone.Do("press Dismiss");
                Assert.Contains("The email or password you entered is incorrect.", phone.SignIn("ann@example.com", "wrong"));
                phone.Do("press Dismiss");

                var account = phone.SignIn("ann@example.com");
                Assert.Contains("activity: AccountActivity", account);
                Assert.Contains("accountEmailField TextView \"ann@example.com\"", account);
                Assert.Contains("accountVersionField TextView \"1.0\"", account);
                Assert.Contains("dialog: Welcome to Calverel", account);
                Assert.DoesNotContain("Open Dropbox", account);
                Assert.Contains("notification: Calverel: Touch to lock your account.", account);

                phone.Do("press Dismiss");
                var signIn = phone.Do("click signOutButton");
                Assert.Contains("activity: SignInActivity", signIn);
                Assert.Contains("signInEmailField EditText \"ann@example.com\"", signIn);
                Assert.DoesNotContain("notification:", signIn);
            }
        }

        [Fact]
        public void TwoFactorSignIn()
        {
            using (var phone = new Phone(server.Url))
            {
                Assert.Contains("activity: TwoFactorAuthenticationActivity", phone.SignIn("otp@example.com"));
                Assert.Contains("activity: SignInActivity", phone.Do("click returnToSignInScreenButton"));
                phone.SignIn("otp@example.com");

                Assert.Contains("textCodeButton Button \"Resend code\"", phone.Do("click textCodeButton"));
                Assert.Contains("verifyButton Button \"Verify\" (disabled)", phone.Do("type tokenField 123456"));
                Assert.Contains("verifyButton Button \"Verify\"\n", phone.Do("type tokenField 7654321").Replace("\r", ""));
                var bad = phone.Do("click verifyButton");
                Assert.Contains("The verification code you entered is invalid. Please try again.", bad);
                Assert.Contains("tokenField EditText \"\"", bad);
                phone.Do("press Dismiss");
                phone.Do("type tokenField 1234567");
                Assert.Contains("accountEmailField TextView \"otp@example.com\"", phone.Do("click verifyButton"));
            }
        }
    }
}
