using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Features;

/// <summary>
/// Stops a player who lands inside a vehicle's bounds from being flung into orbit.
///
/// When a walking player arrives inside the vehicle's bounds box by a sudden jump in position
/// (a teleport) or while heavily drunk, their collision with the vehicle is switched off.
/// It is switched back on once they are clear of the bounds by a margin, when they stop
/// walking, when they enter an animation tied to the vehicle, or when the fix is turned off.
/// </summary>
[HarmonyPatch(typeof(VehicleController), nameof(VehicleController.Update))]
internal static class CruiserYeetFix
{
    private const float TeleportJumpMeters = 3f;
    private const float TeleportGraceSeconds = 1.5f;
    private const float DrunkThreshold = 0.2f;
    private const float ReleaseMargin = 1.5f;

    [HarmonyPostfix]
    private static void Postfix(VehicleController __instance)
    {
        try
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.allPlayerScripts == null || __instance.boundsCollider == null)
                return;

            // Real time is used, so the grace window runs in wall-clock seconds even when time
            // scale changes.
            float now = Time.realtimeSinceStartup;
            Bounds bounds = __instance.boundsCollider.bounds;
            Bounds grown = bounds;
            // Expand grows the size, half on each side, so twice ReleaseMargin releases the ghost
            // only ReleaseMargin (1.5 m) outside the box on each side.
            grown.Expand(2 * ReleaseMargin);

            Transform vt = __instance.transform;
            foreach (var p in sor.allPlayerScripts)
            {
                if (p == null)
                    continue;
                var id = (__instance, p.playerClientId);

                // Not walking → ghost released (they may be seated or driving, where the
                // vehicle drives collision or the vanilla reconcile already treats them right).
                if (!p.isPlayerControlled)
                {
                    Release(__instance, p, id);
                    _wasDeepInside.Remove(id);
                    continue;
                }

                // Mid-animation (climbing off a vehicle, pressure plate, …) the player owns its
                // own physics; disabling the ship collider would fight it.
                var pivot = p.overridePhysicsParent != null ? p.overridePhysicsParent : p.physicsParent;
                bool inAnim = p.inVehicleAnimation || (pivot != null && (pivot == vt || pivot.IsChildOf(vt)));

                // A teleport moves the body in one step. Record where they are in the vehicle's
                // own frame and open a short grace window after any large single-step jump.
                Vector3 rel = vt.InverseTransformPoint(p.transform.position);
                if (_lastRelPos.TryGetValue(id, out Vector3 prev))
                {
                    // Squared distances: TeleportJumpMeters squared is 9; e.g. a single 3.2 m step
                    // gives 10.24 > 9 and opens 1.5 s of grace.
                    if ((rel - prev).sqrMagnitude > TeleportJumpMeters * TeleportJumpMeters) // 3 m step = a jump, not a walk (walking is ~0.1–0.5 m/frame)
                        _graceUntil[id] = now + TeleportGraceSeconds;
                }
                _lastRelPos[id] = rel;

                Vector3 pos = p.transform.position;
                // Both a point just above the feet and one 1 m up must be inside, so brushing the
                // box edge does not count.
                bool insideVanilla = bounds.Contains(
                    pos + Vector3.up * 0.1f
                ) && bounds.Contains(pos + Vector3.up);

                // Release zone: once a player's body clears the bounds by a margin, restore
                // collision for real.
                bool nearVanilla = grown.Contains(pos + Vector3.up);

                bool extremeDrunk = p.drunkness > DrunkThreshold;

                // Turning the fix off releases every ghosted player on the next frame, not only
                // new arrivals.
                if (!ModConfig.FixCruiserYeet.Value || inAnim)
                {
                    Release(__instance, p, id);
                    _wasDeepInside.Remove(id);
                    continue;
                }

                // ── Already ghosted: wait for a genuine exit before re-enabling ──
                if (_ghosted.Contains(id))
                {
                    // The player stays ghosted while any part of them is inside the grown box, so
                    // walking along the edge cannot flip collision back on mid-vehicle.
                    if (!nearVanilla)
                    {
                        Release(__instance, p, id);
                        Plugin.Logger.LogInfo(
                            $"[CruiserYeetFix] {p.playerUsername} clear of cruiser — collision restored.");
                    }
                    continue;
                }

                // ── Not yet ghosted: only ghost on a genuine ARRIVAL ──
                bool inGrace = _graceUntil.TryGetValue(id, out float g) && now < g;
                bool warranted = extremeDrunk || inGrace;

                // Only the first frame inside counts as an arrival; a player already inside is
                // never ghosted later just because grace or drunkness begins.
                bool arrivedInside = insideVanilla && !_wasDeepInside.Contains(id);
                if (arrivedInside && warranted)
                {
                    __instance.SetVehicleCollisionForPlayer(false, p);
                    _ghosted.Add(id);
                    Plugin.Logger.LogWarning(
                        $"[CruiserYeetFix] {p.playerUsername} arrived inside cruiser bounds ({(extremeDrunk ? "TZP" : "teleport")}) — ghosted to prevent yeet.");
                }

                if (insideVanilla)
                    _wasDeepInside.Add(id);
                else
                    _wasDeepInside.Remove(id);
            }
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError($"[CruiserYeetFix] {ex}");
        }
    }

    // Restore collision for a player whose guard we're no longer holding (stopped walking,
    // started an animation, cleared the bounds, or the fix is off).
    private static void Release(VehicleController v, PlayerControllerB p, (VehicleController, ulong) id)
    {
        // Release only re-enables collision for players this patch ghosted, so vanilla's own
        // collision choices are never overridden.
        if (!_ghosted.Remove(id))
            return;
        v.SetVehicleCollisionForPlayer(true, p);
    }

    /// <summary>
    /// These maps are keyed by vehicle and client id, so each vehicle keeps its own frame, grace
    /// and ghosts; they persist across rounds.
    /// </summary>
    private static readonly Dictionary<(VehicleController, ulong), Vector3> _lastRelPos = new Dictionary<(VehicleController, ulong), Vector3>();
    private static readonly Dictionary<(VehicleController, ulong), float> _graceUntil = new Dictionary<(VehicleController, ulong), float>();
    private static readonly HashSet<(VehicleController, ulong)> _wasDeepInside = new HashSet<(VehicleController, ulong)>();
    private static readonly HashSet<(VehicleController, ulong)> _ghosted = new HashSet<(VehicleController, ulong)>();
}
