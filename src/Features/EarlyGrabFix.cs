using System.Collections.Generic;
using HarmonyLib;
using SimpleOptimize.Core;

namespace SimpleOptimize.Features;

/// <summary>
/// Makes every item type grabbable before the game starts when the round loads
/// (SelectableLevel.canBeGrabbedBeforeGameStart is switched on for each item that
/// had it off).
///
/// Tournament mode hands the game back untouched: the flipped items are reverted.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), "Start")]
internal static class EarlyGrabFix
{
    /// <summary>
    /// The exact item instances flipped on, so the tournament flag can put
    /// their flag back (and nothing else).
    /// </summary>
    private static readonly List<Item> _flipped = new();

    /// <summary>
    /// True while the gate is in its tournament state: our flips all reverted.
    /// </summary>
    private static bool _reverted;

    /// <summary>
    /// Reverts the flips when the tournament flag rises and writes them back
    /// when it falls.
    /// </summary>
    internal static void Sync()
    {
        bool want = !TournamentGate.Active;
        // Already in the wanted state, so repeated calls change nothing and log nothing.
        if (want == !_reverted) return;
        _reverted = !want;
        // Destroyed Unity objects compare equal to null, so they are pruned before their flag is
        // written.
        _flipped.RemoveAll(i => i == null);
        foreach (Item it in _flipped) it.canBeGrabbedBeforeGameStart = want;
        Plugin.Logger.LogInfo(
            $"[EarlyGrabFix] {(want ? "re-applied" : "reverted for tournament mode")} "
            + $"({_flipped.Count} item types).");
    }

    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance)
    {
        try
        {
            if (!ModConfig.GrabBeforeStart.Value) return;
            if (__instance.allItemsList?.itemsList == null) return;
            int changed = 0;
            // The loop below flips items even while the tournament flag is up. Clearing this lets
            // the next Sync see a mismatch and revert them.
            _reverted = false; // fresh round, gate back to the normal state
            foreach (Item item in __instance.allItemsList.itemsList)
            {
                // Items that were already grabbable never enter _flipped, so Sync never turns them
                // off.
                if (item == null || item.canBeGrabbedBeforeGameStart) continue;
                item.canBeGrabbedBeforeGameStart = true;
                // An item reverted by Sync is off again on a later round and is flipped once more;
                // this keeps it listed only once.
                if (!_flipped.Contains(item)) _flipped.Add(item);
                changed++;
            }
            if (changed > 0)
                Plugin.Logger.LogInfo(
                    $"[EarlyGrabFix] {changed} item type(s) made grabbable before game start.");
        }
        catch (System.Exception e)
        {
            Plugin.Logger.LogError($"[EarlyGrabFix] {e}");
        }
    }
}
