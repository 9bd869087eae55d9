/*
 * Decides from a file name whether the file should be encrypted, recognises and builds
 * temporary-file names, and checks whether moving an item into a destination would give a path
 * over the length limits. Ignore patterns are read through ReadConfigDelegate on first use and
 * kept as case-insensitive regexes in a lazily built set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calverel.Common
{
    public class FilePreProcessingHandler
    {
        #region Private Data Members

        private const int MaxDirPath = 248;

        private const int MaxPath = 260;

        private const string IgnoredItemsConfigFile = "IgnoredItems.config";

        #endregion

        #region Public Properties

        /// <summary>
        /// Must be set before the first encryption check; it receives the config file name and the
        /// element name "item" and returns the pattern strings.
        /// </summary>
        public static Func<string, string, IEnumerable<string>> ReadConfigDelegate { private get; set; }

        #endregion

        #region Public Methods

        public static IEnumerable<string> GetFilesToEncrypt(string folderPath)
        {
            return null;
        }

        /// <summary>
        /// Names ending in ".calverel", compared case-sensitively, are never encrypted again.
        /// </summary>
        public static bool ShouldEncryptFile(string filePath)
        {
            return !filePath.EndsWith(".calverel") && ShouldFileSystemEncryptFile(filePath);
        }

        public static bool ShouldFileSystemEncryptFile(string filePath)
        {
            var fileName = Path.GetFileName(filePath);

            // Only the file name is tested, never its folders; a null path gives false.
            return fileName != null && !IgnoredItemsRegexSet.Value.Any(regex => regex.IsMatch(fileName));
        }

        /// <summary>
        /// E.g. "~$a.docx" and "~a.TMP" count as temporary, "~a.txt" does not.
        /// </summary>
        public static bool IsTmpFile(string fileName)
        {
            return fileName.StartsWith("~$") || (fileName.StartsWith("~") && Path.GetExtension(fileName).Equals(".tmp", StringComparison.InvariantCultureIgnoreCase));
        }

        public static string ApplyTmpOnFileName(string name)
        {
            return string.Format("~${0}", name);
        }

        /// <summary>
        /// longestPath returns the source path; any exception, such as a source with no backslash,
        /// is logged and yields false.
        /// </summary>
        public static bool CanMoveToCalverel(string source, string destination, out string longestPath)
        {
            longestPath = string.Empty;
            try
            {
                var first = source.Substring(0, source.TrimEnd('\\').LastIndexOf('\\'));
                longestPath = source;

                if (Directory.Exists(source) && string.IsNullOrEmpty(longestPath))
                    longestPath = first;

                // Keeps the source's last segment: "C:\a\b\f.txt" into "D:\d" gives "D:\d\f.txt";
                // a trailing backslash is dropped first, so the folder "C:\a\b\" gives "D:\d\b\".
                var targetPath = Path.Combine(destination, longestPath.Substring(first.Length).TrimStart('\\'));

                if (IsLongPath(targetPath))
                {
                    CalverelLogger.Info(string.Format("CanMoveToCalverel: moving would create a file with length {0}", targetPath.Length));
                    return false;
                }

                return true;
            }
            catch (Exception e)
            {
                CalverelLogger.Error("CanMoveToCalverel failed", e);
            }

            return false;
        }

        public static bool IsLongPath(string path)
        {

            // Under 248 characters a path is never long; otherwise it is long if over 260 or if
            // its last backslash is past index 247. E.g. 250 characters with the last backslash at
            // 240 pass, at 249 fail.
            if (path.Length < MaxDirPath) return false;
            return path.Length > MaxPath || path.LastIndexOf('\\') >= MaxDirPath;

        }

        #endregion

        #region Private Methods

        private static IEnumerable<Regex> GetIgnoredItemsRegexes()
        {
            var ignored = ReadConfigDelegate(IgnoredItemsConfigFile, "item");

            return ignored.Select(regexString => new Regex(regexString, RegexOptions.IgnoreCase | RegexOptions.Compiled)).ToList();
        }

        #endregion

        #region Singleton Data Members

        private static readonly object SyncRoot = new Object();

        private static volatile FilePreProcessingHandler _instance;

        /// <summary>
        /// If ReadConfigDelegate throws, Lazy caches that exception and rethrows it on every later
        /// check.
        /// </summary>
        private static readonly Lazy<HashSet<Regex>> IgnoredItemsRegexSet = new Lazy<HashSet<Regex>>(() => new HashSet<Regex>(GetIgnoredItemsRegexes()));

        private static FilePreProcessingHandler Instance
        {
            get
            {
                if (_instance != null)
                    return _instance;

                lock (SyncRoot)
                {
                    if (_instance == null)
                        _instance = new FilePreProcessingHandler();
                }

                return _instance;
            }
        }

        #endregion

        #region Constructor
        private FilePreProcessingHandler()
        {

        }

        #endregion
    }
}
