// Stand-in for smaller game classes (cadaver growth, dead body, voice object): plain vanilla behaviour, only what
// the plug-in uses; not the game's code.
using System.Collections.Generic;
using Dissonance;
using Dissonance.Audio.Playback;
using GameNetcodeStuff;
using UnityEngine;

/// <summary>The cadaver growth's plants, which the weed killer kills.</summary>
public class CadaverGrowthAI : EnemyAI
{
    public List<Vector3> plantPositions = new List<Vector3>();
    public List<int> plantTiles = new List<int>();

    /// <summary>Kills every plant near a spot; vanilla logs a handful of debug lines per plant.</summary>
    public void KillPlantsNear(Vector3 pos, float radius)
    {
        Debug.Log("Checking nearby cadaver plant at " + pos);
        List<Vector3> near = plantPositions.FindAll(p => Vector3.Distance(p, pos) <= radius);
        Debug.Log(near.Count + " cadaver plants found at pos " + pos);
        foreach (Vector3 plant in near)
        {
            Debug.Log("Got nearby cadaver plant " + plant);
            RemoveWeedFromTile(plantPositions.IndexOf(plant));
            DestroyPlantAtPosition(plant);
        }
    }

    public void RemoveWeedFromTile(int tile)
    {
        Debug.Log("moldPositions[" + tile + "] setting to -1: " + plantTiles[tile]);
        plantTiles[tile] = -1;
    }

    /// <summary>Vanilla fault: after removing the plant it reads the tile list past its end, throwing on every kill.</summary>
    public void DestroyPlantAtPosition(Vector3 pos)
    {
        int i = plantPositions.IndexOf(pos);
        Debug.Log("Destroying: planttype 0 at " + pos);
        plantPositions.RemoveAt(i);
        plantTiles.RemoveAt(i);
        Debug.Log("planttype: 0 tile " + plantTiles[plantTiles.Count]);
    }
}

/// <summary>A dead player's body, with its blood emitter.</summary>
public class DeadBodyInfo : MonoBehaviour
{
    public PlayerControllerB playerScript;
    public SkinnedMeshRenderer bodyRenderer;
    public ParticleSystem bloodParticle;

    public static DeadBodyInfo Spawn(PlayerControllerB player, bool headRemoved)
    {
        var go = new GameObject("PlayerRagdoll(" + player.playerUsername + ")");
        go.transform.position = player.transform.position;
        DeadBodyInfo body = go.AddComponent<DeadBodyInfo>();
        body.playerScript = player;
        body.bodyRenderer = go.AddComponent<SkinnedMeshRenderer>();
        body.bodyRenderer.sharedMesh = new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.right } };
        var head = new GameObject("Head");
        head.transform.SetParent(go.transform, false);
        SkinnedMeshRenderer headRenderer = head.AddComponent<SkinnedMeshRenderer>();
        headRenderer.sharedMesh = headRemoved ? new Mesh() : new Mesh { vertices = new[] { Vector3.zero, Vector3.up, Vector3.forward } };
        var blood = new GameObject("BloodParticle");
        blood.transform.SetParent(head.transform, false);
        body.bloodParticle = blood.AddComponent<ParticleSystem>();
        var shape = body.bloodParticle.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.SkinnedMeshRenderer;
        shape.skinnedMeshRenderer = headRenderer;
        return body;
    }

    private void Start()
    {
        bloodParticle.Play();
    }

    public void ChangeMesh(Mesh changeMesh)
    {
        bodyRenderer.sharedMesh = changeMesh;
    }
}

/// <summary>A pooled voice object that plays one Dissonance player.</summary>
public class PlayerVoiceIngameSettings : MonoBehaviour
{
    public VoicePlayback _playbackComponent;
    public VoicePlayerState _playerState;

    public void FindPlayerIfNull()
    {
        if (_playerState != null || _playbackComponent == null) return;
        DissonanceComms comms = Object.FindObjectOfType<DissonanceComms>();
        if (comms != null) _playerState = comms.FindPlayer(_playbackComponent.PlayerName);
    }
}
