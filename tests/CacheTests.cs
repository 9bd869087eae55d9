/*
 * Exercises the SQLite-backed cache through CacheManager, UsersCache and CloudAccountsCache, then
 * reads the database file back with raw SQL to check what was actually stored. Each test writes
 * through the cache API and compares both the decoded values it gets back and the raw columns,
 * where stored strings are expected to carry an "enc:" prefix. The Column helper opens its own
 * connection per query, so it reads whatever file CacheManager.CacheFileName names at that moment.
 * The constructor clears the current user, so each test starts with no signed-in user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calverel.Common;
using Calverel.Common.Cache;
using Mono.Data.Sqlite;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Being in the "common" xUnit collection means these tests share one CommonSetup instance and
    /// do not run in parallel with other classes in that collection, which matters because they all
    /// touch the same static caches and database file.
    /// </summary>
    [Collection("common")]
    public class CacheTests
    {
        private readonly CommonSetup setup;

        public CacheTests(CommonSetup setup)
        {
            this.setup = setup;
            // xUnit builds a new instance for each test, so this runs before every test and
            // removes any user row left by an earlier one.
            UsersCache.RemoveUser();
        }

        /// <summary>
        /// Runs one SQL statement and returns the first column of the first row as text, or null
        /// when there is no row; counts therefore come back as strings such as "1".
        /// </summary>
        private string Column(string sql)
        {
            using (var connection = new SqliteConnection("Data Source=" + CacheManager.CacheFileName))
            using (var command = new SqliteCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar()?.ToString();
            }
        }

        [Fact]
        public void UserRowIsInsertedThenUpdatedEncrypted()
        {
            // Writing a second value and then overwriting Team must not add rows: the count stays
            // 1 and the team column holds only the last value.
            UsersCache.SetValue(UsersCache.Username, "ann@example.com");
            UsersCache.SetValue(UsersCache.Team, "team-1");
            UsersCache.SetValue(UsersCache.Team, "team-2");

            Assert.Equal("1", Column("select count(*) from user"));
            Assert.Equal("enc:team-2", Column("select team_id from user where current_user = 'true'"));
            var user = new Dictionary<string, string>();
            // GetUserFromCache fills the dictionary with decoded values, so the comparisons below
            // use plain text without the prefix.
            Assert.True(CacheManager.Instance.GetUserFromCache(user));
            Assert.Equal("ann@example.com", user[UsersCache.Username]);
            Assert.Equal("team-2", user[UsersCache.Team]);
        }

        [Fact]
        public void ManyKeysWithQuotesAreStoredAndRemoved()
        {
            // Four hundred entries whose fingerprints and JSON values contain single quotes check
            // that batch insert and removal cope with a large batch and with quote characters.
            var keys = Enumerable.Range(0, 400)
                .Select(i => new EncryptionKeyEntry { Fingerprint = "fp'" + i, EncryptionKey = "{\"key\": \"it's " + i + "\"}" })
                .ToList();
            Assert.True(CacheManager.Instance.InsertMultipleKeys(keys));
            CacheManager.Instance.RemoveKeyFromCache("fp'7");

            var stored = new Dictionary<string, string>();
            CacheManager.Instance.GetEncryptionKeysFromCache(stored);
            // 400 inserted minus the removed "fp'7" leaves 399.
            Assert.Equal(399, stored.Count);
            Assert.Equal("{\"key\": \"it's 8\"}", stored["fp'8"]);
            Assert.False(stored.ContainsKey("fp'7"));
            // In the SQL literal the quote is doubled, so 'fp''8' matches the fingerprint fp'8.
            Assert.Equal("enc:{\"key\": \"it's 8\"}", Column("select encryption_key from keys where fingerprint = 'fp''8'"));
        }

        [Fact]
        public void FilePairsAndCloudAccountsRoundTrip()
        {
            CacheManager.Instance.AddFilePairToCache("/cache/a.pdf", "/secure/a.pdf.calverel");
            // A second pair for the same cached path replaces the first, as the lookup below
            // expects the later secure path.
            CacheManager.Instance.AddFilePairToCache("/cache/a.pdf", "/secure/b.pdf.calverel");
            var pairs = new Dictionary<string, string>();
            CacheManager.Instance.GetFilePairsFromCache(pairs);
            Assert.Equal("/secure/b.pdf.calverel", pairs["/cache/a.pdf"]);
            CacheManager.Instance.RemoveFilePairFromCache("/cache/a.pdf");
            pairs.Clear();
            CacheManager.Instance.GetFilePairsFromCache(pairs);
            Assert.Empty(pairs);

            CloudAccountsCache.AddCloudAccount(new CloudAccount("ann", "dropbox", new List<string> { "/Secure", "/Work" }));
            CloudAccountsCache.AddCloudAccount(new CloudAccount("ann", "drive", new List<string>()));
            // Removing by type drops only the "drive" account, leaving exactly one for Single.
            CloudAccountsCache.RemoveCloudAccountForType("drive");
            var account = CacheManager.Instance.GetAllCloudAccounts().Single();
            Assert.Equal("dropbox", account.Type);
            // The folders were given with forward slashes and are expected back with backslashes.
            Assert.Equal(new[] { @"\Secure", @"\Work" }, account.SecureFolders);
        }

        [Fact]
        public void AuditsAreKeptForTheirUser()
        {
            UsersCache.SetValue(UsersCache.Username, "ann@example.com");
            Assert.True(CacheManager.Instance.AddAuditCallToCache("fp", "md", "123", "a.pdf.calverel", "2"));
            // The username is taken from the current user set above and is stored with the "enc:"
            // prefix.
            Assert.Equal("enc:ann@example.com", Column("select audit_username from audit"));
            Assert.True(CacheManager.Instance.ReportAudit("ann@example.com"));
            // After a successful report for that user, no audit rows are expected to remain.
            Assert.Equal("0", Column("select count(*) from audit"));
        }

        [Fact]
        public void OldCacheFileIsRepairedOrReplaced()
        {
            var file = CacheManager.CacheFileName;
            try
            {
                // Points the cache at a new file in the fixture folder; the finally block restores
                // the previous name so later tests use the usual database.
                CacheManager.CacheFileName = Path.Combine(setup.Folder, "old.s3db");
                // The hand-made keys table has only two columns, one fewer than the count expected
                // after the open below.
                SqliteConnection.CreateFile(CacheManager.CacheFileName);
                using (var connection = new SqliteConnection("Data Source=" + CacheManager.CacheFileName))
                using (var command = new SqliteCommand("create table keys (id INTEGER PRIMARY KEY, fingerprint TEXT);", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                // The non-public constructor is invoked through reflection (true permits it), so
                // opening the file runs the schema checks again: the user table is expected to be
                // created, user_version set to 1 and keys to gain a third column.
                Activator.CreateInstance(typeof(CacheManager), true);
                Assert.Equal("0", Column("select count(*) from user"));
                Assert.Equal("1", Column("PRAGMA user_version"));
                Assert.Equal("3", Column("select count(*) from pragma_table_info('keys')"));

                // Rebuilds user with user_name NOT NULL and one row, to check that the next open
                // relaxes the constraint ("notnull" becomes 0) while keeping the existing row.
                using (var connection = new SqliteConnection("Data Source=" + CacheManager.CacheFileName))
                using (var command = new SqliteCommand("drop table user; create table user (id INTEGER PRIMARY KEY, user_name TEXT NOT NULL, current_user TEXT);"
                    + " insert into user (user_name, current_user) values ('enc:ann@example.com', 'true');", connection))
                {
                    connection.Open();
                    command.ExecuteNonQuery();
                }
                Activator.CreateInstance(typeof(CacheManager), true);
                Assert.Equal("0", Column("select \"notnull\" from pragma_table_info('user') where name = 'user_name'"));
                Assert.Equal("enc:ann@example.com", Column("select user_name from user where current_user = 'true'"));

                // A file that is not SQLite at all is expected to be replaced by a working
                // database, which integrity_check then reports as "ok".
                File.WriteAllText(CacheManager.CacheFileName, "not a database");
                Activator.CreateInstance(typeof(CacheManager), true);
                Assert.Equal("ok", Column("PRAGMA integrity_check"));
            }
            finally
            {
                CacheManager.CacheFileName = file;
            }
        }

        [Fact]
        public void LoggedInNeedsEveryUserValue()
        {
            CommonSetup.SignIn();
            // SignIn sets every user value, so IsLoggedIn is true; with only Username set after
            // RemoveUser it must be false.
            Assert.True(UsersCache.IsLoggedIn);
            UsersCache.RemoveUser();
            Assert.False(UsersCache.IsLoggedIn);
            CommonSetup.SignIn();
            UsersCache.RemoveUser();
            UsersCache.SetValue(UsersCache.Username, "ann@example.com");
            Assert.False(UsersCache.IsLoggedIn);
        }
    }
}
