using System;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Vanilla RemoveWeb undoes a web's slow on the player it holds with the wrong factor, and the web's OnDestroy
    /// undoes it again, so the player stays slowed. This undoes the web's slow exactly once, and self-heals a local
    /// player whom no web hinders any more but whose hindered multiplier is not 1.
    /// </summary>
    internal static class SpiderWebFix
    {
        // The factor a web multiplies hinderedMultiplier by when it catches the player.
        private const float WebSlowFactor = 3.5f;

        private static bool IsLocal(PlayerControllerB player)
        {
            return player != null
                && player == GameNetworkManager.Instance?.localPlayerController;
        }

        [HarmonyPatch(typeof(SandSpiderAI), nameof(SandSpiderAI.RemoveWeb))]
        private static class RemoveWebPatch
        {
            [HarmonyPrefix]
            private static void Prefix(SandSpiderAI __instance, int trapID)
            {
                if (!ModConfig.FixSpiderWebSlow.Value) return;
                try
                {
                    foreach (SandSpiderWebTrap web in __instance.webTraps)
                    {
                        if (web == null || web.trapID != trapID || !IsLocal(web.currentTrappedPlayer)) continue;
                        PlayerControllerB player = web.currentTrappedPlayer;
                        if (player.isMovementHindered > 0) player.isMovementHindered--;
                        player.hinderedMultiplier /= WebSlowFactor;
                        if (player.hinderedMultiplier < 1f) player.hinderedMultiplier = 1f;
                        // With no trapped player, vanilla RemoveWeb and OnDestroy leave the player alone.
                        web.currentTrappedPlayer = null;
                        Plugin.Logger.LogInfo($"[SpiderWebFix] web {trapID} removed; undid its slow once (hindered x{player.hinderedMultiplier}, count {player.isMovementHindered}).");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError("[SpiderWebFix] " + e);
                }
            }
        }

        [HarmonyPatch(typeof(PlayerControllerB), "Update")]
        private static class SelfHealPatch
        {
            [HarmonyPostfix]
            private static void Postfix(PlayerControllerB __instance)
            {
                if (!ModConfig.FixSpiderWebSlow.Value) return;
                try
                {
                    if (__instance.isMovementHindered > 0 || __instance.hinderedMultiplier == 1f || !IsLocal(__instance)) return;
                    // Rare, so the scene search only runs in the corrupted state.
                    foreach (SandSpiderWebTrap web in UnityEngine.Object.FindObjectsByType<SandSpiderWebTrap>(FindObjectsSortMode.None))
                    {
                        if (web != null && web.currentTrappedPlayer == __instance) return;
                    }
                    Plugin.Logger.LogInfo($"[SpiderWebFix] healed a stale slow (hindered x{__instance.hinderedMultiplier}, count {__instance.isMovementHindered}).");
                    __instance.hinderedMultiplier = 1f;
                    __instance.isMovementHindered = 0;
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError("[SpiderWebFix] " + e);
                }
            }
        }
    }
}
