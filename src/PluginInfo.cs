/*
 * Holds the plugin's identifier, display name and version as compile-time constants.
 */
namespace ControlPanelPlus
{
    public static class PluginInfo
    {
        public const string PLUGIN_GUID = "com.dsp.controlpanelplus";
        public const string PLUGIN_NAME = "ControlPanelPlus";
        public const string PLUGIN_VERSION = "1.0.0";
    }
}
