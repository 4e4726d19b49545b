/*
 * Makes a client's docked cruiser match the host's position and rotation by writing the vehicle's
 * private magnet target fields. StartSession registers a named-message handler (on the host for
 * asks, on clients for dock data) and starts a loop that runs Tick every quarter second. On the
 * host, Tick broadcasts the dock spot once for each newly docked vehicle. On a client it asks the
 * host once and applies a reply that matches the vehicle's network id. After four seconds without
 * one it falls back to PushOut. The per-vehicle flags reset whenever the docked vehicle changes.
 */
using System;
using System.Collections;
using HarmonyLib;
using SimpleOptimize.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features
{
    /// <summary>
    /// Moves a docked cruiser on a client to the spot the host has it docked at. When the host does
    /// not answer, the cruiser is pushed out of the ship's inner room instead.
    /// </summary>
    internal static class CruiserDockSync
    {
        /// <summary>
        /// Host and client must use the same names for these messages to be delivered.
        /// </summary>
        internal const string DockMsg = "SimpleOptimize.CruiserDock";
        internal const string AskMsg = "SimpleOptimize.CruiserDockAsk";

        /// <summary>
        /// Seconds a client waits after asking before it tries PushOut.
        /// </summary>
        const float HostWait = 4f;
        /// <summary>
        /// Metres. Position changes this small are skipped by Apply, and pushes this small by
        /// PushOut.
        /// </summary>
        const float MinFix = 0.05f;

        static Coroutine _co;
        static VehicleController _seen;
        /// <summary>
        /// Per-vehicle progress flags, cleared by ResetDock when the docked vehicle changes.
        /// </summary>
        static bool _hostSent, _asked, _applied, _fallbackDone;
        static float _askedAt;
        /// <summary>
        /// The last valid dock data from the host, kept across vehicle changes until it is cleared
        /// for the vehicle it names.
        /// </summary>
        static bool _haveHost;
        static ulong _hostId;
        static Vector3 _hostPos;
        static Quaternion _hostRot;

        /// <summary>
        /// Direct field references into VehicleController's private magnet target, used for both
        /// reading and writing.
        /// </summary>
        static readonly AccessTools.FieldRef<VehicleController, Vector3> TargetPos =
            AccessTools.FieldRefAccess<VehicleController, Vector3>("magnetTargetPosition");
        static readonly AccessTools.FieldRef<VehicleController, Quaternion> TargetRot =
            AccessTools.FieldRefAccess<VehicleController, Quaternion>("magnetTargetRotation");
        static readonly AccessTools.FieldRef<VehicleController, bool> Finished =
            AccessTools.FieldRefAccess<VehicleController, bool>("finishedMagneting");

        internal static void StartSession()
        {
            try
            {
                ResetDock();
                _haveHost = false;

                // Stops a loop left from an earlier session, so only one loop ever runs.
                if (_co != null) { CoroutineRunner.Instance.StopCoroutine(_co); _co = null; }

                NetworkManager net = NetworkManager.Singleton;
                if (net?.CustomMessagingManager == null) return;
                // In Netcode a host is also a client, so checking IsHost first keeps the host from
                // registering the dock handler.
                if (net.IsHost)
                    net.CustomMessagingManager.RegisterNamedMessageHandler(AskMsg, OnAsk);
                else if (net.IsClient)
                    net.CustomMessagingManager.RegisterNamedMessageHandler(DockMsg, OnDock);
                _co = CoroutineRunner.Instance.StartCoroutine(Loop());
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[CruiserDock.StartSession] {e}");
            }
        }

        static void ResetDock()
        {
            _seen = null;
            _hostSent = _asked = _applied = _fallbackDone = false;
        }

        static IEnumerator Loop()
        {
            WaitForSeconds wait = new WaitForSeconds(0.25f);
            while (true)
            {
                yield return wait;
                try { Tick(); }
                catch (Exception e) { Plugin.Logger.LogError($"[CruiserDock] {e}"); }
            }
        }

        static VehicleController Docked()
        {
            StartOfRound sor = StartOfRound.Instance;
            VehicleController v = sor != null ? sor.attachedVehicle : null;
            // A vehicle counts as docked only once magneting has finished, so the target fields
            // then hold its final spot.
            if (v == null || !v.magnetedToShip || !Finished(v) || v.carDestroyed || !v.IsSpawned) return null;
            return v;
        }

        static void Tick()
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsListening) return;

            VehicleController v = Docked();

            // A change can mean undocking, where v becomes null, or a different vehicle docking.
            if (v != _seen)
            {
                ResetDock();
                _seen = v;
                // Host data naming the vehicle just seen is dropped, so a re-docked cruiser waits
                // for a fresh answer instead of reusing the old spot.
                if (!net.IsHost && v != null && _haveHost && _hostId == v.NetworkObjectId)
                    _haveHost = false;
            }

            if (v == null) return;

            if (net.IsHost)
            {
                // _hostSent limits the broadcast to once per docked vehicle. Send also does
                // nothing when the host is alone.
                if (!_hostSent)
                {
                    _hostSent = true;
                    Send(v, null);
                }
                return;
            }

            if (!_asked)
            {
                _asked = true;
                _askedAt = Time.realtimeSinceStartup;
                // Eight bytes hold exactly the ulong network id.
                using (FastBufferWriter w = new FastBufferWriter(8, Allocator.Temp))
                {
                    ulong netObj = v.NetworkObjectId;
                    w.WriteValueSafe(in netObj);
                    net.CustomMessagingManager.SendNamedMessage(AskMsg, NetworkManager.ServerClientId, w, NetworkDelivery.Reliable);
                }
            }

            // A matching reply is applied once. OnDock clears _applied, so a newer reply is
            // applied again.
            if (_haveHost && _hostId == v.NetworkObjectId)
            {
                if (!_applied)
                {
                    _applied = true;
                    Apply(v, _hostPos, _hostRot, "host's docked spot");
                }
                return;
            }

            // The fallback runs at most once, and only if no matching reply came within HostWait
            // seconds. A reply that arrives later still wins, because the check above runs first
            // on every tick.
            if (!_fallbackDone && Time.realtimeSinceStartup - _askedAt > HostWait)
            {
                _fallbackDone = true;
                PushOut(v);
            }
        }

        /// <summary>Host: a client asks for the spot the cruiser is docked at here.</summary>
        static void OnAsk(ulong sender, FastBufferReader reader)
        {
            try
            {
                VehicleController v = Docked();
                if (v != null) Send(v, sender);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[CruiserDock.OnAsk] {e}");
            }
        }

        static void Send(VehicleController v, ulong? to)
        {
            NetworkManager net = NetworkManager.Singleton;
            // Nothing is sent while only the host is connected.
            if (net?.CustomMessagingManager == null || !net.IsHost || net.ConnectedClientsIds.Count <= 1) return;
            // Forty-eight bytes fit the 8-byte id, the 12-byte Vector3 and the 16-byte Quaternion,
            // which total 36 bytes.
            using (FastBufferWriter w = new FastBufferWriter(48, Allocator.Temp))
            {
                ulong netObj = v.NetworkObjectId;
                Vector3 pos = TargetPos(v);
                Quaternion rot = TargetRot(v);
                w.WriteValueSafe(in netObj);
                w.WriteValueSafe(in pos);
                w.WriteValueSafe(in rot);
                // An answer to an ask goes only to the client that asked. Without a recipient the
                // spot is broadcast.
                if (to.HasValue)
                    net.CustomMessagingManager.SendNamedMessage(DockMsg, to.Value, w, NetworkDelivery.Reliable);
                else
                    net.CustomMessagingManager.SendNamedMessageToAll(DockMsg, w, NetworkDelivery.Reliable);
            }
        }

        static void OnDock(ulong sender, FastBufferReader reader)
        {
            try
            {
                // Only messages from the server are accepted.
                if (sender != NetworkManager.ServerClientId) return;
                reader.ReadValueSafe(out ulong netObj);
                reader.ReadValueSafe(out Vector3 pos);
                reader.ReadValueSafe(out Quaternion rot);
                // Rejects NaN or infinite positions and any position more than 200 m from the
                // origin, since 200 squared is 40000.
                if (!IsFinite(pos) || pos.sqrMagnitude > 40000f) return;
                _haveHost = true;
                _hostId = netObj;
                _hostPos = pos;
                _hostRot = rot;
                // Clearing _applied makes the next Tick apply this data even if an earlier reply
                // was already applied.
                _applied = false;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[CruiserDock.OnDock] {e}");
            }
        }

        static void Apply(VehicleController v, Vector3 target, Quaternion rot, string why)
        {
            Vector3 delta = target - TargetPos(v);
            float angle = Quaternion.Angle(rot, TargetRot(v));
            // Skips only when both limits hold. For example, a 0.03 m offset with a 0.2 degree
            // turn is left alone, while exceeding either limit writes both fields.
            if (delta.magnitude < MinFix && angle < 0.5f) return;

            // No network message follows, so only this machine's copy of the vehicle changes.
            TargetPos(v) = target;
            TargetRot(v) = rot;
            Plugin.Logger.LogInfo(
                $"[CruiserDock] docked cruiser moved to the {why}: " +
                $"offset ({delta.x:0.00}, {delta.y:0.00}, {delta.z:0.00}) = {delta.magnitude:0.00} m, " +
                $"turned {angle:0.0} deg (this screen only).");
        }

        /// <summary>Fallback when the host never answers: if the docked hull overlaps the ship's inner room, move it straight out along the axis with the smaller overlap.</summary>
        static void PushOut(VehicleController v)
        {
            StartOfRound sor = StartOfRound.Instance;
            if (sor?.shipInnerRoomBounds == null || v.boundsCollider == null) return;

            Bounds wall = sor.shipInnerRoomBounds.bounds;
            // The magnet target is added to the elevator position to get the docked world spot.
            // The hull bounds are then shifted from the vehicle's current position to that spot.
            Vector3 anchor = sor.elevatorTransform.position + TargetPos(v);
            Bounds hull = v.boundsCollider.bounds;
            hull.center += anchor - v.transform.position;
            if (!wall.Intersects(hull)) return;

            // Overlap depth on each axis is the smaller of the two edge distances. Height is
            // ignored.
            float overX = Mathf.Min(hull.max.x - wall.min.x, wall.max.x - hull.min.x);
            float overZ = Mathf.Min(hull.max.z - wall.min.z, wall.max.z - hull.min.z);
            // Pushes along the shallower axis, toward the side the hull's centre is on. Example:
            // wall x runs -5 to 5 and hull x runs 3 to 8. The overlap is min(13, 2) = 2, and with
            // the centre at 5.5 ≥ 0 the push is 5 - 3 = 2 along +x, provided the z overlap is
            // larger.
            Vector3 push = overX <= overZ
                ? new Vector3(hull.center.x >= wall.center.x ? wall.max.x - hull.min.x : wall.min.x - hull.max.x, 0f, 0f)
                : new Vector3(0f, 0f, hull.center.z >= wall.center.z ? wall.max.z - hull.min.z : wall.min.z - hull.max.z);

            // Pushes under 0.05 m or over 6 m are dropped. Otherwise 0.05 m of clearance is added,
            // so a 2 m push becomes 2.05 m.
            if (push.magnitude < MinFix || push.magnitude > 6f) return;
            push += push.normalized * MinFix;
            Apply(v, TargetPos(v) + push, TargetRot(v), "outside of the ship wall (host has no SimpleOptimize)");
        }

        static bool IsFinite(Vector3 p) => !float.IsNaN(p.x) && !float.IsNaN(p.y) && !float.IsNaN(p.z) && !float.IsInfinity(p.x) && !float.IsInfinity(p.y) && !float.IsInfinity(p.z);
    }
}
