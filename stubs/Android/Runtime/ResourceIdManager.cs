// Stand-in for Mono.Android's Android.Runtime.ResourceIdManager: the ids that aapt gave are final here.
namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        public static void UpdateIdValues()
        {
        }
    }
}
