/*
 * Runs the UpdateHelper entry point against per-service SDDL text files kept in a fresh folder,
 * with the stubs/sc directory put first on PATH. Each test seeds a file, runs the helper with
 * arguments, and then checks the exit code and the file contents.
 */
using System;
using System.IO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The environment variables set below are process-wide, and xUnit runs tests in one collection
    /// one at a time, so the tests do not clash.
    /// </summary>
    [Collection("sc")]
    public class UpdateHelperTests
    {
        private const string Sid = "S-1-5-21-1-2-3-1001";
        private const string Dacl = "D:(A;;CCLCSWRPWPDTLOCRRC;;;SY)(A;;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;BA)";
        private const string Sacl = "S:(AU;FA;CCDCLCSWRPWPDTLOCRSDRCWDWO;;;WD)";
        private readonly string state = Repo.NewFolder();

        public UpdateHelperTests()
        {
            Environment.SetEnvironmentVariable("SC_STATE_DIR", state);
            var sc = Path.Combine(Repo.Root, "stubs", "sc");
            var path = Environment.GetEnvironmentVariable("PATH");
            // The constructor runs once per test, so this check stops PATH from gaining the stub
            // folder again on every run.
            if (!path.StartsWith(sc))
            {
                Environment.SetEnvironmentVariable("PATH", sc + Path.PathSeparator + path);
            }
        }

        /// <summary>
        /// Writes name.sddl into the state folder and returns the name, so the call can sit inline
        /// in an argument list.
        /// </summary>
        private string Service(string name, string sddl)
        {
            File.WriteAllText(Path.Combine(state, name + ".sddl"), sddl);
            return name;
        }

        private string Sddl(string name) => File.ReadAllText(Path.Combine(state, name + ".sddl"));

        private static int Run(params string[] args) => Repo.RunMain("UpdateHelper", args);

        [Fact]
        public void GrantsAndRemovesRights()
        {
            Assert.Equal(0, Run("/sp", "/sn", Service("plain", Dacl), "/user", Sid));
            Assert.Equal(Dacl + "(A;;RPWPLO;;;" + Sid + ")", Sddl("plain"));

            Assert.Equal(0, Run("/sp", "/sn", Service("audited", Dacl + Sacl), "/user", Sid));
            // The granted ACE goes at the end of the DACL, ahead of the SACL, which stays
            // untouched.
            Assert.Equal(Dacl + "(A;;RPWPLO;;;" + Sid + ")" + Sacl, Sddl("audited"));

            Assert.Equal(0, Run("/u", "/sp", "/user", Sid, "/sn", "audited"));
            Assert.Equal(Dacl + Sacl, Sddl("audited"));
        }

        [Fact]
        public void NothingToChangeLeavesSddl()
        {
            var granted = Dacl + "(A;;RPWPLO;;;" + Sid + ")";
            Assert.Equal(0, Run("/sp", "/sn", Service("granted", granted), "/user", Sid));
            // Removing an ACE that is absent still succeeds and changes nothing.
            Assert.Equal(0, Run("/sp", "/u", "/sn", Service("bare", Dacl), "/user", Sid));
            Assert.Equal(granted, Sddl("granted"));
            Assert.Equal(Dacl, Sddl("bare"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("/sn svc /user S-1-5-21-1-2-3-1001")]
        [InlineData("/sp /user S-1-5-21-1-2-3-1001")]
        [InlineData("/sp /sn svc")]
        [InlineData("/sp /sp /sn svc /user S-1-5-21-1-2-3-1001")]
        [InlineData("/sp /sn svc /user")]
        [InlineData("/sp /sn svc /user S-1-5-21-1-2-3-1001 /x")]
        public void BadCommandLinesFail(string commandLine)
        {
            Service("svc", Dacl);
            // Splitting the empty string with RemoveEmptyEntries gives no arguments at all; every
            // case must exit with 1 and leave the file as seeded.
            Assert.Equal(1, Run(commandLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)));
            Assert.Equal(Dacl, Sddl("svc"));
        }

        [Fact]
        public void UnknownServiceFails()
        {
            Assert.Equal(1, Run("/sp", "/sn", "missing", "/user", Sid));
        }
    }
}
