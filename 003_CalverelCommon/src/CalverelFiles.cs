/*
 * Opens a .calverel file in steps. OpenCalverelFile checks the session, reads the header, version
 * and metadata, and gets the key from the server, or from KeysCache when no response came back. It
 * then decrypts into the files cache and returns a result code. The open stores the key and the
 * server's caching permission in fields, so WriteKeyToCache only does anything after an open has
 * set them. GetNonConflictingEncryptedFileName stands apart and only picks a free file name.
 */
using System;
using System.IO;
using System.Net;
using Calverel.Common.Cache;

namespace Calverel.Common
{
    /// <summary>
    /// Opens one .calverel file: reads its header and metadata, gets its key from the server (or,
    /// when the server can't be reached, from KeysCache), and decrypts it into the files cache.
    /// </summary>
    public class CalverelFiles
    {
        public enum CalverelAction
        {
            UNLOCK
        }

        private const string Extension = ".calverel";

        public string targetFileName;

        /// <summary>
        /// Set at the end of a successful open, whether the key came from the server or from the
        /// cache.
        /// </summary>
        private EncryptionKeyEntry _key;
        private bool _isCacheAllowed;

        /// <summary>
        /// Returns a result code: OK, MISSING_USER_DETAILS, INVALID_SECURITY_KEY_LOCAL,
        /// GENERAL_SERVER_ERROR, a server code from HandleWebException or HTTP_CONNECTION_ERROR.
        /// </summary>
        public int OpenCalverelFile(string path, CalverelAction action)
        {
            if (!UsersCache.IsLoggedIn)
            {
                return (int)CalverelMessage.SessionMessages.MISSING_USER_DETAILS;
            }

            string headerJson;
            uint version;
            string metadata;
            // Each check runs only if the earlier ones passed. The extension test ignores case, so
            // "A.PDF.CALVEREL" passes.
            if (!path.EndsWith(Extension, StringComparison.OrdinalIgnoreCase) ||
                !CalverelCryptor.GetHeaderJsonForFile(path, out headerJson) ||
                !CalverelCryptor.GetFileVersion(path, out version) ||
                !CalverelCryptor.GetMetadataForFile(path, out metadata))
            {
                return CalverelResult.InvalidFileFormat;
            }

            var header = new CalverelHeader { FingerPrint = Json.Parse(headerJson)["fingerprint"], Version = version };
            var fileName = Path.GetFileName(path);
            string keyJson;
            try
            {
                string fingerprint;
                // On success, offline time ends and the audit is reported for the signed-in user.
                APIHelper.GetKeyFromServerWithMetadata(header, metadata, fileName, out fingerprint, out keyJson, out _isCacheAllowed);
                CalverelOfflineAccess.UserIsOnline();
                CacheManager.Instance.ReportAudit(UsersCache.GetValue(UsersCache.Username));
            }
            catch (WebException e)
            {
                // The cache is read first so both failure paths can use it.
                keyJson = KeysCache.GetKeyForFile(header.FingerPrint);
                // A response means the server answered with an error, so the cached key is never
                // used then. With no response and no cached key, the result is
                // HTTP_CONNECTION_ERROR. An AccessDenied code becomes INVALID_SECURITY_KEY_LOCAL.
                if (e.Response != null || keyJson == null)
                {
                    var code = e.Response == null ? (int)CalverelMessage.ServerMessages.HTTP_CONNECTION_ERROR : CalverelRequest.HandleWebException(e);
                    return code == CalverelResult.AccessDenied ? (int)CalverelMessage.CommonMessages.INVALID_SECURITY_KEY_LOCAL : code;
                }

                // Offline open: the hook runs only if one is set, and the audit call is kept in
                // the cache with its timestamp.
                CalverelOfflineAccess.userHasOpenedAFile?.Invoke();
                CacheManager.Instance.AddAuditCallToCache(header.FingerPrint, metadata, CalverelRequest.MakeTimestamp(), fileName, version.ToString());
            }
            catch (Exception e)
            {
                CalverelLogger.Error("OpenCalverelFile", e);
                return (int)CalverelMessage.ServerMessages.RESPONSE_FORMAT_ERROR;
            }

            _key = new EncryptionKeyEntry { Fingerprint = header.FingerPrint, EncryptionKey = keyJson };
            targetFileName = FilesCache.CalcCachePathForFile(path);
            // A failed decryption returns before the file is added to FilesCache, and the result
            // code is GENERAL_SERVER_ERROR.
            if (!CalverelCryptor.DecryptSecurePathToCleanPathWithJson(path, targetFileName, keyJson))
            {
                return (int)CalverelMessage.CommonMessages.GENERAL_SERVER_ERROR;
            }

            FilesCache.Instance.Add(path, targetFileName, false);
            return (int)CalverelMessage.CommonMessages.OK;
        }

        /// <summary>
        /// Keeps the key of the file just opened when the server allowed caching it.
        /// </summary>
        public void WriteKeyToCache()
        {
            if (_isCacheAllowed && _key != null)
            {
                KeysCache.Add(_key, true);
            }
        }

        /// <summary>
        /// "a.pdf.calverel" is taken: tries "a (1).pdf.calverel", "a (2).pdf.calverel", ...
        /// </summary>
        public static bool GetNonConflictingEncryptedFileName(string fileName, out string uniqueFileName)
        {
            var clearName = fileName.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
                ? fileName.Substring(0, fileName.Length - Extension.Length)
                : fileName;
            var suffix = fileName.Substring(clearName.Length);
            // "docs/a.pdf.calverel" gives clearName "docs/a.pdf", suffix ".calverel" and stem
            // "docs/a", so the first try is "docs/a (1).pdf.calverel". For "a.pdf" the suffix is
            // empty and the first try is "a (1).pdf".
            var stem = Path.Combine(Path.GetDirectoryName(clearName), Path.GetFileNameWithoutExtension(clearName));
            // Numbers 1 to 999 are tried. If all of them exist, the method returns false with a
            // null name.
            for (var i = 1; i < 1000; i++)
            {
                uniqueFileName = string.Format("{0} ({1}){2}{3}", stem, i, Path.GetExtension(clearName), suffix);
                if (!File.Exists(uniqueFileName))
                {
                    return true;
                }
            }

            uniqueFileName = null;
            return false;
        }
    }
}
