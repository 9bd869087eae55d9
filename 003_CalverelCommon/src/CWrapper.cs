/*
 * Declares P/Invoke bindings to the native library named by LibraryName and exposes each one as a
 * public static wrapper. The wrappers pass their arguments through unchanged, except that paths
 * first go through PrefixPath. Callers such as CalverelCryptor use only the public wrappers, while
 * the private externs keep the native entry-point names. Strings cross as narrow LPStr pointers,
 * except for the LPWStr fields of WideArguments. A null pointer returned from native code arrives
 * as a null string.
 */
using System.Runtime.InteropServices;

namespace Calverel.Common
{
    internal static class CWrapper
    {
        private const string LibraryName = "libCalverelCryptor.so";

        #region Inner Classes
        /// <summary>
        /// Passed by reference to the encrypt call, so its field order and per-field encodings
        /// define the layout the native side reads. encryptionKeySalt and publicKey are narrow
        /// strings and the other six are wide. Reordering or retyping a field changes what the
        /// native code receives.
        /// </summary>
        public struct WideArguments
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string encryptionKeySalt;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string email;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string udid;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string machineName;
            [MarshalAs(UnmanagedType.LPStr)]
            public string publicKey;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string publicKeyId;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string fileExtension;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string team;
        };
        #endregion

        #region interop calls to libCalverelCryptor
        /// <summary>
        /// Returns the native success flag; the JSON goes through untouched as a narrow string.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "decryptSecurePathToCleanPathWithJson")]
        private static extern bool decryptSecurePathToCleanPathWithJson(
            [MarshalAs(UnmanagedType.LPStr)] string securePath,
            [MarshalAs(UnmanagedType.LPStr)] string cleanPath,
            [MarshalAs(UnmanagedType.LPStr)] string json);

        /// <summary>
        /// Gives back a JSON string on success; CalverelCryptor treats a null result as failure.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "encryptCleanPathToSecurePathWithArgs")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string encryptCleanPathToSecurePathWithArgs(
            [MarshalAs(UnmanagedType.LPStr)] string cleanPath,
            [MarshalAs(UnmanagedType.LPStr)] string securePath,
            ref WideArguments args);

        [DllImport(LibraryName, EntryPoint = "getHeaderJsonForFile")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string getHeaderJsonForFile([MarshalAs(UnmanagedType.LPStr)] string securePath);

        /// <summary>
        /// uint.MaxValue from here is what CalverelCryptor.GetFileVersion treats as a failed read.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "getFileVersion")]
        [return: MarshalAs(UnmanagedType.U4)]
        private static extern uint getFileVersion([MarshalAs(UnmanagedType.LPStr)] string securePath);

        [DllImport(LibraryName, EntryPoint = "getBase64WebSafeMetadataForFile")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string getBase64WebSafeMetadataForFile([MarshalAs(UnmanagedType.LPStr)] string securePath);

        [DllImport(LibraryName, EntryPoint = "getMetadataForFile")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string getMetadataForFile([MarshalAs(UnmanagedType.LPStr)] string securePath, bool includeHmac);

        [DllImport(LibraryName, EntryPoint = "getLogFileName")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string getLogFileName();
        
        /// <summary>
        /// Only a pointer reaches the native side, so the byte count travels separately in
        /// dataLength; CalverelCryptor passes data.Length.
        /// </summary>
        [DllImport(LibraryName, EntryPoint = "getBase64HashForData")]
        [return: MarshalAs(UnmanagedType.LPStr)]
        private static extern string getBase64HashForData(
            byte[] data,
            uint dataLength);
        
        #endregion

        #region public interface to libCalverelCryptor
        public static bool DecryptSecurePathToCleanPathWithJson(string securePath, string cleanPath, string json)
        {
            return decryptSecurePathToCleanPathWithJson(PrefixPath(securePath), PrefixPath(cleanPath), json);
        }

        public static string EncryptCleanPathToSecurePathWithArgs(string cleanPath, string securePath, ref WideArguments args)
        {
            return encryptCleanPathToSecurePathWithArgs(PrefixPath(cleanPath), PrefixPath(securePath), ref args);
        }

        public static string GetHeaderJsonForFile(string securePath)
        {
            return getHeaderJsonForFile(PrefixPath(securePath));
        }

        public static uint GetFileVersion(string securePath)
        {
            return getFileVersion(PrefixPath(securePath));
        }

        public static string GetBase64WebSafeMetadataForFile(string securePath)
        {
            return getBase64WebSafeMetadataForFile(PrefixPath(securePath));
        }

        public static string GetMetadataForFile(string securePath, bool includeHmac)
        {
            return getMetadataForFile(PrefixPath(securePath), includeHmac);
        }
        
        public static string GetBase64HashForData(byte[] data, uint dataLength)
        {
            return getBase64HashForData(data, dataLength);
        }
        
        public static string GetLogFileName()
        {
            return getLogFileName();
        }
        #endregion

        /// <summary>
        /// Returns the path unchanged. Every path-taking wrapper routes through here, so a change
        /// here affects every path handed to the native library at once.
        /// </summary>
        private static string PrefixPath(string path)
        {
            return path;
        }
    }
}
