/*
 * Constant values a released build declares: its plugin version string, a download address and the
 * client name.
 */
namespace UnityAC
{
    // What a released plugin declares.
    public static class Release
    {
        public const string PluginVersion = "1.3.0";
        public const string DownloadUrl = "https://plugin-home.example";
        public const string ClientName = "UnityAC";
    }
}
