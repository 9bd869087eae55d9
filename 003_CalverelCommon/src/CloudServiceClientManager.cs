/*
 * Static registry of host-supplied callbacks that resolve cloud folder paths, relative paths, the
 * active cloud service and the secure folder list. The host calls Init to install them, and every
 * later lookup forwards to the stored delegate. Until Init runs, the path and secure-folder
 * lookups log an error and return null.
 */
using System;
using System.Collections.Generic;

namespace Calverel.Common
{
    public class CloudServiceClientManager
    {
        #region Delegates

        public delegate string GetPathForType(string cloudType, List<string> secureFolders);
        public delegate string GetRelativePathDelegate(string filePath);

        #endregion

        #region Private Properties
        private static GetPathForType _getCloudPath;
        private static GetRelativePathDelegate _getRelativePath;
        private static Func<string> _getCurrentCloudService;
        private static Func<List<string>> _getSecurePaths;
        #endregion

        /// <summary>
        /// Invokes the delegate directly with no null check, so Init must have run first.
        /// </summary>
        public static string GetCurrentCloudService()
        {
            return _getCurrentCloudService();
        }

        /// <summary>
        /// Replaces all four callbacks at once; passing null for one makes its getter log and
        /// return null.
        /// </summary>
        public static void Init(GetPathForType getPath, Func<string> getCurrentCloudService, Func<List<string>> getSecurePaths, GetRelativePathDelegate getRelativePath)
        {
            _getCloudPath = getPath;
            _getCurrentCloudService = getCurrentCloudService;
            _getSecurePaths = getSecurePaths;
            _getRelativePath = getRelativePath;
        }

        /// <summary>
        /// secureFolders defaults to null and is handed to the callback unchanged.
        /// </summary>
        public static string GetPathForCloudType(string cloudType, List<string> secureFolders = null)
        {
            if (_getCloudPath == null)
            {
                CalverelLogger.Error("GetPathForCloudType delegate is null");
                return null;
            }

            return _getCloudPath(cloudType, secureFolders);
        }

        public static List<string> GetSecurePaths()
        {
            if (_getSecurePaths == null)
            {
                CalverelLogger.Error("GetSecurePaths delegate is null");
                return null;
            }

            return _getSecurePaths();
        }

        public static string GetRelativePath(string filePath)
        {
            if (_getRelativePath == null)
            {
                CalverelLogger.Error("_getRelativePath delegate is null");
                return null;
            }

            return _getRelativePath(filePath);
        }
    }
}
