/*
 * Tests for putting items aboard the ship to sleep, settling dropped items at once, the faster
 * dropship, and the host passing player names and Steam ids on. Each test starts a round, drives
 * the game through its own methods or through chat commands sent with Type, and reads results from
 * LastChat, Log or game fields. Sleeping is measured with updateCount: the count of a sleeping
 * item does not rise when frames run. The name tests record what the host sends, then replay those
 * bytes in a new client round, so the order of LoadScene, reset and Begin matters.
 */
using System.Linq;
using GameNetcodeStuff;
using SimpleOptimize.Core;
using SimpleOptimize.Features;
using Steamworks;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SimpleOptimize.Tests;

/// <summary>Item sleeping, snap aboard, the fast dropship and the host name sync (jobs 11, 12, 34, 26).</summary>
public class OptimizerTests : GameTest
{
    /// <summary>
    /// Items under the ship's elevator transform count as aboard. The round starts with three of
    /// them, as the chat checks show.
    /// </summary>
    private static GrabbableObject[] ShipItems => StartOfRound.Instance.elevatorTransform.GetComponentsInChildren<GrabbableObject>();

    /// <summary>Aims the player's camera at the item from a metre away and grabs it.</summary>
    private static void Grab(PlayerControllerB player, GrabbableObject item)
    {
        // Placing the camera one metre back along z lets BeginGrabObject find the item ahead of
        // it.
        player.gameplayCamera.transform.position = item.transform.position - Vector3.forward;
        player.BeginGrabObject();
    }

    [Fact]
    public void ItemsAboardSleepUntilGrabbedAndSleepOffWakesThemAll()
    {
        StartOfRound round = Round();
        GrabbableObject[] items = ShipItems;
        // A snapshot of each item's update count. If the counts are unchanged after /opt, no
        // sleeping item has updated.
        int[] before = items.Select(i => i.updateCount).ToArray();
        Type("/opt");
        Assert.Contains("Sleeping 3 item(s)", LastChat);
        Assert.Equal(before, items.Select(i => i.updateCount));

        Grab(round.localPlayerController, items[0]);
        StandInLoop.Frame();
        Assert.True(items[0].isHeld);
        // The grab wakes only that item. Its count rises by one over the single frame, while the
        // others stay the same.
        Assert.Equal(before[0] + 1, items[0].updateCount);
        Assert.Equal(before[1], items[1].updateCount);
        Type("/opt");
        Assert.Contains("Sleeping 2 item(s)", LastChat);

        Type("/opt sleep off");
        // Turning sleep off raises items[1]'s count by one even though no frame runs in between.
        Assert.Equal(before[1] + 1, items[1].updateCount);
        Type("/opt");
        Assert.Contains("Sleeping 0 item(s)", LastChat);
    }

    [Fact]
    public void ItemDroppedAboardSettlesAtOnceAndOutsideItFalls()
    {
        StartOfRound round = Round();
        PlayerControllerB me = round.localPlayerController;
        GrabbableObject item = ShipItems[0];
        Grab(me, item);
        // An item dropped aboard has reached its floor target after one frame. It sits at (-2, 0,
        // -1) to within 1e-4 and counts as sleeping again, so three items are reported.
        me.DiscardHeldObject();
        StandInLoop.Frame();
        Assert.True(item.reachedFloorTarget);
        Assert.Equal(0f, Vector3.Distance(new Vector3(-2f, 0f, -1f), item.transform.position), 4);
        Type("/opt");
        Assert.Contains("Sleeping 3 item(s)", LastChat);

        Grab(me, item);
        // Off the ship at x 30, the same drop falls normally. After one frame it has not reached
        // its target and is more than half a metre from the player.
        me.isInHangarShipRoom = me.isInElevator = false;
        me.transform.position = new Vector3(30f, 0f, 0f);
        me.DiscardHeldObject();
        StandInLoop.Frame();
        Assert.False(item.reachedFloorTarget);
        Assert.True(Vector3.Distance(new Vector3(30f, 0f, 0f), item.transform.position) > 0.5f);
    }

    [Fact]
    public void DropshipLandsInAThirdOfFortySecondsAtSpeedThreeAndWaitsToBeOpened()
    {
        Round();
        // At speed 3 the landing takes 40 / 3 ≈ 13.33 s. The ship is therefore not down at 13.2 s
        // but is down at 13.4 s.
        ModConfig.FastDropshipSpeed.Value = 3f;
        ItemDropship dropship = Object.FindObjectOfType<ItemDropship>();
        Object.FindObjectOfType<Terminal>().orderedItemsFromTerminal.Add(1);
        StandInLoop.Run(13.2f);
        Assert.False(dropship.shipLanded);
        StandInLoop.Run(0.2f);
        Assert.True(dropship.shipLanded);
        Assert.Equal(3f, dropship.shipAnimator.speed);

        // The ship stays landed through a minute when nobody opens it. Once opened it delivers,
        // leaves about 10 s later, and shows no "Items missed!" message.
        StandInLoop.Run(60f);
        Assert.True(dropship.shipLanded);
        dropship.OpenShipDoorsOnServer();
        Assert.True(Logged("Delivered 1 item(s)."));
        StandInLoop.Run(10.1f);
        Assert.False(dropship.shipLanded);
        Assert.DoesNotContain(Chat, l => l.Contains("Items missed!"));
        Type("/opt dropship off");
        // Turning the feature off returns the animator to speed 1.
        Assert.Equal(1f, dropship.shipAnimator.speed);
    }

    [Fact]
    public void ClientWithUnknownNamesTakesTheHostsNamesOnlyFromTheServer()
    {
        Round();
        // On the host, only the first joiner's Steam name is known, and the second joiner stays
        // unknown.
        SteamFriends.StandInKnown(StandInGame.SteamIdBase + 1, "Alice");
        StandInGame.Join(1, StandInGame.SteamIdBase + 1);
        StandInGame.Join(2, StandInGame.SteamIdBase + 2);
        CustomMessagingManager host = NetworkManager.Singleton.CustomMessagingManager;
        // The hello from client 1 marks it as running the plug-in. After 2.1 s, every name-sync
        // message has been sent only to client 1.
        host.Deliver(SuiteHandshake.HelloMsg, 1, new byte[0]);
        StandInLoop.Run(2.1f);
        var names = host.Sent.Where(m => m.Name == JoinNameSync.Msg).ToList();
        Assert.All(names, m => Assert.Equal(new ulong[] { 1 }, m.Targets));
        byte[] sent = names[0].Data;

        // A fresh scene as a client, with the Steam lookups reset, so the client knows no names
        // and can only learn them from the host's message.
        StandInLoop.LoadScene();
        SteamFriends.StandInReset();
        StartOfRound client = StandInGame.Begin(asHost: false, localName: "Alice");
        client.localPlayerController.SendNewPlayerValuesClientRpc(client.allPlayerScripts.Select(p => p.playerSteamId).ToArray());
        PlayerControllerB hostPlayer = client.allPlayerScripts[0];
        Assert.Equal("unknown", hostPlayer.playerUsername);
        CustomMessagingManager messages = NetworkManager.Singleton.CustomMessagingManager;
        // The same bytes are ignored from sender 2. From sender 0 they set both the username and
        // the billboard text.
        messages.Deliver(JoinNameSync.Msg, 2, sent);
        Assert.Equal("unknown", hostPlayer.playerUsername);
        messages.Deliver(JoinNameSync.Msg, 0, sent);
        Assert.Equal("Host", hostPlayer.playerUsername);
        Assert.Equal("Host", hostPlayer.usernameBillboardText.text);
    }

    [Fact]
    public void HostPassesResendSteamIdsUntilTheJoinerLeaves()
    {
        StartOfRound round = Round();
        StandInGame.Join(1, StandInGame.SteamIdBase + 1);
        PlayerControllerB joiner = round.allPlayerScripts[1];
        Assert.Equal("unknown", joiner.playerUsername);
        SteamFriends.StandInKnown(StandInGame.SteamIdBase + 1, "Alice");
        // The name resolves between 1.9 s and 2.1 s.
        StandInLoop.Run(1.9f);
        Assert.Equal("unknown", joiner.playerUsername);
        StandInLoop.Run(0.2f);
        Assert.Equal("Alice", joiner.playerUsername);
        StandInLoop.Run(6f);
        // The host re-sends while the joiner stays: two re-sends are logged by 8.1 s, and none are
        // added in the 12 s after the joiner leaves.
        Assert.Equal(2, Log.Count(l => l.Contains("host re-sent the players' Steam ids")));
        StandInGame.Leave(1);
        StandInLoop.Run(12f);
        Assert.Equal(2, Log.Count(l => l.Contains("host re-sent the players' Steam ids")));
    }
}
