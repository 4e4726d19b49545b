using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Ship-item optimizer: items resting aboard the ship or cruiser skip their per-frame Update,
    /// and items dropped aboard settle at once instead of playing their fall.
    ///
    /// An item sleeps while it is aboard, free (not held, pocketed, held by an enemy or in a belt
    /// bag) and settled. The check runs every frame before vanilla's Update, so an item wakes the
    /// same frame any of that stops being true.
    /// </summary>
    internal static class ItemSleeper
    {
        /// <summary>
        /// Items whose last Update was skipped. Added when skipped, removed when woken; can hold
        /// destroyed items until SleepingCount prunes them.
        /// </summary>
        private static readonly HashSet<GrabbableObject> _asleep = new HashSet<GrabbableObject>();

        /// <summary>Items sleeping now (0 while SleepShipItems is off).</summary>
        internal static int SleepingCount
        {
            get
            {
                // With sleeping off every item runs its next Update, so none counts as asleep even
                // before that frame comes.
                if (!ModConfig.SleepShipItems.Value)
                {
                    _asleep.Clear();
                }
                // Unity's overloaded null check drops destroyed items.
                _asleep.RemoveWhere(o => o == null);
                return _asleep.Count;
            }
        }

        /// <summary>Not held, pocketed, carried by an enemy or stowed in a belt bag.</summary>
        private static bool Free(GrabbableObject o) =>
            !o.isHeld && !o.isPocketed && !o.isHeldByEnemy && !BeltBagWatch.InBag(o);

        /// <summary>Fall finished and floor target reached.</summary>
        private static bool Settled(GrabbableObject o) => o.reachedFloorTarget && o.fallTime >= 1f;

        /// <summary>
        /// In the ship room or elevator, or parented under the ship or a cruiser. The flags are read
        /// first, so the parent walk only runs for items not flagged aboard.
        /// </summary>
        private static bool Aboard(GrabbableObject o)
        {
            if (o.isInShipRoom || o.isInElevator)
            {
                return true;
            }
            StartOfRound sor = StartOfRound.Instance;
            Transform ship = sor != null ? sor.elevatorTransform : null;
            for (Transform t = o.transform.parent; t != null; t = t.parent)
            {
                if ((ship != null && t == ship) || t.GetComponent<VehicleController>() != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Decides for one frame: snaps a falling item aboard onto its floor target, then returns
        /// true when the item sleeps (its Update is skipped).
        /// </summary>
        private static bool Sleeps(GrabbableObject o)
        {
            bool snap = ModConfig.SnapAboardItems.Value;
            bool sleep = ModConfig.SleepShipItems.Value;
            if ((!snap && !sleep) || !Free(o))
            {
                return false;
            }
            bool settled = Settled(o);
            // Falling items outside are never touched, so the walk up the parents is skipped for
            // them when only snapping.
            if (!settled && !snap)
            {
                return false;
            }
            if (!Aboard(o))
            {
                return false;
            }
            if (!settled)
            {
                // Put it where vanilla's fall would end (targetFloorPosition is local to the
                // parent) and mark the fall finished, so it can sleep this same frame.
                o.transform.localPosition = o.targetFloorPosition;
                o.fallTime = 1f;
                o.reachedFloorTarget = true;
                o.hasHitGround = true;
            }
            return sleep;
        }

        [HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.Update))]
        internal static class UpdatePatch
        {
            /// <summary>
            /// Returning false skips vanilla's Update (only the base method: a subclass's own
            /// override still runs around its base call).
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(GrabbableObject __instance)
            {
                try
                {
                    if (__instance != null && Sleeps(__instance))
                    {
                        _asleep.Add(__instance);
                        return false;
                    }
                    _asleep.Remove(__instance);
                }
                catch (Exception e)
                {
                    Plugin.Logger.LogError("[ItemSleeper] " + e);
                }
                return true;
            }
        }
    }
}
