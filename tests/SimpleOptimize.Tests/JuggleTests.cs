/*
 * Tests for buffering presses made while a grab, drop or item switch is still running. Each test
 * starts a round through Round, calls the player's input handlers directly, advances time with
 * StandInLoop.Run and then checks held items, slots or log lines. The ModConfig values set here
 * control the buffer window, the cooldowns and the settle scale. The tournament flag is raised by
 * delivering TournamentGate.Msg from sender 0, and it must be lowered in a finally block so later
 * tests do not inherit it.
 */
using GameNetcodeStuff;
using SimpleOptimize.Core;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace SimpleOptimize.Tests;

/// <summary>Juggle: buffered grab, drop, scroll and utility presses, the switch gate, the grab settle (job 32).</summary>
public class JuggleTests : GameTest
{
    /// <summary>
    /// These contexts are shared by every call. Press carries no value, and ScrollUp carries 1f,
    /// which the asserts show moves the slot forward.
    /// </summary>
    private static readonly InputAction.CallbackContext Press = new InputAction.CallbackContext(true, null);
    private static readonly InputAction.CallbackContext ScrollUp = new InputAction.CallbackContext(true, 1f);

    /// <summary>An item under the player's crosshair, that far ahead.</summary>
    internal static GrabbableObject Ahead(PlayerControllerB p, float metres, Item props = null)
    {
        // The item is placed along the camera's forward line, so it sits on the crosshair. Of two
        // such items, the nearer one is picked up first.
        Transform cam = p.gameplayCamera.transform;
        return StandInGame.SpawnItem<GrabbableObject>(props ?? new Item { itemName = "Flashlight" }, cam.position + cam.forward * metres);
    }

    [Fact]
    public void PressesDuringAGrabRunInOrderWhenItEnds()
    {
        PlayerControllerB p = Round(asHost: false).localPlayerController;
        GrabbableObject near = Ahead(p, 1f), far = Ahead(p, 2f);
        // The grab of near starts at t 0. The second press at 0.2 s falls inside that grab and is
        // buffered, so near is still the held item. By 0.45 s the buffered grab of far has run.
        p.Interact_performed(Press);
        StandInLoop.Run(0.2f);
        p.Interact_performed(Press);
        Assert.Same(near, p.currentlyHeldObjectServer);
        StandInLoop.Run(0.25f);
        Assert.Same(far, p.currentlyHeldObjectServer);
        StandInLoop.Run(0.15f);
        // Both presses are buffered and run in press order. Far is dropped, near stays held, and
        // the scroll ends on slot 2.
        p.Discard_performed(Press);
        p.ScrollMouse_performed(ScrollUp);
        StandInLoop.Run(0.3f);
        Assert.False(far.isHeld);
        Assert.True(near.isHeld);
        Assert.Equal(2, p.currentItemSlot);

        // While the host's tournament flag is up, a drop during a grab is lost, unless JuggleInTournaments is on.
        CustomMessagingManager messages = NetworkManager.Singleton.CustomMessagingManager;
        // This wait lets any leftover cooldown run out, so each loop pass starts idle.
        StandInLoop.Run(0.3f);
        // Sender 0 is the server. SuiteTests shows that the same flag is ignored when it comes
        // from another sender.
        messages.Deliver(TournamentGate.Msg, 0, new byte[] { 1 });
        try
        {
            foreach (bool inTournaments in new[] { false, true })
            {
                ModConfig.JuggleInTournaments.Value = inTournaments;
                GrabbableObject item = Ahead(p, 1f);
                p.Interact_performed(Press);
                StandInLoop.Run(0.2f);
                // The drop comes 0.2 s into the grab, so it can only take effect if it is
                // buffered. The assert expects the item on the floor exactly when
                // JuggleInTournaments is true.
                p.Discard_performed(Press);
                StandInLoop.Run(0.5f);
                Assert.Equal(inTournaments, !item.isHeld);
            }
        }
        finally
        {
            // Lowering the flag here means a failed assert cannot leave tournament mode on.
            messages.Deliver(TournamentGate.Msg, 0, new byte[] { 0 });
        }
    }

    [Fact]
    public void QueueTakesFourPressesAndTwoScrollsWithinTheWindow()
    {
        // This enables the "[Juggle]" log lines that the counts below read.
        ModConfig.JuggleDebugLog.Value = true;
        PlayerControllerB p = Round().localPlayerController;
        Ahead(p, 1f);
        p.Interact_performed(Press);
        StandInLoop.Run(0.25f);
        // Six inputs arrive during the grab, but the assert expects only four "buffered" lines.
        // The queue's limits turn away the rest.
        for (int i = 0; i < 3; i++) p.ScrollMouse_performed(ScrollUp);
        p.UseUtilitySlot_performed(Press);
        p.Discard_performed(Press);
        p.UseUtilitySlot_performed(Press);
        Assert.Equal(4, Log.FindAll(l => l.StartsWith("[Juggle] buffered")).Count);
        StandInLoop.Run(0.5f);
        // The first scroll runs when the grab ends; the switch cooldown then outlasts the window.
        Assert.Equal(1, p.currentItemSlot);
        Assert.True(Logged("[Juggle] ran ScrollForward"));
        // Four buffered entries split as one that ran (the first scroll) and three that expired.
        Assert.Equal(3, Log.FindAll(l => l.StartsWith("[Juggle] expired")).Count);
    }

    [Fact]
    public void SwitchGateIsFoundInEveryHandlerAndFollowsTheConfig()
    {
        // LoadOutput holds the plug-in's load log. That message would mean a handler's switch gate
        // was not found.
        Assert.DoesNotContain("no switch gate found", LoadOutput);
        // Both waits are cut to 0.1 s. A second scroll 0.15 s later and a grab 0.15 s after that
        // are then both accepted.
        ModConfig.JuggleAfterSwitch.Value = 0.1f;
        ModConfig.JuggleScrollCooldown.Value = 0.1f;
        PlayerControllerB p = Round().localPlayerController;
        GrabbableObject item = Ahead(p, 1f);
        p.ScrollMouse_performed(ScrollUp);
        StandInLoop.Run(0.15f);
        p.ScrollMouse_performed(ScrollUp); // vanilla waits 0.3 s
        Assert.Equal(2, p.currentItemSlot);
        StandInLoop.Run(0.15f);
        p.Interact_performed(Press); // vanilla waits 0.2 s
        // The item goes into slot 2 because the two scrolls had already moved the current slot
        // there.
        Assert.Same(item, p.ItemSlots[2]);
    }

    [Fact]
    public void GrabSettleScaleShortensOnlyThePartBeyondAFifthOfASecond()
    {
        // Only the time above 0.2 s is scaled. The first result of 0.3 s equals 0.2 + 0.5 × 0.2,
        // which means a base time of 0.4 s. The key's 0.15 s is below 0.2 s, so it stays the same.
        ModConfig.JuggleGrabSettleScale.Value = 0.5f;
        PlayerControllerB p = Round().localPlayerController;
        Ahead(p, 1f);
        p.Interact_performed(Press);
        Assert.Equal(0.3f, p.grabObjectAnimationTime, 3);
        StandInLoop.Run(0.5f);
        Ahead(p, 1f, new Item { itemName = "Key", grabAnimationTime = 0.15f });
        p.Interact_performed(Press);
        Assert.Equal(0.15f, p.grabObjectAnimationTime, 3);
    }
}
