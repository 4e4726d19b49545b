using HarmonyLib;

namespace SimpleOptimize.Features;

/// <summary>
/// Stops cadaver growths from wrecking a host's frame rate when growths are killed.
///
/// An exception thrown from RemoveWeedFromTile or DestroyPlantAtPosition aborts the loop
/// that kills the growth's plants. Swallowing it lets the loop finish; the first and every
/// hundredth swallowed exception is logged. Behaviour is otherwise unchanged.
/// </summary>
internal static class CadaverKillFix
{
    /// <summary>
    /// Counts every swallowed exception for the session, whether logged or not; the modulo reads it
    /// after the increment.
    /// </summary>
    internal static int Swallowed;

    private static System.Exception Swallow(System.Exception __exception)
    {
        // With the fix off the exception is returned unchanged and is rethrown as vanilla would.
        if (__exception == null || !ModConfig.FixCadaverKillLag.Value)
            return __exception;
        Swallowed++;
        // Logs on swallow 1, 101, 201 and so on, so a kill throwing thousands of times costs one
        // line per hundred.
        if (Swallowed % 100 == 1)
            Plugin.Logger.LogWarning(
                $"[CadaverKillFix] Swallowed vanilla plant-kill exception #{Swallowed}: {__exception.GetType().Name}");
        // Returning null from a Harmony finalizer makes the caller see a normal return.
        return null;
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.RemoveWeedFromTile))]
    private static class RemoveWeedPatch
    {
        [HarmonyFinalizer]
        private static System.Exception Finalizer(System.Exception __exception)
            => CadaverKillFix.Swallow(__exception);
    }

    [HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.DestroyPlantAtPosition))]
    private static class DestroyPlantPatch
    {
        [HarmonyFinalizer]
        private static System.Exception Finalizer(System.Exception __exception)
            => CadaverKillFix.Swallow(__exception);
    }

    /// <summary>
    /// The same growths also write console lines per tile and plant during the kill. While the
    /// fix is on, those lines are dropped.
    /// </summary>
    [HarmonyPatch(typeof(UnityEngine.Debug), nameof(UnityEngine.Debug.Log), typeof(object))]
    private static class LogSpamPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(object message)
        {
            try
            {
                // A false return drops the line; each check below returns true for every other
                // message.
                if (!ModConfig.FixCadaverKillLag.Value)
                    return true;
                if (!(message is string text))
                    return true;
                // Ordinal comparison keeps this cheap, since the prefix runs on every Debug.Log
                // call in the game.
                foreach (var prefix in SpamPrefixes)
                    if (text.StartsWith(prefix, System.StringComparison.Ordinal))
                        return false;
                // This phrase sits mid-line, so it is matched with Contains rather than by prefix.
                if (text.Contains("cadaver plants found at pos"))
                    return false;
            }
            catch
            {
            }
            return true;
        }

        private static readonly string[] SpamPrefixes =
        {
            "Got nearby cadaver plant",
            "Checking nearby cadaver plant",
            "Destroying: planttype",
            "planttype:",
            "moldPositions[",
            "setting to -1:",
        };
    }
}
