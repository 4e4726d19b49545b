using HarmonyLib;
using BepInEx;

namespace SimpleOptimize {
    /// <summary>
    /// These are const values, so any assembly that references them keeps their old values until it
    /// is rebuilt.
    /// </summary>
    public static class MyPluginInfo {
        public const string PLUGIN_GUID = "SimpleOptimize";
        public const string PLUGIN_NAME = "SimpleOptimize";
        public const string PLUGIN_VERSION = "0.1.6";
    }
}
