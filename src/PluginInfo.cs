/*
 * Holds the plugin's identifier, display name and version as string constants.
 */
namespace ChaosCarnival
{
    public static class PluginInfo
    {
        public const string GUID = "com.chaoscarnival.repo";
        public const string NAME = "ChaosCarnival";
        public const string VERSION = "1.0.38";
    }
}
