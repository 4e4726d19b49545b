// Stand-in only: builds the game's scene the way the game does when a lobby starts (network, HUD, ship, four
// player slots, items resting on the ship), and lets players join or leave. Not the game's code.
using GameNetcodeStuff;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public static class StandInGame
{
    public const ulong SteamIdBase = 76561190000000000;

    /// <summary>
    /// Starts a round in orbit. As host the local player has slot 0; as a client (client id 1) slot 1, with the host
    /// in slot 0. The ship is at the origin and holds <paramref name="shipItems"/> settled items.
    /// </summary>
    public static StartOfRound Begin(bool asHost = true, string localName = "Host", int shipItems = 3)
    {
        // The game loads these objects from its scenes and prefabs, but here each one starts empty
        // and gets only the components that the plug-in reads.
        var net = new GameObject("NetworkManager").AddComponent<NetworkManager>();
        if (asHost) net.StartHost();
        else net.StartClient(1);
        new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        new GameObject("SoundManager").AddComponent<SoundManager>();
        new GameObject("Systems").AddComponent<HUDManager>();
        new GameObject("ShipBuildModeManager").AddComponent<ShipBuildModeManager>();
        new GameObject("DissonanceSetup").AddComponent<Dissonance.DissonanceComms>();
        var roundManager = new GameObject("RoundManager").AddComponent<RoundManager>();
        roundManager.gameObject.AddComponent<NetworkObject>().Spawn();
        var menu = new GameObject("QuickMenu").AddComponent<QuickMenuManager>();

        var ship = new GameObject("HangarShip");
        var sorObject = new GameObject("StartOfRound");
        sorObject.AddComponent<NetworkObject>().Spawn();
        StartOfRound sor = sorObject.AddComponent<StartOfRound>();
        sor.elevatorTransform = ship.transform;
        sor.shipAnimator = ship.AddComponent<Animator>();
        sor.shipInnerRoomBounds = Box("ShipInnerRoom", ship.transform, new Vector3(0f, 2f, 0f), new Vector3(12f, 4f, 8f), true);
        sor.mapScreen = new GameObject("MapScreen").AddComponent<ManualCameraRenderer>();
        sor.mapScreenPlayerName = new GameObject("MapScreenPlayerName").AddComponent<TextMeshProUGUI>();
        sor.levels = new[]
        {
            new SelectableLevel { levelID = 0, PlanetName = "41 Experimentation", sceneName = "Level1Experimentation" },
            new SelectableLevel { levelID = 3, PlanetName = "71 Gordion", sceneName = "CompanyBuilding" },
        };
        sor.currentLevel = sor.levels[0];
        sor.allItemsList.itemsList.AddRange(new[]
        {
            new Item { itemName = "Flashlight", itemId = 1 },
            new Item { itemName = "Airhorn", itemId = 2, isScrap = true, canBeGrabbedBeforeGameStart = false },
            new Item { itemName = "Large axle", itemId = 3, isScrap = true, twoHanded = true, canBeGrabbedBeforeGameStart = false },
            new Item { itemName = "Spray paint", itemId = 4 },
            new Item { itemName = "Belt bag", itemId = 5 },
        });

        var terminal = new GameObject("Terminal");
        terminal.transform.SetParent(ship.transform, false);
        terminal.AddComponent<NetworkObject>().Spawn();
        terminal.AddComponent<Terminal>();
        var dropship = new GameObject("ItemShip").AddComponent<ItemDropship>();
        dropship.gameObject.AddComponent<NetworkObject>().Spawn();
        dropship.shipAnimator = dropship.gameObject.AddComponent<Animator>();

        var gnm = GameNetworkManager.Instance;
        for (int i = 0; i < sor.allPlayerScripts.Length; i++)
        {
            PlayerControllerB p = NewPlayer(i, menu);
            sor.allPlayerScripts[i] = p;
        }
        int localSlot = asHost ? 0 : 1;
        PlayerControllerB local = sor.allPlayerScripts[localSlot];
        sor.localPlayerController = local;
        gnm.localPlayerController = local;
        sor.audioListener = local.gameplayCamera.gameObject.AddComponent<AudioListener>();
        local.isHostPlayerObject = asHost;
        sor.allPlayerScripts[0].isHostPlayerObject = true;
        Seat(sor.allPlayerScripts[0], 0, asHost ? localName : "Host");
        if (!asHost) Seat(local, 1, localName);
        SteamClient.IsValid = true;
        SteamFriends.StandInKnown(local.playerSteamId, localName);

        for (int i = 0; i < shipItems; i++)
        {
            Item props = sor.allItemsList.itemsList[i % 3];
            SpawnItem<GrabbableObject>(props, ship.transform.TransformPoint(new Vector3(-3f + 2f * i, 0f, 2f)), ship.transform);
        }
        StandInLoop.Frame();
        return sor;
    }

    /// <summary>Spawns an item resting at a spot; under the ship's transform it counts as in the ship room.</summary>
    public static T SpawnItem<T>(Item props, Vector3 position, Transform parent = null, int scrapValue = 10) where T : GrabbableObject
    {
        var go = new GameObject(props.itemName);
        go.tag = "PhysicsProp";
        go.layer = 6;
        go.transform.SetParent(parent, false);
        go.transform.position = position;
        var collider = go.AddComponent<BoxCollider>();
        collider.size = new Vector3(0.5f, 0.5f, 0.5f);
        go.AddComponent<MeshRenderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
        go.AddComponent<AudioSource>();
        go.AddComponent<NetworkObject>().Spawn();
        T item = go.AddComponent<T>();
        item.itemProperties = props;
        item.scrapValue = scrapValue;
        bool aboard = parent != null && parent == StartOfRound.Instance.elevatorTransform;
        item.isInShipRoom = aboard;
        item.isInElevator = aboard;
        item.targetFloorPosition = go.transform.localPosition;
        return item;
    }

    /// <summary>Spawns the cruiser at a spot: a 4 x 3 x 6 m bounds box, its body collider and the two seat triggers.</summary>
    public static VehicleController SpawnCruiser(Vector3 position)
    {
        var go = new GameObject("CompanyCruiser");
        go.transform.position = position;
        go.AddComponent<NetworkObject>().Spawn();
        VehicleController car = go.AddComponent<VehicleController>();
        car.boundsCollider = Box("Bounds", go.transform, new Vector3(0f, 1.5f, 0f), new Vector3(4f, 3f, 6f), true);
        car.physicsCollider = Box("Body", go.transform, new Vector3(0f, 1f, 0f), new Vector3(3.6f, 2f, 5.6f), false);
        car.driverSeatTrigger = Box("DriverSeat", go.transform, new Vector3(-0.8f, 1f, 0f), Vector3.one, true).gameObject.AddComponent<InteractTrigger>();
        car.passengerSeatTrigger = Box("PassengerSeat", go.transform, new Vector3(0.8f, 1f, 0f), Vector3.one, true).gameObject.AddComponent<InteractTrigger>();
        return car;
    }

    /// <summary>Host: a client joins with its Steam id; it takes the first free slot.</summary>
    public static PlayerControllerB Join(ulong clientId, ulong steamId)
    {
        NetworkManager.Singleton.AddClient(clientId);
        foreach (PlayerControllerB p in StartOfRound.Instance.allPlayerScripts)
        {
            if (p.isPlayerControlled && p.actualClientId == clientId)
            {
                p.SendNewPlayerValuesServerRpc(steamId);
                return p;
            }
        }
        return null;
    }

    public static void Leave(ulong clientId)
    {
        NetworkManager.Singleton.RemoveClient(clientId);
    }

    private static void Seat(PlayerControllerB p, ulong clientId, string name)
    {
        p.isPlayerControlled = true;
        p.actualClientId = clientId;
        // Steam ids are made up as SteamIdBase plus the slot's playerClientId, so slot 1 gets
        // SteamIdBase + 1, whereas the game reads each id from Steam.
        p.playerSteamId = SteamIdBase + p.playerClientId;
        p.playerUsername = name;
        p.usernameBillboardText.text = name;
        p.NetworkObject.StandInReplicateOwner(clientId);
        StartOfRound.Instance.connectedPlayersAmount++;
    }

    private static PlayerControllerB NewPlayer(int slot, QuickMenuManager menu)
    {
        var go = new GameObject(slot == 0 ? "Player" : "Player (" + slot + ")");
        go.transform.position = new Vector3(-2f + slot, 0f, -1f);
        go.AddComponent<NetworkObject>().Spawn();
        PlayerControllerB p = go.AddComponent<PlayerControllerB>();
        p.playerClientId = (ulong)slot;
        p.playerUsername = "Player #" + slot;
        p.isInHangarShipRoom = true;
        p.isInElevator = true;
        p.quickMenuManager = menu;
        p.playerBodyAnimator = go.AddComponent<Animator>();
        p.playerCollider = Box("PlayerCollider", go.transform, new Vector3(0f, 1f, 0f), new Vector3(0.8f, 2f, 0.8f), false);
        p.playerCollider.gameObject.layer = 3;
        var cam = new GameObject("PlayerCamera");
        cam.transform.SetParent(go.transform, false);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        p.gameplayCamera = cam.AddComponent<Camera>();
        var holder = new GameObject("ItemHolder");
        holder.transform.SetParent(cam.transform, false);
        p.localItemHolder = holder.transform;
        var billboard = new GameObject("PlayerNameCanvas");
        billboard.transform.SetParent(go.transform, false);
        p.usernameBillboardText = billboard.AddComponent<TextMeshProUGUI>();
        var voice = new GameObject("PlayerVoice");
        voice.transform.SetParent(go.transform, false);
        voice.AddComponent<Dissonance.Integrations.Unity_NFGO.NfgoPlayer>();
        return p;
    }

    private static Collider Box(string name, Transform parent, Vector3 localCentre, Vector3 size, bool trigger)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localCentre;
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.isTrigger = trigger;
        return box;
    }
}
