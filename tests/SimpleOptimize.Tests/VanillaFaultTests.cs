/*
 * Checks each fault fix twice: first with its config switch on, then after turning it off, to show
 * the unpatched behaviour comes back. Each test starts a round with Round(), drives game objects
 * directly or through StandInLoop frames, and then asserts on the shared Log of captured lines.
 * Switches are flipped partway through a test, so the enabled checks must run before the disabled
 * ones.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using GameNetcodeStuff;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace SimpleOptimize.Tests;

/// <summary>The fixes of vanilla faults: cadaver kill, truck collect, weed killer, particles, join scrap values (jobs 20 to 24).</summary>
public class VanillaFaultTests : GameTest
{
    /// <summary>
    /// Spaces the plants 0.01 apart on x, so every plant sits inside any radius used here;
    /// plantTiles gets one index per position so the two lists stay the same length.
    /// </summary>
    private static CadaverGrowthAI Growth(int plants)
    {
        var growth = new GameObject("CadaverGrowth").AddComponent<CadaverGrowthAI>();
        for (int i = 0; i < plants; i++)
        {
            growth.plantPositions.Add(new Vector3(i * 0.01f, 0f, 0f));
            growth.plantTiles.Add(i);
        }
        return growth;
    }

    [Fact]
    public void CadaverPlantKillExceptionsAreSwallowedAndItsDebugLinesDropped()
    {
        Round();
        CadaverGrowthAI growth = Growth(150);
        // With a radius of 10, all 150 plants are in range, so the list must end up empty.
        growth.KillPlantsNear(Vector3.zero, 10f);
        Assert.Empty(growth.plantPositions);
        // Only two swallow lines appear, and one names exception #101, so the fix logs just some
        // of the exceptions it catches.
        Assert.Equal(2, Log.Count(l => l.Contains("[CadaverKillFix] Swallowed vanilla plant-kill exception")));
        Assert.True(Logged("exception #101: ArgumentOutOfRangeException"));
        Assert.False(Logged("cadaver plant") || Logged("moldPositions[") || Logged("planttype"));

        ModConfig.FixCadaverKillLag.Value = false;
        growth = Growth(2);
        // With the fix off, even two plants make KillPlantsNear throw, and the debug line comes
        // back.
        Assert.Throws<ArgumentOutOfRangeException>(() => growth.KillPlantsNear(Vector3.zero, 10f));
        Assert.True(Logged("Got nearby cadaver plant"));
    }

    /// <summary>
    /// Reads the count from the latest "truckLogStorms muted=" line that /opt prints; if no such
    /// line exists, the test fails.
    /// </summary>
    private static int TruckMuted() => int.Parse(Regex.Match(Log.FindLast(l => l.Contains("truckLogStorms muted=")), @"muted=(\d+)").Groups[1].Value);

    [Fact]
    public void TruckCollectLinesAreMutedOthersKeptAndCounted()
    {
        Round();
        VehicleController car = StandInGame.SpawnCruiser(new Vector3(8f, 0f, 0f));
        // Running /opt before and after the magneting brackets the count, so exactly one Collect
        // line must have been muted.
        Type("/opt");
        int before = TruckMuted();
        car.StartMagneting();
        Debug.Log("Another line");
        Assert.False(Logged("Collect items:"));
        Assert.True(Logged("Another line"));
        Type("/opt");
        Assert.Equal(before + 1, TruckMuted());

        ModConfig.MuteTruckCollectSpam.Value = false;
        // With muting off, the collect line reaches the log again.
        car.CollectItemsInTruck();
        Assert.True(Logged("Collect items: checking"));
    }

    [Fact]
    public void StaleWeedKillerTargetThrowsOnceNotEveryFrame()
    {
        Round();
        RoundManager.Instance.weedPlants.Add(new GameObject("Weed"));
        var bottle = StandInGame.SpawnItem<SprayPaintItem>(new Item { itemName = "Weed killer", itemId = 6 }, new Vector3(5f, 0f, 0f));
        bottle.isWeedKillerSprayBottle = bottle.isSpraying = true;
        // The weed it was killing is gone from the list.
        bottle.killingWeed = (3, 0);
        StandInLoop.Run(0.5f);
        Assert.True(Logged("cleared a stale weed-killer target (#1)"));
        // After clearing, the target is reset to (-1, -1), so later frames stop indexing the list.
        Assert.Equal((-1, -1), bottle.killingWeed);
        Assert.False(Logged("ArgumentOutOfRangeException"));

        ModConfig.FixWeedKillerIndexSpam.Value = false;
        bottle.killingWeed = (3, 0);
        // With the fix off, each of the three frames throws again, giving one exception line per
        // frame.
        for (int i = 0; i < 3; i++) StandInLoop.Frame();
        Assert.Equal(3, Log.Count(l => l.StartsWith("ArgumentOutOfRangeException")));
    }

    [Fact]
    public void HeadlessBodysEmptyMeshEmitterIsStoppedWhenItSpawns()
    {
        StartOfRound round = Round();
        PlayerControllerB headless = round.allPlayerScripts[1], intact = round.allPlayerScripts[2];
        // Death animation 1 gives the headless body whose emitter has zero area.
        headless.KillPlayer(Vector3.zero, deathAnimation: 1);
        intact.KillPlayer(Vector3.zero);
        StandInLoop.Frame();
        DeadBodyInfo[] bodies = Object.FindObjectsByType<DeadBodyInfo>(FindObjectsSortMode.None);
        Assert.False(bodies.Single(b => b.playerScript == headless).bloodParticle.isEmitting);
        Assert.True(bodies.Single(b => b.playerScript == intact).bloodParticle.isEmitting);

        // A second headless body inside the 2 s throttle is stopped when the window ends.
        StandInLoop.Run(0.5f);
        PlayerControllerB second = round.allPlayerScripts[3];
        second.KillPlayer(Vector3.zero, deathAnimation: 1);
        // 0.5 s plus 1.6 s is 2.1 s after the first stop, which is past the 2 s window.
        StandInLoop.Run(1.6f);
        DeadBodyInfo body = Object.FindObjectsByType<DeadBodyInfo>(FindObjectsSortMode.None).Single(b => b.playerScript == second);
        Assert.False(body.bloodParticle.isEmitting);
        Type("/opt");
        // The count covers both headless bodies; the intact body is not included.
        Assert.True(Logged("zeroAreaEmitters stopped=2"));
    }

    [Fact]
    public void JoinerGetsScrapValuesPastFiveHundredUpToTheCap()
    {
        StartOfRound round = Round();
        for (int i = 0; i < 600; i++)
            StandInGame.SpawnItem<GrabbableObject>(round.allItemsList.itemsList[1], new Vector3(10f + i * 0.1f, 0f, 20f));
        StandInGame.Join(1, StandInGame.SteamIdBase + 1);
        // 600 spawned items plus the three already on the map after Round() gives 603.
        Assert.Equal(603, round.syncedScrapValues.Length);
        Assert.True(Logged("[JoinScrapValues] join sync: 603 item(s) on the map, sending up to 4000 (vanilla stops at 500)."));

        ModConfig.JoinSyncMaxItems.Value = 550;
        StandInGame.Join(2, StandInGame.SteamIdBase + 2);
        Assert.Equal(550, round.syncedScrapValues.Length);
        // With a cap of 550, the 603 − 550 = 53 farthest items are left unsent.
        Assert.True(Logged("the farthest 53 from the map centre still show $0 to joiners."));
        ModConfig.FixJoinScrapValues.Value = false;
        StandInGame.Join(3, StandInGame.SteamIdBase + 3);
        // With the fix off, the sync stops at 500 entries.
        Assert.Equal(500, round.syncedScrapValues.Length);
    }
}
