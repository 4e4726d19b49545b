// Stand-in for the game's bunker spider and its webs (plain vanilla behaviour, only what the plug-in uses): not the game's code.
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

// The spider; only its webs are stood in.
public class SandSpiderAI : NetworkBehaviour
{
    // Indexed by trapID; a removed web's slot stays (destroyed, so it compares equal to null).
    public List<SandSpiderWebTrap> webTraps = new List<SandSpiderWebTrap>();

    // Stand-in entry: the spider spins a web (vanilla strings it between two wall points).
    public SandSpiderWebTrap SpawnWeb()
    {
        SandSpiderWebTrap web = new GameObject("SpiderWeb").AddComponent<SandSpiderWebTrap>();
        web.trapID = webTraps.Count;
        webTraps.Add(web);
        return web;
    }

    // Vanilla (runs on every machine when a web is broken): frees the player it holds and destroys the web.
    public void RemoveWeb(int trapID)
    {
        if (trapID < 0 || trapID >= webTraps.Count || webTraps[trapID] == null) return;
        SandSpiderWebTrap web = webTraps[trapID];
        PlayerControllerB player = web.currentTrappedPlayer;
        if (player != null)
        {
            // Vanilla fault: the web slowed by 3.5 but this undoes by 2 (the player stays slowed), and it leaves
            // currentTrappedPlayer set, so the web's OnDestroy undoes the count a second time.
            player.isMovementHindered--;
            player.hinderedMultiplier /= 2f;
        }
        Object.Destroy(web.gameObject);
    }
}

public class SandSpiderWebTrap : MonoBehaviour
{
    public int trapID;
    public PlayerControllerB currentTrappedPlayer;

    // Stand-in for OnTriggerStay (the engine stand-in has no physics triggers): a player is in the web.
    // Vanilla slows only the local player, on his own machine.
    public void TrapPlayer(PlayerControllerB player)
    {
        if (player == null || player != GameNetworkManager.Instance.localPlayerController || currentTrappedPlayer != null) return;
        currentTrappedPlayer = player;
        player.isMovementHindered++;
        player.hinderedMultiplier *= 3.5f;
    }

    // Vanilla: a web destroyed while holding a player frees his hindrance count.
    private void OnDestroy()
    {
        if (currentTrappedPlayer != null)
        {
            currentTrappedPlayer.isMovementHindered--;
        }
    }
}
