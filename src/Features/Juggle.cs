using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOptimize.Core;
using UnityEngine;
using UnityEngine.InputSystem;

namespace SimpleOptimize.Features;

/// <summary>
/// Close grabs/drops/switches that vanilla eats while its switch cooldown or a
/// grab/throw animation is running.
///
///  1. the switch cooldown (0.2s for grabs/drops, 0.25s/0.3s for switches) can be
///     shortened by config, never below 0.05s and never above the vanilla value;
///
///  2. every E / G / scroll / utility press made while the player is still busy is
///     queued and runs in order once the cooldown and animation are over, within a
///     configurable window;
///
///  3. the part of the grab animation beyond 0.2s can be scaled by config.
///
/// Guards: alive, local, not typing/menus/build mode/inspect/suck. Auto-pause in
/// tournament mode unless enabled there.
/// </summary>
internal static class Juggle
{
    private enum Kind { Grab, Drop, ScrollForward, ScrollBack, Utility }

    /// <summary>
    /// One queued press. Deadline starts at PressedAt plus the window and may be pushed back while
    /// the host is validating.
    /// </summary>
    private sealed class Pending
    {
        public Kind Kind;
        public float PressedAt;
        public float Deadline;
        public GrabbableObject Target; // grab presses from our crosshair ray
        /// <summary>
        /// Null means the drop does not check which item is in hand at run time.
        /// </summary>
        public GrabbableObject HeldAtPress; // drop presses: what was in hand
    }

    private static readonly List<Pending> _queue = new();
    private const int MaxQueue = 4;
    private const int MaxScrolls = 2; // at most two queued scrolls
    private const float HardMax = 1.5f; // a hung host pauses patience, never this far

    /// <summary>
    /// Counters only grow for the life of the process. Status reports them and Clear leaves them
    /// untouched.
    /// </summary>
    internal static int Buffered { get; private set; }
    internal static int Expired { get; private set; }
    internal static int Cancelled { get; private set; }

    internal static bool Active =>
        ModConfig.JuggleEnabled.Value
        && (ModConfig.JuggleInTournaments.Value || !TournamentGate.Active);

    private static bool BufferOn => ModConfig.JuggleBuffer.Value && Active;

    /// <summary>Same locality the vanilla BeginGrabObject prefix checks.</summary>
    private static bool IsLocal(PlayerControllerB p)
    {
        return p != null && GameNetworkManager.Instance != null
            && p == GameNetworkManager.Instance.localPlayerController
            && p.IsOwner
            && p.isPlayerControlled
            && (!p.IsServer || p.isHostPlayerObject)
            && !p.isTestingPlayer;
    }

    /// <summary>
    /// Switch gate. Values of 0.25s and above use the scroll cooldown setting, the
    /// rest the after-switch setting, clamped between 0.05s and the vanilla value.
    /// Vanilla when inactive.
    /// </summary>
    public static float SwitchGate(float vanilla)
    {
        if (!Active) return vanilla;
        // Vanilla 0.25 and 0.3 use the scroll setting, 0.2 the after-switch one. With vanilla 0.2,
        // a setting of 0.1 gives 0.1, 0.5 gives 0.2 and 0.01 gives 0.05.
        float configured = vanilla >= 0.25f
            ? ModConfig.JuggleScrollCooldown.Value
            : ModConfig.JuggleAfterSwitch.Value;
        return Mathf.Clamp(configured, 0.05f, vanilla);
    }

    /// <summary>True while the ship build mode is on.</summary>
    private static bool InBuildMode =>
        ShipBuildModeManager.Instance != null && ShipBuildModeManager.Instance.InBuildMode;

    /// <summary>
    /// Never buffer while the jetpack (itemId 13) is held and its controls are
    /// active or being disabled.
    /// </summary>
    private static bool JetpackBlocks(PlayerControllerB p)
    {
        if ((p.jetpackControls || p.disablingJetpackControls)
            && p.currentlyHeldObjectServer != null
            && p.currentlyHeldObjectServer.itemProperties != null)
            return p.currentlyHeldObjectServer.itemProperties.itemId == 13;
        return false;
    }

    /// <summary>The vanilla guard tower at press time.</summary>
    private static bool Blocked(PlayerControllerB p)
    {
        return p.isPlayerDead || !p.isPlayerControlled || p.isTypingChat
            || p.inTerminalMenu || p.inSpecialMenu
            || (p.quickMenuManager != null && p.quickMenuManager.isMenuOpen)
            || p.inSpecialInteractAnimation || p.IsInspectingItem
            || p.inAnimationWithEnemy != null
            || InBuildMode
            || (StartOfRound.Instance != null && StartOfRound.Instance.suckingPlayersOutOfShip);
    }

    /// <summary>Guards for a grab (!jetpackControls, activating, waiting).</summary>
    private static bool GrabAllowed(PlayerControllerB p)
    {
        // Stricter than a drop: any jetpack control state blocks a grab, whatever is held.
        return !Blocked(p) && !p.jetpackControls && !p.disablingJetpackControls
            && !p.activatingItem && !p.waitingToDropItem;
    }

    /// <summary>Guards for a drop.</summary>
    private static bool DropAllowed(PlayerControllerB p)
    {
        return !Blocked(p) && !p.activatingItem && !JetpackBlocks(p);
    }

    /// <summary>Guards for a switch.</summary>
    private static bool SwitchAllowed(PlayerControllerB p)
    {
        return !Blocked(p) && !p.activatingItem && !JetpackBlocks(p);
    }

    /// <summary>Switch cooldown still running, or a grab/throw animation in progress.</summary>
    private static bool TimingBlocked(PlayerControllerB p, Kind k)
    {
        // Scrolls and the utility slot measure against the gated 0.3s; grabs and drops against the
        // gated 0.2s.
        float cd = k == Kind.ScrollForward || k == Kind.ScrollBack || k == Kind.Utility
            ? SwitchGate(0.3f) : SwitchGate(0.2f);
        return p.timeSinceSwitchingSlots < cd
            || p.isGrabbingObjectAnimation
            || p.throwingObject;
    }

    /// <summary>Grab/drop validation is host-round-trip: the queue pauses the
    /// patience clock while waiting on it.</summary>
    private static bool WaitingOnHost(PlayerControllerB p)
    {
        // A grab counts as waiting until the host validates it; a throw counts for its whole
        // duration.
        return p.throwingObject || (p.isGrabbingObjectAnimation && !p.grabbedObjectValidated);
    }

    /// <summary>
    /// What the crosshair ray hits: a PhysicsProp on the interactable mask within
    /// grab distance, not on layer 8 and not behind a wall.
    /// </summary>
    private static GrabbableObject LookedAt(PlayerControllerB p)
    {
        if (p.gameplayCamera == null) return null;
        Transform cam = p.gameplayCamera.transform;
        Ray ray = new Ray(cam.position, cam.forward);
        if (!Physics.Raycast(ray, out RaycastHit hit, p.grabDistance, p.interactableObjectsMask)) return null;
        if (hit.collider.gameObject.layer == 8 || !hit.collider.CompareTag("PhysicsProp")) return null;
        // Anything on the line mask between the camera and a point just above the item's origin
        // hides the item.
        if (Physics.Linecast(cam.position,
            hit.collider.transform.position + p.transform.up * 0.16f,
            1 << 30, QueryTriggerInteraction.Ignore)) return null;
        // Null when the collider carries no GrabbableObject; callers treat that as nothing to
        // grab.
        return hit.collider.transform.gameObject.GetComponent<GrabbableObject>();
    }

    /// <summary>No longer grabbable (taken, held, despawned, deactivated).</summary>
    private static bool Gone(GrabbableObject o)
    {
        return o == null || o.NetworkObject == null || !o.NetworkObject.IsSpawned
            || o.isHeld || o.isPocketed || o.heldByPlayerOnServer || o.isHeldByEnemy
            || o.deactivated;
    }

    /// <summary>The press entry from every patched handler. Returns true if buffered
    /// (the caller then skips the original handler). A press with nothing queued
    /// and no timing block runs as vanilla.</summary>
    private static bool TryBuffer(PlayerControllerB p, Kind k, bool nonTimingOk,
        GrabbableObject target = null)
    {
        if (!BufferOn) return false;
        // A press that fails the non-timing guards goes to vanilla, which rejects it with its own
        // checks.
        if (!nonTimingOk) return false; // whatever is wrong is wrong now, not at run time
        // Once anything is queued, later presses queue behind it even when the timing is clear, so
        // they keep their order.
        if (_queue.Count == 0 && !TimingBlocked(p, k)) return false; // lone clean press = pure vanilla
        return Enqueue(p, k, target);
    }

    /// <summary>Adds the press to the queue; a full queue or too many scrolls swallows it.</summary>
    private static bool Enqueue(PlayerControllerB p, Kind k, GrabbableObject target)
    {
        // A full queue still returns true, so the press is swallowed rather than passed to
        // vanilla.
        if (_queue.Count >= MaxQueue)
        {
            Cancelled++;
            return true;
        }
        if (k == Kind.ScrollForward || k == Kind.ScrollBack)
        {
            // An extra scroll is also swallowed, but it is not counted as cancelled.
            if (_queue.FindAll(q => q.Kind == Kind.ScrollForward || q.Kind == Kind.ScrollBack).Count >= MaxScrolls)
                return true; // dropped: scroll limit reached
        }
        float now = Time.realtimeSinceStartup;
        // A queued grab or switch will change what is in hand before this drop runs. In that case,
        // and during a grab animation, no held item is recorded and the check is skipped.
        bool hasNonDrop = _queue.Exists(q => q.Kind != Kind.Drop);
        _queue.Add(new Pending
        {
            Kind = k,
            PressedAt = now,
            Deadline = now + Mathf.Clamp(ModConfig.JuggleWindow.Value, 0.05f, 1.0f),
            Target = target,
            HeldAtPress = k == Kind.Drop && !hasNonDrop && !p.isGrabbingObjectAnimation
                ? p.currentlyHeldObjectServer
                : null
        });
        Buffered++;
        if (ModConfig.JuggleDebugLog.Value)
            Plugin.Logger.LogInfo(
                $"[Juggle] buffered {k}{(target != null ? " (" + target.itemProperties?.itemName + ")" : "")} "
                + $"(switch {p.timeSinceSwitchingSlots:0.00}s, grabbing={p.isGrabbingObjectAnimation}, throwing={p.throwingObject}).");
        return true;
    }

    /// <summary>Runs on the local player's Update. Wall-time clock (frame rate independent).</summary>
    internal static void Tick(PlayerControllerB p)
    {
        if (_queue.Count == 0) return;
        // Update runs for every player object; only the local player's tick drains the queue.
        if (p != GameNetworkManager.Instance?.localPlayerController) return;
        float now = Time.realtimeSinceStartup;

        // Losing locality, dead, or the buffer switched off or paused by the tournament flag:
        // every entry is dropped and counted as cancelled.
        if (!IsLocal(p) || !BufferOn || p.isPlayerDead)
        {
            Cancelled += _queue.Count;
            _queue.Clear();
            return;
        }

        // Example: pressed at 10.0 with a 0.3s window gives a deadline of 10.3. Half a second of
        // host wait would make it 10.8, still under the 11.5 cap.
        if (WaitingOnHost(p))
        {
            // Host round-trip in flight: push every deadline back by this frame's
            // unscaled time, but never past PressedAt + HardMax.
            foreach (Pending q in _queue)
                q.Deadline = Mathf.Min(q.Deadline + Time.unscaledDeltaTime, q.PressedAt + HardMax);
        }

        while (_queue.Count > 0)
        {
            Pending q = _queue[0];
            // Expired and cancelled heads are removed in the same frame, and the next entry is
            // checked at once.
            if (now > q.Deadline)
            {
                _queue.RemoveAt(0);
                Expired++;
                Log($"expired {q.Kind} after {now - q.PressedAt:0.00}s");
                continue;
            }

            string cancel = Cancel(p, q);
            if (cancel != null)
            {
                _queue.RemoveAt(0);
                Cancelled++;
                Log($"dropped {q.Kind}: {cancel}");
                continue;
            }
            // A blocked head holds the whole queue, so later entries never overtake it.
            if (TimingBlocked(p, q.Kind)) return; // wait for the next tick, keep the patience clock

            _queue.RemoveAt(0);
            Run(p, q);
            Log($"ran {q.Kind} {now - q.PressedAt:0.00}s after the press");
            // At most one action per frame. It restarts the switch timer or starts an animation,
            // and that holds the next entry through TimingBlocked.
            break; // one action, then the normal cooldown and settle run their course
        }
    }

    /// <summary>Why a buffered press must not fire now, or null to run it.</summary>
    private static string Cancel(PlayerControllerB p, Pending q)
    {
        switch (q.Kind)
        {
            case Kind.Grab:
                if (!GrabAllowed(p)) return "busy";
                // The item must still be grabbable and, once the hands are free,
                // still under the crosshair.
                if (Gone(q.Target)) return "item gone or taken";
                // While the hands are busy only Gone is checked. The crosshair test waits until
                // the grab could actually run.
                if (!p.isGrabbingObjectAnimation && !p.throwingObject
                    && LookedAt(p) != q.Target) return "item no longer under the crosshair / in reach";
                return null;
            case Kind.Drop:
                if (!DropAllowed(p)) return "busy";
                // The item in hand must still be the one held at press time.
                if (!p.isGrabbingObjectAnimation && !p.throwingObject && q.HeldAtPress != null
                    && p.currentlyHeldObjectServer != q.HeldAtPress) return "a different item is in hand";
                return null;
            default:
                if (!SwitchAllowed(p)) return "busy";
                return null;
        }
    }

    private static void Run(PlayerControllerB p, Pending q)
    {
        try
        {
            switch (q.Kind)
            {
                case Kind.Grab:
                    ShipBuildModeManager.Instance?.CancelBuildMode(true);
                    p.BeginGrabObject();
                    break;
                case Kind.Drop:
                    ShipBuildModeManager.Instance?.CancelBuildMode(true);
                    // Re-evaluate "holding?" at run time.
                    if (p.throwingObject || !p.isHoldingObject || p.currentlyHeldObjectServer == null) return;
                    DepositItemsDesk desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
                    // With the held item inside the desk's trigger, the drop places it on the
                    // counter instead of discarding it.
                    if (desk != null && desk.triggerCollider != null
                        && desk.triggerCollider.bounds.Contains(p.currentlyHeldObjectServer.transform.position))
                    {
                        desk.PlaceItemOnCounter(p);
                        break;
                    }
                    p.StartCoroutine(p.waitToEndOfFrameToDiscard());
                    break;
                case Kind.ScrollForward:
                case Kind.ScrollBack:
                case Kind.Utility:
                    RunSwitch(p, q.Kind);
                    break;
            }
        }
        catch (Exception e)
        {
            Plugin.Logger.LogError($"[Juggle] {q.Kind}: {e}");
        }
    }

    // ---- switch (item wheel, utility slot) ----

    /// <summary>
    /// Performs a queued scroll or utility-slot switch, plays the grab sound of the
    /// new item and resets the switch timer.
    /// </summary>
    private static void RunSwitch(PlayerControllerB p, Kind k)
    {
        if (k == Kind.Utility)
        {
            // Two-handed items block switching; the entry is consumed without effect.
            if (p.twoHanded) return;
            ShipBuildModeManager.Instance?.CancelBuildMode(true);
            p.playerBodyAnimator.SetBool("GrabValidated", false);
            int slot;
            // From the utility slot go to the first empty slot, or slot 0 when none is empty. From
            // any other slot go to the utility slot.
            if (p.currentItemSlot == 50)
            {
                slot = p.FirstEmptyItemSlot(null);
                if (slot == -1) slot = 0;
            }
            else
            {
                slot = 50; // the utility slot
            }
            // Switch locally first so the hand updates at once, then tell the server the target
            // slot.
            p.SwitchToItemSlot(slot, null);
            p.SwitchToSlotServerRpc(slot);
            PlayGrabSfx(p);
            // Restarts the cooldown so the next queued switch waits a full gated interval.
            p.timeSinceSwitchingSlots = 0f;
            return;
        }

        if (p.twoHanded) return;
        bool forward = k == Kind.ScrollForward;
        ShipBuildModeManager.Instance?.CancelBuildMode(true);
        p.playerBodyAnimator.SetBool("GrabValidated", false);
        p.SwitchToItemSlot(p.NextItemSlot(forward), null);
        // Scrolls send the direction, not the slot, to the server.
        p.SwitchItemSlotsServerRpc(forward);
        PlayGrabSfx(p);
        p.timeSinceSwitchingSlots = 0f;
    }

    /// <summary>Plays the grab sound of the item now in hand.</summary>
    private static void PlayGrabSfx(PlayerControllerB p)
    {
        GrabbableObject newObject = p.currentlyHeldObjectServer;
        if (newObject == null) return;
        AudioSource source = newObject.gameObject.GetComponent<AudioSource>();
        if (source != null && newObject.itemProperties != null
            && newObject.itemProperties.grabSFX != null)
            source.PlayOneShot(newObject.itemProperties.grabSFX, 0.6f);
    }

    private static void Log(string s)
    {
        if (ModConfig.JuggleDebugLog.Value) Plugin.Logger.LogInfo($"[Juggle] {s}");
    }

    /// <summary>
    /// Empties the queue without counting the entries as cancelled.
    /// </summary>
    internal static void Clear() { _queue.Clear(); }

    internal static string Status =>
        $"juggle={(ModConfig.JuggleEnabled.Value ? (Active ? "on" : "paused (tournament)") : "off")} "
        + $"buffer={(ModConfig.JuggleBuffer.Value ? "on" : "off")} buffered={Buffered} expired={Expired} dropped={Cancelled}";

    // ---- timing transpiler ----

    private static readonly FieldInfo SwitchField =
        AccessTools.Field(typeof(PlayerControllerB), "timeSinceSwitchingSlots");
    private static readonly MethodInfo GateMethod =
        AccessTools.Method(typeof(Juggle), nameof(SwitchGate));

    /// <summary>
    /// Splices the gate call after every switch-timer read that is directly
    /// followed by a float literal, so the literal passes through SwitchGate.
    /// </summary>
    private static IEnumerable<CodeInstruction> Gates(IEnumerable<CodeInstruction> codes)
    {
        var list = new List<CodeInstruction>(codes);
        int n = 0;
        // Stops one short because each step also reads list[i + 1].
        for (int i = 0; i < list.Count - 1; i++)
        {
            // Stack is timer, literal. The inserted call consumes the literal and pushes the gated
            // value, so `timeSinceSwitchingSlots < 0.2f` compares against SwitchGate(0.2f).
            if (list[i].LoadsField(SwitchField) && list[i + 1].opcode == OpCodes.Ldc_R4)
            {
                list.Insert(i + 2, new CodeInstruction(OpCodes.Call, GateMethod));
                n++;
                // Skips the literal and the inserted call so neither is matched again.
                i += 2;
            }
        }
        // Warns once per patched method that had no match; that method keeps its own literals.
        if (n == 0)
            Plugin.Logger.LogWarning("[Juggle] no switch gate found in a patched handler (game update?); vanilla timing kept there.");
        return list;
    }

    // ---- patches ----

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Interact_performed))]
    internal static class InteractPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            try
            {
                if (!context.performed || !IsLocal(__instance) || __instance.isPlayerDead) return true;
                GrabbableObject target = LookedAt(__instance);
                // A press on nothing grabbable is never queued, even behind other entries.
                if (target == null || Gone(target)) return true; // vanilla no-op, no clock effect
                // The target is verified again at run time.
                return !TryBuffer(__instance, Kind.Grab, GrabAllowed(__instance), target);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Juggle.Interact] {e}");
                return true;
            }
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes) => Gates(codes);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Discard_performed))]
    internal static class DiscardPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            try
            {
                if (!context.performed || !IsLocal(__instance) || InBuildMode) return true;
                // A drop makes sense if something is held, being grabbed, or a grab is queued.
                bool dropIntent = __instance.isHoldingObject || __instance.isGrabbingObjectAnimation
                    || _queue.Exists(q => q.Kind == Kind.Grab);
                return !TryBuffer(__instance, Kind.Drop, dropIntent && DropAllowed(__instance), null);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Juggle.Discard] {e}");
                return true;
            }
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes) => Gates(codes);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.ScrollMouse_performed))]
    internal static class ScrollPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            try
            {
                if (!IsLocal(__instance) || __instance.inTerminalMenu) return true;
                float y = context.ReadValue<float>();
                // A zero scroll value goes straight to vanilla.
                if (y == 0f) return true;
                return !TryBuffer(__instance, y > 0f ? Kind.ScrollForward : Kind.ScrollBack,
                    SwitchAllowed(__instance), null);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Juggle.Scroll] {e}");
                return true;
            }
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes) => Gates(codes);
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.UseUtilitySlot_performed))]
    internal static class UtilityPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(PlayerControllerB __instance, InputAction.CallbackContext context)
        {
            try
            {
                if (!context.performed || !IsLocal(__instance)) return true;
                return !TryBuffer(__instance, Kind.Utility, SwitchAllowed(__instance), null);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Juggle.Utility] {e}");
                return true;
            }
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> codes) => Gates(codes);
    }

    /// <summary>
    /// Scales the part of the grab animation time beyond 0.2s by the configured
    /// factor, only when BeginGrabObject started a new grab coroutine.
    /// </summary>
    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.BeginGrabObject))]
    internal static class GrabSettlePatch
    {
        [HarmonyPrefix]
        private static void Prefix(PlayerControllerB __instance, out Coroutine __state)
        {
            // The coroutine from before the call; the postfix compares against it to detect a
            // newly started grab.
            __state = __instance.grabObjectCoroutine;
        }

        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance, Coroutine __state)
        {
            try
            {
                // The same coroutine means no new grab began, so a running grab is never scaled
                // twice.
                if (ReferenceEquals(__instance.grabObjectCoroutine, __state) || !__instance.isGrabbingObjectAnimation) return;
                if (!IsLocal(__instance) || !Active) return;
                float scale = Mathf.Clamp01(ModConfig.JuggleGrabSettleScale.Value);
                float t = __instance.grabObjectAnimationTime;
                // The first 0.2s is never shortened, and the clamp means it is never lengthened.
                // Example: t = 0.5 with scale 0.5 gives 0.2 + 0.3 × 0.5 = 0.35.
                if (t > 0.2f) __instance.grabObjectAnimationTime = 0.2f + (t - 0.2f) * scale;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Juggle.GrabSettle] {e}");
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.Update))]
    internal static class TickPatch
    {
        [HarmonyPostfix]
        private static void Postfix(PlayerControllerB __instance)
        {
            // Cheap exit before the try, because this runs every frame for every player.
            if (_queue.Count == 0) return;
            try { Tick(__instance); }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"[Juggle.Tick] {e}");
                // A throwing tick clears the queue so the same entry cannot fault on every frame;
                // the entries are not counted.
                _queue.Clear();
            }
        }
    }
}
