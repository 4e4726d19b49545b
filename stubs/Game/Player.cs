// Stand-in for the game's player controller (GameNetcodeStuff.PlayerControllerB) and quick menu: plain vanilla
// behaviour, only what the plug-in uses; not the game's code.
using System.Collections;
using System.Linq;
using System.Text.RegularExpressions;
using Dissonance;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

public class QuickMenuManager : MonoBehaviour
{
    public bool isMenuOpen;
    /// <summary>The names shown in the pause menu's player list, by player slot.</summary>
    public string[] playerListNames = new string[4];

    public void AddUserToPlayerList(ulong steamId, string playerName, int playerObjectId)
    {
        if (playerObjectId >= 0 && playerObjectId < playerListNames.Length)
            playerListNames[playerObjectId] = playerName;
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public ulong playerSteamId;
        public ulong playerClientId;
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public bool isHostPlayerObject;
        public bool isTestingPlayer;
        public bool isInHangarShipRoom;
        public bool isInElevator;
        public float drunkness;
        public float hinderedMultiplier = 1f;
        public int isMovementHindered;

        public TextMeshProUGUI usernameBillboardText;
        public QuickMenuManager quickMenuManager;
        public Camera gameplayCamera;
        public Transform localItemHolder;
        public Collider playerCollider;
        public Animator playerBodyAnimator;
        public Transform physicsParent;
        public Transform overridePhysicsParent;
        public bool inVehicleAnimation;
        public InteractTrigger currentTriggerInAnimationWith;
        public EnemyAI inAnimationWithEnemy;
        public PlayerControllerB spectatedPlayerScript;

        public VoicePlayerState voicePlayerState;
        public AudioSource currentVoiceChatAudioSource;
        public PlayerVoiceIngameSettings currentVoiceChatIngameSettings;

        public GrabbableObject[] ItemSlots = new GrabbableObject[4];
        public int currentItemSlot;
        public GrabbableObject currentlyHeldObjectServer;
        public bool isHoldingObject;
        public bool twoHanded;
        public bool isGrabbingObjectAnimation;
        public bool grabbedObjectValidated;
        public float grabObjectAnimationTime;
        public Coroutine grabObjectCoroutine;
        public bool throwingObject;
        public bool activatingItem;
        public bool waitingToDropItem;
        public float timeSinceSwitchingSlots = 1f;
        public float grabDistance = 3f;
        public int interactableObjectsMask = (1 << 6) | (1 << 9);
        public bool jetpackControls;
        public bool disablingJetpackControls;
        public bool isTypingChat;
        public bool inTerminalMenu;
        public bool inSpecialMenu;
        public bool inSpecialInteractAnimation;
        public bool IsInspectingItem;

        public void Update()
        {
            timeSinceSwitchingSlots += Time.deltaTime;
        }

        public string NoPunctuation(string input)
        {
            return new string(input.Where(c => !char.IsPunctuation(c)).ToArray());
        }

        /// <summary>A joiner tells the server its Steam id; the server sends every slot's id to everyone.</summary>
        public void SendNewPlayerValuesServerRpc(ulong newPlayerSteamId)
        {
            playerSteamId = newPlayerSteamId;
            PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
            // The client RPC is a plain call here, so only this instance applies the ids rather
            // than every connected client.
            SendNewPlayerValuesClientRpc(all.Select(p => p.playerSteamId).ToArray());
        }

        /// <summary>
        /// Every client learns each slot's Steam id and looks the name up in its own Steam; a name Steam does not
        /// know yet shows as "unknown". The monitor's entries are renamed by slot number.
        /// </summary>
        public void SendNewPlayerValuesClientRpc(ulong[] playerSteamIds)
        {
            StartOfRound sor = StartOfRound.Instance;
            for (int i = 0; i < playerSteamIds.Length && i < sor.allPlayerScripts.Length; i++)
            {
                PlayerControllerB p = sor.allPlayerScripts[i];
                if (playerSteamIds[i] == 0 || !(p.isPlayerControlled || p.isPlayerDead)) continue;
                p.playerSteamId = playerSteamIds[i];
                string name = NoPunctuation(new Steamworks.Friend(playerSteamIds[i]).Name);
                name = Regex.Replace(name, @"[^\w\._]", "");
                if (name.Length == 0) name = "Nameless";
                p.playerUsername = name;
                if (p.usernameBillboardText != null) p.usernameBillboardText.text = name;
                if (quickMenuManager != null) quickMenuManager.AddUserToPlayerList(p.playerSteamId, name, i);
                if (sor.mapScreen != null && i < sor.mapScreen.radarTargets.Count)
                    sor.mapScreen.radarTargets[i].name = name;
            }
        }

        public void TeleportPlayer(Vector3 pos, bool withRotation = false, float rot = 0f, bool allowInteractTrigger = false, bool enableController = true)
        {
            // Only the position moves in this stub: the rotation and the other arguments are
            // ignored, whereas the game also turns the player when withRotation is set.
            transform.position = pos;
        }

        /// <summary>deathAnimation 1: the head comes off, and the body's blood emitter is left on the head's emptied mesh.</summary>
        public void KillPlayer(Vector3 bodyVelocity, bool spawnBody = true, int deathAnimation = 0)
        {
            if (isPlayerDead) return;
            isPlayerDead = true;
            isPlayerControlled = false;
            // The stub only flags the death and spawns the body, whereas the game also drops every
            // held item and sends the death to the other players.
            if (spawnBody) DeadBodyInfo.Spawn(this, deathAnimation == 1);
        }

        public void SpectateNextPlayer()
        {
            PlayerControllerB[] all = StartOfRound.Instance.allPlayerScripts;
            int start = spectatedPlayerScript != null ? System.Array.IndexOf(all, spectatedPlayerScript) : -1;
            for (int n = 1; n <= all.Length; n++)
            {
                PlayerControllerB p = all[(start + n + all.Length) % all.Length];
                if (p != this && p.isPlayerControlled && !p.isPlayerDead) { spectatedPlayerScript = p; return; }
            }
        }

        // ---- input handlers ----

        public void Interact_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || isPlayerDead) return;
            if (timeSinceSwitchingSlots < 0.2f || isGrabbingObjectAnimation || throwingObject) return;
            BeginGrabObject();
        }

        public void Discard_performed(InputAction.CallbackContext context)
        {
            if (!context.performed) return;
            if (timeSinceSwitchingSlots < 0.2f || isGrabbingObjectAnimation || throwingObject) return;
            if (isHoldingObject && currentlyHeldObjectServer != null)
                StartCoroutine(waitToEndOfFrameToDiscard());
        }

        public void ScrollMouse_performed(InputAction.CallbackContext context)
        {
            float num = context.ReadValue<float>();
            if (num == 0f || twoHanded) return;
            if (timeSinceSwitchingSlots < 0.3f || isGrabbingObjectAnimation || throwingObject) return;
            SwitchToItemSlot(NextItemSlot(num > 0f), null);
            SwitchItemSlotsServerRpc(num > 0f);
            timeSinceSwitchingSlots = 0f;
        }

        public void UseUtilitySlot_performed(InputAction.CallbackContext context)
        {
            if (!context.performed || twoHanded) return;
            if (timeSinceSwitchingSlots < 0.3f || isGrabbingObjectAnimation || throwingObject) return;
            int slot = currentItemSlot == 50 ? Mathf.Max(FirstEmptyItemSlot(null), 0) : 50;
            SwitchToItemSlot(slot, null);
            SwitchToSlotServerRpc(slot);
            timeSinceSwitchingSlots = 0f;
        }

        // ---- grabbing ----

        /// <summary>Grabs the item under the crosshair: the server validates it, then the grab animation plays.</summary>
        public void BeginGrabObject()
        {
            Transform cam = gameplayCamera.transform;
            if (!Physics.Raycast(new Ray(cam.position, cam.forward), out RaycastHit hit, grabDistance, interactableObjectsMask)) return;
            GrabbableObject item = hit.collider.GetComponent<GrabbableObject>();
            if (item == null || item.isHeld || item.isPocketed || item.deactivated) return;
            if (!GameNetworkManager.Instance.gameHasStarted && !item.itemProperties.canBeGrabbedBeforeGameStart) return;
            if (FirstEmptyItemSlot(null) == -1) return;
            isGrabbingObjectAnimation = true;
            grabbedObjectValidated = false;
            grabObjectAnimationTime = item.itemProperties.grabAnimationTime;
            GrabObjectServerRpc(item.NetworkObject);
            grabObjectCoroutine = StartCoroutine(GrabObject());
        }

        public void GrabObjectServerRpc(NetworkObjectReference grabbedObject)
        {
            // This server accepts every grab, whereas the game's server checks the object first
            // and can answer with grabValidated false.
            GrabObjectClientRpc(true, grabbedObject);
        }

        public void GrabObjectClientRpc(bool grabValidated, NetworkObjectReference grabbedObject)
        {
            if (!grabValidated || !grabbedObject.TryGet(out NetworkObject no)) return;
            GrabbableObject item = no.GetComponent<GrabbableObject>();
            int slot = ItemSlots[currentItemSlot] == null ? currentItemSlot : FirstEmptyItemSlot(null);
            ItemSlots[slot] = item;
            SwitchToItemSlot(slot, item);
            item.isHeld = true;
            item.heldByPlayerOnServer = true;
            item.playerHeldBy = this;
            item.transform.SetParent(localItemHolder, false);
            item.transform.localPosition = Vector3.zero;
            twoHanded = item.itemProperties.twoHanded;
            grabbedObjectValidated = true;
        }

        private IEnumerator GrabObject()
        {
            float started = Time.time;
            while (Time.time - started < grabObjectAnimationTime) yield return null;
            isGrabbingObjectAnimation = false;
        }

        // ---- slots ----

        public int FirstEmptyItemSlot(GrabbableObject ignore)
        {
            for (int i = 0; i < ItemSlots.Length; i++)
                if (ItemSlots[i] == null || ItemSlots[i] == ignore) return i;
            return -1;
        }

        public int NextItemSlot(bool forward)
        {
            int slot = currentItemSlot == 50 ? 0 : currentItemSlot;
            return (slot + (forward ? 1 : ItemSlots.Length - 1)) % ItemSlots.Length;
        }

        public void SwitchToItemSlot(int slot, GrabbableObject fillSlotWithItem = null)
        {
            if (currentlyHeldObjectServer != null && currentlyHeldObjectServer != fillSlotWithItem)
                currentlyHeldObjectServer.isPocketed = true;
            currentItemSlot = slot;
            GrabbableObject now = slot >= 0 && slot < ItemSlots.Length ? ItemSlots[slot] : null;
            currentlyHeldObjectServer = now;
            isHoldingObject = now != null;
            twoHanded = now != null && now.itemProperties.twoHanded;
            if (now != null) now.isPocketed = false;
        }

        /// <summary>
        /// Both slot RPCs do nothing here, so no other player sees the switch, whereas in the game
        /// they pass the change on to the other clients.
        /// </summary>
        public void SwitchToSlotServerRpc(int slot) { }

        public void SwitchItemSlotsServerRpc(bool forward) { }

        // ---- dropping ----

        public IEnumerator waitToEndOfFrameToDiscard()
        {
            yield return new WaitForEndOfFrame();
            DiscardHeldObject();
        }

        /// <summary>
        /// Drops the held item where the player stands: aboard the ship it becomes the ship's child, in the cruiser
        /// the cruiser's; then it falls to the floor. The server's answer clears throwingObject.
        /// </summary>
        public void DiscardHeldObject()
        {
            GrabbableObject item = currentlyHeldObjectServer;
            if (item == null) return;
            throwingObject = true;
            VehicleController vehicle = physicsParent != null ? physicsParent.GetComponentInParent<VehicleController>() : null;
            Transform parent = vehicle != null ? vehicle.transform
                : isInHangarShipRoom ? StartOfRound.Instance.elevatorTransform : null;
            Vector3 at = transform.position;
            Vector3 floor = new Vector3(at.x, parent != null ? parent.position.y : 0f, at.z);
            ThrowObjectServerRpc(item.NetworkObject, isInElevator, isInHangarShipRoom, parent, floor);
        }

        public void ThrowObjectServerRpc(NetworkObjectReference grabbedObject, bool droppedInElevator, bool droppedInShipRoom, Transform parent, Vector3 targetFloorPosition)
        {
            ThrowObjectClientRpc(droppedInElevator, droppedInShipRoom, parent, targetFloorPosition, grabbedObject);
        }

        public void ThrowObjectClientRpc(bool droppedInElevator, bool droppedInShipRoom, Transform parent, Vector3 targetFloorPosition, NetworkObjectReference grabbedObject)
        {
            if (!grabbedObject.TryGet(out NetworkObject no) || no.GetComponent<GrabbableObject>() != currentlyHeldObjectServer)
            {
                Debug.LogError("ThrowObjectClientRpc called for an object which is not the same as currentlyHeldObjectServer which is "
                    + currentlyHeldObjectServer + ", on player #" + playerClientId + ".");
                return;
            }
            GrabbableObject item = currentlyHeldObjectServer;
            Vector3 from = item.transform.position;
            item.transform.SetParent(parent, true);
            item.transform.position = from;
            item.isHeld = false;
            item.heldByPlayerOnServer = false;
            item.playerHeldBy = null;
            item.isInElevator = droppedInElevator;
            item.isInShipRoom = droppedInShipRoom;
            item.FallToGround(parent != null ? parent.InverseTransformPoint(targetFloorPosition) : targetFloorPosition);
            ItemSlots[currentItemSlot] = null;
            currentlyHeldObjectServer = null;
            isHoldingObject = false;
            twoHanded = false;
            throwingObject = false;
        }
    }
}
