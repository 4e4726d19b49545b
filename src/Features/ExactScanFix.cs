using System;
using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Makes the terminal's scan answer exact: vanilla adds a random guess per item and, before the doors open,
    /// takes the whole moon's scrap as in the ship. On a moon this counts the real values of the scrap not in the
    /// ship; in orbit, of the scrap in the ship. Only this player's terminal text changes; nothing is sent.
    /// </summary>
    [HarmonyPatch(typeof(Terminal), "TextPostProcess")]
    internal static class ExactScanFix
    {
        private const string ScanToken = "[scanForItems]";

        /// <summary>
        /// Fills in the scan token before vanilla does, so vanilla finds nothing left to guess.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ref string modifiedDisplayText)
        {
            if (!ModConfig.FixExactScan.Value) return;
            try
            {
                if (modifiedDisplayText == null || !modifiedDisplayText.Contains(ScanToken)) return;
                StartOfRound sor = StartOfRound.Instance;
                if (sor == null) return;
                bool inOrbit = sor.inShipPhase;
                int count = 0;
                int total = 0;
                foreach (GrabbableObject item in UnityEngine.Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
                {
                    if (item == null || item.itemProperties == null || !item.itemProperties.isScrap) continue;
                    // In orbit the scrap in the ship; on a moon the scrap not in it.
                    if (item.isInShipRoom != inOrbit) continue;
                    count++;
                    total += item.scrapValue;
                }
                string where = inOrbit ? "in the ship" : "outside the ship";
                modifiedDisplayText = modifiedDisplayText.Replace(ScanToken,
                    $"There are {count} objects {where}, totalling at an exact value of ${total}.");
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError("[ExactScanFix] " + e);
            }
        }
    }
}
