// Stand-in for Mono.Android's Java.* classes that the app calls.
using System.Collections.Generic;
using System.IO;

namespace Java.Lang
{
    /// <summary>The base of the bound Java classes.</summary>
    public class Object
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            Path = path;
        }

        public string Path { get; }

        public string AbsolutePath => System.IO.Path.GetFullPath(Path);
    }
}

namespace Java.Net
{
    public class URLConnection : Java.Lang.Object
    {
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { ".txt", "text/plain" }, { ".html", "text/html" }, { ".htm", "text/html" }, { ".pdf", "application/pdf" },
            { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".jpeg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".xml", "application/xml" }, { ".zip", "application/zip" }
        };

        /// <summary>The MIME type for a file name's extension, or null when it is not known.</summary>
        public static string GuessContentTypeFromName(string fname)
        {
            string type;
            return Types.TryGetValue(System.IO.Path.GetExtension(fname ?? string.Empty).ToLowerInvariant(), out type) ? type : null;
        }
    }
}
