/*
 * Keeps one process-wide, case-insensitive map from encrypted file paths to the plain copies
 * stored under the app's file cache folder, and mirrors each pair into Cache.CacheManager so
 * ReadFilePairsFromCache can rebuild the map later. Callers add or look up a mapping and take a
 * reference while the copy is in use. When the counter's Decrement returns true,
 * UnregisterReference puts the key on a queue with its release time. A timer started by the
 * singleton's constructor drains that queue every 30 seconds: it deletes copies released at least
 * a minute earlier and then removes empty folders. Every change to the map, counter and queue
 * happens under one reentrant lock, so the public methods can call each other while holding it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Calverel.Common
{
    public class FilesCache
    {
        #region Members

        /// <summary>
        /// Minimum time a key must wait in _lastCloseTimes after its last release before the
        /// cleaner may delete its cached copy.
        /// </summary>
        private static readonly TimeSpan MinCacheFileTimeout = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan CleanupThreadInterval = TimeSpan.FromSeconds(30);
        private static readonly object SingletonLock = new object();
        /// <summary>
        /// Volatile so the unlocked first check in Instance sees a fully constructed object;
        /// together with SingletonLock it gives double-checked creation.
        /// </summary>
        private static volatile FilesCache _instance;
        private static readonly string CLOUD_CACHE_DIR = "c";
        private static readonly string LOCAL_FILES_CACHE_DIR = "l";

        #endregion
        #region Data Members

        /// <summary>
        /// Maps an encrypted path to the location of its plain copy; keys compare ordinal
        /// ignore-case, so C:\A.txt and c:\a.txt are one entry.
        /// </summary>
        private readonly Dictionary<string, CachedFile> _cachedFiles;
        /// <summary>
        /// Open references per encrypted path, using the same case-insensitive comparer as
        /// _cachedFiles; DeleteCachedFiles skips files whose key it reports as referenced.
        /// </summary>
        private readonly ReferenceCounter<string> _referenceCounter;
        /// <summary>
        /// Released keys mapped to the DateTime.Now of their last release; insertion order is kept
        /// and UnregisterReference removes before re-adding, so the first entry is the earliest
        /// release.
        /// </summary>
        private readonly OrderedDictionary _lastCloseTimes;
        /// <summary>
        /// Guards _cachedFiles, _referenceCounter and _lastCloseTimes; a C# lock is reentrant,
        /// which lets Delete, the cleaner and GetCachedPathForFile call Remove while already
        /// holding it.
        /// </summary>
        private readonly object _lock;
        /// <summary>
        /// Kept in a field of the static singleton so the timer stays reachable; its callback runs
        /// on a thread-pool thread.
        /// </summary>
        private readonly Timer _cleanupTimer;

        #endregion
        #region Constructor

        /// <summary>
        /// Private so Instance is the only way to create the cache; building it starts the cleanup
        /// timer, whose first tick may run on another thread before Instance returns.
        /// </summary>
        private FilesCache()
        {
            StringComparer comparer = StringComparer.OrdinalIgnoreCase;

            _cachedFiles = new Dictionary<string, CachedFile>(comparer);
            _lastCloseTimes = new OrderedDictionary();
            _referenceCounter = new ReferenceCounter<string>(comparer);
            _lock = new Object();

            // A due time of zero runs the first cleanup at once, then every CleanupThreadInterval;
            // a tick that fires while another is still running waits on _lock.
            _cleanupTimer = new Timer(CleanerThreadCallback, null, TimeSpan.Zero, CleanupThreadInterval);
        }

        #endregion
        #region Internal Methods

        /// <summary>
        /// Dequeues the oldest released key only if it has waited at least MinCacheFileTimeout;
        /// when the queue is empty or that key is too young, it returns null and leaves the queue
        /// unchanged. Checking just the first entry is enough because later entries were released
        /// later. Example: for a key released at 10:00:00, a call at 10:00:45 sees an age of 45 s
        /// and returns null; a call at 10:01:00 removes the key at index 0 and returns it.
        /// </summary>
        private string PopFirstExhaustedFileEncryptedPath()
        {
            lock (_lock)
            {
                string encryptedPath = null;

                var keysEnumerator = _lastCloseTimes.Keys.GetEnumerator();
                if (!keysEnumerator.MoveNext())
                {
                    return null;
                }

                encryptedPath = (string)keysEnumerator.Current;

                // Check if item is mature.
                var lastCloseTime = (DateTime)_lastCloseTimes[encryptedPath];
                if (DateTime.Now - lastCloseTime < MinCacheFileTimeout)
                {
                    return null;
                }

                _lastCloseTimes.RemoveAt(0);

                return encryptedPath;
            }
        }

        /// <summary>
        /// Turns the next matured key into its CachedFile and drops the mapping through Remove,
        /// which also removes the persisted pair. A matured key with no mapping has already been
        /// dequeued but still yields null, and this ends the cleaner's loop for that tick even if
        /// other keys have matured.
        /// </summary>
        private CachedFile? PopFirstExhaustedCachedFile()
        {
            lock (_lock)
            {
                string encryptedPath = PopFirstExhaustedFileEncryptedPath();
                if (encryptedPath == null)
                {
                    return null;
                }

                if (!_cachedFiles.ContainsKey(encryptedPath))
                {
                    return null;
                }

                var result = this._cachedFiles[encryptedPath];
                this.Remove(encryptedPath);
                return result;
            }
        }

        /// <summary>
        /// Timer callback that deletes the copy of each matured key, then removes empty folders
        /// under the cache root. The mapping is gone before the disk delete, so a copy that fails
        /// to delete is logged and stays on disk without a mapping. The whole pass holds _lock, so
        /// other cache calls wait until it ends.
        /// </summary>
        private void CleanerThreadCallback(Object state)
        {
            lock (_lock)
            {
                CachedFile? cachedFile;

                while ((cachedFile = PopFirstExhaustedCachedFile()) != null)
                {
                    var cachedPath = cachedFile.Value.CachedPath;

                    // A copy that is already missing needs no delete; its mapping was dropped by
                    // the pop.
                    if (File.Exists(cachedPath))
                    {
                        try
                        {
                            CalverelLogger.Info("CleanerThread deleting " + cachedPath, null);
                            // Clearing attributes first lets a read-only copy be deleted.
                            File.SetAttributes(cachedPath, FileAttributes.Normal);
                            File.Delete(cachedPath);
                            Cache.CacheManager.Instance.RemoveFilePairFromCache(cachedPath);
                        }
                        catch (Exception ex)
                        {
                            CalverelLogger.Error("CleanerThread failed to delete: " + cachedPath, ex);
                            continue;
                        }
                    }
                }

                DeleteEmptySubfoldersForFolder(EnvironmentHelper.GetCalverelFileCacheFolder());
            }
        }

        #endregion
        #region Private Methods

        private class TraceSource
        {
            public TraceSource(string dummyVarOne) { }
            public void TraceInformation(string dummyVarOne, string dummyVarTwo) { }
            public void TraceInformation(string dummyVarOne, string dummyVarTwo, string dummyVarThree) { }
            public void TraceInformation(string dummyVarOne, string dummyVarTwo, string dummyVarThree, string dummyVarFour) { }
            public void TraceInformation(string dummyVarOne, string dummyVarTwo, string dummyVarThree, string dummyVarFour, string dummyVarFive) { }
            public void TraceInformation(string dummyVarOne, string dummyVarTwo, string dummyVarThree, bool dummyVarFour) { }
            public void TraceInformation(string dummyVarOne, string dummyVarTwo, string dummyVarThree, string dummyVarFour, bool dummyVarFive) { }
            public void TraceInformation(string dummyVarOne, string dummyVarTwo, string dummyVarThree, bool dummyVarFour, long dummyVarFive, bool dummyVarSix) { }
            public void TraceInformation(string dummyVarOne, string dummyVarTwo, string dummyVarThree, string dummyVarFour, double dummyVarFive, string dummyVarSix, string dummyVarSeven){}
        }

        private readonly TraceSource _traceSourceFilesCache = new TraceSource("TraceSourceFilesCache");

        #endregion
        #region Properties

        /// <summary>
        /// The volatile read skips the lock once the instance exists; the second check inside the
        /// lock stops two racing threads from each building a cache and its timer.
        /// </summary>
        public static FilesCache Instance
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
                        _instance = new FilesCache();
                    }
                }

                return _instance;
            }
        }

        #endregion
        #region Public Members

        /// <summary>
        /// Mutable value type: a copy read from _cachedFiles must be stored back before a change
        /// takes effect, as RenameEncryptedPath does.
        /// </summary>
        public struct CachedFile
        {
            public string CachedPath;
        }

        /// <summary>
        /// This pair is saved until deleted
        /// </summary>
        /// <param name="encryptedPath"></param>
        /// <param name="cachedPath"></param>
        /// <param name="registerReference"></param>
        public void Add(string encryptedPath, string cachedPath = null, bool registerReference = true)
        {
            _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1}, cachedPath {2}, registerReference {3}",
                MethodInfo.GetCurrentMethod().Name,
                encryptedPath, cachedPath, registerReference);

            // A null or empty cachedPath is replaced by the computed default; an existing mapping
            // for the same key is overwritten and its pair persisted again.
            var value = new CachedFile { CachedPath = string.IsNullOrEmpty(cachedPath) ? CalcCachePathForFile(encryptedPath) : cachedPath };

            lock (_lock)
            {
                _cachedFiles[encryptedPath] = value;
                Cache.CacheManager.Instance.AddFilePairToCache(value.CachedPath, encryptedPath);
            }

            // The reference is taken after the lock is released; RegisterReference locks again and
            // also cancels any pending expiry for the key.
            if (registerReference)
            {
                RegisterReference(encryptedPath);
            }
        }

        /// <summary>
        /// Moves the mapping, its persisted pair and the reference count to a new key. It throws
        /// ArgumentException if the old key is unknown. _lastCloseTimes is not updated here.
        /// </summary>
        public void RenameEncryptedPath(string oldEncryptedPath, string newEncryptedPath, string newCachedPath = null)
        {
            _traceSourceFilesCache.TraceInformation("{0}() oldEncryptedPath {1}, newEncryptedPath {2}, newCachedPath {3}",
                MethodInfo.GetCurrentMethod().Name,
                oldEncryptedPath, newEncryptedPath, newCachedPath);

            lock (_lock)
            {
                if (_cachedFiles.ContainsKey(oldEncryptedPath) == false)
                {
                    throw new ArgumentException("Encrypted path not in dictionary.");
                }

                CachedFile value = _cachedFiles[oldEncryptedPath];
                // If no new cached path is given, the cached copy stays where it is.
                value.CachedPath = newCachedPath ?? value.CachedPath;
                _cachedFiles.Remove(oldEncryptedPath);
                _cachedFiles[newEncryptedPath] = value;
                Cache.CacheManager.Instance.AddFilePairToCache(value.CachedPath, newEncryptedPath);

                _referenceCounter.Rename(oldEncryptedPath, newEncryptedPath);
            }
        }

        /// <summary>
        /// On a directory rename, moves the cached folder and rekeys every mapping whose key starts
        /// with the old path. It does nothing if the folder's default cached path is not an
        /// existing directory.
        /// </summary>
        public void AdjustCacheToDirectoryRename(string path, string newPath)
        {
            _traceSourceFilesCache.TraceInformation("{0}() path {1}, newPath {2}",
                MethodInfo.GetCurrentMethod().Name,
                path, newPath);

            // Trimming matters because C:\docs\ gives an empty file name, which would make the
            // cached folder resolve to the cache's l folder itself.
            path = path.TrimEnd('\\');
            newPath = newPath.TrimEnd('\\');

            lock (_lock)
            {
                // CalcCachePathForFile uses only the last name, so C:\docs\Reports maps to a
                // Reports folder (after FixExtensionForFileName) under the l folder; the call also
                // creates the l folder if it is missing.
                string cachePath = CalcCachePathForFile(path);
                if (Directory.Exists(cachePath) == false)
                {
                    return;
                }

                var newCachePath = CalcCachePathForFile(newPath);
                Directory.Move(cachePath, newCachePath);

                // The keys are copied first because RenameEncryptedPath changes _cachedFiles
                // inside the loop, and that would break a live enumeration.
                var keys = _cachedFiles.Keys.ToArray();

                // For each sub path update encrypted path.
                foreach (var s in keys)
                {
                    if (s.StartsWith(path) == false)
                    {
                        continue;
                    }

                    Console.WriteLine("Adjusting cache to directory rename: {0}", s);
                    // Rename encrypted path.
                    var filename = Path.GetFileName(s);
                    var newEncryptedPath = Path.Combine(newPath, filename);

                    RenameEncryptedPath(s, newEncryptedPath);
                }
            }
        }

        /// <summary>
        /// Drops the mapping, any pending expiry and the persisted pair, and returns the old entry
        /// so callers can act on the file; the cached file itself stays on disk. An unknown key
        /// returns null and changes nothing.
        /// </summary>
        public CachedFile? Remove(string encryptedPath)
        {
            _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1}",
                MethodInfo.GetCurrentMethod().Name,
                encryptedPath);

            lock (_lock)
            {
                if (_cachedFiles.ContainsKey(encryptedPath) == false)
                {
                    return null;
                }

                _lastCloseTimes.Remove(encryptedPath);

                CachedFile result = _cachedFiles[encryptedPath];
                _cachedFiles.Remove(encryptedPath);
                Cache.CacheManager.Instance.RemoveFilePairFromCache(result.CachedPath);
                return result;
            }
        }

        /// <summary>
        /// Returns true only when the key was mapped and its cached file existed and was deleted. A
        /// mapped key whose file is already gone loses its mapping but yields false. Exceptions
        /// from File.Delete propagate after the mapping has been removed.
        /// </summary>
        public bool Delete(string encryptedPath)
        {
            _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1}",
                MethodInfo.GetCurrentMethod().Name,
                encryptedPath);

            // Delete removes everything quietly, and deletes cached file.

            lock (_lock)
            {
                CachedFile? cachedFileStruct = Remove(encryptedPath);
                if (cachedFileStruct != null)
                {
                    // When deleting, also delete the cached file.
                    if (File.Exists(cachedFileStruct.Value.CachedPath))
                    {
                        File.Delete(cachedFileStruct.Value.CachedPath);
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Deletes the folder for relativePath under the cache root's cloudType subfolder. The
        /// non-recursive Directory.Delete throws for a folder that still has entries; that is
        /// caught, logged and reported as false. A folder that does not exist counts as success.
        /// </summary>
        public bool DeleteFolderForCloudType(string relativePath, string cloudType)
        {
            string cloudPath = null;
            try
            {
                var baseCachedFolder = EnvironmentHelper.GetCalverelFileCacheFolder();
                // Leading backslashes are trimmed because Path.Combine discards earlier parts when
                // a later one is rooted, so a rooted relativePath would replace the base folder.
                cloudPath = System.IO.Path.Combine(baseCachedFolder, cloudType, relativePath.TrimStart('\\'));
                if (Directory.Exists(cloudPath))
                {
                    Directory.Delete(cloudPath);
                }
                return true;
            }
            catch (Exception ex)
            {
                CalverelLogger.Error(string.Format("FilesCache failed to delete folder: {0}", cloudPath), ex);
                return false;
            }
        }

        public bool Contains(string encryptedPath)
        {
            lock (_lock)
            {
                return _cachedFiles.ContainsKey(encryptedPath);
            }
        }

        /// <summary>
        /// Gets a cached path for the given file. This path can be used for the
        /// entire life time of the file.
        /// </summary>
        /// <param name="encryptedPath"></param>
        /// <param name="registerReference"></param>
        /// <param name="checkValidity"> </param>
        /// <returns></returns>
        public string GetCachedPathForFile(string encryptedPath, bool registerReference = false, bool checkValidity = true)
        {
            // Returns the mapped copy only if it still exists and, when checkValidity is set, is
            // not older than the encrypted file. Otherwise it removes the mapping (and, for a
            // stale copy, the file too) and returns null. A reference is taken only when a path is
            // returned.
            _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1}, registerReference {2}",
                MethodInfo.GetCurrentMethod().Name,
                encryptedPath, registerReference);

            lock (_lock)
            {
                if (!_cachedFiles.ContainsKey(encryptedPath))
                {
                    _traceSourceFilesCache.TraceInformation("{0}() key not found",
                        MethodInfo.GetCurrentMethod().Name);
                    return null;
                }

                var result = _cachedFiles[encryptedPath].CachedPath;
                // Make sure cached path actually exists on file system.
                if (File.Exists(result) == false)
                {
                    _traceSourceFilesCache.TraceInformation("{0}() cachedPath {1} doesn't exist",
                        MethodInfo.GetCurrentMethod().Name,
                        result);
                    // A mapping whose copy has vanished is dropped, so the next caller computes a
                    // fresh path.
                    Remove(encryptedPath);
                    return null;
                }

                // A missing or unreadable encrypted file counts as length 0, and that skips the
                // freshness check below.
                long encryptedFileLength;
                try
                {
                    encryptedFileLength = File.Exists(encryptedPath)
                        ? new FileInfo(encryptedPath).Length
                        : 0;
                }
                catch
                {
                    encryptedFileLength = 0;
                }

                _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1}, exist {2}, size {3}, valid {4}",
                    MethodInfo.GetCurrentMethod().Name,
                    encryptedPath,
                    File.Exists(encryptedPath),
                    encryptedFileLength,
                    IsCachedPathValid(result, encryptedPath));

                // Example: an encrypted file written at 10:00:05 and a copy written at 10:00:03
                // give +2000 ms, so the copy is stale; Delete drops the mapping and the file, and
                // null is returned.
                if ((checkValidity)
                    && (encryptedFileLength != 0)
                    && !IsCachedPathValid(result, encryptedPath))
                {
                    Delete(encryptedPath);
                    return null;
                }

                if (registerReference)
                {
                    RegisterReference(encryptedPath);
                }

                _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1}, => {2}",
                    MethodInfo.GetCurrentMethod().Name,
                    encryptedPath,
                    result);

                return result;
            }
        }

        /// <summary>
        /// Calls GetCachedPathForFile with its defaults, so no reference is taken and the freshness
        /// check is on. A stale copy is therefore deleted first, and the computed default path is
        /// returned with cachedVersionExists false.
        /// </summary>
        public string GenerateCachedPathForFile(string filePath, out bool cachedVersionExists)
        {
            _traceSourceFilesCache.TraceInformation("{0}() filePath {1}",
                MethodInfo.GetCurrentMethod().Name,
                filePath);

            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            cachedVersionExists = false;
            var cachedPath = GetCachedPathForFile(filePath);
            if (cachedPath == null)
            {
                return CalcCachePathForFile(filePath);
            }

            cachedVersionExists = true;
            return cachedPath;
        }

        /// <summary>
        /// Counts a new user of the key and takes the key off the expiry queue, so the cleaner does
        /// not pick it while it is in use.
        /// </summary>
        public void RegisterReference(string encryptedPath)
        {
            _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1}",
                MethodInfo.GetCurrentMethod().Name,
                encryptedPath);

            lock (_lock)
            {
                _referenceCounter.Increment(encryptedPath);
                _lastCloseTimes.Remove(encryptedPath);
            }
        }

        /// <summary>
        /// When the counter's Decrement returns true, the key goes to the end of the expiry queue
        /// stamped with the current time, which restarts its one-minute wait. The return value
        /// reports whether the key was queued.
        /// </summary>
        public bool UnregisterReference(string encryptedPath)
        {
            _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1}",
                MethodInfo.GetCurrentMethod().Name,
                encryptedPath);

            lock (_lock)
            {
                if (_referenceCounter.Decrement(encryptedPath))
                {
                    // Removing first avoids the duplicate-key exception from OrderedDictionary.Add
                    // and moves a key released again to the back of the queue.
                    _lastCloseTimes.Remove(encryptedPath);
                    _lastCloseTimes.Add(encryptedPath, DateTime.Now);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Static shortcut that goes through Instance, so the first call creates the singleton and
        /// starts its timer.
        /// </summary>
        public static string CalcCachePathForFile(string encryptedPath)
        {
            return Instance._CalcCachePathForFile(encryptedPath);
        }

        /// <summary>
        /// Builds the copy path from the cache root, the l folder, and the encrypted file's name
        /// without its last extension after FixExtensionForFileName. The folder is created if
        /// missing, but the file is not. Example: D:\x\report.pdf.enc yields the base name
        /// report.pdf, which is passed to FixExtensionForFileName and placed under the l folder.
        /// Because only the name is used, keys in different folders with the same name share one
        /// cached path.
        /// </summary>
        public string _CalcCachePathForFile(string encryptedPath)
        {
            var calverelFileCacheFolder = EnvironmentHelper.GetCalverelFileCacheFolder();

            var filesCacheDir = LOCAL_FILES_CACHE_DIR;

            var relativePathForDrive = string.Empty;

            var originalFileName = Path.GetFileNameWithoutExtension(encryptedPath);
            string cachedDirPath = Path.Combine(calverelFileCacheFolder, filesCacheDir, relativePathForDrive);

            if (!Directory.Exists(cachedDirPath))
            {
                Directory.CreateDirectory(cachedDirPath);
            }

            if (filesCacheDir.Equals(LOCAL_FILES_CACHE_DIR))
            {
                originalFileName = FilePostProcessingHandler.FixExtensionForFileName(originalFileName);
            }

            var cachedFilePath = Path.Combine(cachedDirPath, originalFileName);

            _traceSourceFilesCache.TraceInformation("{0}() encryptedPath {1} => {2}",
                MethodInfo.GetCurrentMethod().Name,
                encryptedPath, cachedFilePath);

            return cachedFilePath;
        }

        /// <summary>
        /// Delete all cache and references. Used for log-out
        /// </summary>
        public void DeleteCache()
        {
            _traceSourceFilesCache.TraceInformation("{0}()",
                MethodInfo.GetCurrentMethod().Name);

            // The cached copies are deleted while their mappings still name them.
            DeleteCachedFiles();

            // Mappings of still-referenced files are cleared here too, even though their copies
            // stayed on disk, and all reference counts and pending expiries are dropped.
            lock (_lock)
            {
                _cachedFiles.Clear();
                _referenceCounter.Clear();
                _lastCloseTimes.Clear();
            }

            Cache.CacheManager.Instance.RemoveFilesFromCache();
        }

        /// <summary>
        /// Skips files whose mapped key still has references. Other mapped files are deleted, with
        /// their mapping, pending expiry and persisted pair, after first clearing a read-only
        /// attribute. Unmapped files are skipped after the attribute change.
        /// </summary>
        public void DeleteCachedFiles()
        {
            var cacheDirectory = EnvironmentHelper.GetCalverelFileCacheFolder();
            // Walks every file under the cache root, not just the l folder; each file is mapped
            // back to its key by the linear scan in GetSecurePathForCachedPath.
            var allCachedFiles = Directory.GetFiles(cacheDirectory, "*.*", SearchOption.AllDirectories);

            foreach (var filePath in allCachedFiles)
            {
                var encryptedPath = GetSecurePathForCachedPath(filePath);
                if (!string.IsNullOrEmpty(encryptedPath) && _referenceCounter.IsReferenced(encryptedPath))
                {
                    continue;
                }

                var cachedPath = filePath;
                // The original attributes are saved before read-only is cleared, so the catch can
                // restore them if the delete fails.
                FileAttributes? cachedFileAttributes = null;
                try
                {
                    var isReadOnly = ((File.GetAttributes(filePath) & FileAttributes.ReadOnly) == FileAttributes.ReadOnly);
                    if (isReadOnly)
                    {
                        cachedFileAttributes = File.GetAttributes(filePath);

                        File.SetAttributes(filePath, FileAttributes.Normal);
                    }

                    if (string.IsNullOrEmpty(encryptedPath))
                        continue;

                    File.Delete(filePath);
                    // Each entry is removed under the lock without touching _referenceCounter;
                    // only unreferenced or unmapped keys get this far.
                    lock (_lock)
                    {
                        if (_cachedFiles.ContainsKey(encryptedPath))
                        {
                            _cachedFiles.Remove(encryptedPath);
                        }

                        if (_lastCloseTimes.Contains(encryptedPath))
                        {
                            _lastCloseTimes.Remove(encryptedPath);
                        }
                    }

                    // The persisted pair is keyed by the cached path, which matches how
                    // ReadFilePairsFromCache reads the pairs back.
                    Cache.CacheManager.Instance.RemoveFilePairFromCache(filePath);
                }
                catch (Exception ex)
                {
                    CalverelLogger.Error("DeleteCache: Could not delete file " + filePath, ex);
                    // Attributes are restored only if they were changed and the file still exists;
                    // a failure to restore them is ignored so the loop goes on.
                    if (cachedFileAttributes != null)
                    {
                        if (File.Exists(cachedPath))
                        {
                            try
                            {
                                File.SetAttributes(cachedPath, cachedFileAttributes.Value);
                            }
                            catch
                            {
                            }
                            
                        }
                    }
                }
            }

            // Removes folders left empty by the deletes.
            DeleteEmptySubfoldersForFolder(EnvironmentHelper.GetCalverelFileCacheFolder());
        }

        /// <summary>
        /// Reverse lookup by a linear scan with exact ordinal string equality; no match yields the
        /// default pair, whose Key is null.
        /// </summary>
        public string GetSecurePathForCachedPath(string cachedPath)
        {
            _traceSourceFilesCache.TraceInformation("{0}() cachedPath {1}",
                MethodInfo.GetCurrentMethod().Name,
                cachedPath);

            lock (_lock)
            {
                var encryptedUUIDPathCachedFile = _cachedFiles.FirstOrDefault(x => x.Value.CachedPath == cachedPath);
                return encryptedUUIDPathCachedFile.Key;
            }
        }

        /// <summary>
        /// Rebuilds mappings from the persisted store, where each pair maps a cached path to an
        /// encrypted path. A pair whose cached or encrypted file is gone is removed from the store
        /// and skipped. Loaded keys get no reference or close time, so the cleaner leaves them
        /// alone until a reference is taken and then released.
        /// </summary>
        public void ReadFilePairsFromCache()
        {
            _traceSourceFilesCache.TraceInformation("{0}()",
                MethodInfo.GetCurrentMethod().Name);

            var pairs = new Dictionary<string, string>();
            Cache.CacheManager.Instance.GetFilePairsFromCache(pairs);
            lock (_lock)
            {
                foreach (var pair in pairs)
                {
                    if (!File.Exists(pair.Value) || !File.Exists(pair.Key))
                    {
                        Cache.CacheManager.Instance.RemoveFilePairFromCache(pair.Key);
                        continue;
                    }

                    _cachedFiles[pair.Value] = new CachedFile { CachedPath = pair.Key };
                }
            }
        }

        #endregion
        #region Private Methods

        /// <summary>
        /// Check if cached path is a valid copy of the encrypted path
        /// </summary>
        /// <param name="cachedPath"></param>
        /// <param name="encryptedPath"></param>
        /// <returns></returns>
        private bool IsCachedPathValid(string cachedPath, string encryptedPath)
        {
            // A copy is valid when the encrypted file was last written no later than the copy, and
            // equal times count as valid. Example: encrypted at 09:00:00.000 and copy at
            // 09:00:00.500 give -500 ms, so the result is true.
            var diff = File.GetLastWriteTime(encryptedPath) - File.GetLastWriteTime(cachedPath);
            _traceSourceFilesCache.TraceInformation("{0}() cachedPath {1}, encryptedPath {2}, diff {3} ({4} - {5})",
                MethodInfo.GetCurrentMethod().Name,
                cachedPath,
                encryptedPath, diff.TotalMilliseconds, File.GetLastWriteTime(encryptedPath).ToString("hh:mm:ss.fff"), File.GetLastWriteTime(cachedPath).ToString("hh:mm:ss.fff"));

            return diff.TotalMilliseconds <= 0;
        }

        /// <summary>
        /// Works depth-first, pruning children before the emptiness test. If root\a\b holds nothing
        /// else, b is deleted first, which leaves a empty, so a is deleted in the same pass. The
        /// root itself is not deleted. A failure on one subfolder is logged and the loop moves on;
        /// a failure to list a folder ends that level.
        /// </summary>
        private static void DeleteEmptySubfoldersForFolder(string folderPath)
        {
            if (string.IsNullOrEmpty(folderPath))
            {
                return;
            }

            try
            {
                var subfolders = Directory.GetDirectories(folderPath);
                foreach (var subfolder in subfolders)
                {
                    DeleteEmptySubfoldersForFolder(subfolder);

                    if (Directory.EnumerateFileSystemEntries(subfolder).Any())
                    {
                        continue;
                    }

                    try
                    {
                        Directory.Delete(subfolder, recursive: false);
                        CalverelLogger.Info(string.Format("Deleted empty files cache folder; {0}", subfolder), null);
                    }
                    catch (Exception ex)
                    {
                        CalverelLogger.Error(string.Format("DeleteEmptySubfolders failed to delete: {0}", subfolder), ex);
                    }
                }
            }
            catch (Exception ex)
            {
                CalverelLogger.Error(string.Format("DeleteEmptySubfolders failed for: {0}", folderPath), ex);
            }
        }

        #endregion

        private static string GetRelativePath(string path, string subPath)
        {
            path = path.EndsWith("\\") ? path : path + "\\";
            Uri configRootUri = new Uri(path);
            Uri subUri = new Uri(subPath);
            string res = Uri.UnescapeDataString(configRootUri.MakeRelativeUri(subUri).ToString().Replace('/', '\\'));

            return Path.Combine(path, res) != subPath ? null : res;
        }
    }
}
