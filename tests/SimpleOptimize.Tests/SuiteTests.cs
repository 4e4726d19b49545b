/*
 * Tests for the host-to-client suite messages: the tournament gate, the handshake that counts
 * players running the plug-in, spray choices, and the faster company transit. Each test captures
 * what one side sends from Messages.Sent, loads a new scene as the other side, and delivers those
 * bytes. Often it delivers them once from a non-server sender, to show they are ignored, and once
 * from sender 0. Config values set with Type carry across LoadScene within a test, and some steps
 * rely on that.
 */
using System.Linq;
using GameNetcodeStuff;
using SimpleOptimize.Core;
using SimpleOptimize.Features;
using Unity.Netcode;
using UnityEngine;
using Xunit;

namespace SimpleOptimize.Tests;

/// <summary>The host's suite messages: tournament gate, handshake, spray sync, fast company transit (jobs 10, 33, 35).</summary>
public class SuiteTests : GameTest
{
    /// <summary>
    /// Read afresh on each use, so it always gives the current scene's manager after LoadScene.
    /// </summary>
    private static CustomMessagingManager Messages => NetworkManager.Singleton.CustomMessagingManager;

    [Fact]
    public void TournamentFlagRefusesOptAndRevertsEarlyGrabUntilItFalls()
    {
        StartOfRound round = Round(asHost: false);
        try
        {
            // From sender 2 the flag is ignored. Only from sender 0 does it revert early grab.
            Messages.Deliver(TournamentGate.Msg, 2, new byte[] { 1 });
            Assert.True(round.allItemsList.itemsList[1].canBeGrabbedBeforeGameStart);
            Messages.Deliver(TournamentGate.Msg, 0, new byte[] { 1 });
            Assert.False(round.allItemsList.itemsList[1].canBeGrabbedBeforeGameStart);
            // Commands are refused while the flag is up, so SleepShipItems stays true.
            Type("/opt sleep off");
            Assert.Contains("Tournament mode: mod commands are off until the run ends.", LastChat);
            Assert.True(ModConfig.SleepShipItems.Value);

            // A new round while the flag is still up: its fresh flips are reverted a frame later, until the host lowers it.
            StandInLoop.LoadScene();
            round = Round(asHost: false);
            StandInLoop.Frame();
            // Item 2 in the new round is checked one frame after the round starts, once its fresh
            // flip has been reverted.
            Assert.False(round.allItemsList.itemsList[2].canBeGrabbedBeforeGameStart);
        }
        finally
        {
            Messages.Deliver(TournamentGate.Msg, 0, new byte[] { 0 });
        }
        // After the flag is lowered, early grab returns on the current round and commands work
        // again.
        Assert.True(round.allItemsList.itemsList[2].canBeGrabbedBeforeGameStart);
        Type("/opt sleep off");
        Assert.False(ModConfig.SleepShipItems.Value);
    }

    [Fact]
    public void HandshakeCountsModdedPlayersOnHostAndClient()
    {
        Round();
        StandInGame.Join(1, StandInGame.SteamIdBase + 1);
        // The host alone counts as running the plug-in, which gives 1 of 2 players.
        Type("/opt transit");
        Assert.Contains(" · 1/2 players run SimpleOptimize · ", LastChat);
        // The hello from client 1 brings the count to 2/2. The count reply is sent to client 1
        // only.
        Messages.Deliver(SuiteHandshake.HelloMsg, 1, new byte[0]);
        CustomMessagingManager.SentMessage count = Messages.Sent.Last(m => m.Name == SuiteHandshake.CountMsg);
        Assert.Equal(new ulong[] { 1 }, count.Targets);
        Type("/opt transit");
        Assert.Contains(" · 2/2 players run SimpleOptimize · ", LastChat);

        StandInLoop.LoadScene();
        Round(asHost: false);
        // As a client, the hello goes only to the server, id 0.
        Assert.Contains(Messages.Sent, m => m.Name == SuiteHandshake.HelloMsg && m.Targets.SequenceEqual(new ulong[] { 0 }));
        // A count from sender 2 is ignored. From sender 0 it is shown as the host's count.
        Messages.Deliver(SuiteHandshake.CountMsg, 2, count.Data);
        Type("/opt transit");
        Assert.Contains("no SimpleOptimize count from the host yet", LastChat);
        Messages.Deliver(SuiteHandshake.CountMsg, 0, count.Data);
        Type("/opt transit");
        Assert.Contains("2/2 players run SimpleOptimize (host's count)", LastChat);
    }

    // A can held by the player, as the grab RPC leaves it on every machine.
    private static SprayPaintItem HeldCan(PlayerControllerB p)
    {
        SprayPaintItem can = ChatTests.SprayCan();
        StandInLoop.Frame();
        p.GrabObjectClientRpc(true, can.NetworkObject);
        return can;
    }

    // The decal the can sprays (vanilla: the holder's spray RPC runs AddSprayPaintLocal on every machine).
    private static Material Sprays(SprayPaintItem can)
    {
        can.AddSprayPaintLocal(Vector3.zero, Vector3.forward);
        return can.lastDecalMaterial;
    }

    [Fact]
    public void ClientSprayChoiceReachesTheHostAndItsRelayColoursHeldCans()
    {
        Round(asHost: false);
        // The client sends its spray choice to the server only.
        Type("/opt spray 2");
        CustomMessagingManager.SentMessage mine = Messages.Sent.Last(m => m.Name == SprayOwners.SprayMineMsg);
        Assert.Equal(new ulong[] { 0 }, mine.Targets);

        StandInLoop.LoadScene();
        Round();
        Type("/opt spray #00ff00");
        // The host has a custom colour set, and client 1 holds a can.
        SprayPaintItem clientsCan = HeldCan(StandInGame.Join(1, StandInGame.SteamIdBase + 1));
        Log.Clear();
        // After delivery, the host logs the client's mode and index, and the client's can sprays
        // Spray2. Every relay message goes only to client 1.
        Messages.Deliver(SprayOwners.SprayMineMsg, 1, mine.Data);
        Assert.True(Logged("[Spray] player 1: mode 1, index 2,"));
        Assert.Equal("Spray2", Sprays(clientsCan).name);
        var relay = Messages.Sent.Where(m => m.Name == SprayOwners.SprayWhoMsg).ToList();
        Assert.All(relay, m => Assert.Equal(new ulong[] { 1 }, m.Targets));

        // On the client: the host's can takes the host's colour, and so does the client's own while AcceptHostColor is on.
        StandInLoop.LoadScene();
        StartOfRound round = Round(asHost: false);
        Type("/opt spray 2"); // the config file is shared by both sides here
        // hostsCan is held by player 0 and ownCan by the local player.
        SprayPaintItem hostsCan = HeldCan(round.allPlayerScripts[0]), ownCan = HeldCan(round.localPlayerController);
        // Before any relay, the host's can sprays white.
        Assert.Equal(Color.white, Sprays(hostsCan).GetColor("_BaseColor"));
        relay.ForEach(m => Messages.Deliver(m.Name, 0, m.Data));
        // After the relay, both cans spray green. With SprayAcceptHostColor off, the client's own
        // can goes back to its index 2 in white.
        Assert.Equal(Color.green, Sprays(hostsCan).GetColor("_BaseColor"));
        Assert.Equal(Color.green, Sprays(ownCan).GetColor("_BaseColor"));
        ModConfig.SprayAcceptHostColor.Value = false;
        relay.ForEach(m => Messages.Deliver(m.Name, 0, m.Data));
        Material own = Sprays(ownCan);
        Assert.Equal(("Spray2", Color.white), (own.name, own.GetColor("_BaseColor")));
    }

    [Fact]
    public void CompanyTransitRunsAtTripleSpeedOnlyWhileEveryPlayerIsModded()
    {
        StartOfRound round = Round();
        StandInGame.Join(1, StandInGame.SteamIdBase + 1);
        Messages.Deliver(SuiteHandshake.HelloMsg, 1, new byte[0]);
        // Client 1 has sent its hello, so every player runs the plug-in and transit can speed up.
        Type("/opt transit on");
        round.currentLevel = round.levels.Single(l => l.sceneName == "CompanyBuilding");
        round.StartGame();
        // At triple speed the doors open between 6.9 s and 7.1 s.
        Assert.Equal(3f, round.shipAnimator.speed);
        StandInLoop.Run(6.9f);
        Assert.False(round.shipDoorsEnabled);
        StandInLoop.Run(0.2f);
        Assert.True(round.shipDoorsEnabled);

        // A player without the plug-in joins: the takeoff keeps vanilla pacing (6 s + 10 s).
        StandInGame.Join(2, StandInGame.SteamIdBase + 2);
        // Player 2 has not sent a hello, so the speed stays at 1 and the ship phase returns
        // between 15.9 s and 16.1 s. That matches 6 s + 10 s.
        round.ShipLeave();
        Assert.Equal(1f, round.shipAnimator.speed);
        StandInLoop.Run(15.9f);
        Assert.False(round.inShipPhase);
        StandInLoop.Run(0.2f);
        Assert.True(round.inShipPhase);
        Type("/opt transit");
        Assert.Contains("2/3 players run SimpleOptimize · latched: departure vanilla (not every player runs SimpleOptimize)", LastChat);

        // On a client the host's count follows each join and leave, and its landing is vanilla while anyone lacks the plug-in.
        var counts = Messages.Sent.Where(m => m.Name == SuiteHandshake.CountMsg).ToList();
        StandInGame.Leave(2);
        CustomMessagingManager.SentMessage left = Messages.Sent.Last(m => m.Name == SuiteHandshake.CountMsg);
        StandInLoop.LoadScene();
        round = Round(asHost: false);
        // The client replays the 2/3 count, so its landing runs at speed 1. Delivering the later
        // count then shows 2/2.
        counts.ForEach(m => Messages.Deliver(m.Name, 0, m.Data));
        Type("/opt transit");
        Assert.Contains("2/3 players run SimpleOptimize (host's count)", LastChat);
        round.currentLevel = round.levels.Single(l => l.sceneName == "CompanyBuilding");
        round.StartGame();
        Assert.Equal(1f, round.shipAnimator.speed);
        Messages.Deliver(left.Name, 0, left.Data);
        Type("/opt transit");
        Assert.Contains("2/2 players run SimpleOptimize (host's count)", LastChat);
    }
}
