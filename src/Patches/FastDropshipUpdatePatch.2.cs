using HarmonyLib;
using SimpleOptimize.Features;
using Unity.Netcode;

namespace SimpleOptimize.Patches;

[HarmonyPatch(typeof(ItemDropship), nameof(ItemDropship.Update))]
internal static class FastDropshipUpdatePatch
{
    [HarmonyPrefix]
    private static void Prefix(ItemDropship __instance, out float __state)
    {
        // Captures the timer before vanilla advances it, so the postfix can tell how much this
        // frame added.
        __state = __instance != null ? __instance.shipTimer : 0f;
    }

    [HarmonyPostfix]
    private static void Postfix(ItemDropship __instance, float __state)
    {
        try
        {
            if (__instance == null || !FastDropship.Enabled)
                return;

            FastDropship.SyncAnimator(__instance);

            var nm = NetworkManager.Singleton;
            // Only the server adds time; clients still get the animator sync above.
            if (nm == null || !nm.IsServer)
                return;

            // Only acts on frames where vanilla actually advanced the timer; a reset or an
            // unchanged timer is left alone.
            if (__instance.shipTimer <= __state)
                return;

            if (FastDropship.ShouldHold(__instance))
            {
                // Rolling back to the pre-frame value undoes vanilla's own step too, freezing the
                // timer while the hold lasts.
                __instance.shipTimer = __state;
                return;
            }

            __instance.shipTimer += FastDropship.ExtraTime();
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError($"[FastDropshipUpdatePatch] {ex}");
        }
    }
}
