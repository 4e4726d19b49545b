using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SimpleOptimize.Core;
using SimpleOptimize.Features;

namespace SimpleOptimize.Patches;

[HarmonyPatch]
internal static class FastTransitTranspilerPatch
{
    [HarmonyTargetMethods]
    private static IEnumerable<MethodBase> Targets() => FastCompanyTransit.TargetMethods();

    [HarmonyTranspiler]
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        => FastCompanyTransit.Transpiler(instructions);
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.Start))]
internal static class FastTransitStartPatch
{
    [HarmonyPostfix]
    private static void Postfix()
    {
        try
        {
            // Reset comes before Register so a new round does not keep handshake state from the
            // previous session.
            SuiteHandshake.Reset();
            SuiteHandshake.Register();
            FastCompanyTransit.SyncAnimatorSpeed();
        }
        catch (System.Exception ex) { Plugin.Logger.LogError($"[FastTransitStartPatch] {ex}"); }
    }
}

[HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
internal static class FastTransitLandingLatch
{
    /// <summary>
    /// The string only labels which transition the latch fires for.
    /// </summary>
    [HarmonyPostfix] private static void Postfix() => FastCompanyTransit.Latch("landing");
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.EndOfGameClientRpc))]
internal static class FastTransitDepartureLatch
{
    [HarmonyPostfix] private static void Postfix() => FastCompanyTransit.Latch("departure");
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.SetShipReadyToLand))]
internal static class FastTransitLandPatch
{
    /// <summary>
    /// Re-applied here because the animator speed must match again when landing is armed.
    /// </summary>
    [HarmonyPostfix] private static void Postfix() => FastCompanyTransit.SyncAnimatorSpeed();
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.ShipLeave))]
internal static class FastTransitLeavePatch
{
    /// <summary>
    /// Prefix, so the animator speed is set before vanilla starts the departure sequence.
    /// </summary>
    [HarmonyPrefix] private static void Prefix() => FastCompanyTransit.SyncAnimatorSpeed();
}
