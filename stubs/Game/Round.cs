// Stand-in for the game's round classes (StartOfRound, RoundManager, GameNetworkManager, levels, items list):
// plain vanilla behaviour, only what the plug-in uses; not the game's code.
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public class Item
{
    public string itemName;
    public int itemId;
    public bool isScrap;
    public bool twoHanded;
    public bool canBeGrabbedBeforeGameStart = true;
    public float grabAnimationTime = 0.4f;
    public AudioClip grabSFX;
}

public class AllItemsList
{
    public List<Item> itemsList = new List<Item>();
}

public class SelectableLevel
{
    public int levelID;
    public string PlanetName;
    public string sceneName;
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public bool disableSteam;
    public bool gameHasStarted;

    private void Awake() { Instance = this; }

    // The game pumps Steam's callbacks every frame.
    private void Update() { Steamworks.SteamClient.RunCallbacks(); }
}

public class SoundManager : MonoBehaviour
{
    public static SoundManager Instance;

    private void Awake() { Instance = this; }
}

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;

    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[4];
    public PlayerControllerB localPlayerController;
    public AudioListener audioListener;
    public ManualCameraRenderer mapScreen;
    public TextMeshProUGUI mapScreenPlayerName;
    public Transform elevatorTransform;
    public Collider shipInnerRoomBounds;
    public Animator shipAnimator;
    public VehicleController attachedVehicle;
    public AllItemsList allItemsList = new AllItemsList();
    public SelectableLevel[] levels;
    public SelectableLevel currentLevel;
    public int maxShipItemCapacity = 250;
    public int connectedPlayersAmount;
    public int randomMapSeed = 1234;
    public bool inShipPhase = true;
    public bool shipHasLanded;
    public bool shipDoorsEnabled;
    public bool shipIsLeaving;
    public bool suckingPlayersOutOfShip;
    /// <summary>Stand-in: the scrap values the last join sync handed the joiner.</summary>
    public int[] syncedScrapValues;

    private void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        NetworkManager.Singleton.OnClientConnectedCallback += OnClientConnect;
        NetworkManager.Singleton.OnClientDisconnectCallback += OnClientDisconnect;
        // Vanilla puts every player slot on the ship monitor at the start of the session.
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            if (allPlayerScripts[i] != null && mapScreen != null)
                mapScreen.AddTransformAsTargetToRadar(allPlayerScripts[i].transform, allPlayerScripts[i].playerUsername);
        }
    }

    /// <summary>Host pulls the lever: the level is generated, then the ship lands.</summary>
    public void StartGame()
    {
        GameNetworkManager.Instance.gameHasStarted = true;
        inShipPhase = false;
        RoundManager.Instance.FinishGeneratingNewLevelClientRpc();
        SetShipReadyToLand();
        StartCoroutine(ShipLandingSequence());
    }

    public void SetShipReadyToLand()
    {
        shipAnimator.SetBool("landing", true);
    }

    private IEnumerator ShipLandingSequence()
    {
        yield return new WaitForSeconds(5f);
        yield return new WaitForSeconds(10f);
        shipHasLanded = true;
        yield return new WaitForSeconds(6f);
        shipDoorsEnabled = true;
    }

    public void ShipLeave()
    {
        shipIsLeaving = true;
        shipAnimator.SetTrigger("ShipLeave");
        EndOfGameClientRpc();
        StartCoroutine(ShipTakeoffSequence());
    }

    public void EndOfGameClientRpc()
    {
        shipDoorsEnabled = false;
    }

    private IEnumerator ShipTakeoffSequence()
    {
        yield return new WaitForSeconds(6f);
        shipHasLanded = false;
        yield return new WaitForSeconds(10f);
        inShipPhase = true;
        shipIsLeaving = false;
        GameNetworkManager.Instance.gameHasStarted = false;
    }

    /// <summary>Host: a client connected. It gets the first free player slot.</summary>
    public void OnClientConnect(ulong clientId)
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            if (!allPlayerScripts[i].isPlayerControlled && !allPlayerScripts[i].isPlayerDead)
            {
                OnPlayerConnectedClientRpc(clientId, connectedPlayersAmount + 1, i);
                SyncShipUnlockablesServerRpc();
                return;
            }
        }
    }

    /// <summary>Host: a client left; its player slot is freed on every machine.</summary>
    public void OnClientDisconnect(ulong clientId)
    {
        for (int i = 0; i < allPlayerScripts.Length; i++)
        {
            if ((allPlayerScripts[i].isPlayerControlled || allPlayerScripts[i].isPlayerDead) && allPlayerScripts[i].actualClientId == clientId)
                OnPlayerDC(i, clientId);
        }
    }

    /// <summary>
    /// Like each method here whose name ends in ClientRpc or ServerRpc, this is a plain call that
    /// runs only on the machine calling it. In the game these are Netcode RPCs: a ClientRpc sent by
    /// the host runs on every client, and a ServerRpc runs on the host.
    /// </summary>
    public void OnPlayerConnectedClientRpc(ulong clientId, int connectedPlayers, int assignedPlayerObjectId)
    {
        connectedPlayersAmount = connectedPlayers;
        PlayerControllerB p = allPlayerScripts[assignedPlayerObjectId];
        p.actualClientId = clientId;
        p.isPlayerControlled = true;
        p.isPlayerDead = false;
        p.NetworkObject.ChangeOwnership(clientId);
    }

    public void OnPlayerDC(int playerObjectNumber, ulong clientId)
    {
        PlayerControllerB p = allPlayerScripts[playerObjectNumber];
        connectedPlayersAmount--;
        p.isPlayerControlled = false;
        p.isPlayerDead = false;
        p.playerSteamId = 0;
        p.playerUsername = "Player #" + playerObjectNumber;
        if (NetworkManager.Singleton.IsServer)
            p.NetworkObject.ChangeOwnership(NetworkManager.ServerClientId);
    }

    /// <summary>
    /// Host: sends a joiner the ship's state, with the values of the items on the map nearest the centre first,
    /// at most 500 of them.
    /// </summary>
    public void SyncShipUnlockablesServerRpc()
    {
        GrabbableObject[] items = Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None);
        System.Array.Sort(items, (a, b) => a.transform.position.sqrMagnitude.CompareTo(b.transform.position.sqrMagnitude));
        var values = new List<int>();
        for (int i = 0; i < items.Length && i < 500; i++)
            values.Add(items[i].scrapValue);
        SyncShipUnlockablesClientRpc(values.ToArray());
    }

    public void SyncShipUnlockablesClientRpc(int[] scrapValues)
    {
        syncedScrapValues = scrapValues;
    }

    /// <summary>Links each player slot that has no voice yet to the voice object playing its Dissonance id.</summary>
    public void RefreshPlayerVoicePlaybackObjects()
    {
        var voices = Object.FindObjectsByType<PlayerVoiceIngameSettings>(FindObjectsSortMode.None);
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p == null || p.voicePlayerState != null) continue;
            var nfgo = p.GetComponentInChildren<Dissonance.Integrations.Unity_NFGO.NfgoPlayer>();
            if (nfgo == null) continue;
            foreach (PlayerVoiceIngameSettings v in voices)
            {
                v.FindPlayerIfNull();
                if (v._playbackComponent == null || v._playbackComponent.PlayerName != nfgo.PlayerId) continue;
                p.voicePlayerState = v._playerState;
                p.currentVoiceChatAudioSource = v.GetComponent<AudioSource>();
                p.currentVoiceChatIngameSettings = v;
            }
        }
    }

    public void UpdatePlayerVoiceEffects()
    {
        foreach (PlayerControllerB p in allPlayerScripts)
        {
            if (p != null && p.currentVoiceChatAudioSource != null)
                p.currentVoiceChatAudioSource.volume = p.isPlayerDead && !localPlayerController.isPlayerDead ? 0f : 1f;
        }
    }
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    /// <summary>Weeds on the map that the weed killer can target, by index.</summary>
    public List<GameObject> weedPlants = new List<GameObject>();

    private void Awake() { Instance = this; }

    // Every machine: the level is generated. Nothing here reads the flag vanilla sets.
    public void FinishGeneratingNewLevelClientRpc()
    {
    }
}

public class ShipBuildModeManager : MonoBehaviour
{
    public static ShipBuildModeManager Instance;
    public bool InBuildMode;

    private void Awake() { Instance = this; }

    public void CancelBuildMode(bool cancelBeforePlacement = true)
    {
        InBuildMode = false;
    }
}

public class EnemyAI : NetworkBehaviour
{
}
