/*
 * Tests for removing shadows from ship items and culling them by distance, the raised save cap,
 * the audio voice limit, and the cruiser fixes. Where a periodic pass must run, the tests wait 2.1
 * s. The cruiser tests move the player one frame at a time with Walk, and use Sit to set a seat
 * trigger the way a seated player leaves it. The dock test captures the host's dock message in one
 * round and replays it in a client round with matching network ids.
 */
using System.Linq;
using GameNetcodeStuff;
using SimpleOptimize.Features;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SimpleOptimize.Tests;

/// <summary>Shadows, distance culling, save cap, voice limit and the cruiser fixes (jobs 13 to 19).</summary>
public class RenderAndCruiserTests : GameTest
{
    /// <summary>
    /// One renderer per item aboard, in child order. Indexes 0 to 2 are the three ship items.
    /// </summary>
    private static Renderer[] ShipRenderers =>
        StartOfRound.Instance.elevatorTransform.GetComponentsInChildren<GrabbableObject>().Select(i => i.GetComponent<Renderer>()).ToArray();

    [Fact]
    public void ShipItemsLoseShadowsUntilPickedUpTakenOffOrToggledOff()
    {
        StartOfRound round = Round();
        PlayerControllerB me = round.localPlayerController;
        Renderer[] rends = ShipRenderers;
        // Item 2 starts as shadows-only. This checks that turning the feature off restores each
        // renderer's earlier mode rather than setting On.
        rends[2].shadowCastingMode = ShadowCastingMode.ShadowsOnly;
        StandInLoop.Run(2.1f);
        // After one pass all three have shadows off, and /opt reports three.
        Assert.All(rends, r => Assert.Equal(ShadowCastingMode.Off, r.shadowCastingMode));
        Type("/opt");
        Assert.Contains("3 de-shadowed", LastChat);

        me.gameplayCamera.transform.position = rends[0].transform.position - Vector3.forward;
        // Picking the item up brings its shadows back, and dropping it off the ship at x 30 keeps
        // them on.
        me.BeginGrabObject();
        StandInLoop.Run(2.1f);
        Assert.Equal(ShadowCastingMode.On, rends[0].shadowCastingMode);
        me.isInHangarShipRoom = me.isInElevator = false;
        me.transform.position = new Vector3(30f, 0f, 0f);
        me.DiscardHeldObject();
        StandInLoop.Run(2.1f);
        Assert.Equal(ShadowCastingMode.On, rends[0].shadowCastingMode);

        Type("/opt shadows off");
        StandInLoop.Run(2.1f);
        // Turning the feature off restores item 1 to On and item 2 to ShadowsOnly.
        Assert.Equal(ShadowCastingMode.On, rends[1].shadowCastingMode);
        Assert.Equal(ShadowCastingMode.ShadowsOnly, rends[2].shadowCastingMode);
    }

    [Fact]
    public void FarShipItemsAreCulledAtOnceOnTeleportAndShownOnReturn()
    {
        StartOfRound round = Round();
        PlayerControllerB me = round.localPlayerController;
        Renderer[] rends = ShipRenderers;
        // Item 2 is already disabled. The teleport culls items 0 and 1 at once, and the status
        // counts two.
        rends[2].enabled = false;
        me.TeleportPlayer(new Vector3(60f, 0f, 0f));
        Assert.False(rends[0].enabled || rends[1].enabled);
        Type("/opt");
        Assert.Contains("2 culled", LastChat);

        me.transform.position = new Vector3(35f, 0f, 0f);
        StandInLoop.Run(2.1f);
        // Back within range at x 35, the pass re-enables only the two renderers it culled.
        Assert.True(rends[0].enabled && rends[1].enabled);
        Assert.False(rends[2].enabled);
    }

    [Fact]
    public void SaveCapRaisedAtAwakeUnlessZero()
    {
        StartOfRound round = Round();
        // Awake raises the cap from 250 to 9999. With ShipItemCapacity set to 0, the game's 250
        // stays.
        Assert.Equal(9999, round.maxShipItemCapacity);
        Assert.True(Logged("[ShipCapacityFix] maxShipItemCapacity 250 -> 9999"));

        ModConfig.ShipItemCapacity.Value = 0;
        StandInLoop.LoadScene();
        round = Round();
        Assert.Equal(250, round.maxShipItemCapacity);
        Type("/opt");
        Assert.Contains("save-cap=250", LastChat);
    }

    [Fact]
    public void VoiceLimitRaisedAtLoadClampedAndNeverLowered()
    {
        // Saved so the finally block can put the engine's audio configuration back.
        AudioConfiguration loaded = AudioSettings.GetConfiguration();
        try
        {
            ModConfig.RealVoices.Value = 1000;
            VoiceLimit.Apply();
            // 1000 is clamped to 255 real voices, with 512 virtual ones. The later, lower value of
            // 64 is not applied, and the status says so.
            Assert.Equal((255, 512), (AudioSettings.GetConfiguration().numRealVoices, AudioSettings.GetConfiguration().numVirtualVoices));
            ModConfig.RealVoices.Value = 64;
            VoiceLimit.Apply();
            Assert.Equal("already 255/512", VoiceLimit.Status);
        }
        finally
        {
            // The engine as it was before the load, then the load's own raise again.
            loaded.numRealVoices = 32;
            AudioSettings.Reset(loaded);
            ModConfig.RealVoices.Value = 128;
            VoiceLimit.Apply();
        }
    }

    /// <summary>Walks the player along x in steps of 0.4 m, a frame each.</summary>
    private static void Walk(PlayerControllerB p, float x)
    {
        // The exact float compare ends because MoveTowards returns the target itself once it is
        // within 0.4 m.
        while (p.transform.position.x != x)
        {
            p.transform.position = Vector3.MoveTowards(p.transform.position, new Vector3(x, 0f, 0f), 0.4f);
            StandInLoop.Frame();
        }
    }

    [Fact]
    public void PlayerJumpingOrDrunkIntoCruiserIsGhostedUntilClearOfIt()
    {
        StartOfRound round = Round();
        PlayerControllerB me = round.localPlayerController;
        // The cruiser under test, centred at x 20.
        VehicleController car = StandInGame.SpawnCruiser(new Vector3(20f, 0f, 0f));
        // A second cruiser far off must neither open grace nor release the first one's ghost.
        StandInGame.SpawnCruiser(new Vector3(-20f, 0f, 0f));
        bool Ghosted() => Physics.GetIgnoreCollision(car.physicsCollider, me.playerCollider);
        // The player starts at x 26 and waits 2 s, so the walk in begins from clear of the
        // cruiser.
        me.transform.position = new Vector3(26f, 0f, 0f);
        StandInLoop.Run(2f);
        // Walking in sober keeps collision on, while the same walk with drunkness 0.5 ghosts the
        // player.
        Walk(me, 20f);
        Assert.False(Ghosted());
        Walk(me, 26f);
        me.drunkness = 0.5f;
        Walk(me, 20f);
        Assert.True(Ghosted());
        me.drunkness = 0f;
        // The bounds end at x 22: one metre past them is still within the 1.5 m margin.
        Walk(me, 23f);
        Assert.True(Ghosted());
        // At x 24 the player is two metres past the bounds, beyond the 1.5 m margin, so collision
        // returns.
        Walk(me, 24f);
        Assert.False(Ghosted());

        // A teleport into the cruiser ghosts the player after one frame. "yeet off" ends the
        // ghosting at once.
        me.TeleportPlayer(new Vector3(20f, 0f, 0f));
        StandInLoop.Frame();
        Assert.True(Ghosted());
        Type("/opt yeet off");
        Assert.False(Ghosted());
    }

    private static void Sit(InteractTrigger seat, PlayerControllerB p)
    {
        // Sets the trigger fields that a seated player has, so a leave must clear them.
        seat.interactable = false;
        seat.isPlayingSpecialAnimation = true;
        seat.lockedPlayer = p.transform;
        seat.playerScriptInSpecialAnimation = p;
        p.currentTriggerInAnimationWith = seat;
    }

    [Fact]
    public void DisconnectingDriverAndPassengerFreeTheirSeatsAndTheHostTakesTheCruiser()
    {
        Round();
        VehicleController car = StandInGame.SpawnCruiser(new Vector3(20f, 0f, 0f));
        PlayerControllerB driver = StandInGame.Join(5, StandInGame.SteamIdBase + 5);
        PlayerControllerB passenger = StandInGame.Join(6, StandInGame.SteamIdBase + 6);
        // Client 5 owns the cruiser as its driver.
        car.NetworkObject.ChangeOwnership(5);
        car.currentDriver = driver;
        Sit(car.driverSeatTrigger, driver);
        car.currentPassenger = passenger;
        Sit(car.passengerSeatTrigger, passenger);

        // The driver leaving frees and unlocks the seat and hands ownership to the server. The
        // passenger stays seated until client 6 leaves.
        StandInGame.Leave(5);
        Assert.Null(car.currentDriver);
        Assert.True(car.driverSeatTrigger.interactable);
        Assert.Null(car.driverSeatTrigger.lockedPlayer);
        Assert.Equal(NetworkManager.ServerClientId, car.NetworkObject.OwnerClientId);
        Assert.Same(passenger, car.currentPassenger);
        StandInGame.Leave(6);
        Assert.Null(car.currentPassenger);
        Assert.True(car.passengerSeatTrigger.interactable);
    }

    private static VehicleController Dock(float x)
    {
        // StartMagneting begins docking from the spawn position.
        VehicleController car = StandInGame.SpawnCruiser(new Vector3(x, 0f, 0f));
        car.StartMagneting();
        return car;
    }

    [Fact]
    public void ClientDocksWhereTheHostDidOrPushesOutOfTheShipWithoutAnswer()
    {
        // Ids from 1 on each side, so the host's and the client's cruiser share one, as in a session.
        NetworkObject.ResetIds();
        Round();
        StandInGame.Join(1, StandInGame.SteamIdBase + 1);
        // The host docks its cruiser at x 9 and sends that spot within 0.5 s.
        Dock(9f);
        StandInLoop.Run(0.5f);
        byte[] spot = NetworkManager.Singleton.CustomMessagingManager.Sent.Single(m => m.Name == CruiserDockSync.DockMsg).Data;

        StandInLoop.LoadScene();
        NetworkObject.ResetIds();
        Round(asHost: false);
        // The client's cruiser at x 5 asks the host. Once the host's spot is delivered, it moves
        // to x 9 within 5 s.
        VehicleController car = Dock(5f);
        StandInLoop.Run(0.5f);
        CustomMessagingManager messages = NetworkManager.Singleton.CustomMessagingManager;
        Assert.Contains(messages.Sent, m => m.Name == CruiserDockSync.AskMsg);
        messages.Deliver(CruiserDockSync.DockMsg, 0, spot);
        StandInLoop.Run(5f);
        Assert.Equal(9f, car.transform.position.x, 3);

        // No answer: the hull (x 3 to 7) is pushed out past the ship's inner room (to x 6), plus 5 cm.
        StandInLoop.LoadScene();
        // With no answer it stays at x 5 through 3.5 s. By 5.5 s its rear edge has moved from 3 to
        // 6.05, which puts the centre at 5 + 3.05 = 8.05.
        Round(asHost: false);
        car = Dock(5f);
        StandInLoop.Run(3.5f);
        Assert.Equal(5f, car.transform.position.x, 3);
        StandInLoop.Run(2f);
        Assert.Equal(8.05f, car.transform.position.x, 3);
    }
}
