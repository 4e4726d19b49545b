/*
 * While FixCadaverKillLag is on, exceptions from two vanilla cadaver plant methods become silent
 * returns and their Debug.Log chatter is dropped. Harmony finalizers on both methods route through
 * Swallow, and a prefix on Debug.Log filters string messages by fixed prefixes and one substring.
 */
using System;
using HarmonyLib;
using SimpleOptimize.Core;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Swallows exceptions thrown by the vanilla cadaver plant-kill path and mutes its log spam,
    /// while the fix is enabled in the config.
    /// </summary>
    internal static class CadaverKillFix
    {
        internal static int Swallowed;

        static Exception Swallow(Exception __exception)
        {
            // Returning the exception unchanged lets it propagate, so with the option off the game
            // behaves as before.
            if (__exception == null || !ModConfig.FixCadaverKillLag.Value) return __exception;
            Swallowed++;
            // Warns on the 1st, 101st, 201st swallowed exception and so on, giving one warning per
            // hundred.
            if (Swallowed % 100 == 1)
                Plugin.Logger.LogWarning($"[CadaverKillFix] Swallowed vanilla plant-kill exception #{Swallowed}: {__exception.GetType().Name}");
            // Returning null from a finalizer tells Harmony to suppress the exception.
            return null;
        }

        static readonly string[] SpamPrefixes = { "Got nearby cadaver plant", "Checking nearby cadaver plant", "Destroying: planttype", "planttype:", "moldPositions[", "setting to -1:" };

        [HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.RemoveWeedFromTile))]
        static class RemoveWeedPatch
        {
            [HarmonyFinalizer]
            static Exception Finalizer(Exception __exception) => Swallow(__exception);
        }

        [HarmonyPatch(typeof(CadaverGrowthAI), nameof(CadaverGrowthAI.DestroyPlantAtPosition))]
        static class DestroyPlantPatch
        {
            [HarmonyFinalizer]
            static Exception Finalizer(Exception __exception) => Swallow(__exception);
        }

        [HarmonyPatch(typeof(Debug), nameof(Debug.Log), typeof(object))]
        static class LogSpamPatch
        {
            [HarmonyPrefix]
            static bool Prefix(object message)
            {
                try
                {
                    // Returning true lets Debug.Log run. Non-string messages always pass, as does
                    // any message if the filter itself throws.
                    if (!ModConfig.FixCadaverKillLag.Value || !(message is string text)) return true;
                    foreach (string prefix in SpamPrefixes)
                        if (text.StartsWith(prefix, StringComparison.Ordinal)) return false;
                    if (text.Contains("cadaver plants found at pos")) return false;
                    return true;
                }
                catch { return true; }
            }
        }

    }
}
