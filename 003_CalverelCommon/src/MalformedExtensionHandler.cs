/*
 * Repairs file names whose extension has trailing junk matched by a pattern, moving the junk
 * before the real extension and keeping any ".calverel" suffix last. The inherited check tests the
 * pattern against the extension; PostProcessFile then renames the file on disk, asking for a
 * non-conflicting name when the repaired one is taken.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calverel.Common
{
    internal class MalformedExtensionHandler : FilePostProcessor
    {
        public MalformedExtensionHandler(string regex) : base(regex) { }

        public override bool PostProcessFile(string filePath)
        {
            try
            {
                // A file that no longer exists counts as handled.
                if (!File.Exists(filePath))
                    return true;

                var fileNameFixed = FixExtensionForFileName(filePath);

                if (File.Exists(fileNameFixed))
                {
                    CalverelLogger.Info("Fixed malformed file exists, getting non-conflicting file name");
                    string uniqueFileName;
                    // If no free name is found, the file is left as is and false is returned.
                    if (!CalverelFiles.GetNonConflictingEncryptedFileName(fileNameFixed, out uniqueFileName))
                        return false;
                    fileNameFixed = uniqueFileName;
                }

                CalverelLogger.Info(string.Format("ResolveMalformedExtension renaming '{0}' to '{1}'", filePath, fileNameFixed));
                File.Move(filePath, fileNameFixed);
                return true;
            }
            catch (Exception e)
            {
                CalverelLogger.Error("ResolveMalformedExtension: Could not resolve conflict", e);
            }
            return false;
        }

        /// <summary>
        /// Example with pattern "_v\d+": "C:\d\r.pdf_v2.calverel" loses its suffix, splits into
        /// "C:\d\r.pdf" and an empty tail, and becomes "C:\d\r_v2.pdf.calverel". On any exception
        /// the name is returned with only the suffix re-added.
        /// </summary>
        public static string FixExtensionForFileName(string fileName, string regex)
        {
            string postFix = string.Empty;

            try
            {
                if (fileName.EndsWith(".calverel", StringComparison.CurrentCultureIgnoreCase))
                {
                    fileName = Path.ChangeExtension(fileName, null);
                    postFix = ".calverel";
                }

                var splitList = Regex.Split(fileName, regex);

                // If it was malformed, create an extension with the garbage |que$h=
                if (splitList.Count() > 1)
                {
                    var partitionWithExtension = splitList[0];

                    var extension = Path.GetExtension(partitionWithExtension);
                    // Taken from the full name, so it keeps the matched text that Split dropped.
                    var restOfFilename = fileName.Substring(partitionWithExtension.Length);

                    fileName = Path.Combine(Path.GetDirectoryName(fileName), string.Format("{0}{1}{2}", Path.GetFileNameWithoutExtension(partitionWithExtension), restOfFilename, extension));
                }
            }
            catch (Exception e)
            {
                CalverelLogger.Error("FixExtensionForFileName", e);
            }

            fileName += postFix;
            return fileName;
        }

        /// <summary>
        /// Returns the extension after dropping ".calverel", e.g. ".pdf_v2" for
        /// "r.pdf_v2.calverel"; empty when there is none.
        /// </summary>
        protected override string ExtractFromFilePath(string filePath)
        {
            if (filePath.EndsWith(".calverel", StringComparison.CurrentCultureIgnoreCase))
            {
                filePath = Path.ChangeExtension(filePath, null);
            }

            var extension = Path.GetExtension(filePath) ?? string.Empty;

            return extension;
        }
        private string FixExtensionForFileName(string fileName)
        {
            // Uses the first pattern's text; the constructor always supplies exactly one.
            var regex = RegexList.FirstOrDefault().ToString();
            return FixExtensionForFileName(fileName, regex);
        }
    }
}
