/*
 * Stores a signed-in user's settings, encryption keys, pairs of cached and secure file paths,
 * cloud accounts and queued audit records in one SQLite file at CacheFileName. Most values pass
 * through the Encrypt and Decrypt delegates on the way in and out. A lazily created singleton
 * holds no open connection: every query goes through GetDataTable, ExecuteNonQuery or
 * ExecuteScalar, which each open a fresh connection under a lock on the connection string.
 * CacheFileName, DatabaseVersion, Encrypt and Decrypt must be set before Instance is first read,
 * because the constructor creates or validates the file and may write encrypted values while
 * repairing it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using Mono.Data.Sqlite;

namespace Calverel.Common.Cache
{
    /// <summary>
    /// Reached only through Instance, since the constructor is private. Every public read and write
    /// maps onto one of five tables whose layout is fixed by CreateDbQuery.
    /// </summary>
    public class CacheManager : IStringEncryptor
    {
        /// <summary>
        /// The table and column names below are also the keys of the dictionaries that callers pass
        /// in and get back, so each constant must match a column in CreateDbQuery exactly.
        /// </summary>
        private const string UserTable = "user";

        /// <summary>
        /// These are columns of the user table. UpdateUserCache and GetUserFromCache use them as
        /// dictionary keys, and CheckColumnsForTable adds any of them that an older file lacks.
        /// </summary>
        public const string UserNameCacheKey = "user_name";
        public const string CacheEntropyCacheKey = "cache_entropy";
        public const string AccessTokenCacheKey = "access_token";
        public const string AccessSecretCacheKey = "access_secret";
        public const string EncryptionKeySaltCacheKey = "encryption_key_salt";
        public const string PublicKeyCacheKey = "public_key";
        public const string PublicKeyIdCacheKey = "public_key_id";
        public const string TeamCacheKey = "team_id";
        public const string DeviceIdCacheKey = "device_id";
        public const string DeviceNameCacheKey = "device_name";
        public const string CacheLifetimeCacheKey = "cache_lifetime";
        public const string OfflineStartDateCacheKey = "offline_start_date";
        public const string AutoLogoffTimeoutCacheKey = "auto_logoff_timeout";
        public const string AutoLogoffLastOperationCacheKey = "auto_logoff_last_operation";
        public const string PasswordChangedCacheKey = "pwd_changed";
        public const string CacheInvalidationTime = "app_cache_invalid_time";
        public const string EnableOfflineAccessTime = "eoa_time";
        /// <summary>
        /// Marks the active row with the text 'true'. Every user-table lookup and update filters on
        /// it, and GetUserFromCache leaves it out of the dictionary it returns.
        /// </summary>
        private const string CurrentUserCacheKey = "current_user";
        public const string AutoUpdateAppcast = "auto_update_appcast";
        public const string AutoLogoffReservedField = "auto_logoff_reserved_field";
        public const string SecureFolderName = "secure_folder_name";
        public const string SingleSignOnEnabledKey = "sso_enabled";
        public const string PinRequiredKey = "pin_required";

        private const string KeysTable = "keys";

        /// <summary>
        /// The fingerprint column is unique and stored as given. A repeated fingerprint therefore
        /// replaces the earlier row through the insert or replace that Insert uses for this table.
        /// </summary>
        private const string FingerprintCacheKey = "fingerprint";
        private const string EncryptionKeyCacheKey = "encryption_key";

        private const string FilesTable = "files";

        /// <summary>
        /// cached_file_path is unique and kept in plain text so RemoveFilePairFromCache can match
        /// it directly. The secure path is stored encrypted.
        /// </summary>
        private const string CachedFilePathCacheKey = "cached_file_path";
        private const string SecureFilePathCacheKey = "secure_file_path";

        private const string AuditTable = "audit";

        /// <summary>
        /// The fingerprint is stored as given, while metadata, timestamp, file name, header
        /// version and the signed-in user are stored encrypted and decrypted again in ReportAudit.
        /// </summary>
        private const string AuditFingerprintCacheKey = "audit_fingerprint";
        private const string AuditMetadataCacheKey = "audit_metadata";
        private const string AuditTimestampCacheKey = "audit_timestamp";
        private const string AuditFileNameCacheKey = "audit_file_name";
        private const string AuditHeaderVersionCacheKey = "audit_header_version";
        private const string AuditUsernameCacheKey = "audit_username";

        private const string CloudAccountsTable = "cloud_accounts";

        /// <summary>
        /// The type column is unique and stored unencrypted, so lookups and deletes can match it
        /// directly.
        /// </summary>
        private const string SecureFoldersCacheKey = "secure_folders";
        private const string RootPathCacheKey = "root_path";
        private const string CloudTypeCacheKey = "type";
            
        /// <summary>
        /// SingletonLock guards the creation of _instance. UserLock serializes the
        /// check-then-insert of the user row in UpdateUserCache.
        /// </summary>
        private static readonly object SingletonLock = new object();
        private static readonly object UserLock = new object(); 
        /// <summary>
        /// volatile makes the unlocked read in Instance see a fully published instance once another
        /// thread has assigned it.
        /// </summary>
        private static volatile CacheManager _instance;

        /// <summary>
        /// Both delegates must be assigned before any value is written or read, because
        /// GetEncryptedString and DecryptString throw while they are null. This class never passes
        /// the optional entropy argument.
        /// </summary>
        public static EncryptStringDelegate Encrypt = null;
        public static DecryptStringDelegate Decrypt = null;

        /// <summary>
        /// Written into SQLite's user_version whenever the file is created or passes validation.
        /// The stored value is never read back or compared.
        /// </summary>
        public static int DatabaseVersion = 0;

        /// <summary>
        /// Full path of the database file. The constructor takes the containing folder from it, so
        /// it must be set before the first use of Instance.
        /// </summary>
        public static string CacheFileName = null;

        /// <summary>
        /// Invoked with false when reading the user row fails, so it must be assigned before
        /// GetUserFromCache can run into an error.
        /// </summary>
        public static Action<bool> SignOut = null;

        /// <summary>
        /// Every statement uses if not exists, so running the script on an existing file only adds
        /// missing tables or the index and never changes existing columns. That is why
        /// IsCacheFileValid and FixUserNameConstraint can run it again. All value columns are TEXT
        /// because values are stored as encrypted strings.
        /// </summary>
        private const string CreateDbQuery = @"CREATE TABLE if not exists [audit] (
            [id] INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
            [audit_fingerprint] TEXT  NOT NULL,
            [audit_metadata] TEXT  NOT NULL,
            [audit_timestamp] TEXT  NOT NULL,
            [audit_file_name] TEXT  NULL,
            [audit_header_version] TEXT  NULL,
            [audit_username] TEXT  NULL
            );

            CREATE TABLE if not exists [files] (
            [id] INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
            [cached_file_path] TEXT  UNIQUE NOT NULL,
            [secure_file_path] TEXT  NOT NULL
            );

            CREATE TABLE if not exists [keys] (
            [id] INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
            [fingerprint] TEXT  UNIQUE NOT NULL,
            [encryption_key] TEXT  NOT NULL
            );

            CREATE TABLE if not exists [user] (
            [id] INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
            [user_name] TEXT  UNIQUE NULL,
            [cache_entropy] TEXT  NULL,
            [access_token] TEXT  NULL,
            [access_secret] TEXT  NULL,
            [encryption_key_salt] TEXT  NULL,
            [public_key] TEXT  NULL,
            [public_key_id] TEXT  NULL,
            [team_id] TEXT  NULL,
            [sso_enabled] TEXT  NULL,
            [pin_required] TEXT  NULL,
            [current_user] TEXT DEFAULT 'false' NULL,
            [device_id] TEXT  NULL,
            [device_name] TEXT  NULL,
            [cache_lifetime] TEXT  NULL,
            [offline_start_date] TEXT  NULL,
            [auto_logoff_timeout] TEXT NULL,
            [auto_logoff_last_operation] TEXT NULL,
            [pwd_changed] TEXT NULL,
            [app_cache_invalid_time] TEXT NULL,
            [eoa_time] TEXT NULL,
            [auto_update_appcast] TEXT NULL,
            [auto_logoff_reserved_field] TEXT NULL,
            [secure_folder_name] TEXT NULL
            );

            CREATE TABLE if not exists [cloud_accounts] (
            [id] INTEGER  PRIMARY KEY AUTOINCREMENT NOT NULL,
            [type] TEXT  UNIQUE NOT NULL,
            [user_name] TEXT  NULL,
            [secure_folders] TEXT  NULL,
            [root_path] TEXT  NULL
            );

            CREATE UNIQUE INDEX if not exists [IDX_KEYS_] ON [keys](
            [fingerprint]  ASC
            );";

        /// <summary>
        /// Connection string built from CacheFileName. It is also the object the query helpers lock
        /// on, so within this process queries run one at a time.
        /// </summary>
        private readonly string _dbConnection;

        /// <summary>
        /// Creates the folder if needed, then either builds a new file or validates the existing
        /// one. A failed validation falls through to CreateDbFile, which deletes the file, so all
        /// cached data is lost in that case.
        /// </summary>
        private CacheManager()
        {
            var folder = Path.GetDirectoryName(CacheFileName);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            if (!File.Exists(CacheFileName))
            {
                CreateDbFile(out _dbConnection);
            }
            else
            {
                // The connection string must be set before IsCacheFileValid runs, since every
                // helper that method calls opens its connections with this field.
                _dbConnection = string.Format("Data Source={0}", CacheFileName);

                if (!IsCacheFileValid(DatabaseVersion))
                {
                    CalverelLogger.Info("IsCacheFileValid returned false!");
                    CreateDbFile(out _dbConnection);
                }
            }

            // Hiding the file is best effort. A failure is only logged, and the cache still works.
            try
            {
                File.SetAttributes(CacheFileName, File.GetAttributes(CacheFileName) | FileAttributes.Hidden);
            }
            catch (Exception err)
            {
                CalverelLogger.Error("Could not hide cache file", err);
            }
        }

        /// <summary>
        /// Double-checked locking: the unlocked read returns quickly once the instance exists. The
        /// second null test inside the lock stops two threads that both saw null from building two
        /// instances.
        /// </summary>
        public static CacheManager Instance
        {
            get
            {
                if (_instance != null)
                {
                    return _instance;
                }

                lock (SingletonLock)
                {
                    if (_instance == null)
                    {
                        _instance = new CacheManager();
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// Lets callers test for an instance without triggering the constructor's file creation and
        /// validation.
        /// </summary>
        public static bool IsInstanceAvailable()
        {
            return (_instance != null);
        }

        /// <summary>
        /// Replaces any stored account of the same type. It deletes by type first, then inserts, so
        /// the unique type column does not reject the insert. The root path is always stored empty.
        /// Returns Insert's result; a failed delete is only logged.
        /// </summary>
        public bool AddCloudAccountToCache(CloudAccount account)
        {
            var values = new Dictionary<string, string>(4);

            values.Add(CloudTypeCacheKey, account.Type);
            
            values.Add(UserNameCacheKey, GetEncryptedString(account.UserName));

            values.Add(RootPathCacheKey, string.Empty);

            // Each folder is followed by a '|' and every '/' becomes a backslash before
            // encryption. For example, folders a/b and c become "a\b|c|".
            var sb = new StringBuilder();
            foreach (var folder in account.SecureFolders)
            {
                sb.Append(folder).Append("|");
            }

            var secureFolders = sb.ToString().Replace("/", @"\");
            values.Add(SecureFoldersCacheKey, GetEncryptedString(secureFolders));

            RemoveCloudAccountWithType(account.Type);
            return Insert(CloudAccountsTable, values);
        }

        public void RemoveCloudAccountWithType(string accountType)
        {
            try
            {
                Delete(CloudAccountsTable, "type = @type", new SqliteParameter("@type", accountType));
            }
            catch (Exception e)
            {
                CalverelLogger.Error("RemoveCloudAccount failed to Delete " + accountType, e);
            }
        }

        /// <summary>
        /// Returns the first row for the type, or null when no row exists or any step throws. The
        /// account's Type is taken from the argument, not from the row.
        /// </summary>
        public CloudAccount GetCloudAccountFromType(string cloudType)
        {
            try
            {
                const string sql = @"select * from cloud_accounts where type = @type";

                var dataTable = GetDataTable(sql, new SqliteParameter("@type", cloudType));

                foreach (DataRow dr in dataTable.Rows)
                {
                    var cloudAccount = new CloudAccount {Type = cloudType};

                    foreach (DataColumn dc in dr.Table.Columns)
                    {
                        switch (dc.ColumnName)
                        {
                            case UserNameCacheKey:
                                cloudAccount.UserName = DecryptString(dr[dc].ToString());
                                break;
                            case SecureFoldersCacheKey:

                                string items = DecryptString(dr[dc].ToString());

                                // The stored text ends with a separator, so Split yields a
                                // trailing empty entry, which RemoveAll drops. An empty stored
                                // value decrypts to an empty string and ends as an empty list.
                                var subs = items.Split('|');
                                cloudAccount.SecureFolders = new List<string>(subs);

                                cloudAccount.SecureFolders.RemoveAll(string.IsNullOrEmpty);
                                break;
                            // The root path column is read but not copied into the account.
                            case RootPathCacheKey:
                                break;
                        }
                    }
                    return cloudAccount;
                }
            }
            catch (Exception err)
            {
                CalverelLogger.Error("GetCloudAccountFromType", err);
            }

            return null;
        }

        /// <summary>
        /// Unlike GetCloudAccountFromType, this method catches no errors, so a failed query or
        /// decryption reaches the caller. The type is read from the row as stored, without
        /// decryption.
        /// </summary>
        public List<CloudAccount> GetAllCloudAccounts()
        {
            var cloudAccounts = new List<CloudAccount>();

            const string sql = @"select * from cloud_accounts";
            
            var dataTable = GetDataTable(sql);

            foreach (DataRow dr in dataTable.Rows)
            {
                var cloudAccount = new CloudAccount();

                foreach (DataColumn dc in dr.Table.Columns)
                {
                    if (dc.ColumnName == UserNameCacheKey)
                    {
                        cloudAccount.UserName = DecryptString(dr[dc].ToString());
                    }
                    else if (dc.ColumnName == CloudTypeCacheKey)   
                    {
                        cloudAccount.Type = dr[dc].ToString();
                    }
                    else if (dc.ColumnName == SecureFoldersCacheKey)
                    {
                        var items = DecryptString(dr[dc].ToString());
                        var subs = items.Split('|');
                        cloudAccount.SecureFolders = new List<string>(subs);
                        cloudAccount.SecureFolders.RemoveAll(string.IsNullOrEmpty);
                    }
                }

                cloudAccounts.Add(cloudAccount);
            }

            return cloudAccounts;
        }

        /// <summary>
        /// Fills the caller's dictionary with the decrypted values of the row marked current_user =
        /// 'true'. Returns true when such a row was found. Keys already in the dictionary are
        /// overwritten, and others are left in place.
        /// </summary>
        public bool GetUserFromCache(Dictionary<string, string> userDictionary)
        {
            string key = null;
            string value = null;
            var result = false;
            try
            {
                var dataTable = GetDataTable(@"select * from user where current_user = 'true';");
                foreach (DataRow dr in dataTable.Rows)
                {
                    result = true;
                    foreach (DataColumn dc in dr.Table.Columns)
                    {
                        // The id and the current-user marker are not encrypted and are not user
                        // fields, so they are left out. Empty cells are also skipped, so unset
                        // fields are absent from the dictionary rather than present as empty
                        // strings.
                        if (dc.ColumnName == "id" || dc.ColumnName == CurrentUserCacheKey)
                        {
                            continue;
                        }

                        var val = dr[dc].ToString();

                        if (string.IsNullOrEmpty(val))
                        {
                            continue;
                        }

                        // key and value are set before decryption, so after a decryption failure
                        // the log names the failing column and its stored text.
                        key = dc.ColumnName;
                        value = val;
                        
                        userDictionary[dc.ColumnName] = DecryptString(val);
                    }
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error(string.Format("GetUserFromCache: key = {0}, value = {1}", key, value), e);
                // Any failure signs the user out and returns false, even when some entries were
                // already added to the dictionary.
                SignOut(false);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Removes the user row, all keys and all cloud accounts. File pairs and audit records are
        /// kept.
        /// </summary>
        public void RemoveUserFromCache()
        {
            ClearTable(UserTable);
            RemoveKeysFromCache();
            RemoveCloudAccountsFromCache();
        }

        public void RemoveKeysFromCache()
        {
            ClearTable(KeysTable);
        }

        public void RemoveCloudAccountsFromCache()
        {
            ClearTable(CloudAccountsTable);
        }

        public void RemoveFilesFromCache()
        {
            ClearTable(FilesTable);
        }

        /// <summary>
        /// Turns each stored audit row whose decrypted username equals userName into an AuditCall
        /// and queues it. Rows for other users are skipped. Returns false on the first error, for
        /// example when an empty header version makes Convert.ToUInt32 throw. In that case nothing
        /// is deleted, though calls queued before the error stay queued.
        /// </summary>
        public bool ReportAudit(string userName)
        {
            try
            {
                var dataTable = GetDataTable(@"select * from audit;");
                var queue = AuditQueue.Instance;

                foreach (DataRow dr in dataTable.Rows)
                {
                    var username = DecryptString(dr[AuditUsernameCacheKey].ToString());

                    if (username != userName)
                    {
                        continue;
                    }

                    // The fingerprint is read as stored, matching AddAuditCallToCache, which
                    // writes it unencrypted.
                    string fingerprint = dr[AuditFingerprintCacheKey].ToString();
                    string metadata = DecryptString(dr[AuditMetadataCacheKey].ToString());
                    string timestamp = DecryptString(dr[AuditTimestampCacheKey].ToString());
                    string fileName = DecryptString(dr[AuditFileNameCacheKey].ToString());
                    string headerVersion = DecryptString(dr[AuditHeaderVersionCacheKey].ToString());


                    var call = new AuditCall
                    {
                        FileName = fileName,
                        FingerPrint = fingerprint,
                        HeaderVersion = Convert.ToUInt32(headerVersion),
                        Metadata = metadata,
                        Timestamp = timestamp
                    };
                    queue.QueueInput(call);
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("CacheManager ReportAudit", e);
                return false;
            }

            // The table is cleared only after every row was read without error. Rows belonging to
            // other users are deleted along with the rest.
            ClearTable(AuditTable);
            return true;
        }

        public void RemoveAudits()
        {
            ClearTable(AuditTable);
        }

        /// <summary>
        /// The provider builds a single query for the whole list. This method only runs it and
        /// turns any exception into false.
        /// </summary>
        public bool InsertMultipleKeys(List<EncryptionKeyEntry> keysList)
        {
            var provider = new InsertMultipleKeysQueryProvider(this, keysList, KeysTable, FingerprintCacheKey,
                EncryptionKeyCacheKey);
            var query = provider.GetQuery();

            try
            {
                ExecuteNonQuery(query, provider.Parameters);
            }
            catch(Exception e)
            {
                CalverelLogger.Error("DB_InsertMultiple", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The fingerprint stays in plain text so the unique constraint works on it. Because Insert
        /// uses insert or replace for this table, a repeated fingerprint overwrites the earlier
        /// key.
        /// </summary>
        public bool AddEncryptionKeyToCache(string fingerPrint, string encryptionKey)
        {
            var values = new Dictionary<string, string>(2)
            {
                {FingerprintCacheKey, fingerPrint},
                {EncryptionKeyCacheKey, GetEncryptedString(encryptionKey)}
            };

            return Insert(KeysTable, values);
        }

        /// <summary>
        /// Copies every stored pair into the caller's dictionary, with later rows overwriting
        /// earlier ones for the same fingerprint. On error it logs and returns, keeping whatever
        /// was already added.
        /// </summary>
        public void GetEncryptionKeysFromCache(Dictionary<string, string> keysDictionary)
        {
            try
            {
                var dataTable = GetDataTable("select * from keys");
                foreach (DataRow dr in dataTable.Rows)
                {
                    var fingerprint = dr[dr.Table.Columns[FingerprintCacheKey]].ToString();
                    var encryptionKey =
                        DecryptString(dr[dr.Table.Columns[EncryptionKeyCacheKey]].ToString());

                    keysDictionary[fingerprint] = encryptionKey;
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("GetEncryptionKeysFromCache", e);
            }
        }

        public void RemoveKeyFromCache(string fingerPrint)
        {
            Delete(KeysTable, FingerprintCacheKey + " = @fingerprint", new SqliteParameter("@fingerprint", fingerPrint));
        }

        /// <summary>
        /// The cached path is stored as given and is unique, so adding the same cached path again
        /// replaces its secure path through insert or replace.
        /// </summary>
        public bool AddFilePairToCache(string cachedPath, string securePath)
        {
            var values = new Dictionary<string, string>(2)
            {
                {CachedFilePathCacheKey, cachedPath},
                {SecureFilePathCacheKey, GetEncryptedString(securePath)}
            };

            return Insert(FilesTable, values);
        }

        /// <summary>
        /// Errors are logged inside Delete and are not reported to the caller.
        /// </summary>
        public void RemoveFilePairFromCache(string cachedPath)
        {
            Delete(FilesTable, "cached_file_path = @cachedPath", new SqliteParameter("@cachedPath", cachedPath));
        }

        /// <summary>
        /// Fills the caller's dictionary keyed by cached path. On error it logs and stops, keeping
        /// the pairs already added.
        /// </summary>
        public void GetFilePairsFromCache(Dictionary<string, string> filesDictionary)
        {
            try
            {
                var dataTable = GetDataTable("select * from files");
                foreach (DataRow dr in dataTable.Rows)
                {
                    var cachedPath = dr[dr.Table.Columns[CachedFilePathCacheKey]].ToString();
                    var securePath = 
                        DecryptString(dr[dr.Table.Columns[SecureFilePathCacheKey]].ToString());
                    
                    filesDictionary[cachedPath] = securePath;
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("GetFilePairsFromCache", e);
            }
        }

        /// <summary>
        /// Each call adds a new row, because the audit table uses a plain insert with an
        /// auto-increment id. Identical calls are therefore stored twice.
        /// </summary>
        public bool AddAuditCallToCache(string fingerPrint, string metadata, string timestamp, string fileName, string headerVersion)
        {
            var values = new Dictionary<string, string>(5)
            {
                {AuditFingerprintCacheKey, fingerPrint},
                {AuditMetadataCacheKey, GetEncryptedString(metadata)},
                {AuditTimestampCacheKey, GetEncryptedString(timestamp)},
                {AuditFileNameCacheKey, GetEncryptedString(fileName)},
                {AuditHeaderVersionCacheKey, GetEncryptedString(headerVersion)},
                {AuditUsernameCacheKey, GetEncryptedString(UsersCache.GetValue(UsersCache.Username))}
            };

            return Insert(AuditTable, values);
        }

        /// <summary>
        /// Writes one encrypted user field. When no current-user row exists, it inserts one holding
        /// this field plus the 'true' marker, under UserLock so two callers cannot both insert. key
        /// is written into the SQL text as a column name, so it must be one of the user-table
        /// column constants.
        /// </summary>
        public bool UpdateUserCache(string key, string value)
        {
            lock (UserLock)
            {
                if (!UserRowExists())
                {
                    var values = new Dictionary<string, string>(2);
                    values.Add(key, GetEncryptedString(value));
                    values.Add(CurrentUserCacheKey, "true");

                    return Insert(UserTable, values);
                }
            }

            // The update runs after the lock is released and targets the marked row.
            return Update(UserTable, key, GetEncryptedString(value), "current_user = 'true'");
        }

        #region SQL

        // clears the cache
        private void CreateDbFile(out string dbConnection)
        {
            // cleanup existing db file if it exists
            if (File.Exists(CacheFileName))
            {
                // Deleting first means an invalid file is replaced rather than reused, so every
                // table starts empty.
                CalverelLogger.Info("Deleting invalid cache file");
                File.Delete(CacheFileName);
            }

            CalverelLogger.Info("Creating db file");
            // dbConnection is the caller's _dbConnection passed by out, so assigning it updates
            // the field that ExecuteNonQuery reads. It must therefore be set before the schema
            // script runs. The version is written last.
            SqliteConnection.CreateFile(CacheFileName);
            dbConnection = string.Format("Data Source={0}", CacheFileName);
            ExecuteNonQuery(CreateDbQuery);
            SetDatabaseVersion(DatabaseVersion);
        }


        /// <summary>
        /// This method creates tables and columns were not existing (for the cases where tables and columns were not created/added because of errors)
        /// Further, it compares actual and required structure, returns false if they are not equal
        /// </summary>
        /// <param name="versionToMigrateTo">if valid and structure is equal returns true, else false</param>
        /// <returns></returns>
        private bool IsCacheFileValid(int versionToMigrateTo)
        {
            try
            {
                // this creates tables and columns that were not created or, for some reason, deleted
                ExecuteNonQuery(CreateDbQuery);

                // check db integrity
                var result = ExecuteScalar(@"PRAGMA integrity_check;");
                if (!result.Equals("ok", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                // get real structure
                var tables = GetDataTable("select name from sqlite_master where type='table'");

                // required structure
                var requiredTables = new HashSet<string>
                {
                    UserTable,
                    KeysTable,
                    CloudAccountsTable,
                    FilesTable,
                    AuditTable
                };

                // Each required table that is found is removed from the set and then
                // column-checked. Names not in the set, such as SQLite's own sqlite_sequence, make
                // Remove return false and are skipped.
                foreach (DataRow tableRow in tables.Rows)
                {
                    foreach (DataColumn tableColumn in tableRow.Table.Columns)
                    {
                        // check actual value against required structure
                        string tableName = tableRow[tableColumn].ToString();

                        if (!requiredTables.Remove(tableName))
                        {
                            continue;
                        }

                        if (!CheckColumnsForTable(tableName))
                        {
                            CalverelLogger.Info("CheckColumnsForTable failed for " + tableName);
                            return false;
                        }
                    }
                }

                // An empty set means every required table was present and passed its column check.
                // Only then is the new version written to user_version.
                if (requiredTables.Count == 0)
                {
                    SetDatabaseVersion(versionToMigrateTo);

                    return true;
                }

                return false;
            }
            catch (Exception err)
            {
                CalverelLogger.Error("IsCacheFileValid", err);
                return false;
            }
        }

        private bool CheckColumnsForTable(string tableName)
        {
            HashSet<string> requiredColumns;
            switch (tableName)
            {
                case UserTable:
                    requiredColumns = new HashSet<string>
                    {
                        "id",
                        UserNameCacheKey,
                        CacheEntropyCacheKey,
                        AccessTokenCacheKey,
                        AccessSecretCacheKey,
                        EncryptionKeySaltCacheKey,
                        PublicKeyCacheKey,
                        PublicKeyIdCacheKey,
                        TeamCacheKey,
                        SingleSignOnEnabledKey,
                        PinRequiredKey,
                        DeviceIdCacheKey,
                        DeviceNameCacheKey,
                        CacheLifetimeCacheKey,
                        OfflineStartDateCacheKey,
                        AutoLogoffTimeoutCacheKey,
                        AutoLogoffLastOperationCacheKey,
                        PasswordChangedCacheKey,
                        CacheInvalidationTime,
                        EnableOfflineAccessTime,
                        CurrentUserCacheKey,
                        AutoUpdateAppcast,
                        AutoLogoffReservedField,
                        SecureFolderName
                    };
                    break;

                case KeysTable:
                    requiredColumns = new HashSet<string>
                    {
                        "id",
                        FingerprintCacheKey,
                        EncryptionKeyCacheKey
                    };
                    break;

                case FilesTable:
                    requiredColumns = new HashSet<string>
                    {
                        "id",
                        CachedFilePathCacheKey,
                        SecureFilePathCacheKey
                    };
                    break;

                case AuditTable:
                    requiredColumns = new HashSet<string>
                    {
                        "id",
                        AuditMetadataCacheKey,
                        AuditTimestampCacheKey,
                        AuditFileNameCacheKey,
                        AuditHeaderVersionCacheKey,
                        AuditUsernameCacheKey
                    };
                    break;

                case CloudAccountsTable:
                    requiredColumns = new HashSet<string>
                    {
                        "id",
                        SecureFoldersCacheKey,
                        RootPathCacheKey,
                        CloudTypeCacheKey,
                        UserNameCacheKey
                    };
                    break;

                default:
                    return false;
            }

            try
            {
                using (var conn = new SqliteConnection(_dbConnection))
                {
                    // table_info returns one row per table column, with fields such as name and
                    // notnull. The reader's schema table lists those field names, and they are
                    // copied into an empty DataTable only so their ordinals can be looked up by
                    // name.
                    using (var cmd = new SqliteCommand(@"PRAGMA table_info(" + tableName + ");"))
                    {
                        cmd.Connection = conn;
                        cmd.Connection.Open();
                        var reader = cmd.ExecuteReader();

                        var schema = reader.GetSchemaTable();
                        var ds = new DataSet();

                        ds.Tables.Add();

                        foreach (DataRow row in schema.Rows)
                        {
                            ds.Tables[0].Columns.Add(row["ColumnName"].ToString());
                        }

                        var actualColumns = new HashSet<string>();
                        while(reader.Read())
                        {
                            // Every field of each table_info row is added to actualColumns, not
                            // only the name. Only the column names matter for the comparison
                            // below.
                            for(var i=0; i<ds.Tables[0].Columns.Count; i++)
                            {
                                if (tableName == UserTable
                                    && reader[i].ToString() == UserNameCacheKey)
                                {
                                    var notNullOrdinal = ds.Tables[0].Columns["notnull"].Ordinal;
                                    // notnull is "0" for a nullable column. Any other value means
                                    // the user table still has the NOT NULL user_name constraint.
                                    var notNull = reader[notNullOrdinal].ToString() != "0";

                                    if (notNull)
                                    {
                                        CalverelLogger.Info("User table: user_name column has a NOT NULL constraint");
                                        // Returns at once with the rebuild result and skips the
                                        // rest of the check. The recreated table comes from
                                        // CreateDbQuery, so its columns are already complete. The
                                        // reader is closed first, as its read lock would stop the
                                        // drop.
                                        reader.Close();
                                        return FixUserNameConstraint();                                        
                                    }
                                }

                                actualColumns.Add(reader[i].ToString());
                            }
                        }

                        // True when every required column is present. Extra columns in the file do
                        // not affect the result.
                        var result = !requiredColumns.Except(actualColumns).Any();

                        if (!result)
                        {
                            if (AddColumnsToTable(requiredColumns.Except(actualColumns), tableName))
                            {
                                // When eoa_time had to be added to the user table, the current
                                // user's cell is filled with DateTime.MinValue. The value is
                                // formatted in the current culture's short general format and
                                // encrypted, so later reads find a value instead of an empty cell.
                                if (tableName == UserTable && requiredColumns.Except(actualColumns).Contains(EnableOfflineAccessTime))
                                {
                                    Update(tableName, EnableOfflineAccessTime, GetEncryptedString(DateTime.MinValue.ToString("g")), "current_user = 'true'");
                                }
                                return true;
                            }
                            
                            return false;
                        }

                        return result;  
                    }
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("GetColumnsForTable", e);
            }

            return false;
        }

        /// <summary>
        /// Issues one ALTER TABLE per column. On the first failure it stops and returns false, and
        /// columns added before that stay in place.
        /// </summary>
        private bool AddColumnsToTable(IEnumerable<string> columns, string tableName)
        {
            try
            {
                foreach (var column in columns)
                {
                    var sql = string.Format("ALTER TABLE {0} ADD COLUMN {1} TEXT NULL", tableName, column);
                    ExecuteNonQuery(sql);

                    CalverelLogger.Info(string.Format("Added column: {0} to table: {1}", column, tableName));
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// True when a row marked current_user = 'true' exists. UpdateUserCache uses it to choose
        /// between insert and update.
        /// </summary>
        private bool UserRowExists()
        {
            var dt = GetDataTable(@"select * from user where current_user = 'true';");
            return dt.Rows.Count > 0;
        }

        /// <summary>
        /// The version is formatted into the statement text. A failure is only logged, so creation
        /// and validation still succeed.
        /// </summary>
        private void SetDatabaseVersion(int version)
        {
            try
            {
                ExecuteNonQuery(string.Format("PRAGMA user_version = {0}", version));
            }
            catch (Exception e)
            {
                CalverelLogger.Error("SetDatabaseVersion", e);
            }
        }

        /// <summary>
        /// Throws while Encrypt is unassigned. Unlike DecryptString, it passes null or empty input
        /// straight to the delegate.
        /// </summary>
        public string GetEncryptedString(string plainString)
        {
            if (Encrypt == null)
            {
                throw new Exception("EncryptStringDelegate is null");
            }
                
            return Encrypt(plainString);
        }

        /// <summary>
        /// Null or empty stored text returns an empty string without calling Decrypt, so unset
        /// columns read as empty. The delegate check comes first, so an unassigned Decrypt throws
        /// even for empty input.
        /// </summary>
        private static string DecryptString(string value)
        {
            if (Decrypt == null)
            {
                throw new Exception("DecryptStringDelegate is null");
            }

            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return Decrypt(value);
        }

        /// <summary>
        /// Loads the whole result into a detached DataTable, so the connection closes before the
        /// caller walks the rows. Parameters are bound by name, so the SQL text must use the same
        /// names.
        /// </summary>
        private DataTable GetDataTable(string sql, params SqliteParameter[] parameters)
        {
            var dt = new DataTable();
            
            lock (_dbConnection)
            {
                using (var cnn = new SqliteConnection(_dbConnection))
                {
                    cnn.Open();
                    using (var cmd = new SqliteCommand(cnn))
                    {
                        cmd.CommandText = sql;
                        foreach (var parameter in parameters)
                        {
                            cmd.Parameters.Add(parameter);
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            dt.Load(reader);
                        }
                    }
                }
            }
            
            return dt;
        }

        /// <summary>
        /// Returns the number of affected rows. CreateDbQuery's several statements are sent through
        /// this method as one command text.
        /// </summary>
        private int ExecuteNonQuery(string sql, params SqliteParameter[] parameters)
        {
            lock (_dbConnection)
            {
                using (var cnn = new SqliteConnection(_dbConnection))
                {
                    cnn.Open();
                    using (var cmd = new SqliteCommand(cnn))
                    {
                        cmd.CommandText = sql;
                        foreach (var parameter in parameters)
                        {
                            cmd.Parameters.Add(parameter);
                        }
                        var rowsUpdated = cmd.ExecuteNonQuery();
                        return rowsUpdated;
                    }
                }
            }
        }

        /// <summary>
        /// Returns the first column of the first row as text, or an empty string when there is no
        /// result.
        /// </summary>
        private string ExecuteScalar(string sql)
        {
            lock (_dbConnection)
            {
                using (var cnn = new SqliteConnection(_dbConnection))
                {
                    cnn.Open();
                    using (var cmd = new SqliteCommand(cnn))
                    {
                        cmd.CommandText = sql;

                        var value = cmd.ExecuteScalar();

                        if (value != null)
                        {
                            return value.ToString();
                        }
                    }
                }
            }

            return string.Empty;
        }

        private bool Insert(string tableName, Dictionary<string, string> data)
        {
            var columns = string.Empty;
            var values = string.Empty;
            var result = true;
            var parameters = new List<SqliteParameter>();

            foreach (var kv in data)
            {
                var parameterName = "@p" + parameters.Count;
                columns += string.Format(" {0},", kv.Key);
                values += string.Format(" {0},", parameterName);
                parameters.Add(new SqliteParameter(parameterName, kv.Value ?? string.Empty));
            }

            columns = columns.Substring(0, columns.Length - 1);
            values = values.Substring(0, values.Length - 1);

            try
            {
                // Keys and files use insert or replace, so a row with an existing unique
                // fingerprint or cached path is replaced. The other tables use a plain insert,
                // where a clash throws.
                if (tableName == KeysTable || tableName == FilesTable)
                {
                    ExecuteNonQuery(string.Format("insert or replace into {0}({1}) values({2});", tableName, columns,
                        values), parameters.ToArray());
                }
                else
                {                    
                    ExecuteNonQuery(string.Format("insert into {0}({1}) values({2});", tableName, columns,
                        values), parameters.ToArray());
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("DB_Insert", e);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// where is placed directly into the statement text, and callers pass their values as
        /// parameters. Errors are logged and not reported.
        /// </summary>
        private void Delete(string tableName, string where, params SqliteParameter[] parameters)
        {
            try
            {
                ExecuteNonQuery(string.Format("delete from {0} where {1};", tableName, where), parameters);
            }
            catch (Exception e)
            {
                CalverelLogger.Error("DB_Delete", e);
            }
        }

        /// <summary>
        /// Sets one column in every row matching where. Success means only that no exception
        /// occurred, even when no row matched.
        /// </summary>
        private bool Update(string tableName, string key, string value, string where)
        {
            try
            {
                ExecuteNonQuery(string.Format("UPDATE {0} SET {1} = @value Where {2};", tableName, key, where),
                    new SqliteParameter("@value", value ?? string.Empty));

                return true;
            }
            catch (Exception e)
            {
                CalverelLogger.Error("DB_Update", e);
            }
            return false;
        }

        /// <summary>
        /// Deletes every row but keeps the table. Errors are logged, and the caller is not told.
        /// </summary>
        private void ClearTable(string table)
        {
            try
            {
                ExecuteNonQuery(string.Format("delete from {0};", table));
            }
            catch (Exception e)
            {
                CalverelLogger.Error("ClearTable failed for " + table, e);
            }
        }

        /// <summary>
        /// Rebuilds the user table to match CreateDbQuery. It reads the current user's decrypted
        /// fields, drops the table, reruns the script, which recreates only the missing user table,
        /// and then writes each field back through UpdateUserCache. The first write inserts the
        /// marked row and later writes update it. Only the current user's row survives. If reading
        /// fails, SignOut is called and the table is still rebuilt empty.
        /// </summary>
        private bool FixUserNameConstraint()
        {
            try
            {
                var userDictionary = new Dictionary<string, string>();

                GetUserFromCache(userDictionary);
                CalverelLogger.Info("Deleting user table");

                var sql = string.Format("DROP TABLE {0}", UserTable);
                ExecuteNonQuery(sql);

                CalverelLogger.Info("Creating user table");
                ExecuteNonQuery(CreateDbQuery);

                foreach (var key in userDictionary.Keys)
                {
                    UpdateUserCache(key, userDictionary[key]);
                }

                return true;
            }
            catch (Exception e)
            {
                CalverelLogger.Error("FixUserNameConstraint", e);
                return false;
            }
        }

        #endregion
        
        /// <summary>
        /// The entropy argument is optional, and this class calls both delegates with the value
        /// only.
        /// </summary>
        public delegate string DecryptStringDelegate(string value, string entropy = null);
        public delegate string EncryptStringDelegate(string value, string entropy = null);
    }
}
