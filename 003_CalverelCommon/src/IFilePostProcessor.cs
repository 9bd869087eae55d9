/*
 * Contract for checking whether a file needs post-processing, then doing it.
 */
namespace Calverel.Common
{
    internal interface IFilePostProcessor
    {
        bool DoesFileRequirePostProcessing(string filePath);
        bool PostProcessFile(string filePath);
    }
}
