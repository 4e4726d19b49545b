using System;
using GameNetcodeStuff;
using HarmonyLib;

namespace SimpleOptimize.Features;

// SprayPaintItem.LateUpdate can throw ArgumentOutOfRangeException every frame while weed killer is sprayed at a
// target that no longer exists. This swallows that exception and clears the stale targets.
internal static class WeedKillerIndexFix
{
    internal static int Swallowed { get; private set; }

    // A finalizer, because a postfix does not run once the method has thrown.
    [HarmonyPatch(typeof(SprayPaintItem), "LateUpdate")]
    private static class LateUpdatePatch
    {
        [HarmonyFinalizer]
        private static Exception Finalizer(SprayPaintItem __instance, Exception __exception)
        {
            // Any other exception passes through unchanged.
            if (__exception is not ArgumentOutOfRangeException) return __exception;
            // with the option off the exception propagates exactly as in vanilla.
            if (!ModConfig.FixWeedKillerIndexSpam.Value) return __exception;

            try
            {
                if (__instance != null)
                {
                    // (-1, -1) and (-1, -1, -1) mark no target, so the next LateUpdate does not
                    // index the stale entry again.
                    __instance.killingWeed = (-1, -1);
                    __instance.killingCadaverPlant = (-1, -1, -1);
                }
                Swallowed++;
                // Logs the first occurrence and then every 100th, so per-frame swallowing does not
                // flood the log.
                if (Swallowed == 1 || Swallowed % 100 == 0)
                    Plugin.Logger.LogWarning($"[WeedKillerIndexFix] cleared a stale weed-killer target (#{Swallowed}); " +
                        "vanilla would have thrown every frame until you stopped spraying.");
            }
            catch { /* never let the guard itself become the problem */ }
            // Returning null tells Harmony the exception is handled.
            return null;
        }
    }
}
