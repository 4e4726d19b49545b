// Stand-in for the game's items (GrabbableObject, spray can, belt bag, deposit desk, cargo dropship): plain
// vanilla behaviour, only what the plug-in uses; not the game's code.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld;
    public bool isPocketed;
    public bool isHeldByEnemy;
    public bool heldByPlayerOnServer;
    public bool deactivated;
    public PlayerControllerB playerHeldBy;
    public bool isInShipRoom;
    public bool isInElevator;
    public float fallTime = 1f;
    public bool hasHitGround = true;
    public bool reachedFloorTarget = true;
    /// <summary>Start and end of a fall, in the item's parent's space (local position).</summary>
    public Vector3 startFallingPosition;
    public Vector3 targetFloorPosition;
    /// <summary>Stand-in: how many times Update ran.</summary>
    public int updateCount;

    public virtual void Start() { }

    /// <summary>Vanilla per-frame work: a dropped item falls to its floor target over a second.</summary>
    public virtual void Update()
    {
        updateCount++;
        if (isHeld || isHeldByEnemy || fallTime >= 1f) return;
        fallTime = Mathf.Clamp01(fallTime + Time.deltaTime);
        transform.localPosition = Vector3.Lerp(startFallingPosition, targetFloorPosition, fallTime);
        if (fallTime >= 1f)
        {
            reachedFloorTarget = true;
            hasHitGround = true;
        }
    }

    public virtual void LateUpdate() { }

    /// <summary>Starts a fall from where the item is to the given floor spot (local to its parent).</summary>
    public void FallToGround(Vector3 floor)
    {
        startFallingPosition = transform.localPosition;
        targetFloorPosition = floor;
        fallTime = 0f;
        reachedFloorTarget = false;
        hasHitGround = false;
    }
}

public class SprayPaintItem : GrabbableObject
{
    public bool isWeedKillerSprayBottle;
    public bool isSpraying;
    public Material[] sprayCanMats;
    public Material[] particleMats;
    public int sprayCanMatsIndex;
    public ParticleSystem sprayParticle;
    public ParticleSystem sprayCanNeedsShakingParticle;
    /// <summary>Weed being killed: index into RoundManager.weedPlants, and a tile (-1 = none).</summary>
    public (int, int) killingWeed = (-1, -1);
    public (int, int, int) killingCadaverPlant = (-1, -1, -1);
    public float killProgress;
    /// <summary>Stand-in: the material of the last decal this can sprayed.</summary>
    public Material lastDecalMaterial;

    /// <summary>Vanilla rolls the can's colour from the map seed.</summary>
    public override void Start()
    {
        if (isWeedKillerSprayBottle || sprayCanMats == null || sprayCanMats.Length == 0) return;
        sprayCanMatsIndex = new System.Random(StartOfRound.Instance.randomMapSeed + (int)NetworkObjectId).Next(0, sprayCanMats.Length);
        if (particleMats != null && sprayParticle != null)
            sprayParticle.GetComponent<Renderer>().material = particleMats[sprayCanMatsIndex];
    }

    public void AddSprayPaintLocal(Vector3 sprayPos, Vector3 sprayRot)
    {
        lastDecalMaterial = sprayCanMats[sprayCanMatsIndex];
    }

    /// <summary>
    /// The weed killer works on its cached target every frame; once the weed is gone from the list the cached
    /// index is stale and this throws every frame (the vanilla fault).
    /// </summary>
    public override void LateUpdate()
    {
        if (!isWeedKillerSprayBottle || !isSpraying || killingWeed.Item1 == -1) return;
        List<GameObject> weeds = RoundManager.Instance.weedPlants;
        GameObject weed = weeds[killingWeed.Item1];
        killProgress += Time.deltaTime;
        if (killProgress < 1f) return;
        weeds.RemoveAt(killingWeed.Item1);
        Object.Destroy(weed);
        killProgress = 0f;
        killingWeed = (-1, -1);
    }
}

public class BeltBagItem : GrabbableObject
{
    public List<GrabbableObject> objectsInBag = new List<GrabbableObject>();

    /// <summary>Vanilla parks a bagged item far below the map, unparented.</summary>
    public void PutObjectInBagLocalClient(GrabbableObject gObject)
    {
        objectsInBag.Add(gObject);
        gObject.transform.SetParent(null, true);
        gObject.transform.position = new Vector3(0f, -1000f, 0f);
    }

    /// <summary>Takes an item out onto the floor (ship's floor when aboard).</summary>
    public void RemoveFromBagLocalClient(NetworkObjectReference objectRef, Vector3 targetFloorPosition)
    {
        if (!objectRef.TryGet(out NetworkObject no)) return;
        GrabbableObject item = no.GetComponent<GrabbableObject>();
        objectsInBag.Remove(item);
        Transform parent = item.isInShipRoom || item.isInElevator ? StartOfRound.Instance.elevatorTransform : null;
        Place(item, parent, targetFloorPosition);
    }

    /// <summary>Takes an item out onto a moving floor (the cruiser).</summary>
    public void RemoveFromBagLocalClientNonElevatorParent(NetworkObjectReference objectRef, Vector3 targetFloorPosition, NetworkObjectReference parentObjectTo)
    {
        if (!objectRef.TryGet(out NetworkObject no)) return;
        GrabbableObject item = no.GetComponent<GrabbableObject>();
        objectsInBag.Remove(item);
        Place(item, parentObjectTo.TryGet(out NetworkObject p) ? p.transform : null, targetFloorPosition);
    }

    private static void Place(GrabbableObject item, Transform parent, Vector3 worldFloor)
    {
        item.transform.SetParent(parent, true);
        item.transform.position = worldFloor;
        item.FallToGround(parent != null ? parent.InverseTransformPoint(worldFloor) : worldFloor);
    }
}

public class DepositItemsDesk : NetworkBehaviour
{
    public Collider triggerCollider;

    public void PlaceItemOnCounter(PlayerControllerB playerWhoTriggered)
    {
        playerWhoTriggered.DiscardHeldObject();
    }
}

/// <summary>The cargo dropship that delivers what was ordered at the terminal.</summary>
public class ItemDropship : NetworkBehaviour
{
    public float shipTimer;
    public bool deliveringOrder;
    public bool shipLanded;
    public bool shipDoorsOpened;
    public List<int> itemsToDeliver = new List<int>();
    public Animator shipAnimator;
    private Terminal terminalScript;

    private void Start()
    {
        terminalScript = Object.FindObjectOfType<Terminal>();
    }

    public void Update()
    {
        if (!IsServer) return;
        if (!deliveringOrder)
        {
            if (terminalScript.orderedItemsFromTerminal.Count == 0) return;
            shipTimer += Time.deltaTime;
            if (shipTimer > 40f) LandShipOnServer();
            return;
        }
        if (!shipLanded) return;
        shipTimer += Time.deltaTime;
        if (shipTimer > 30f) ShipLeave();
    }

    public void LandShipOnServer()
    {
        itemsToDeliver.AddRange(terminalScript.orderedItemsFromTerminal);
        terminalScript.orderedItemsFromTerminal.Clear();
        deliveringOrder = true;
        shipLanded = true;
        shipDoorsOpened = false;
        shipTimer = 0f;
        shipAnimator.SetBool("landing", true);
    }

    /// <summary>A player opens the landed dropship: the delivered items drop out.</summary>
    public void OpenShipDoorsOnServer()
    {
        if (!shipLanded || shipDoorsOpened) return;
        shipDoorsOpened = true;
        Debug.Log("Delivered " + itemsToDeliver.Count + " item(s).");
        itemsToDeliver.Clear();
    }

    public void ShipLeave()
    {
        if (!shipDoorsOpened && itemsToDeliver.Count > 0)
        {
            HUDManager.Instance.AddChatMessage("Items missed! The vehicle returned with your purchased items. Our delivery fee cannot be refunded.");
            itemsToDeliver.Clear();
        }
        shipLanded = false;
        deliveringOrder = false;
        shipTimer = 0f;
        shipAnimator.SetBool("landing", false);
    }
}
