using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOptimize.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Render-work reducer for items stored in the ship, with two independent toggles.
    ///
    /// 1. Shadow casters - ship items have their shadow casting turned off.
    /// 2. Distance culling - ship items farther than the configured distance from
    ///    the listener have their renderers hidden.
    ///
    /// Held, pocketed and in-bag items are skipped at every sweep. Only renderers
    /// this class changed are ever restored; renderers we didn't hide are never touched.
    /// </summary>
    internal static class RenderOptimizer
    {
        /// <summary>
        /// Seconds between sweeps; a toggle or a moved item can take up to this long to show,
        /// except where SweepNow or Unhide act at once.
        /// </summary>
        private const float SweepInterval = 2f;

        /// <summary>
        /// Renderer -&gt; its shadow mode before we set it to Off. Only renderers whose mode was
        /// not already Off are entered, so a restore never turns on shadows the game had off.
        /// </summary>
        private static readonly Dictionary<Renderer, ShadowCastingMode> _originals =
            new Dictionary<Renderer, ShadowCastingMode>();

        /// <summary>
        /// Renderer arrays cached per item, filled once on first sight. Renderers added to an item
        /// later are not picked up until the entry is dropped.
        /// </summary>
        private static readonly Dictionary<GrabbableObject, Renderer[]> _itemRenderers =
            new Dictionary<GrabbableObject, Renderer[]>();

        // Renderers currently hidden BY CULLING. Only ever contains renderers
        // whose enabled was true when we hid them.
        private static readonly HashSet<Renderer> _hidden = new HashSet<Renderer>();
        // Who owns the hide - so Unhide() can give the item back instantly
        // instead of waiting for the next sweep tick.
        private static readonly Dictionary<Renderer, GrabbableObject> _hiddenOwner =
            new Dictionary<Renderer, GrabbableObject>();

        /// <summary>
        /// Guards against a second SweepLoop; it is never cleared, so the loop runs for the rest of
        /// the session once started.
        /// </summary>
        private static bool _running;

        /// <summary>Items whose shadows are currently disabled (0 when the setting is off).</summary>
        internal static int DeshadowedCount { get { return _originals.Count; } }

        /// <summary>Renderers currently hidden by culling.</summary>
        internal static int HiddenCount { get { return _hidden.Count; } }

        internal static void EnsureRunning()
        {
            if (_running)
            {
                return;
            }
            _running = true;
            CoroutineRunner.Instance.StartCoroutine(SweepLoop());
        }

        /// <summary>Immediate sweep (after a teleport).</summary>
        internal static void SweepNow()
        {
            try
            {
                Sweep();
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError("[RenderOptimizer.SweepNow] " + e);
            }
        }

        /// <summary>True if this item currently has at least one renderer hidden by us.</summary>
        internal static bool HidesAny(GrabbableObject o)
        {
            // Cheap exit: with nothing hidden there is no owner to find, so the dictionary is not
            // scanned.
            if (o == null || _hidden.Count == 0)
            {
                return false;
            }
            foreach (KeyValuePair<Renderer, GrabbableObject> kv in _hiddenOwner)
            {
                if (kv.Value == o)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Give an item back instantly: if WE culled its renderers, re-enable
        /// them now instead of next sweep.
        /// </summary>
        internal static void Unhide(GrabbableObject o)
        {
            if (o == null || _hidden.Count == 0)
            {
                return;
            }
            // Keys are gathered first because GiveBack removes from _hiddenOwner, and removing
            // while iterating it would throw.
            List<Renderer> mine = null;
            foreach (KeyValuePair<Renderer, GrabbableObject> kv in _hiddenOwner)
            {
                if (kv.Value == o)
                {
                    (mine ?? (mine = new List<Renderer>())).Add(kv.Key);
                }
            }
            if (mine == null)
            {
                return;
            }
            foreach (Renderer r in mine)
            {
                GiveBack(r, o);
            }
            Plugin.Logger.LogInfo("[BeltBag] un-culled " + mine.Count + " renderer(s) of " + BeltBagWatch.Name(o) + ".");
        }

        // Hand a renderer back: drop our hide, and re-enable it unless the owner
        // is pocketed.
        private static void GiveBack(Renderer r, GrabbableObject owner)
        {
            _hidden.Remove(r);
            _hiddenOwner.Remove(r);
            // A null owner (lookup failed) still re-enables; a pocketed owner is left disabled,
            // since the game keeps pocketed items hidden itself.
            if (r != null && (owner == null || !owner.isPocketed))
            {
                r.enabled = true;
            }
        }

        private static IEnumerator SweepLoop()
        {
            var wait = new WaitForSeconds(SweepInterval);
            while (true)
            {
                yield return wait;
                // Caught per tick, so one failing sweep is logged and the loop keeps running
                // instead of the coroutine dying.
                try
                {
                    Sweep();
                }
                catch (System.Exception e)
                {
                    Plugin.Logger.LogError("[RenderOptimizer] " + e);
                }
            }
        }

        private static void Sweep()
        {
            bool shadows = ModConfig.DisableShipItemShadows.Value;
            bool cull = ModConfig.CullDistantShipItems.Value;

            // With both toggles off every change we made is undone at once, not left behind until
            // something moves.
            if (!shadows && !cull)
            {
                RestoreAll();
                return;
            }

            // Compared as squared distances to skip a square root per item. Example: CullDistance
            // 30 gives cullR2 900, so an item at 31 (961) is hidden.
            float cullR2 = ModConfig.CullDistance.Value * ModConfig.CullDistance.Value;
            // Prefer the audio listener, which follows the camera even while spectating; fall back
            // to the local player, else null.
            Transform listener = StartOfRound.Instance?.audioListener != null
                ? StartOfRound.Instance.audioListener.transform
                : (GameNetworkManager.Instance != null && GameNetworkManager.Instance.localPlayerController != null)
                    ? GameNetworkManager.Instance.localPlayerController.transform
                    : null;
            Vector3 playerPos = listener != null ? listener.position : Vector3.zero;
            if (listener == null)
            {
                cull = false; // no listener yet - never hide anything on bad data
            }

            // An item parented under the vehicle counts as inside the ship too.
            VehicleController vehicle = Object.FindObjectOfType<VehicleController>();
            Transform truck = vehicle != null ? vehicle.transform : null;

            var liveShadow = new HashSet<Renderer>();
            var cullNow = new HashSet<Renderer>();
            // Held and pocketed items are still visited here so that skipping them below lets the
            // restore passes at the end give their renderers back.
            GrabbableObject[] all = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
            foreach (GrabbableObject o in all)
            {
                if (o == null || o.isHeld || o.isPocketed)
                {
                    continue; // our render changes must not fight the engine
                }
                bool inside = o.isInShipRoom || o.isInElevator
                    || (truck != null && o.transform.IsChildOf(truck));
                if (!inside || BeltBagWatch.InBag(o))
                {
                    // Outside the ship, or stowed in a belt bag.
                    continue;
                }

                if (!_itemRenderers.TryGetValue(o, out Renderer[] rends))
                {
                    _itemRenderers[o] = rends = o.GetComponentsInChildren<Renderer>();
                }

                // False whenever culling is off or there is no listener, which sends every hidden
                // renderer to GiveBack below.
                bool farAway = cull && (o.transform.position - playerPos).sqrMagnitude > cullR2;

                foreach (Renderer r in rends)
                {
                    if (r == null)
                    {
                        continue;
                    }
                    if (shadows)
                    {
                        liveShadow.Add(r);
                        // Checking _originals first keeps the first recorded mode; re-reading it
                        // on a later sweep would record our own Off as original.
                        if (!_originals.ContainsKey(r) && r.shadowCastingMode != ShadowCastingMode.Off)
                        {
                            _originals[r] = r.shadowCastingMode;
                            r.shadowCastingMode = ShadowCastingMode.Off;
                        }
                    }
                    if (farAway)
                    {
                        // Only renderers that were enabled are hidden, so one the game had
                        // disabled is never entered in _hidden and never re-enabled by us.
                        if (r.enabled)
                        {
                            r.enabled = false;
                            _hidden.Add(r);
                            _hiddenOwner[r] = o;
                        }
                        // Checked separately from the branch above so a renderer hidden on an
                        // earlier sweep is still marked as wanted this sweep.
                        if (_hidden.Contains(r))
                        {
                            cullNow.Add(r); // hidden and still out of range
                        }
                    }
                    else if (_hidden.Contains(r))
                    {
                        GiveBack(r, o);
                    }
                }
            }

            // Drop cache entries for destroyed items.
            if (_itemRenderers.Count > 0)
            {
                var dead = new List<GrabbableObject>();
                foreach (KeyValuePair<GrabbableObject, Renderer[]> kv in _itemRenderers)
                {
                    // Unity's overloaded == makes a destroyed object compare equal to null, so
                    // stale keys are found here; Remove still works with the original reference.
                    if (kv.Key == null)
                    {
                        dead.Add(kv.Key);
                    }
                }
                foreach (GrabbableObject d in dead)
                {
                    _itemRenderers.Remove(d);
                }
            }

            // Restore shadows for items that left our selection set (dropped
            // outside, thrown, or the setting was turned off mid-round).
            var gone = new List<Renderer>();
            foreach (KeyValuePair<Renderer, ShadowCastingMode> kv in _originals)
            {
                // Anything not re-selected this sweep (held, pocketed, outside, shadows off) gets
                // its recorded mode back.
                if (kv.Key == null || !liveShadow.Contains(kv.Key))
                {
                    gone.Add(kv.Key);
                }
            }
            foreach (Renderer r in gone)
            {
                if (r != null)
                {
                    r.shadowCastingMode = _originals[r];
                }
                _originals.Remove(r);
            }

            // Any renderer hidden but not in cullNow was not reselected as far away, so it is
            // handed back here.
            if (_hidden.Count > 0)
            {
                // Anything hidden that this sweep did not select again (held,
                // pocketed, left the ship, or culling is off) comes back now.
                var unseen = new List<Renderer>();
                foreach (Renderer r in _hidden)
                {
                    if (!cullNow.Contains(r))
                    {
                        unseen.Add(r);
                    }
                }
                foreach (Renderer r in unseen)
                {
                    _hiddenOwner.TryGetValue(r, out GrabbableObject owner);
                    GiveBack(r, owner);
                }
            }
        }

        private static void RestoreAll()
        {
            if (_originals.Count > 0)
            {
                foreach (KeyValuePair<Renderer, ShadowCastingMode> kv in _originals)
                {
                    if (kv.Key != null)
                    {
                        kv.Key.shadowCastingMode = kv.Value;
                    }
                }
                _originals.Clear();
            }
            if (_hidden.Count > 0)
            {
                // Iterates a copy because GiveBack removes from _hidden.
                foreach (Renderer r in new List<Renderer>(_hidden))
                {
                    _hiddenOwner.TryGetValue(r, out GrabbableObject owner);
                    GiveBack(r, owner);
                }
                _hidden.Clear();
                _hiddenOwner.Clear();
            }
        }
    }
}
