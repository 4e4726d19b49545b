using System;
using System.Linq;
using BepInEx.Bootstrap;

namespace SimpleOptimize.Core;

// One line in the lobby chat: which of the Simple Suite mods are loaded (3/3, 4/4, 2/4...).
internal static class SuiteAnnounce
{
    private static readonly (string Guid, string Name)[] Suite =
    {
        ("local.simplesell", "SimpleSell"),
        ("local.simpleweather", "SimpleWeather"),
        ("local.simpleblackbox", "SimpleBlackBox"),
        ("local.simpleoptimize", "SimpleOptimize"),
    };

    // Every Simple mod runs this; only the first loaded suite member in the list announces.
    internal static void MaybeAnnounce(string myGuid)
    {
        try
        {
            var present = Suite.Where(s => Chainloader.PluginInfos.ContainsKey(s.Guid)).ToList();
            // Every suite mod calls this, but only the one first in the list order that is loaded
            // sends, so the line appears once.
            if (present.Count == 0 || present[0].Guid != myGuid) return;
            if (present.Count == Suite.Length)
                ChatUtil.Send($"Simple Suite by LannoDor: {present.Count}/{Suite.Length} plugins loaded — /help");
            else
            {
                // Example: if only SimpleBlackBox is absent, this gives "SimpleBlackBox" and the
                // line reads 3/4.
                string missing = string.Join(", ", Suite.Where(s => !Chainloader.PluginInfos.ContainsKey(s.Guid)).Select(s => s.Name));
                ChatUtil.Send($"Simple Suite by LannoDor: {present.Count}/{Suite.Length} plugins loaded (missing: {missing}) — /help");
            }
        }
        catch (Exception ex) { Plugin.Logger.LogError($"[SuiteAnnounce] {ex}"); }
    }
}
