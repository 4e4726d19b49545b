/*
 * Runs after StartOfRound.Awake, raising maxShipItemCapacity to the configured value when that
 * value is larger, and recording the capacity then in effect in CurrentCap.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Raises the ship's item capacity to the configured value when the
    /// configured value is higher than the game's.
    /// </summary>
    [HarmonyPatch(typeof(StartOfRound), "Awake")]
    internal static class ShipCapacityFix
    {
        [HarmonyPostfix]
        private static void Postfix(StartOfRound __instance)
        {
            try
            {
                int wanted = ModConfig.ShipItemCapacity.Value;
                // Only ever raises the capacity: a game value of 45 with 100 configured becomes
                // 100, but 30 or 0 configured leaves 45.
                if (wanted > 0 && __instance.maxShipItemCapacity < wanted)
                {
                    Plugin.Logger.LogInfo("[ShipCapacityFix] maxShipItemCapacity "
                        + __instance.maxShipItemCapacity + " -> " + wanted);
                    __instance.maxShipItemCapacity = wanted;
                }
                CurrentCap = __instance.maxShipItemCapacity;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[ShipCapacityFix] " + e);
            }
        }

        /// <summary>
        /// Stays -1 until the postfix first runs.
        /// </summary>
        internal static int CurrentCap = -1;
    }
}
