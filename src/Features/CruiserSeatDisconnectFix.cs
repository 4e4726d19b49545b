using System.Linq;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace SimpleOptimize.Features;

/// <summary>
/// Frees a vehicle seat held by a player who disconnected.
///
/// This postfixes StartOfRound.OnPlayerDC and, for every vehicle, clears the driver and
/// passenger slots and seat triggers the leaving player still holds, restores their vehicle
/// collision, and hands ownership of the vehicle back to the host when its owner is the
/// leaver or no longer connected. It never touches the local player.
/// </summary>
[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC))]
internal static class CruiserSeatDisconnectFix
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance, int playerObjectNumber, ulong clientId)
    {
        try
        {
            if (!ModConfig.FixCruiserSeatDisconnect.Value)
                return;
            // The index comes from the network, so it is bounds-checked before the array is read.
            if (__instance.allPlayerScripts == null
                || playerObjectNumber < 0
                || playerObjectNumber >= __instance.allPlayerScripts.Length)
                return;

            var player = __instance.allPlayerScripts[playerObjectNumber];
            // The local player is skipped, so the local machine's own seat state is left to the
            // game.
            if (player == null || player == GameNetworkManager.Instance?.localPlayerController)
                return;

            foreach (var vehicle in Object.FindObjectsByType<VehicleController>(FindObjectsSortMode.None))
                Free(vehicle, player, playerObjectNumber, clientId);
        }
        catch (System.Exception ex)
        {
            Plugin.Logger.LogError($"[CruiserSeatDC] {ex}");
        }
    }

    private static void Free(VehicleController v, PlayerControllerB p, int idx, ulong clientId)
    {
        if (v == null)
            return;

        string freed = "";

        if (v.currentDriver == p)
        {
            // May throw when the leaver's animation state is already gone; the seat is cleared
            // either way.
            try { v.CancelIgnitionAnimation(); } catch { }
            v.currentDriver = null;
            v.steeringAnimValue = 0f;
            freed += " driver seat";
        }
        if (v.currentPassenger == p)
        {
            v.currentPassenger = null;
            // The passenger trigger is made usable again, so a new passenger can sit.
            if (v.passengerSeatTrigger != null)
                v.passengerSeatTrigger.interactable = true;
            freed += " passenger seat";
        }

        if (Release(v.driverSeatTrigger, p, idx))
            freed += " driver trigger";
        if (Release(v.passengerSeatTrigger, p, idx))
            freed += " passenger trigger";

        // Reset on every vehicle, even ones the player never used, so a stuck animation flag
        // cannot survive the disconnect.
        p.inVehicleAnimation = false;
        try { v.SetVehicleCollisionForPlayer(true, p); } catch { }

        // Give the vehicle back to the host when its owner is the leaver or no longer connected.
        var nm = NetworkManager.Singleton;
        var owner = v.NetworkObject;
        // Only the server may change ownership; a host-owned vehicle is left alone.
        if (nm != null && nm.IsServer && owner != null && owner.IsSpawned
            && owner.OwnerClientId != NetworkManager.ServerClientId
            && (owner.OwnerClientId == clientId
                || !nm.ConnectedClientsIds.Contains(owner.OwnerClientId)))
        {
            owner.ChangeOwnership(NetworkManager.ServerClientId);
            freed += " ownership->host";
        }

        if (freed.Length > 0)
            Plugin.Logger.LogInfo(
                $"[CruiserSeatDC] {p.playerUsername} left the cruiser by disconnecting: freed{freed}.");
    }

    private static bool Release(InteractTrigger t, PlayerControllerB p, int idx)
    {
        if (t == null)
            return false;

        // A trigger counts as held if any of the three links to the player remains.
        bool heldBy =
            t.lockedPlayer == p.transform
            || t.playerScriptInSpecialAnimation == p
            || (t.isPlayingSpecialAnimation && p.currentTriggerInAnimationWith == t);
        if (!heldBy)
            return false;

        // Only links that point at this player are cleared, so another player's hold on the same
        // trigger is kept.
        if (t.lockedPlayer == p.transform) t.lockedPlayer = null;
        if (t.playerScriptInSpecialAnimation == p) t.playerScriptInSpecialAnimation = null;
        // idx is the leaver's player slot, passed as the player-number argument of
        // SetInteractTriggerNotInAnimation.
        t.SetInteractTriggerNotInAnimation(idx);
        return true;
    }
}
