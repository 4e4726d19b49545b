using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features;

/// <summary>
/// Tracks items going into and coming out of belt bags. Culled renderers are handed back
/// from culling on the way in and on the way out, and each move is logged with where the
/// item ended up and whether it is still drawn, so an item that stays visible while stored
/// or stays invisible after removal shows up in the log.
/// </summary>
internal static class BeltBagWatch
{
    internal const string Tag = "[BeltBag]";

    /// <summary>
    /// Entries are not removed on destroy; dead Unity objects compare equal to null and are pruned
    /// only when Count is read.
    /// </summary>
    private static readonly HashSet<GrabbableObject> _inBags = new HashSet<GrabbableObject>();

    internal static bool InBag(GrabbableObject o)
    {
        if (o == null)
            return false;
        if (_inBags.Contains(o))
            return true;
        // Unparented, not held by anyone, and flagged as being on the ship.
        return o.transform.parent == null && !o.isHeld && !o.isHeldByEnemy && (o.isInShipRoom || o.isInElevator);
    }

    internal static int Count
    {
        // Drops destroyed items before counting, so the count covers only live objects.
        get { _inBags.RemoveWhere(o => o == null); return _inBags.Count; }
    }

    internal static void Clear() => _inBags.Clear();

    private static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

    private static string Who(BeltBagItem bag)
    {
        if (bag == null) return "?";
        return bag.playerHeldBy != null ? bag.playerHeldBy.playerUsername + "'s bag" : "a bag on the floor";
    }

    internal static string Name(GrabbableObject o)
        => o == null ? "?" : (o.itemProperties != null ? o.itemProperties.itemName : o.name);

    private static string Where(GrabbableObject o)
    {
        if (o == null) return "?";
        return $"pos {o.transform.position:F1} parent {(o.transform.parent != null ? o.transform.parent.name : "none")} "
             + $"ship {o.isInShipRoom}/{o.isInElevator} held {o.isHeld} serverHeld {o.heldByPlayerOnServer} "
             + "renderers " + RenderState(o);
    }

    // renderers enabled vs renderers on the item, and whether RenderOpt is the thing that set the
    // off ones. Renderer.enabled reads false both when we culled it and when something else disabled
    // it, so without the provenance the interesting sentence ("we hid this") cannot be printed.
    private static string RenderState(GrabbableObject o)
    {
        RenderCounts(o, out int on, out int all);
        return $"{on}/{all} on{(RenderOptimizer.HidesAny(o) ? ", culled by SimpleOptimize" : "")}";
    }

    private static void RenderCounts(GrabbableObject o, out int on, out int all)
    {
        on = 0; all = 0;
        // Includes inactive children, so renderers on disabled sub-objects count towards the
        // total.
        foreach (var r in o.GetComponentsInChildren<Renderer>(true))
        {
            // Particle renderers are skipped because they switch on and off by themselves and
            // would skew the visible count.
            if (r == null || r is ParticleSystemRenderer) continue;
            all++;
            if (r.enabled) on++;
        }
    }

    private static IEnumerator CheckParked(BeltBagItem bag, GrabbableObject o)
    {
        // Half a second gives vanilla time to move the item before its position is judged.
        yield return new WaitForSeconds(0.5f);
        // Stops if the item was destroyed or taken out again during the wait, so a false ghost
        // warning is not logged.
        if (o == null || bag == null || bag.objectsInBag == null || !bag.objectsInBag.Contains(o))
            yield break;
        // A stored item is expected to sit far below the map; anything above y -300 is still in
        // the playable world.
        bool parked = o.transform.position.y < -300f;
        if (parked)
            Plugin.Logger.LogInfo($"{Tag} {Name(o)} is stored (parked out of sight as vanilla does).");
        else
            Plugin.Logger.LogWarning($"{Tag} GHOST? {Name(o)} is in {Who(bag)} but still drawn in the world: "
                + Where(o) + $" fallTime {o.fallTime:F2} reached {o.reachedFloorTarget} target {o.targetFloorPosition:F1}");
    }

    private static GrabbableObject Resolve(NetworkObjectReference r)
    {
        // Returns null when this machine has no spawned object for the reference, as on a client
        // that never received it.
        if (!r.TryGet(out var no) || no == null)
            return null;
        return no.GetComponentInChildren<GrabbableObject>();
    }

    private static void Removed(BeltBagItem bag, NetworkObjectReference objectRef, string onto)
    {
        try
        {
            var o = Resolve(objectRef);
            if (o == null)
            {
                Plugin.Logger.LogWarning($"{Tag} {(IsHost ? "host" : "client")}: remove from {Who(bag)} for an item this machine can't find.");
                return;
            }
            // An item the bag still lists stays in the tracked set even though the remove call
            // ran.
            bool stillListed = bag != null && bag.objectsInBag != null && bag.objectsInBag.Contains(o);
            if (!stillListed)
                _inBags.Remove(o);
            // Hand the item's renderers back from culling so it shows where it lands.
            RenderOptimizer.Unhide(o);
            Plugin.Logger.LogInfo($"{Tag} {(IsHost ? "host" : "client")}: {Name(o)} taken out of {Who(bag)} onto the {onto}"
                + (stillListed ? " (bag still lists it!)" : "") + $"; {Where(o)}");
            CoroutineRunner.Instance.StartCoroutine(CheckVisible(o));
        }
        catch (System.Exception ex) { Plugin.Logger.LogError($"{Tag} remove: {ex}"); }
    }

    private static IEnumerator CheckVisible(GrabbableObject o)
    {
        yield return new WaitForSeconds(1f);
        // Held, pocketed or re-bagged items are expected to be hidden, so they are not checked.
        if (o == null || o.isHeld || o.isPocketed || _inBags.Contains(o))
            yield break;
        RenderCounts(o, out int on, out int all);
        bool parked = o.transform.position.y < -300f;
        bool stillCulled = RenderOptimizer.HidesAny(o);
        // An item with no renderers at all (all == 0) is not reported as invisible.
        if (parked || stillCulled || (all > 0 && on == 0))
            Plugin.Logger.LogWarning($"{Tag} INVISIBLE? {Name(o)} left the bag but "
                + (parked ? "is still parked out of sight" : stillCulled ? "SimpleOptimize still culls it" : "every renderer is off")
                + ": " + Where(o));
        else
            Plugin.Logger.LogInfo($"{Tag} {Name(o)} is back in the world and visible.");
    }

    [HarmonyPatch(typeof(BeltBagItem), nameof(BeltBagItem.PutObjectInBagLocalClient))]
    internal static class PutPatch
    {
        [HarmonyPrefix]
        private static void Prefix(GrabbableObject gObject)
        {
            try
            {
                if (gObject == null) return;
                // The item is added in the prefix, before vanilla parks it, so the culler already
                // sees it as bagged during the move.
                _inBags.Add(gObject);
                RenderOptimizer.Unhide(gObject);
            }
            catch (System.Exception ex) { Plugin.Logger.LogError($"{Tag} put prefix: {ex}"); }
        }

        [HarmonyPostfix]
        private static void Postfix(BeltBagItem __instance, GrabbableObject gObject)
        {
            try
            {
                if (gObject == null) return;
                Plugin.Logger.LogInfo($"{Tag} {(IsHost ? "host" : "client")}: {Name(gObject)} going into "
                    + $"{Who(__instance)} ({__instance.objectsInBag?.Count ?? 0} inside); {Where(gObject)}");
                CoroutineRunner.Instance.StartCoroutine(CheckParked(__instance, gObject));
            }
            catch (System.Exception ex) { Plugin.Logger.LogError($"{Tag} put postfix: {ex}"); }
        }
    }

    [HarmonyPatch(typeof(BeltBagItem), nameof(BeltBagItem.RemoveFromBagLocalClient))]
    internal static class RemovePatch
    {
        [HarmonyPostfix]
        private static void Postfix(BeltBagItem __instance, NetworkObjectReference objectRef)
            => BeltBagWatch.Removed(__instance, objectRef, "floor");
    }

    [HarmonyPatch(typeof(BeltBagItem), nameof(BeltBagItem.RemoveFromBagLocalClientNonElevatorParent))]
    internal static class RemoveParentPatch
    {
        [HarmonyPostfix]
        private static void Postfix(BeltBagItem __instance, NetworkObjectReference objectRef)
            => BeltBagWatch.Removed(__instance, objectRef, "moving floor");
    }
}
