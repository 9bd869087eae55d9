namespace Calverel.Common
{
    /// <summary>
    /// Repairs names whose extension carries a version suffix, e.g. "r.pdf_v2" becomes "r_v2.pdf".
    /// </summary>
    internal static class FilePostProcessingHandler
    {
        private const string MalformedExtensionPattern = @"_v\d+$";

        public static string FixExtensionForFileName(string fileName)
        {
            return MalformedExtensionHandler.FixExtensionForFileName(fileName, MalformedExtensionPattern);
        }
    }
}
