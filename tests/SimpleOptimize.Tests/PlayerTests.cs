/*
 * Tests for player-facing fixes: looking up unknown names on Steam and writing them everywhere the
 * game shows them, ordering radar targets, relinking voice objects, reusing spectator boxes,
 * belt-bag visibility, grabbing before the game starts, and per-player spray colour. Tests build
 * game objects by hand, call game methods in the order the game would, and check fields, texts and
 * log lines. The helpers are shared across files: Voice is defined here, SprayCan comes from
 * ChatTests, and JuggleTests.Ahead puts an item on the crosshair.
 */
using System.Linq;
using Dissonance;
using Dissonance.Audio.Playback;
using Dissonance.Integrations.Unity_NFGO;
using GameNetcodeStuff;
using SimpleOptimize.Features;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace SimpleOptimize.Tests;

/// <summary>Players: names, radar, voice, spectator boxes, belt bag, early grab, spray colour (jobs 25 and 27 to 31, 33).</summary>
public class PlayerTests : GameTest
{
    /// <summary>
    /// Two Steam ids offset from SteamIdBase, used as joiners in several tests.
    /// </summary>
    private const ulong Sam = StandInGame.SteamIdBase + 51, Kim = StandInGame.SteamIdBase + 52;

    [Fact]
    public void UnknownNameIsAskedOfSteamAndWrittenEverywhere()
    {
        StartOfRound round = Round();
        // The remote lookup returns the name with a trailing exclamation mark. The asserts expect
        // the stored name without it.
        SteamFriends.StandInRemote(Sam, "Sam!");
        PlayerControllerB p = StandInGame.Join(1, Sam);
        Assert.Equal("unknown", p.playerUsername);
        // One frame is enough for the lookup result to reach playerUsername, the billboard,
        // quick-menu slot 1 and that player's radar entry.
        StandInLoop.Frame();
        Assert.Equal("Sam", p.playerUsername);
        Assert.Equal("Sam", p.usernameBillboardText.text);
        Assert.Equal("Sam", p.quickMenuManager.playerListNames[1]);
        Assert.Equal("Sam", round.mapScreen.radarTargets.Single(t => t.transform == p.transform).name);
    }

    [Fact]
    public void RadarEntriesNameTheirPlayersAndTheHostsOrderLinesUpAClient()
    {
        StartOfRound round = Round();
        ManualCameraRenderer map = round.mapScreen;
        // A spawned booster sits among the radar targets. The name check leaves it out through
        // isNonPlayer.
        var booster = new GameObject("RadarBooster");
        booster.AddComponent<NetworkObject>().Spawn();
        map.AddTransformAsTargetToRadar(booster.transform, "Radar booster", isNonPlayer: true);
        map.SwitchRadarTargetForward(); // follows slot 1
        SteamFriends.StandInKnown(Sam, "Sam");
        // Both joiners resolve to the same Steam name, so the second one gets a "2" suffix. The
        // empty slot 3 keeps its default label.
        SteamFriends.StandInKnown(Kim, "Sam");
        StandInGame.Join(1, Sam);
        StandInGame.Join(2, Kim);
        // Vanilla wrote the names by slot into the re-sorted list, one entry off.
        Assert.Equal(new[] { "Host", "Sam", "Sam2", "Player #3" }, map.radarTargets.Where(t => !t.isNonPlayer).Select(t => t.name));
        // The map screen follows slot 1 and shows that player's name.
        Assert.Equal("Sam", round.mapScreenPlayerName.text);

        StandInLoop.Run(1f);
        // The order the host sent most recently, after one second.
        byte[] order = NetworkManager.Singleton.CustomMessagingManager.Sent.Last(m => m.Name == RadarNames.Msg).Data;
        StandInLoop.LoadScene();
        map = Round(asHost: false).mapScreen;
        Transform host = StartOfRound.Instance.allPlayerScripts[0].transform;
        // Removing and re-adding the host's entry leaves the client's list out of order. The
        // host's order, delivered from ServerClientId, sorts it back to client ids 0 to 3.
        map.RemoveTargetFromRadar(host);
        map.AddTransformAsTargetToRadar(host, "Host");
        NetworkManager.Singleton.CustomMessagingManager.Deliver(RadarNames.Msg, NetworkManager.ServerClientId, order);
        Assert.Equal(new ulong[] { 0, 1, 2, 3 }, map.radarTargets.Select(t => t.transform.GetComponent<PlayerControllerB>().playerClientId));
    }

    [Fact]
    public void LateJoinersSlotTiedToAPreviousVoiceIsRelinked()
    {
        StartOfRound round = Round();
        var comms = Object.FindObjectOfType<DissonanceComms>();
        PlayerVoiceIngameSettings old = Voice(comms, "old"), mine = Voice(comms, "new");
        PlayerControllerB p = round.allPlayerScripts[1];
        // Slot 1 starts linked to the "old" voice object, as a previous occupant would leave it.
        p.voicePlayerState = old._playerState;
        p.currentVoiceChatIngameSettings = old;
        p.currentVoiceChatAudioSource = old.GetComponent<AudioSource>();
        StandInGame.Join(1, Sam);
        // The joiner's NfgoPlayer now names "new", so the slot's current links no longer match.
        p.GetComponentInChildren<NfgoPlayer>().PlayerId = "new";
        round.RefreshPlayerVoicePlaybackObjects();
        // A refresh alone keeps the old link. Within 3.5 s the relink swaps in the settings,
        // player state and audio source of "new", and logs the change.
        Assert.Same(old, p.currentVoiceChatIngameSettings);
        StandInLoop.Run(3.5f);
        Assert.Same(mine, p.currentVoiceChatIngameSettings);
        Assert.Equal("new", p.voicePlayerState.Name);
        Assert.Same(mine.GetComponent<AudioSource>(), p.currentVoiceChatAudioSource);
        Assert.True(Logged("voice state belongs to 'old'; re-linked to voice 'new' [player joined]"));
    }

    private static PlayerVoiceIngameSettings Voice(DissonanceComms comms, string id)
    {
        // Builds a voice object with its own AudioSource and a VoicePlayback named id. It
        // registers id with comms and resolves the player, so _playerState is filled.
        var go = new GameObject("VoiceObject " + id);
        go.AddComponent<AudioSource>();
        var v = go.AddComponent<PlayerVoiceIngameSettings>();
        v._playbackComponent = go.AddComponent<VoicePlayback>();
        v._playbackComponent.PlayerName = id;
        comms.AddPlayer(id);
        v.FindPlayerIfNull();
        return v;
    }

    [Fact]
    public void ReusedSpectatorBoxShowsTheNewPlayer()
    {
        Round();
        SteamFriends.StandInKnown(Sam, "Sam");
        SteamFriends.StandInKnown(Kim, "Kim");
        HUDManager hud = HUDManager.Instance;
        // The first dead joiner gets a spectator box. After that joiner leaves and the second one
        // dies, the single remaining box must show the second joiner's name and an avatar texture
        // named after that joiner's id.
        StandInGame.Join(1, Sam).KillPlayer(Vector3.zero);
        hud.UpdateBoxesSpectateUI();
        StandInGame.Leave(1);
        StandInGame.Join(2, Kim).KillPlayer(Vector3.zero);
        hud.UpdateBoxesSpectateUI();
        Animator box = hud.spectatingPlayerBoxes.Keys.Single();
        Assert.Equal("Kim", box.GetComponentInChildren<TextMeshProUGUI>().text);
        Assert.Equal("avatar " + Kim, box.GetComponent<RawImage>().texture.name);
    }

    [Fact]
    public void BaggedItemIsTrackedUnculledAndReportedVisibleWhenTakenOut()
    {
        StartOfRound round = Round();
        PlayerControllerB local = round.localPlayerController;
        // Both the item and the belt bag are parented to the ship.
        var item = StandInGame.SpawnItem<GrabbableObject>(round.allItemsList.itemsList[0], new Vector3(2f, 0f, 2f), round.elevatorTransform);
        var bag = StandInGame.SpawnItem<BeltBagItem>(round.allItemsList.itemsList[4], new Vector3(3f, 0f, 2f), round.elevatorTransform);
        var renderer = item.GetComponent<MeshRenderer>();
        StandInLoop.Frame();
        // Teleporting 100 m away culls the item's renderer at once.
        local.TeleportPlayer(new Vector3(100f, 0f, 0f));
        Assert.False(renderer.enabled);

        // Putting the item in the bag re-enables its renderer and logs that. After 2.1 s it is
        // still enabled and is logged as stored.
        bag.PutObjectInBagLocalClient(item);
        Assert.True(renderer.enabled);
        Assert.True(Logged("[BeltBag] un-culled 1 renderer(s) of Flashlight."));
        StandInLoop.Run(2.1f);
        Assert.True(renderer.enabled);
        Assert.True(Logged("Flashlight is stored (parked out of sight as vanilla does)."));

        local.TeleportPlayer(Vector3.zero);
        // Taking it out onto the floor near the returned player is logged at once. Within 1.1 s it
        // is reported as back in the world and visible.
        bag.RemoveFromBagLocalClient(item.NetworkObject, new Vector3(1f, 0f, 1f));
        Assert.True(Logged("Flashlight taken out of a bag on the floor onto the floor"));
        StandInLoop.Run(1.1f);
        Assert.True(Logged("[BeltBag] Flashlight is back in the world and visible."));
    }

    [Fact]
    public void ItemsBecomeGrabbableBeforeTheGameStartsUnlessTurnedOff()
    {
        // With the option off, item 1 keeps its flag false. A new scene and round are needed
        // before the changed setting shows.
        ModConfig.GrabBeforeStart.Value = false;
        Assert.False(Round().allItemsList.itemsList[1].canBeGrabbedBeforeGameStart);
        StandInLoop.LoadScene();
        ModConfig.GrabBeforeStart.Value = true;
        StartOfRound round = Round();
        Assert.True(round.allItemsList.itemsList.TrueForAll(i => i.canBeGrabbedBeforeGameStart));
        PlayerControllerB local = round.localPlayerController;
        // Item 2 is placed on the crosshair, and a single press grabs it while the game has not
        // started.
        GrabbableObject axle = JuggleTests.Ahead(local, 1f, round.allItemsList.itemsList[2]);
        local.Interact_performed(new InputAction.CallbackContext(true, null));
        Assert.Same(axle, local.currentlyHeldObjectServer);
    }

    [Fact]
    public void SprayColourRecoloursOnlyTheCansThisPlayerHolds()
    {
        StartOfRound round = Round();
        PlayerControllerB local = round.localPlayerController;
        SprayPaintItem held = ChatTests.SprayCan(), loose = ChatTests.SprayCan();
        Transform cam = local.gameplayCamera.transform;
        held.transform.position = cam.position + cam.forward;
        StandInLoop.Frame();
        // Snapshots of the loose can's materials and index, used to prove that the commands leave
        // it alone.
        Material[] looseMats = loose.sprayCanMats;
        int looseIndex = loose.sprayCanMatsIndex;
        Material original = held.sprayCanMats[2];
        local.Interact_performed(new InputAction.CallbackContext(true, null));
        Assert.Same(held, local.currentlyHeldObjectServer);

        // The index applies to the held can. The hex colour then swaps slot 2 for a new green
        // material and leaves the original material white.
        Type("/opt spray 2");
        Assert.Equal(2, held.sprayCanMatsIndex);
        Type("/opt spray #00ff00");
        Assert.NotSame(original, held.sprayCanMats[2]);
        Assert.Equal(new Color(0f, 1f, 0f), held.sprayCanMats[2].GetColor("_BaseColor"));
        Assert.Equal(Color.white, original.GetColor("_BaseColor"));
        Type("/opt spray");
        // The status line is the second-to-last chat entry. It names the colour and the shader
        // property used.
        Assert.Contains("spray: custom #00ff00 (via _BaseColor)", Chat[Chat.Count - 2]);
        Assert.Same(looseMats, loose.sprayCanMats);
        Assert.Equal(looseIndex, loose.sprayCanMatsIndex);
    }
}
