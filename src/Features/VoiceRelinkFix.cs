using System;
using System.Collections;
using System.Collections.Generic;
using Dissonance.Integrations.Unity_NFGO;
using GameNetcodeStuff;
using HarmonyLib;
using SimpleOptimize.Core;
using UnityEngine;

namespace SimpleOptimize.Features;

// Dissonance can leave a player slot linked to a previous player's voice objects, for instance after someone leaves
// and another player takes the slot. The remote slots' voice links are checked a few times after joins, leaves,
// deaths and spectate switches, and every few seconds while spectating; wrong links are cleared and rebuilt.
internal static class VoiceRelinkFix
{
    private const float DeadPollSeconds = 4f;

    /// <summary>
    /// Delays in seconds after each event; several passes catch links that vanilla completes late.
    /// </summary>
    internal static readonly float[] JoinPasses = { 3f, 8f, 16f };
    internal static readonly float[] DcPasses = { 1f, 5f };
    internal static readonly float[] DeathPasses = { 0.5f, 3f };
    internal static readonly float[] SpectatePasses = { 0.3f };

    private static Coroutine _loop;
    /// <summary>
    /// _due and _dueWhy are parallel lists and must always be added to and removed from together,
    /// index for index.
    /// </summary>
    private static readonly List<float> _due = new();
    private static readonly List<string> _dueWhy = new();
    private static float _nextDeadPoll;

    /// <summary>
    /// Treated as on while the config entry is not yet bound.
    /// </summary>
    private static bool On => ModConfig.FixLateJoinVoice == null || ModConfig.FixLateJoinVoice.Value;

    // a fresh game session starts with no pending passes.
    internal static void StartSession()
    {
        _due.Clear();
        _dueWhy.Clear();
        _nextDeadPoll = 0f;
        // Only one loop coroutine ever runs; it is kept across sessions.
        if (_loop == null) _loop = CoroutineRunner.Instance.StartCoroutine(Loop());
    }

    // Queues one check after each of the given delays, in seconds.
    internal static void Schedule(string why, float[] delays)
    {
        if (!On) return;
        float now = Time.realtimeSinceStartup;
        foreach (var d in delays) { _due.Add(now + d); _dueWhy.Add(why); }
        if (_loop == null) _loop = CoroutineRunner.Instance.StartCoroutine(Loop());
    }

    private static IEnumerator Loop()
    {
        var wait = new WaitForSecondsRealtime(0.25f);
        while (true)
        {
            yield return wait;
            try
            {
                float now = Time.realtimeSinceStartup;
                string why = null;
                // Walks backwards so RemoveAt does not skip entries; every due pass is consumed,
                // but they fold into a single check per tick.
                for (int i = _due.Count - 1; i >= 0; i--)
                {
                    if (_due[i] <= now) { if (why == null) why = _dueWhy[i]; _due.RemoveAt(i); _dueWhy.RemoveAt(i); }
                }

                var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
                bool poll = false;
                // The spectating poll runs only when no scheduled pass fired this tick, at most
                // every 4 seconds.
                if (why == null && local != null && local.isPlayerDead && now >= _nextDeadPoll) { _nextDeadPoll = now + DeadPollSeconds; poll = true; }
                // Scheduled checks force a refresh; the poll leaves unlinked slots to vanilla.
                if (why != null) Check(why, true);
                else if (poll) Check("spectating", false);
            }
            catch (Exception ex) { Plugin.Logger.LogError($"[Voice] {ex}"); }
        }
    }

    // The Dissonance player id a slot's voice link should carry, or null when the slot has none.
    private static string Expected(PlayerControllerB p)
    {
        var nfgo = p.GetComponentInChildren<NfgoPlayer>();
        if (nfgo == null) return null;

        var id = nfgo.PlayerId;
        if (!string.IsNullOrEmpty(id)) return id;
        return null;
    }

    // What is wrong with a slot's voice link, or null when it is right.
    private static string Problem(PlayerControllerB p, string id, HashSet<PlayerVoiceIngameSettings> seen)
    {
        var ivcis = p.currentVoiceChatIngameSettings;
        if (p.voicePlayerState == null || ivcis == null || p.currentVoiceChatAudioSource == null)
            return "no voice link";
        if (!ivcis.isActiveAndEnabled)
            return "linked to a pooled (inactive) voice object";
        if (p.voicePlayerState.Name != id)
            return "voice state belongs to '" + p.voicePlayerState.Name + "'";
        // Null playback or player state is not treated as a mismatch; only a different name or
        // object is.
        if (ivcis._playbackComponent != null && ivcis._playbackComponent.PlayerName != id)
            return "voice object plays '" + ivcis._playbackComponent.PlayerName + "'";
        if (ivcis._playerState != null && ivcis._playerState != p.voicePlayerState)
            return "voice object and voice state disagree";
        if (ivcis.GetComponent<AudioSource>() != p.currentVoiceChatAudioSource)
            return "audio source is not the voice object's";
        // Two slots sharing one object is how you end up hearing the wrong player.
        if (!seen.Add(ivcis))
            return "voice object shared with another slot";
        return null;
    }

    // forceRefresh: also repair slots that have no voice link at all.
    internal static void Check(string why, bool forceRefresh)
    {
        if (!On) return;
        var sor = StartOfRound.Instance;
        var local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
        if (sor == null || local == null || sor.allPlayerScripts == null) return;
        if (SoundManager.Instance == null) return; // voice plays nothing without it

        SpectateAvatarFix.Reconcile(why);
        var all = sor.allPlayerScripts;

        var seen = new HashSet<PlayerVoiceIngameSettings>();
        var bad = new List<(int slot, string id, string why)>();
        for (int i = 0; i < all.Length; i++)
        {
            var p = all[i];
            if (p == null || p == local) continue;
            bool play = p.isPlayerControlled || p.isPlayerDead;
            if (!play) continue;
            var id = Expected(p);
            if (id == null) continue;
            var problem = Problem(p, id, seen);
            if (problem == null) continue;
            if (problem == "no voice link" && !forceRefresh) continue; // vanilla has not linked this slot yet: leave it to its own retry

            bad.Add((i, id, problem));
        }
        if (bad.Count == 0) { Plugin.Logger.LogDebug($"[Voice] check ({why}): every voice link is right."); return; }

        // Pass 1 - voice objects whose player state is not the player they play: look the state up again.
        int relooked = 0;
        // Includes inactive objects, since pooled voice objects are inactive.
        foreach (var voice in UnityEngine.Object.FindObjectsOfType<PlayerVoiceIngameSettings>(true))
        {
            if (voice == null || voice._playerState == null || voice._playbackComponent == null) continue;
            var n = voice._playbackComponent.PlayerName;
            if (string.IsNullOrEmpty(n) || voice._playerState.Name == n) continue;
            // The state is nulled first so the lookup actually runs again rather than keeping the
            // stale reference.
            voice._playerState = null;
            voice.FindPlayerIfNull(); // looks the state up again
            relooked++;
        }

        // Pass 2 - clear the bad slots' links.
        foreach (var b in bad)
        {
            var p = all[b.slot];
            p.voicePlayerState = null;
            p.currentVoiceChatAudioSource = null;
            p.currentVoiceChatIngameSettings = null;
        }

        // Pass 3 - vanilla's own rebuild.
        sor.RefreshPlayerVoicePlaybackObjects();

        // Report what each bad slot ended up as.
        var sb = new System.Text.StringBuilder();
        // A fresh set, so objects recorded before the rebuild do not show as shared.
        var seenAfter = new HashSet<PlayerVoiceIngameSettings>();
        foreach (var b in bad)
        {
            var p = all[b.slot];
            bool relinked = Problem(p, b.id, seenAfter) == null;
            // A slot that had no link and still has none is expected; it is logged at debug only.
            if (b.why == "no voice link" && !relinked) { Plugin.Logger.LogDebug($"[Voice] slot {b.slot} ({p.playerUsername}): no voice object yet, vanilla keeps trying."); continue; }
            sb.Clear();
            sb.Append($"[Voice] slot {b.slot} ({p.playerUsername}, {(p.isPlayerDead ? "dead" : "alive")}): {b.why}; ");
            sb.Append(relinked ? $"re-linked to voice '{b.id}'" : "cleared, no matching voice object yet (vanilla retries)");
            sb.Append($" [{why}]");
            Plugin.Logger.LogInfo(sb.ToString());
        }

        if (relooked > 0) Plugin.Logger.LogInfo($"[Voice] {relooked} voice object(s) were still tied to their previous player; looked up again.");
        sor.UpdatePlayerVoiceEffects();
    }

    // Clears the voice links of a slot whose player has left, so the next player in that slot gets their own.
    internal static void ClearSlot(StartOfRound sor, int slot)
    {
        if (!On || sor?.allPlayerScripts == null || slot < 0 || slot >= sor.allPlayerScripts.Length) return;
        var p = sor.allPlayerScripts[slot];
        // Only a slot whose player is neither controlled nor dead, and still holds a voice state,
        // is cleared.
        if (p == null || p.isPlayerControlled || p.isPlayerDead || p.voicePlayerState == null) return;
        if (GameNetworkManager.Instance != null && p == GameNetworkManager.Instance.localPlayerController) return;
        p.voicePlayerState = null;
        p.currentVoiceChatAudioSource = null;
        p.currentVoiceChatIngameSettings = null;
        Plugin.Logger.LogInfo($"[Voice] slot {slot} left: cleared its voice links so the next player in that slot gets their own.");
    }
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerConnectedClientRpc))]
internal static class VoiceRelinkJoinPatch
{
    [HarmonyPostfix]
    private static void Postfix() => VoiceRelinkFix.Schedule("player joined", VoiceRelinkFix.JoinPasses);
}

[HarmonyPatch(typeof(StartOfRound), nameof(StartOfRound.OnPlayerDC))]
internal static class VoiceRelinkDcPatch
{
    [HarmonyPostfix]
    private static void Postfix(StartOfRound __instance, int playerObjectNumber)
    {
        try
        {
            // The leaving player's slot is cleared so the next player in that slot gets their own voice object.
            VoiceRelinkFix.ClearSlot(__instance, playerObjectNumber);
            VoiceRelinkFix.Schedule("player left", VoiceRelinkFix.DcPasses);
        }
        catch (Exception ex) { Plugin.Logger.LogError($"[Voice] {ex}"); }
    }
}

// Re-check when YOU die or swap spectate.
[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.KillPlayer))]
internal static class VoiceRelinkDeathPatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerControllerB __instance)
    {
        // Only the local player's own death, and only once it really took effect.
        if (GameNetworkManager.Instance != null && __instance == GameNetworkManager.Instance.localPlayerController && __instance.isPlayerDead)
            VoiceRelinkFix.Schedule("you died", VoiceRelinkFix.DeathPasses);
    }
}

[HarmonyPatch(typeof(PlayerControllerB), nameof(PlayerControllerB.SpectateNextPlayer))]
internal static class VoiceRelinkSpectatePatch
{
    [HarmonyPostfix]
    private static void Postfix(PlayerControllerB __instance)
    {
        if (GameNetworkManager.Instance != null && __instance == GameNetworkManager.Instance.localPlayerController && __instance.isPlayerDead)
            VoiceRelinkFix.Schedule("spectate switch", VoiceRelinkFix.SpectatePasses);
    }
}
