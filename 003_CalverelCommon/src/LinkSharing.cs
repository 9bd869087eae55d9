/*
 * Carries a shared link's URL and its expiry, both as plain strings.
 */
#pragma warning disable 0649

namespace Calverel.Common
{
    public class LinkSharing
    {
        public string LinkUrl;

        public string ExpiresAt;
    }
}
