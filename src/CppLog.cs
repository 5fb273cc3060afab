/*
 * Thin logging wrapper that prefixes every message with [CPP] and passes it to the plugin's
 * logger. Debug messages are dropped when Verbose is false, and nothing is logged while the
 * plugin's Log is still null.
 */
namespace ControlPanelPlus
{
    internal static class CppLog
    {
        public const string Prefix = "[CPP] ";
        public static bool Verbose = true;

        public static void Debug(string message)
        {
            if (Verbose) ControlPanelPlusPlugin.Log?.LogInfo(Prefix + message);
        }

        public static void Info(string message)
        {
            ControlPanelPlusPlugin.Log?.LogInfo(Prefix + message);
        }

        public static void Warn(string message)
        {
            ControlPanelPlusPlugin.Log?.LogWarning(Prefix + message);
        }

        public static void Error(string message)
        {
            ControlPanelPlusPlugin.Log?.LogError(Prefix + message);
        }
    }
}
