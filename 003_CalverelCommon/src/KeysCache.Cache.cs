/*
 * Removes a key, found by its fingerprint, from the shared CacheManager cache.
 */
using Calverel.Common.Cache;

namespace Calverel.Common
{
    public partial class KeysCache
    {
        private static void RemoveKeyFromCache(string fingerPrint)
        {
            CacheManager.Instance.RemoveKeyFromCache(fingerPrint);
        }
    }
}
