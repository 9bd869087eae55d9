/*
 * Base for pattern-driven post-processors: each constructor pattern is compiled once, and a
 * subclass chooses which part of the path is tested and does the processing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Calverel.Common
{
    internal abstract class FilePostProcessor : IFilePostProcessor
    {
        protected List<Regex> RegexList;

        protected FilePostProcessor(params string[] regexs)
        {
            RegexList = new List<Regex>();
            foreach (string regex in regexs)
                RegexList.Add(new Regex(regex));
        }

        /// <summary>
        /// True if any pattern matches anywhere in the extracted text; with no patterns it is
        /// always false.
        /// </summary>
        public bool DoesFileRequirePostProcessing(string filePath)
        {
            var stringToCheck = ExtractFromFilePath(filePath);
            return RegexList.Any(regex => regex.IsMatch(stringToCheck));
        }

        protected abstract string ExtractFromFilePath(string filePath);

        public abstract bool PostProcessFile(string filePath);
    }
}
