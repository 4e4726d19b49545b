/*
 * Turns off particle systems whose shape module emits from a missing or degenerate mesh. Dead-body
 * start, body mesh changes and level generation call Sweep. Sweep runs at most once per two
 * seconds, and calls inside that window start one delayed SweepLater coroutine on the shared
 * runner. Each offender found is stopped and remembered, so later sweeps skip it.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using SimpleOptimize.Core;
using UnityEngine;

namespace SimpleOptimize.Features;

// Particle systems whose shape emits from a missing or zero-area mesh make the engine log errors every frame.
// A throttled sweep finds them and turns their emission off.
internal static class ZeroAreaParticleFix
{
    /// <summary>
    /// Destroyed entries are pruned at the start of each real sweep.
    /// </summary>
    private static readonly HashSet<ParticleSystem> _disabled = new();
    /// <summary>
    /// Starting at -99 makes the first wait negative, e.g. 2 - (0 + 99) = -97, so the first sweep
    /// runs at once.
    /// </summary>
    private static float _lastSweep = -99f;

    /// <summary>
    /// A sweep is already waiting for the window's end.
    /// </summary>
    private static bool _deferred;

    internal static int DisabledCount => _disabled.Count;

    // A mesh with no vertices or no extent counts as empty.
    private static bool MeshUnusable(Mesh m)
    {
        if (m == null || m.vertexCount == 0) return true;
        // A mesh whose bounds diagonal is under 1e-4 (squared size under 1e-8) counts as empty
        // even when it has vertices.
        return m.bounds.size.sqrMagnitude < 1e-8f;
    }

    private static bool EmitsFromEmptyMesh(ParticleSystem ps)
    {
        var shape = ps.shape;
        if (!shape.enabled) return false;
        switch (shape.shapeType)
        {
            case ParticleSystemShapeType.Mesh: return MeshUnusable(shape.mesh);
            case ParticleSystemShapeType.MeshRenderer:
                var mr = shape.meshRenderer;
                // For this shape type the mesh comes from the renderer's MeshFilter, so a missing
                // renderer or filter counts as empty.
                if (mr == null) return true;
                var mf = mr.GetComponent<MeshFilter>();
                return MeshUnusable(mf != null ? mf.sharedMesh : null);
            case ParticleSystemShapeType.SkinnedMeshRenderer:
                var smr = shape.skinnedMeshRenderer;
                return smr == null || MeshUnusable(smr.sharedMesh);
        }
        return false;
    }

    private static string PathOf(Transform t)
    {
        string p = t.name;
        for (var parent = t.parent; parent != null; parent = parent.parent) p = parent.name + "/" + p;
        return p;
    }

    internal static void Sweep(string reason)
    {
        try
        {
            if (!ModConfig.FixZeroAreaParticleSpam.Value) return;
            // At most one sweep every 2 seconds; triggers inside that window are deferred to one
            // sweep when it ends.
            float wait = 2f - (Time.realtimeSinceStartup - _lastSweep);
            // Example: last sweep at 10.0 and a call at 10.5 give a wait of 1.5, so one sweep is
            // queued for 12.0.
            if (wait > 0f)
            {
                // Only the first deferred trigger's reason is kept, and the flag blocks further
                // coroutines until SweepLater clears it.
                if (!_deferred) CoroutineRunner.Instance.StartCoroutine(SweepLater(wait, reason));
                _deferred = true;
                return;
            }
            _lastSweep = Time.realtimeSinceStartup;
            _disabled.RemoveWhere(p => p == null);

            int n = 0;
            foreach (var ps in Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (ps == null || _disabled.Contains(ps) || !EmitsFromEmptyMesh(ps)) continue;
                var emission = ps.emission;
                emission.enabled = false;
                // StopEmitting lets live particles finish, and true also stops child systems.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _disabled.Add(ps);
                n++;
                Plugin.Logger.LogInfo($"[ParticleFix] \"{PathOf(ps.transform)}\" emits from an empty mesh; " +
                    $"emission off (was warning every frame). Trigger: {reason}.");
            }
            if (n > 0) Plugin.Logger.LogInfo($"[ParticleFix] stopped {n} zero-area emitter(s); {_disabled.Count} total this session.");
        }
        catch (System.Exception ex) { Plugin.Logger.LogError($"[ZeroAreaParticleFix.Sweep] {ex}"); }
    }

    private static IEnumerator SweepLater(float wait, string reason)
    {
        yield return new WaitForSecondsRealtime(wait);
        // Cleared before the call so that Sweep can defer again if the window has not quite
        // passed.
        _deferred = false;
        Sweep(reason);
    }

    [HarmonyPatch(typeof(DeadBodyInfo), "Start")]
    private static class BodySpawnPatch
    {
        [HarmonyPostfix] private static void Postfix() => Sweep("body spawned");
    }

    [HarmonyPatch(typeof(DeadBodyInfo), "ChangeMesh")]
    private static class BodyMeshPatch
    {
        [HarmonyPostfix] private static void Postfix() => Sweep("body mesh changed");
    }

    [HarmonyPatch(typeof(RoundManager), nameof(RoundManager.FinishGeneratingNewLevelClientRpc))]
    private static class LevelReadyPatch
    {
        [HarmonyPostfix] private static void Postfix() => Sweep("level ready");
    }
}
