using HarmonyLib;
using UnityEngine;

namespace SimpleOptimize.Features;

// Raises Unity's real and virtual voice limits to the configured values. It only ever raises; if Unity already
// has at least what is wanted, nothing is changed.
internal static class VoiceLimit
{
    internal static string Status { get; private set; } = "not applied";

    internal static void Apply()
    {
        try
        {
            if (!ModConfig.RaiseVoiceLimit.Value) { Status = "off"; return; }

            var cfg = AudioSettings.GetConfiguration();
            // Real voices are kept within 32..255.
            int wantReal = Mathf.Clamp(ModConfig.RealVoices.Value, 32, 255);
            // Virtual voices are never below the real count and at most 4095; e.g. real 64,
            // virtual 32 gives virtual 64.
            int wantVirtual = Mathf.Clamp(Mathf.Max(ModConfig.VirtualVoices.Value, wantReal), wantReal, 4095);

            int curReal = cfg.numRealVoices;
            int curVirtual = cfg.numVirtualVoices;

            // Never lower anything here. If Unity already has what we want, there is nothing to do.
            if (curReal >= wantReal && curVirtual >= wantVirtual)
            {
                Status = $"already {curReal}/{curVirtual}";
                Plugin.Logger.LogInfo($"[Audio] voice limit already {curReal} real / {curVirtual} virtual; left alone.");
                return;
            }

            // Each value takes the larger of current and wanted, so a setting already above the
            // target stays.
            cfg.numRealVoices = Mathf.Max(curReal, wantReal);
            cfg.numVirtualVoices = Mathf.Max(curVirtual, wantVirtual);
            bool ok = AudioSettings.Reset(cfg);

            // Reads back the configuration because Reset can refuse, and the status should show
            // what is really in effect.
            var now = AudioSettings.GetConfiguration();
            Status = $"{now.numRealVoices}/{now.numVirtualVoices} (was {curReal}/{curVirtual})";
            if (ok)
                Plugin.Logger.LogInfo($"[Audio] voice limit raised: {curReal} -> {now.numRealVoices} real, {curVirtual} -> {now.numVirtualVoices} virtual.");
            else
                Plugin.Logger.LogWarning($"[Audio] AudioSettings.Reset refused the new voice limit; still {now.numRealVoices}/{now.numVirtualVoices}.");
        }
        catch (System.Exception ex) { Status = "failed"; Plugin.Logger.LogError($"[Audio] {ex}"); }
    }
}
