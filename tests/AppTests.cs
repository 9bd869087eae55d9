/*
 * Boots the app on a Phone for each test and checks the screen text that each command prints back.
 * Most tests share the class fixture's server, and any that edit its data file undo the edit in a
 * finally block. Tests that stop a server or change team settings start their own ServerProcess
 * instead. Encrypt makes .calverel files through the Common library, outside the phone. Passing a
 * finished Phone's Data folder to a new Phone boots the app again on the same saved state.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Calverel.Common;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>The app's jobs, run on the device against the API server stand-in.</summary>
    [Collection("common")]
    public class AppTests : IClassFixture<ServerProcess>
    {
        /// <summary>
        /// One instance is shared by every test in this class, so anything a test writes into its
        /// data file is seen by the tests that run after it unless undone.
        /// </summary>
        private readonly ServerProcess server;

        public AppTests(CommonSetup setup, ServerProcess server)
        {
            this.server = server;
        }

        /// <summary>A .calverel file that a user of the given account encrypted through Common.</summary>
        private static string Encrypt(ServerProcess on, string user, string name = "report.txt")
        {
            // Common's request addresses are static, so this call decides which server the login,
            // the user data and the key wrapping below talk to, and they stay pointed there after
            // it returns. Server.Program unwraps a file key only for users of the file's team, so
            // a file made here opens only for accounts in the same team as user.
            CalverelRequest.BaseUri = CalverelRequest.CloudUri = on.Url;
            UsersCache.RemoveUser();
            APIHelper.Login(new CalverelUser { UserName = user, Password = "Secret123" });
            APIHelper.GetUserData(user);
            // The plain file goes into a fresh folder and is deleted once encrypted, so only
            // NAME.calverel remains, for example FOLDER/report.txt.calverel, which the tests later
            // expect the app to open as report.txt.
            var clean = Path.Combine(Repo.NewFolder(), name);
            File.WriteAllText(clean, "figures for " + user);
            string keyJson, fingerprint;
            Assert.True(CalverelCryptor.EncryptCleanPathToSecurePath(clean, clean + ".calverel", out keyJson, out fingerprint));
            File.Delete(clean);
            return clean + ".calverel";
        }

        /// <summary>Changes the server's data file, as its operator would.</summary>
        private static void Edit(ServerProcess server, System.Action<JObject> change)
        {
            // Rewrites the whole data file. The tests that call this rely on the running server
            // picking up the change on its next request, with no restart.
            var data = JObject.Parse(File.ReadAllText(server.DataFile));
            change(data);
            File.WriteAllText(server.DataFile, data.ToString());
        }

        /// <summary>
        /// A fresh Phone boots the app before any command, so Screen already holds the launcher
        /// shortcut broadcast, the empty sign-in form and the KeyService that the app starts and
        /// binds.
        /// </summary>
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

        /// <summary>
        /// The checks follow the app's order: an empty email, then a name with no @, then an empty
        /// password, then a wrong password that only the server can reject. Each error dialog has
        /// to be dismissed before the next command reaches the form. A good sign-in lands on the
        /// account screen with the lock notification and the welcome dialog, which has no Dropbox
        /// button because no Dropbox package is installed. Signing out keeps the email and removes
        /// the notification.
        /// </summary>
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
            // A correct password for this account leads to the code screen instead of the account
            // screen. Returning to sign-in and signing in again reaches the same screen. Resend
            // leaves its button in place.
            using (var phone = new Phone(server.Url))
            {
                Assert.Contains("activity: TwoFactorAuthenticationActivity", phone.SignIn("otp@example.com"));
                Assert.Contains("activity: SignInActivity", phone.Do("click returnToSignInScreenButton"));
                phone.SignIn("otp@example.com");

                Assert.Contains("textCodeButton Button \"Resend code\"", phone.Do("click textCodeButton"));
                Assert.Contains("verifyButton Button \"Verify\" (disabled)", phone.Do("type tokenField 123456"));
                // Verify is disabled with six digits typed and enabled with seven. Stripping \r
                // and requiring \n straight after "Verify" shows that the line has no "(disabled)"
                // suffix.
                Assert.Contains("verifyButton Button \"Verify\"\n", phone.Do("type tokenField 7654321").Replace("\r", ""));
                // A wrong seven-digit code clears the field and shows the error, and 1234567 then
                // signs in.
                var bad = phone.Do("click verifyButton");
                Assert.Contains("The verification code you entered is invalid. Please try again.", bad);
                Assert.Contains("tokenField EditText \"\"", bad);
                phone.Do("press Dismiss");
                phone.Do("type tokenField 1234567");
                Assert.Contains("accountEmailField TextView \"otp@example.com\"", phone.Do("click verifyButton"));
            }
        }

        [Fact]
        public void SingleSignOnWithAndWithoutToken()
        {
            // Signing in to this account opens, in the Viewer, the login URL that the server hands
            // out, with the @ escaped as %40. The app's callback link without an sso_token fails
            // with Access Denied and returns to sign-in. With a token, the sign-in goes on to
            // creating a PIN.
            using (var phone = new Phone(server.Url))
            {
                Assert.Contains("[Viewer] opened " + server.Url + "/sso/login?username=sso%40example.com", phone.SignIn("sso@example.com", "x"));
                var denied = phone.Do("view com.calverel.calverel://sso/login");
                Assert.Contains("dialog: Access Denied", denied);
                Assert.Contains("Single sign-on authentication failed. Please try again.", denied);
                Assert.Contains("activity: SignInActivity", phone.Do("press Dismiss"));

                phone.SignIn("sso@example.com", "x");
                var pin = phone.Do("view com.calverel.calverel://sso/login?sso_token=sso-token-1");
                Assert.Contains("activity: PinCodeActivity", pin);
                Assert.Contains("Create a 4-digit PIN for this device.", pin);
            }
        }

        [Fact]
        public void PinIsSetConfirmedEnteredAndChanged()
        {
            // Turns on pin_required for the first account in the data file, which the assertions
            // below take to be ann. The finally block removes it again, so later tests on the
            // shared server are not asked for a PIN.
            Edit(server, accounts => accounts["accounts"][0]["pin_required"] = "true");
            // data is declared outside the using blocks so that the saved app folder outlives the
            // first phone and can be booted twice more.
            string data;
            try
            {
                using (var phone = new Phone(server.Url))
                {
                    // PIN entry needs no button: typing four digits submits them. A mismatched
                    // confirmation goes back to the create step rather than the confirm step, so
                    // 1234 is then typed twice.
                    Assert.Contains("Create a 4-digit PIN for this device.", phone.SignIn("ann@example.com"));
                    Assert.Contains("Confirm your new 4-digit PIN.", phone.Do("type pinCodeField 1234"));
                    Assert.Contains("dialog: PINs Do Not Match", phone.Do("type pinCodeField 1243"));
                    Assert.Contains("Create a 4-digit PIN for this device.", phone.Do("press Dismiss"));
                    phone.Do("type pinCodeField 1234");
                    Assert.Contains("activity: AccountActivity", phone.Do("type pinCodeField 1234"));
                    data = phone.Data;
                }
                // Booting on the saved folder asks for the PIN first. The am start extras open the
                // change flow, which wants the old PIN before creating a new one, here 5678.
                using (var phone = new Phone(server.Url, data))
                {
                    Assert.Contains("Please enter your PIN to unlock Calverel.", phone.Screen);
                    Assert.Contains("dialog: Incorrect PIN", phone.Do("type pinCodeField 9999"));
                    phone.Do("press Dismiss");
                    Assert.Contains("activity: AccountActivity", phone.Do("type pinCodeField 1234"));

                    Assert.Contains("To change your PIN, you must first enter your old 4-digit PIN.", phone.Do("am start PinCodeActivity type=2 is_start=true"));
                    Assert.Contains("dialog: Incorrect PIN", phone.Do("type pinCodeField 9999"));
                    phone.Do("press Dismiss");
                    Assert.Contains("Create a 4-digit PIN for this device.", phone.Do("type pinCodeField 1234"));
                    phone.Do("type pinCodeField 5678");
                    Assert.Contains("activity: AccountActivity", phone.Do("type pinCodeField 5678"));
                }
                // A third boot shows that the change was saved: the old 1234 is rejected and 5678
                // unlocks.
                using (var phone = new Phone(server.Url, data))
                {
                    Assert.Contains("dialog: Incorrect PIN", phone.Do("type pinCodeField 1234"));
                    phone.Do("press Dismiss");
                    Assert.Contains("activity: AccountActivity", phone.Do("type pinCodeField 5678"));
                }
            }
            finally
            {
                Edit(server, accounts => ((JObject)accounts["accounts"][0]).Remove("pin_required"));
            }
        }

        [Fact]
        public void RestartAsksForThePassword()
        {
            // Each Phone here boots on the same saved folder, so each session starts from what the
            // one before left. A restart after sign-in asks for the password; a wrong one fails,
            // and Secret123 restores the account screen and the notification.
            string data;
            using (var phone = new Phone(server.Url))
            {
                phone.SignIn("ann@example.com");
                data = phone.Data;
            }
            using (var phone = new Phone(server.Url, data))
            {
                Assert.Contains("dialog: Password Required", phone.Screen);
                phone.Do("type dialog wrong");
                Assert.Contains("dialog: Authentication Failed", phone.Do("press Submit"));
                phone.Do("type dialog Secret123");
                var account = phone.Do("press Submit");
                Assert.Contains("accountEmailField TextView \"ann@example.com\"", account);
                Assert.Contains("notification: Calverel: Touch to lock your account.", account);
            }
            // Pressing Sign Out on the password dialog ends the signed-in state, so the fourth
            // boot goes straight to the sign-in form with no dialog.
            using (var phone = new Phone(server.Url, data))
            {
                var signIn = phone.Do("press Sign Out");
                Assert.Contains("signInEmailField EditText \"ann@example.com\"", signIn);
            }
            using (var phone = new Phone(server.Url, data))
            {
                Assert.Contains("activity: SignInActivity", phone.Screen);
                Assert.DoesNotContain("dialog:", phone.Screen);
            }
        }

        [Fact]
        public void WelcomeOffersDropboxWhenInstalled()
        {
            // The extra argument matches the device's --install option and marks Dropbox as
            // installed. The welcome dialog then gains an Open Dropbox button that launches that
            // package, and Back returns to the app without showing the welcome again.
            using (var phone = new Phone(server.Url, null, "--install com.dropbox.android"))
            {
                var welcome = phone.SignIn("ann@example.com");
                Assert.Contains("Would you like to open Dropbox now?", welcome);
                Assert.Contains("[Dismiss] [Open Dropbox]", welcome);
                Assert.Contains("[com.dropbox.android] opened com.dropbox.android", phone.Do("press Open Dropbox"));
                Assert.DoesNotContain("dialog: Welcome", phone.Do("back"));
            }
        }

        [Fact]
        public void PasswordChangedOnTheServerShowsTheLoginScreen()
        {
            using (var phone = new Phone(server.Url))
            {
                phone.SignIn("ann@example.com");
                phone.Do("press Dismiss");
                // A nonzero pwd_changed_time tells the app that the password was changed on the
                // server after this sign-in. The next screen, reached by Back, must be the sign-in
                // form with the password cleared and the notification gone. The finally block
                // removes the field, so the account goes back to the default the server reports
                // when it is absent.
                Edit(server, data => data["accounts"][0]["pwd_changed_time"] = "1700000000");
                try
                {
                    var signIn = phone.Do("back");
                    Assert.Contains("activity: SignInActivity", signIn);
                    Assert.Contains("signInPasswordField EditText \"\"", signIn);
                    Assert.DoesNotContain("notification:", signIn);
                }
                finally
                {
                    Edit(server, data => ((JObject)data["accounts"][0]).Remove("pwd_changed_time"));
                }
            }
        }

        [Fact]
        public void OpensFilesFromFileAndContentIntents()
        {
            var file = Encrypt(server, "ann@example.com");
            using (var phone = new Phone(server.Url))
            {
                phone.SignIn("ann@example.com");
                phone.Do("press Dismiss");
                var opened = phone.Do("view file://" + file);
                Assert.Contains("[Viewer] opened file://" + Path.Combine(phone.Data, "files", "calverel", "l", "report.txt"), opened);
                Assert.Contains("[Viewer] figures for ann@example.com", opened);
                Assert.Contains("app: Viewer", opened);
                opened = phone.Do("view content://downloads" + file);
                Assert.Contains("[Viewer] figures for ann@example.com", opened);
            }
        }

        [Fact]
        public void FileWaitsForSignIn()
        {
            // Viewing a file before signing in keeps the request. After OK and a sign-in, the file
            // opens without being viewed again.
            var file = Encrypt(server, "ann@example.com");
            using (var phone = new Phone(server.Url))
            {
                var required = phone.Do("view file://" + file);
                Assert.Contains("dialog: Sign In Required", required);
                Assert.Contains("Please sign into Calverel in order to open the requested file.", required);
                phone.Do("press OK");
                Assert.Contains("[Viewer] figures for ann@example.com", phone.SignIn("ann@example.com"));
            }
        }

        [Fact]
        public void FileErrorsShowTheirMessages()
        {
            // own serves this test alone, so it can be stopped halfway. otherTeams, made for bob
            // on own, is expected to be refused as another team's file. otherServers was made on
            // the shared server, and own is expected to answer its key request with a server
            // error. After own stops, a file not opened before fails as unreachable. A .txt file
            // ends the app altogether, so Ended is true.
            using (var own = new ServerProcess())
            {
                var file = Encrypt(own, "ann@example.com");
                var otherTeams = Encrypt(own, "bob@example.com");
                var otherServers = Encrypt(server, "ann@example.com");
                var plain = Path.Combine(Repo.NewFolder(), "notes.txt");
                File.WriteAllText(plain, "plain text");
                using (var phone = new Phone(own.Url))
                {
                    phone.SignIn("ann@example.com");
                    phone.Do("press Dismiss");
                    Assert.Contains("You do not have permission to open this file.", phone.Do("view file://" + otherTeams));
                    phone.Do("press Dismiss");
                    Assert.Contains("The server had a problem. Please try again later.", phone.Do("view file://" + otherServers));
                    phone.Do("press Dismiss");
                    own.Dispose();
                    Assert.Contains("Calverel could not reach the server for authentication at the moment.", phone.Do("view file://" + file));
                    phone.Do("press Dismiss");
                    Assert.Contains("Calverel has stopped: Calverel doesn't handle files of type .txt", phone.Do("view content://downloads" + plain));
                    Assert.True(phone.Ended);
                }
            }
        }

        [Fact]
        public void OfflineAccessLastsTheCacheLifetime()
        {
            using (var own = new ServerProcess())
            {
                // The limit is set before any file key is requested, so the server reports it
                // along with the key. Read as seconds, 36 / 3600 gives the 0.01 hours in the
                // dialog. The view after own stops works from what the first view cached, and
                // waiting 37 seconds takes the phone one second past the limit.
                Edit(own, data => data["teams"]["team-1"]["cache_lifetime"] = "36");
                var file = Encrypt(own, "ann@example.com");
                using (var phone = new Phone(own.Url))
                {
                    phone.SignIn("ann@example.com");
                    phone.Do("press Dismiss");
                    Assert.Contains("[Viewer] figures for ann@example.com", phone.Do("view file://" + file));
                    own.Dispose();
                    Assert.Contains("[Viewer] figures for ann@example.com", phone.Do("view file://" + file));
                    phone.Do("wait 37");
                    var blocked = phone.Do("view file://" + file);
                    Assert.Contains("dialog: Offline Access Unavailable", blocked);
                    Assert.Contains("Offline access is limited to 0.01 hours.", blocked);
                }
            }
        }

        [Fact]
        public void AutoLogoffAsksForThePasswordBeforeOpening()
        {
            using (var own = new ServerProcess())
            {
                // Sets an auto-logoff timeout for team-1 on own, then lets 61 seconds pass with no
                // input, after which opening a file asks for the password first. A wrong password
                // offers Cancel and Try Again. After the right one, the file that was asked for
                // opens without being viewed again.
                Edit(own, data => data["teams"]["team-1"]["auto_logoff_timeout"] = "1");
                var file = Encrypt(own, "ann@example.com");
                using (var phone = new Phone(own.Url))
                {
                    phone.SignIn("ann@example.com");
                    phone.Do("press Dismiss");
                    phone.Do("wait 61");
                    var prompt = phone.Do("view file://" + file);
                    Assert.Contains("dialog: Password Required", prompt);
                    Assert.Contains("Calverel has been inactive for over 0.02 minute(s). Please type in your password to unlock.", prompt);
                    phone.Do("type dialog wrong");
                    Assert.Contains("[Cancel] [Try Again]", phone.Do("press Submit"));
                    phone.Do("press Try Again");
                    phone.Do("type dialog Secret123");
                    Assert.Contains("[Viewer] figures for ann@example.com", phone.Do("press Submit"));
                }
            }
        }

        [Fact]
        public void NotificationLocksTheApp()
        {
            // Touching the notification kills the app. Its saved state then boots to the password
            // dialog rather than the account screen.
            string data;
            using (var phone = new Phone(server.Url))
            {
                Assert.Contains("notification: Calverel: Touch to lock your account.", phone.SignIn("ann@example.com"));
                Assert.Contains("killed", phone.Do("notification"));
                Assert.True(phone.Ended);
                data = phone.Data;
            }
            using (var phone = new Phone(server.Url, data))
            {
                Assert.Contains("dialog: Password Required", phone.Screen);
            }
        }

        [Fact]
        public void FileAssociationWarningAndFix()
        {
            // The device starts with com.other.viewer as the default app for .calverel files,
            // which the app reports after sign-in. Open Settings shows that package's settings
            // page. After "default none" clears the default, the app shows Settings Fixed when
            // Back brings it to the front.
            using (var phone = new Phone(server.Url, null, "--default-calverel com.other.viewer"))
            {
                var warning = phone.SignIn("ann@example.com");
                Assert.Contains("dialog: Settings Error", warning);
                Assert.Contains("com.other.viewer is interfering with Calverel.", warning);
                Assert.Contains("[Settings] opened package:com.other.viewer", phone.Do("press Open Settings"));
                phone.Do("default none");
                Assert.Contains("dialog: Settings Fixed", phone.Do("back"));
            }
        }

        [Fact]
        public void BlockedDeviceIsSignedOut()
        {
            // The first view leaves a decrypted copy in the app's folder. The device id is read
            // from the shared preferences entry whose name attribute is udid, then put on the
            // server's blocked list. Server.Program then refuses the next signed request with
            // device blocked. The app must then sign out, show Device Blocked, drop the
            // notification and delete the copy.
            var file = Encrypt(server, "ann@example.com");
            using (var phone = new Phone(server.Url))
            {
                phone.SignIn("ann@example.com");
                phone.Do("press Dismiss");
                var copy = Path.Combine(phone.Data, "files", "calverel", "l", "report.txt");
                Assert.Contains("[Viewer] opened file://" + copy, phone.Do("view file://" + file));
                var udid = XElement.Load(Path.Combine(phone.Data, "shared_prefs", "com.calverel.calverel_preferences.xml")).Elements().First(e => (string)e.Attribute("name") == "udid").Value;
                Edit(server, data => data["blocked_devices"] = new JArray(udid));
                try
                {
                    var blocked = phone.Do("view file://" + file);
                    Assert.Contains("activity: SignInActivity", blocked);
                    Assert.Contains("dialog: Device Blocked", blocked);
                    Assert.DoesNotContain("notification:", blocked);
                    Assert.False(File.Exists(copy));
                }
                finally
                {
                    // Sets an empty array rather than removing the key, because Server.Program
                    // reads blocked_devices on each sign-in and each signed request.
                    Edit(server, data => data["blocked_devices"] = new JArray());
                }
            }
        }
    }
}
