// Stand-in for the game's cruiser (VehicleController) and interact triggers: plain vanilla behaviour, only what
// the plug-in uses; not the game's code.
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public class InteractTrigger : MonoBehaviour
{
    public bool interactable = true;
    public Transform lockedPlayer;
    public PlayerControllerB playerScriptInSpecialAnimation;
    public bool isPlayingSpecialAnimation;

    public void SetInteractTriggerNotInAnimation(int playerUsing)
    {
        isPlayingSpecialAnimation = false;
        interactable = true;
    }
}

public class VehicleController : NetworkBehaviour
{
    public Collider boundsCollider;
    public Collider physicsCollider;
    public PlayerControllerB currentDriver;
    public PlayerControllerB currentPassenger;
    public InteractTrigger driverSeatTrigger;
    public InteractTrigger passengerSeatTrigger;
    public float steeringAnimValue;
    public bool ignitionStarted;
    public bool carDestroyed;
    public bool magnetedToShip;
    private bool finishedMagneting;
    private Vector3 magnetTargetPosition;
    private Quaternion magnetTargetRotation = Quaternion.identity;

    /// <summary>Docked: the cruiser glides to its magnet target (local to the ship) and stays there.</summary>
    public void Update()
    {
        if (!magnetedToShip || StartOfRound.Instance == null) return;
        Transform ship = StartOfRound.Instance.elevatorTransform;
        Vector3 target = ship.TransformPoint(magnetTargetPosition);
        transform.position = Vector3.MoveTowards(transform.position, target, 10f * Time.deltaTime);
        transform.rotation = ship.rotation * magnetTargetRotation;
        if (!finishedMagneting && transform.position == target)
            finishedMagneting = true;
    }

    /// <summary>The ship's magnet takes the cruiser: it docks where it is now, relative to the ship.</summary>
    public void StartMagneting()
    {
        StartOfRound sor = StartOfRound.Instance;
        magnetTargetPosition = sor.elevatorTransform.InverseTransformPoint(transform.position);
        magnetTargetRotation = Quaternion.Inverse(sor.elevatorTransform.rotation) * transform.rotation;
        magnetedToShip = true;
        finishedMagneting = false;
        sor.attachedVehicle = this;
        CollectItemsInTruck();
    }

    /// <summary>Parents the items inside the cruiser to it, logging three lines per collider it sweeps.</summary>
    public void CollectItemsInTruck()
    {
        foreach (GrabbableObject item in Object.FindObjectsByType<GrabbableObject>(FindObjectsSortMode.None))
        {
            if (Vector3.Distance(item.transform.position, transform.position) > 25f) continue;
            Debug.Log("Collect items: checking " + item.name);
            bool inside = boundsCollider.bounds.Contains(item.transform.position);
            Debug.Log("Collect items: " + item.name + " inside truck: " + inside);
            if (inside && !item.isHeld) item.transform.SetParent(transform, true);
            Debug.Log("Collect items: " + item.name + " parent " + (item.transform.parent != null ? item.transform.parent.name : "none"));
        }
    }

    public void SetVehicleCollisionForPlayer(bool setEnabled, PlayerControllerB player)
    {
        Physics.IgnoreCollision(physicsCollider, player.playerCollider, !setEnabled);
    }

    public void CancelIgnitionAnimation()
    {
        ignitionStarted = false;
    }
}
