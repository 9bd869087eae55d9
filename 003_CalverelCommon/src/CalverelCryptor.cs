/*
 * Wraps the CWrapper native calls with managed error handling, turning exceptions and null results
 * into false or null returns logged through CalverelLogger. Encryption packs device and user
 * values from UsersCache into WideArguments and encrypts. It then reads the new file's header back
 * to get its fingerprint, deleting the output if a later step fails. Metadata readers decode the
 * web-safe Base64 or JSON the native side returns. The password helpers derive a PBKDF2 hash that
 * CachePassword stores and UnlockWithPassword compares against.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Calverel.Common
{
    public static class CalverelCryptor
    {
        //Json Keys
        private const string CalverelUserKey = "calverel_user";
        /// <summary>
        /// Both keys are looked up in the JSON from GetMetadataForFile; without
        /// clear_file_identifier, GetClearFileIdentifier returns null.
        /// </summary>
        private const string ClearFileIdentifierKey = "clear_file_identifier";

        /// <summary>
        /// Returns the metadata still in web-safe Base64, not decoded; true only for a non-null
        /// native result, and an exception gives false with metadata null.
        /// </summary>
        public static bool GetMetadataForFile(string filePath, out string metadata)
        {
            metadata = null;

            try
            {
                metadata = CWrapper.GetBase64WebSafeMetadataForFile(filePath);
                if (metadata != null)
                {
                    return true;
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("GetMetadataForFile", e);
            }

            return false;
        }

        public static bool GetHeaderJsonForFile(string filePath, out string json)
        {
            json = null;

            try
            {
                json = CWrapper.GetHeaderJsonForFile(filePath);
                if (json != null)
                    return true;

                return false;
            }
            catch (Exception e)
            {
                // A zero-length file is an expected case: it is logged at info level and returns
                // false without the error log. If even the size cannot be read, that failure is
                // logged before the original exception.
                try
                {
                    if (new FileInfo(filePath).Length == 0)
                    {
                        CalverelLogger.Info(string.Format("GetHeaderJsonForFile for 0 byte file: {0}", filePath), null);
                        return false;
                    }
                }
                catch (Exception ee)
                {
                    CalverelLogger.Error(string.Format("GetHeaderJsonForFile could not get metadata JSON for: {0}", filePath), ee);
                }

                CalverelLogger.Error("GetHeaderJsonForFile", e);

                return false;
            }
        }

        public static bool GetFileVersion(string filePath, out uint version)
        {
            // version is uint.MaxValue on every false return, both when the native call reports
            // that value and when it throws before assigning.
            version = uint.MaxValue;

            try
            {
                version = CWrapper.GetFileVersion(filePath);
                return version != uint.MaxValue;
            }
            catch (Exception e)
            {
                try
                {
                    if (new FileInfo(filePath).Length == 0)
                    {
                        CalverelLogger.Info(string.Format("getFileVersion for 0 byte file: {0}", filePath), null);
                        return false;
                    }
                }
                catch (Exception ee)
                {
                    CalverelLogger.Error(string.Format("getFileVersion could not get version: {0}", filePath), ee);
                }

                CalverelLogger.Error("getFileVersion", e);

                return false;
            }
        }

        public static bool DecryptSecurePathToCleanPathWithJson(string securePath, string cleanPath, string json)
        {
            try
            {
                return CWrapper.DecryptSecurePathToCleanPathWithJson(securePath, cleanPath, json);
            }
            catch (Exception e)
            {
                CalverelLogger.Error(string.Format("securePath={0}, cleanPath={1}", securePath, cleanPath), e);
            }

            return false;
        }

        /// <summary>
        /// Needs salt, public key, key id and team in UsersCache; device id, device name and
        /// username are passed as found, even if null. Success requires a non-null encrypt result,
        /// a readable header for the new file and a non-null fingerprint in it.
        /// </summary>
        public static bool EncryptCleanPathToSecurePath(string cleanPath, string securePath, out string encryptionJson, out string secureFileFingerprint)
        {
            encryptionJson = null;
            secureFileFingerprint = null;

            var args = new CWrapper.WideArguments();
            args.fileExtension = GetExtensionForMetadata(cleanPath);
            
            args.udid = UsersCache.GetValue(UsersCache.DeviceId);
            args.machineName = UsersCache.GetValue(UsersCache.DeviceName);
            args.email = UsersCache.GetValue(UsersCache.Username);

            // Checked before the native call, so missing user data returns early with no file
            // created and skips the cleanup below.
            if (UsersCache.GetValue(UsersCache.EncryptionKeySalt) == null ||
                UsersCache.GetValue(UsersCache.PublicKey) == null ||
                UsersCache.GetValue(UsersCache.PublicKeyId) == null ||
                UsersCache.GetValue(UsersCache.Team) == null)
            {
                CalverelLogger.Error("trying to encrypt without user Data", null);
                return false;
            }
            
            args.encryptionKeySalt = UsersCache.GetValue(UsersCache.EncryptionKeySalt);
            args.publicKey = UsersCache.GetValue(UsersCache.PublicKey);
            args.publicKeyId = UsersCache.GetValue(UsersCache.PublicKeyId);
            args.team = UsersCache.GetValue(UsersCache.Team);

            try
            {
                var json = CWrapper.EncryptCleanPathToSecurePathWithArgs(cleanPath, securePath, ref args);
                if (json != null)
                {
                    // encryptionJson keeps this value even if the header read fails and false is
                    // returned; the fingerprint comes from re-reading the written file, not from
                    // this JSON.
                    encryptionJson = json;
                    string headerJson;
                    var ok = GetHeaderJsonForFile(securePath, out headerJson);

                    if (ok)
                    {
                        var encValues = Json.Parse(headerJson);
                        if (encValues.ContainsKey("fingerprint") && encValues["fingerprint"] != null)
                        {
                            secureFileFingerprint = encValues["fingerprint"];
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("EncryptCleanPathToSecurePath", e);
            }

            //take action in case an error has occurred, deleting the created secured file.
            if (File.Exists(securePath))
            {
                // Reached after a null encrypt result, a failed header read, a missing fingerprint
                // or an exception.
                File.Delete(securePath);
            }

            return false;
        }

        /// <summary>
        /// "report.pdf" gives "pdf" and "a.tar.gz" gives "gz"; no extension gives an empty string,
        /// and a null path gives null.
        /// </summary>
        private static string GetExtensionForMetadata(string filePath)
        {
            var ext = Path.GetExtension(filePath);
            if (!string.IsNullOrEmpty(ext))
                ext = ext.TrimStart('.');

            return ext;
        }

        /// <summary>
        /// A null password hashes to null and returns false, while an empty password is stored as
        /// "" and returns true.
        /// </summary>
        public static bool CachePassword(string password)
        {
            var hashedPassword = HashPassword(password);

            if (hashedPassword != null)
            {
                UsersCache.SetValue(UsersCache.CacheEntropy, hashedPassword);
                return true;
            }

            return false;
        }

        /// <summary>
        /// A plain string comparison is enough because HashPassword uses a fixed salt and iteration
        /// count, so the same password always yields the same hash.
        /// </summary>
        public static bool UnlockWithPassword(string password)
        {
            var hashedPassword = HashPassword(password);

            if (hashedPassword == null || hashedPassword != UsersCache.GetValue(UsersCache.CacheEntropy))
                return false;

            return true;
        }

        public static string GetValueFromMetadata(string securePath, string key)
        {
            try
            {
                // Any other extension returns null without calling the native library.
                if (!securePath.EndsWith(".calverel"))
                    return null;

                string metadata = CWrapper.GetBase64WebSafeMetadataForFile(securePath);
                if (string.IsNullOrEmpty(metadata))
                {
                    return null;
                }

                // Restores the standard alphabet and padding: 22 characters get (4 - 22 % 4) % 4 =
                // 2 '=' signs to reach 24; a length divisible by 4 gets none.
                metadata = metadata.Replace('_', '/').Replace('-', '+').PadRight(metadata.Length + (4 - metadata.Length % 4) % 4, '=');
                byte[] data = Convert.FromBase64String(metadata);
                // The final 20 decoded bytes are left out and only the rest is read as UTF-8 JSON;
                // with fewer than 20 bytes the count is negative and GetString throws into the
                // catch.
                string json = Encoding.UTF8.GetString(data, 0, data.Length - 20);
                var jsonData = Json.Parse(json);

                return jsonData[key];
            }
            catch (Exception e)
            {
                // Every failure returns null. The header version only decides the logging: an
                // unreadable version is logged without the exception, version 1 or lower is
                // silent, and higher versions log the exception.
                uint version;
                if (!GetHeaderVersionForFile(securePath, out version))
                    CalverelLogger.Error(string.Format("Could not get header version, file = {0}", securePath), null);
                else
                {
                    // Ignore exceptions from old calverel files who dont have the key
                    if (version > 1)
                        CalverelLogger.Error(string.Format("Could not get {0} from metadata, header version = {1}, file = {2}", key, version, securePath), e);
                }

                return null;
            }
        }

        /// <summary>
        /// Same result as GetFileVersion; this catch logs anything that escapes it.
        /// </summary>
        public static bool GetHeaderVersionForFile(string filePath, out uint version)
        {
            version = uint.MaxValue;

            try
            {
                return GetFileVersion(filePath, out version);
            }
            catch (Exception e)
            {
                CalverelLogger.Error(string.Format("GetHeaderVersionForFile: could not read from {0}", filePath), e);
                return false;
            }
        }

        /// <summary>
        /// Recovers the identifier by XORing its decoded bytes with the native hash of the
        /// calverel_user value, one byte per hash byte. The result is re-encoded as standard
        /// Base64, using '+' and '/' rather than the web-safe form.
        /// </summary>
        public static string GetClearFileIdentifier(string securePath)
        {
            try
            {
                string metadataJson = CWrapper.GetMetadataForFile(securePath, false);

                if (string.IsNullOrEmpty(metadataJson))
                    return null;

                var metadataJsonValues = Json.Parse(metadataJson);

                if (metadataJsonValues == null)
                    return null;

                if (!metadataJsonValues.ContainsKey(ClearFileIdentifierKey))
                    return null;

                //
                // Calculate the hashed file path
                //
                var calverelUser = metadataJsonValues[CalverelUserKey];
                var calverelUserBytes = Encoding.UTF8.GetBytes(calverelUser);
                var calverelUserHash = CWrapper.GetBase64HashForData(calverelUserBytes, (uint)calverelUserBytes.Length);
                var calverelUserHashBytes = Convert.FromBase64String(calverelUserHash);

                //
                // Decrypt clear_file_identifier into file path
                //
                var hashedFilePath = Web64ToBase64(metadataJsonValues[ClearFileIdentifierKey]);
                var hashedFilePathBytes = Convert.FromBase64String(hashedFilePath);
                // The output length follows the hash, not the identifier: a 32-byte hash yields 32
                // bytes, a 44-character Base64 string.
                var clearFileNameBytes = new byte[calverelUserHashBytes.Length];
                for (var i = 0; i < calverelUserHashBytes.Length; ++i)
                {
                    clearFileNameBytes[i] = (byte)(calverelUserHashBytes[i] ^ hashedFilePathBytes[i]);
                }

                //
                // Convert to Base64 and return
                //
                return Convert.ToBase64String(clearFileNameBytes);
            }
            catch (Exception e)
            {
                CalverelLogger.Error("GetClearFileIdentifier", e);
            }

            return null;
        }

        public static string GetLogFileName()
        {
            try
            {
                return CWrapper.GetLogFileName();
            }
            catch (Exception e)
            {
                CalverelLogger.Error("CalverelCryptor.GetLogFileName failed", e);
            }
            return null;
        }

        /// <summary>
        /// Null and empty input come back unchanged. Otherwise it derives 20 bytes with
        /// Rfc2898DeriveBytes (PBKDF2, HMAC-SHA1 by default) over a fixed eight-byte salt and 1000
        /// iterations, giving 28 Base64 characters. A failure is logged and returns null.
        /// </summary>
        public static string HashPassword(string password)
        {
            if (string.IsNullOrEmpty(password))
                return password;

            var emptySalt = new byte[8];
            try
            {
                var deriveBytes = new Rfc2898DeriveBytes(password, emptySalt, 1000);
                return Convert.ToBase64String(deriveBytes.GetBytes(20));
            }
            catch (Exception e)
            {
                CalverelLogger.Error("CalverelCryptor_HashPassword", e);
                return null;
            }
        }

        /// <summary>
        /// Same conversion as the inline one in GetValueFromMetadata; "ab-_" needs no padding and
        /// becomes "ab+/".
        /// </summary>
        private static string Web64ToBase64(string str)
        {
            //pad the end of the string with character = to ensure length to fit in 4 char blocks
            //the web64 is base64 with character '_' instead of '/' and character '-' instead of '+'
            return str.Replace('_', '/').Replace('-', '+').PadRight(str.Length + (4 - str.Length % 4) % 4, '=');
        }
    }
}
