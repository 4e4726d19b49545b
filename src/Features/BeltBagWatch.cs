/*
 * Watches items entering and leaving belt bags and logs whether each one ends up hidden while
 * stored and visible again afterward. Harmony patches on the bag's local put and remove methods
 * keep a shared set of bagged items, clear any culling the render optimizer applied, and start
 * delayed checks on the shared coroutine runner. Half a second after a put, CheckParked looks for
 * the item far below the map. A second after a removal, CheckVisible looks for it back in view
 * with its renderers on. Name, Who and Where only build log text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOptimize.Core;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Tracks items put into belt bags and logs whether they are hidden while stored and visible
    /// again once taken out.
    /// </summary>
    internal static class BeltBagWatch
    {
        internal const string Tag = "[BeltBag]";

        /// <summary>
        /// Items this machine has seen go into a bag. A removal drops an entry only once the bag's
        /// own list no longer holds it, and reading Count prunes destroyed items.
        /// </summary>
        static readonly HashSet<GrabbableObject> _inBags = new HashSet<GrabbableObject>();

        /// <summary>
        /// True for a tracked item. An untracked item also counts when it has no parent, is held by
        /// no player or enemy, and is flagged as in the ship room or elevator.
        /// </summary>
        internal static bool InBag(GrabbableObject o) =>
            o != null && (_inBags.Contains(o)
                || o.transform.parent == null && !o.isHeld && !o.isHeldByEnemy && (o.isInShipRoom || o.isInElevator));

        /// <summary>
        /// Destroyed Unity objects compare equal to null, so they are pruned before the set is
        /// counted.
        /// </summary>
        internal static int Count { get { _inBags.RemoveWhere(o => o == null); return _inBags.Count; } }

        internal static void Clear() => _inBags.Clear();

        [HarmonyPatch(typeof(BeltBagItem), "PutObjectInBagLocalClient")]
        internal static class PutPatch
        {
            [HarmonyPrefix]
            static void Prefix(GrabbableObject gObject)
            {
                // As a prefix this runs before the bag's own code, so the item is tracked and
                // un-culled first. An exception is logged instead of reaching the game method.
                try { if (gObject != null) { _inBags.Add(gObject); RenderOptimizer.Unhide(gObject); } }
                catch (Exception e) { Plugin.Logger.LogError($"{Tag} put prefix: {e}"); }
            }

            [HarmonyPostfix]
            static void Postfix(BeltBagItem __instance, GrabbableObject gObject)
            {
                try
                {
                    if (gObject == null) return;
                    Plugin.Logger.LogInfo($"{Tag} {(IsHost ? "host" : "client")}: {Name(gObject)} going into {Who(__instance)} " +
                        $"({(__instance.objectsInBag != null ? __instance.objectsInBag.Count : 0)} inside); {Where(gObject)}");
                    // The parked check is started here and only runs half a second later, so the
                    // item has had some frames to be moved.
                    CoroutineRunner.Instance.StartCoroutine(CheckParked(__instance, gObject));
                }
                catch (Exception e) { Plugin.Logger.LogError($"{Tag} put postfix: {e}"); }
            }
        }

        [HarmonyPatch(typeof(BeltBagItem), "RemoveFromBagLocalClient")]
        internal static class RemovePatch
        {
            [HarmonyPostfix]
            static void Postfix(BeltBagItem __instance, NetworkObjectReference objectRef) =>
                Removed(__instance, objectRef, "floor");
        }

        [HarmonyPatch(typeof(BeltBagItem), "RemoveFromBagLocalClientNonElevatorParent")]
        internal static class RemoveParentPatch
        {
            [HarmonyPostfix]
            static void Postfix(BeltBagItem __instance, NetworkObjectReference objectRef) =>
                Removed(__instance, objectRef, "moving floor");
        }

        /// <summary>
        /// Shared by both removal patches. The onto argument only labels the log line.
        /// </summary>
        static void Removed(BeltBagItem bag, NetworkObjectReference objectRef, string onto)
        {
            try
            {
                GrabbableObject o = Resolve(objectRef);
                if (o == null)
                {
                    Plugin.Logger.LogWarning($"{Tag} {(IsHost ? "host" : "client")}: remove from {Who(bag)} for an item this machine can't find.");
                    return;
                }
                // If the bag still lists the item, it stays in the set, so InBag keeps treating it
                // as stored and the log flags the mismatch.
                bool stillListed = bag != null && bag.objectsInBag != null && bag.objectsInBag.Contains(o);
                // Only forget it here if the game agrees it has left the bag.
                if (!stillListed) _inBags.Remove(o);

                // The item is un-culled whether or not it stayed listed.
                RenderOptimizer.Unhide(o);
                Plugin.Logger.LogInfo($"{Tag} {(IsHost ? "host" : "client")}: {Name(o)} taken out of {Who(bag)} " +
                    $"onto the {onto}{(stillListed ? " (bag still lists it!)" : "")}; {Where(o)}");

                CoroutineRunner.Instance.StartCoroutine(CheckVisible(o));
            }
            catch (Exception e) { Plugin.Logger.LogError($"{Tag} remove: {e}"); }
        }

        static IEnumerator CheckVisible(GrabbableObject o)
        {
            yield return new WaitForSeconds(1f);
            // Skips the check if the item was picked up, pocketed or bagged again during the wait,
            // because being hidden is then expected.
            if (o == null || o.isHeld || o.isPocketed || _inBags.Contains(o)) yield break;

            RenderCounts(o, out int on, out int all);
            // Uses the same threshold of y below -300 that CheckParked uses for an item parked out
            // of sight.
            bool parked = o.transform.position.y < -300f;
            bool culled = RenderOptimizer.HidesAny(o);
            // Any one of the three signs is enough to warn. The all > 0 test stops an item with no
            // counted renderers from reading as all-off.
            if (parked || culled || (all > 0 && on == 0))
                Plugin.Logger.LogWarning($"{Tag} INVISIBLE? {Name(o)} left the bag but " +
                    $"{(parked ? "is still parked out of sight" : culled ? "SimpleOptimize still culls it" : "every renderer is off")}: {Where(o)}");
            else Plugin.Logger.LogInfo($"{Tag} {Name(o)} is back in the world and visible.");
        }

        internal static string Name(GrabbableObject o) => o == null ? "?" :
            o.itemProperties != null ? o.itemProperties.itemName : o.name;

        static string Who(BeltBagItem bag) => bag == null ? "?" :
            bag.playerHeldBy != null ? bag.playerHeldBy.playerUsername + "'s bag" : "a bag on the floor";

        static string Where(GrabbableObject o) => o == null ? "?" :
            $"pos {o.transform.position:F1} parent {(o.transform.parent != null ? o.transform.parent.name : "none")} " +
            $"ship {o.isInShipRoom}/{o.isInElevator} held {o.isHeld} serverHeld {o.heldByPlayerOnServer} " +
            $"renderers {RenderState(o)}";

        static string RenderState(GrabbableObject o)
        {
            RenderCounts(o, out int on, out int all);
            return $"{on}/{all} on{(RenderOptimizer.HidesAny(o) ? ", culled by SimpleOptimize" : "")}";
        }

        /// <summary>Particle emitters don't count.</summary>
        static void RenderCounts(GrabbableObject o, out int on, out int all)
        {
            on = 0; all = 0;
            // Passing true also collects inactive children, so a renderer on a disabled child
            // still counts toward all.
            foreach (Renderer r in o.GetComponentsInChildren<Renderer>(true))
            {
                // Particle renderers are skipped, so an emitter that is switched off does not make
                // the item look hidden.
                if (r == null || r is ParticleSystemRenderer) continue;
                all++;
                if (r.enabled) on++;
            }
        }

        /// <summary>Checks 0.5 s later whether an item still in the bag is parked out of sight.</summary>
        static IEnumerator CheckParked(BeltBagItem bag, GrabbableObject o)
        {
            yield return new WaitForSeconds(0.5f);
            // Only an item still listed in this bag is checked. One taken out within the half
            // second is left to CheckVisible.
            if (o == null || bag == null || bag.objectsInBag == null || !bag.objectsInBag.Contains(o)) yield break;

            bool parked = o.transform.position.y < -300f;
            // The warning also logs the fall state, to show whether the item is still moving
            // toward a floor target.
            if (parked) Plugin.Logger.LogInfo($"{Tag} {Name(o)} is stored (parked out of sight as vanilla does).");
            else Plugin.Logger.LogWarning($"{Tag} GHOST? {Name(o)} is in {Who(bag)} but still drawn in the world: {Where(o)} " +
                $"fallTime {o.fallTime:F2} reached {o.reachedFloorTarget} target {o.targetFloorPosition:F1}");
        }

        static bool IsHost => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;

        static GrabbableObject Resolve(NetworkObjectReference r)
        {
            // TryGet fails when this machine has no spawned object for the reference. Otherwise
            // the item is looked up on that object or its children.
            if (r.TryGet(out NetworkObject no) && no != null) return no.GetComponentInChildren<GrabbableObject>();
            return null;
        }
    }
}
