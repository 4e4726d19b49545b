/*
 * Checks four game fixes, each with its ModConfig switch on and then off. A removed spider web
 * must not leave the local player slowed. A throw flag stuck for over two seconds is cleared. The
 * throw RPC error is kept out of the log while other errors remain. The terminal scan counts exact
 * values, first in the ship and, after the game starts, outside it. Every test starts a round
 * first and advances time through StandInLoop.
 */
using GameNetcodeStuff;
using UnityEngine;
using Xunit;

namespace SimpleOptimize.Tests;

/// <summary>The fixes only the config file had (jobs 36 to 39).</summary>
public class FixTests : GameTest
{
    [Fact]
    public void RemovedWebLeavesNormalSpeedAndStaleSlowHeals()
    {
        Round();
        PlayerControllerB me = StartOfRound.Instance.localPlayerController;
        var spider = new GameObject("Spider").AddComponent<SandSpiderAI>();
        ModConfig.FixSpiderWebSlow.Value = false;
        SandSpiderWebTrap web = spider.SpawnWeb();
        web.TrapPlayer(me);
        spider.RemoveWeb(web.trapID);
        // With the fix off, removing the web leaves the stale slow in place, as 1.75 and -1.
        Assert.Equal((1.75f, -1), (me.hinderedMultiplier, me.isMovementHindered));

        ModConfig.FixSpiderWebSlow.Value = true;
        StandInLoop.Frame();
        // Once the fix is on, a single frame restores 1 and 0 and logs the repair.
        Assert.Equal((1f, 0), (me.hinderedMultiplier, me.isMovementHindered));
        Assert.True(Logged("[SpiderWebFix] healed a stale slow"));

        web = spider.SpawnWeb();
        web.TrapPlayer(me);
        StandInLoop.Frame();
        // A new trap slows the player again, and the multiplier reads 3.5 after one frame.
        Assert.Equal(3.5f, me.hinderedMultiplier);
        // Undone at once, before any frame could self-heal it.
        spider.RemoveWeb(web.trapID);
        Assert.Equal((1f, 0), (me.hinderedMultiplier, me.isMovementHindered));
    }

    [Fact]
    public void StuckThrowFlagClearsAfterTwoSeconds()
    {
        Round();
        PlayerControllerB me = StartOfRound.Instance.localPlayerController;
        // The server's answer to a drop never came.
        me.throwingObject = true;
        // At 1.9 s the flag is still under the two-second limit. Another 0.2 s brings it to 2.1 s,
        // and it is cleared.
        StandInLoop.Run(1.9f);
        Assert.True(me.throwingObject);
        StandInLoop.Run(0.2f);
        Assert.False(me.throwingObject);
        Assert.True(Logged("[StuckInteractFix] throwingObject stayed set for over 2 s"));

        ModConfig.FixStuckInteract.Value = false;
        me.throwingObject = true;
        StandInLoop.Run(3f);
        Assert.True(me.throwingObject);
    }

    [Fact]
    public void ThrowRpcErrorIsDroppedOthersKept()
    {
        StartOfRound sor = Round();
        PlayerControllerB me = sor.localPlayerController;
        var other = StandInGame.SpawnItem<GrabbableObject>(sor.allItemsList.itemsList[0], new Vector3(5f, 0f, 0f));
        // The item was just spawned and is not held, which yields the "not the same" error that
        // the fix drops.
        me.ThrowObjectClientRpc(false, false, null, Vector3.zero, other.NetworkObject);
        Debug.LogError("Some other error");
        Assert.False(Logged("ThrowObjectClientRpc called for an object"));
        Assert.True(Logged("Some other error"));

        ModConfig.MuteThrowRpcSpam.Value = false;
        me.ThrowObjectClientRpc(false, false, null, Vector3.zero, other.NetworkObject);
        Assert.True(Logged("ThrowObjectClientRpc called for an object which is not the same"));
    }

    [Fact]
    public void ScanCountsExactValuesOnMoonAndInOrbit()
    {
        StartOfRound sor = Round(shipItems: 0);
        Item airhorn = sor.allItemsList.itemsList[1];
        StandInGame.SpawnItem<GrabbableObject>(airhorn, new Vector3(1f, 0f, 1f), sor.elevatorTransform, 30);
        StandInGame.SpawnItem<GrabbableObject>(sor.allItemsList.itemsList[0], new Vector3(2f, 0f, 1f), sor.elevatorTransform, 99);
        StandInGame.SpawnItem<GrabbableObject>(airhorn, new Vector3(50f, 0f, 0f), null, 45);
        StandInGame.SpawnItem<GrabbableObject>(airhorn, new Vector3(60f, 0f, 0f), null, 28);
        Terminal terminal = Object.FindObjectOfType<Terminal>();
        // In the ship only the $30 airhorn is counted, not the $99 item of the other type.
        Assert.Contains("There are 1 objects in the ship, totalling at an exact value of $30.", terminal.SubmitText("scan"));
        sor.StartGame();
        // After StartGame the two outside airhorns count: 45 + 28 = 73.
        Assert.Contains("There are 2 objects outside the ship, totalling at an exact value of $73.", terminal.SubmitText("scan"));

        ModConfig.FixExactScan.Value = false;
        // With the fix off, the same scan reports 0 objects at an approximate $0.
        Assert.Contains("There are 0 objects outside the ship, totalling at an approximate value of $0.", terminal.SubmitText("scan"));
    }
}
