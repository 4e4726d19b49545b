/*
 * Connects FastCompanyTransit to the game through Harmony. One patch rewrites the IL of whatever
 * methods FastCompanyTransit.TargetMethods yields, using its Transpiler. The others call into it
 * at points in a round. On StartOfRound.Start the suite handshake is reset and registered and the
 * animator speed synced. The landing and departure RPCs call Latch with a label, and ship landing
 * and leaving sync the animator speed again.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SimpleOptimize.Core;
using SimpleOptimize.Features;

namespace SimpleOptimize.Patches
{
    [HarmonyPatch]
    internal static class FastTransitTranspilerPatch
    {
        /// <summary>
        /// Harmony applies the transpiler below to every method yielded here.
        /// </summary>
        [HarmonyTargetMethods]
        static IEnumerable<MethodBase> Targets() => FastCompanyTransit.TargetMethods();

        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => FastCompanyTransit.Transpiler(instructions);
    }

    [HarmonyPatch(typeof(StartOfRound), "Start")]
    internal static class FastTransitStartPatch
    {
        [HarmonyPostfix]
        static void Postfix()
        {
            try
            {
                // Reset runs before Register, so each StartOfRound.Start begins the handshake from
                // a cleared state.
                SuiteHandshake.Reset();
                SuiteHandshake.Register();
                FastCompanyTransit.SyncAnimatorSpeed();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[FastTransitStartPatch] {e}");
            }
        }
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    internal static class FastTransitLandingLatch
    {
        [HarmonyPostfix]
        static void Postfix() => FastCompanyTransit.Latch("landing");
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
    internal static class FastTransitDepartureLatch
    {
        [HarmonyPostfix]
        static void Postfix() => FastCompanyTransit.Latch("departure");
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
    internal static class FastTransitLandPatch
    {
        [HarmonyPostfix]
        static void Postfix() => FastCompanyTransit.SyncAnimatorSpeed();
    }

    [HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
    internal static class FastTransitLeavePatch
    {
        /// <summary>
        /// As a prefix, the speed is synced before ShipLeave runs.
        /// </summary>
        [HarmonyPrefix]
        static void Prefix() => FastCompanyTransit.SyncAnimatorSpeed();
    }
}
