using GameNetcodeStuff;
using HarmonyLib;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Runs an immediate render sweep when the local player is teleported, so
    /// culling and shadows catch up with the new position at once.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "TeleportPlayer")]
    internal static class TeleportSweep
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            try
            {
                // Only the local player's teleports trigger a sweep.
                if (__instance == GameNetworkManager.Instance?.localPlayerController)
                {
                    RenderOptimizer.SweepNow();
                }
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError("[TeleportSweep] " + e);
            }
        }
    }
}
