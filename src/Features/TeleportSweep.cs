using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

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
                // Cast to Object so Unity's equality is used; only the local player's teleports
                // trigger a sweep.
                if ((Object)__instance == (Object)GameNetworkManager.Instance?.localPlayerController)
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
