using System;
using HarmonyLib;
using SimpleOptimize.Features;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Patches
{
    // Speeds up the supply dropship by adding extra time to ItemDropship.shipTimer on the host
    // after each vanilla Update, or holding it where it was while the delivery must wait.
    [HarmonyPatch(typeof(ItemDropship), "Update")]
    internal static class FastDropshipUpdatePatch
    {
        /// <summary>
        /// The received shipTimer, out parameter rather than a static - concurrent instances can't
        /// trample it, and each Postfix still reads exactly what its own Prefix saw.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix(ItemDropship __instance, out float __state)
        {
            // A null instance stores 0. Postfix returns before using it in that case.
            __state = __instance != null ? __instance.shipTimer : 0f;
        }

        [HarmonyPostfix]
        static void Postfix(ItemDropship __instance, float __state)
        {
            try
            {
                if (__instance == null) return;

                // Runs on clients as well, and while off, so turning the feature off puts the
                // animation back to vanilla speed.
                FastDropship.SyncAnimator(__instance);
                if (!FastDropship.Enabled) return;

                var net = NetworkManager.Singleton;
                // Only the server changes shipTimer. Clients receive it through the game.
                if (net == null || !net.IsServer) return;

                // The timer did not advance this frame, so there is nothing to speed up.
                if (__instance.shipTimer <= __state) return;

                // Restoring the pre-Update value keeps the timer frozen for every frame ShouldHold
                // stays true.
                if (FastDropship.ShouldHold(__instance))
                {
                    // Undo this frame's advance.
                    __instance.shipTimer = __state;
                    return;
                }

                // Added only on frames where vanilla advanced the timer, so a stopped timer is
                // never pushed forward.
                __instance.shipTimer += FastDropship.ExtraTime();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[FastDropshipUpdatePatch] {e}");
            }
        }
    }
}
