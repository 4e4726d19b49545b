using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// The local player's throwingObject flag is only reset by the server's ThrowObjectClientRpc; if that round
    /// trip is lost the player can no longer interact or switch items. A watchdog clears the flag once it has
    /// stayed set for over 2 s.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), "Update")]
    internal static class StuckInteractFix
    {
        private const float MaxThrowTime = 2f;

        // When the flag was first seen set; -1 while it is clear. Main thread only.
        private static float _setSince = -1f;

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            try
            {
                if (!ModConfig.FixStuckInteract.Value)
                {
                    _setSince = -1f;
                    return;
                }
                if (__instance != GameNetworkManager.Instance?.localPlayerController) return;
                if (!__instance.throwingObject)
                {
                    _setSince = -1f;
                    return;
                }
                float now = Time.realtimeSinceStartup;
                if (_setSince < 0f)
                {
                    _setSince = now;
                    return;
                }
                if (now - _setSince <= MaxThrowTime) return;
                __instance.throwingObject = false;
                _setSince = -1f;
                Plugin.Logger.LogWarning($"[StuckInteractFix] throwingObject stayed set for over {MaxThrowTime} s (server answer lost); cleared it.");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[StuckInteractFix] " + e);
            }
        }
    }
}
