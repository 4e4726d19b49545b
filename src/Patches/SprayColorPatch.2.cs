using HarmonyLib;
using SimpleOptimize.Features;

namespace SimpleOptimize.Patches;

[HarmonyPatch(typeof(SprayPaintItem), nameof(SprayPaintItem.Start))]
internal static class SprayColorStartPatch
{
    [HarmonyPostfix]
    private static void Postfix(SprayPaintItem __instance)
    {
        try
        {
            // The vanilla colour is recorded before any per-player colour is applied; reversing
            // these would store the player colour as vanilla.
            SprayColor.RememberVanilla(__instance);
            SprayColor.ApplyForHolder(__instance);
        }
        catch (System.Exception ex) { Plugin.Logger.LogError($"[SprayColorStartPatch] {ex}"); }
    }
}

[HarmonyPatch(typeof(SprayPaintItem), "AddSprayPaintLocal")]
internal static class SprayColorPerPlayerPatch
{
    /// <summary>
    /// Runs before every spray so the colour follows whoever holds the can now, not whoever held it
    /// at Start.
    /// </summary>
    [HarmonyPrefix]
    private static void Prefix(SprayPaintItem __instance)
    {
        try { SprayColor.ApplyForHolder(__instance); }
        catch (System.Exception ex) { Plugin.Logger.LogError($"[SprayColorPerPlayerPatch] {ex}"); }
    }
}
