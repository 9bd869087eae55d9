/*
 * Sets up the Common library once for every test class in the "common" collection. It wires in a
 * logger that appends to a file, a JSON parser, a cache cipher that can be undone, the cache file
 * path, the environment, a device id, request credentials and the offline-access callbacks, all
 * inside one temporary folder. SignIn then writes a complete signed-in user straight into
 * UsersCache, without going through a server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Calverel.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins Common as the app does: JSON, a reversible cache encryption, the cache file and the
    /// environment, all in a folder of its own. Common keeps process-wide state, so its tests run
    /// one at a time in this collection.
    /// </summary>
    public class CommonSetup
    {
        /// <summary>
        /// xUnit builds this fixture once for the collection, so every test in it shares this
        /// folder, its log and its cache file.
        /// </summary>
        public readonly string Folder = Repo.NewFolder();

        public CommonSetup()
        {
            var log = Path.Combine(Folder, "common.log");
            // The same writer is passed for all four logger slots, so every level ends up in
            // common.log as the message followed by the exception.
            Action<object, Exception> write = (message, e) => File.AppendAllText(log, message + " " + e + "\n");
            InitLibrary.Logger(new[] { write }, write, write, write);
            InitLibrary.Json(Calverel.Json.Parse, Calverel.Json.ParseObject, Calverel.Json.Deserialize);
            // The cipher ignores the entropy and only adds or strips the four-character "enc:"
            // prefix. For example, "abc" is stored as "enc:abc", and Substring(4) turns that back
            // into "abc".
            InitLibrary.CacheManager((value, entropy) => "enc:" + value, (value, entropy) => value.Substring(4), 1, Path.Combine(Folder, "calverel_cache.s3db"));
            InitLibrary.Environment("Linux", "test-box", Folder, "1.0", null, null, null, null);
            InitLibrary.Udid("udid-1");
            InitLibrary.Request("YOUR_CLIENT_ID", "YOUR_CLIENT_SECRET");
            InitLibrary.CalverelDataProtection(key => { });
            AccessManager.Init();
            InitLibrary.AccessManager(CalverelOfflineAccess.GetCurrentState, CalverelOfflineAccess.UserHasUnlockedCache, CalverelOfflineAccess.UserHasOpenedAFile);
        }

        /// <summary>Fills UsersCache with a signed-in user.</summary>
        public static void SignIn(string lifetime = "3600", string autoLogoff = "0")
        {
            var values = new Dictionary<string, string>
            {
                { UsersCache.Username, "ann@example.com" }, { UsersCache.CacheEntropy, CalverelCryptor.HashPassword("Secret123") },
                { UsersCache.AccessToken, "token" }, { UsersCache.AccessSecret, "secret" }, { UsersCache.EncryptionKeySalt, "salt" },
                { UsersCache.PublicKey, "key" }, { UsersCache.PublicKeyId, "key-1" }, { UsersCache.Team, "team-1" },
                { UsersCache.DeviceId, "udid-1" }, { UsersCache.DeviceName, "test-box" }, { UsersCache.CacheLifetime, lifetime },
                { UsersCache.AutoLogoffTimeout, autoLogoff }, { UsersCache.AutoLogoffReservedField, "False" }
            };
            // Each pair goes in through SetValue one at a time. The lifetime and auto-logoff
            // values come from the parameters, so a test can choose them.
            foreach (var value in values)
            {
                UsersCache.SetValue(value.Key, value.Value);
            }
        }
    }

    /// <summary>
    /// Test classes marked [Collection("common")] get the CommonSetup instance injected, and xUnit
    /// runs their tests one after another rather than in parallel.
    /// </summary>
    [CollectionDefinition("common")]
    public class CommonCollection : ICollectionFixture<CommonSetup>
    {
    }
}
